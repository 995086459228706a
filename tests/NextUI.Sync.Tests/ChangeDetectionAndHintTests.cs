/*
 * These tests check how a device learns it has sync work: the change detector's local and remote
 * answers, and the realtime hint service that asks for table revisions and runs a table sync when
 * one moves. The first and third tests run two devices against a StandInServer, where A's sync is
 * what makes a change visible to B. The others drive SyncRealtimeHintService directly.
 * ScriptedHints records each call's time and the revision the service says it has seen.
 * CountingEngine only counts realtime runs and throws from every other entry point, so any other
 * call fails the test.
 */
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Sync;
using NextUI.Sync.Engine;
using NextUI.Sync.Services;

namespace NextUI.Sync.Tests;

public class ChangeDetectionAndHintTests
{
    [Fact]
    public async Task Detector_ReportsLocalPendingRowsAndTablesAheadOfTheCursor()
    {
        await using var server = await StandInServer.StartAsync();
        await using var deviceA = new Device(server.Url);
        await using var deviceB = new Device(server.Url);
        var detectorA = deviceA.Get<ISyncChangeDetector>();
        var detectorB = deviceB.Get<ISyncChangeDetector>();
        // Saving creates a pending row before any sync, which HasLocalChangesAsync must report.
        // After A's push it must no longer report it.
        await (await deviceA.StoreAsync<Note>()).SaveAsync(new Note());

        Assert.True(await detectorA.HasLocalChangesAsync());
        await deviceA.Engine.SyncAsync();
        Assert.False(await detectorA.HasLocalChangesAsync());

        // Before B pulls, the server holds A's row past B's cursor for the notes table, so the
        // change is named by table. After the pull the cursor has caught up, and the answer is
        // still table-specific but empty.
        var beforePull = await detectorB.CheckRemoteChangesAsync("alice");
        await deviceB.Engine.SyncAsync();
        var afterPull = await detectorB.CheckRemoteChangesAsync("alice");

        Assert.Equal((true, true), (beforePull.HasChanges, beforePull.IsTableSpecific));
        Assert.Equal(["notes"], beforePull.TableNames);
        Assert.Equal((false, true), (afterPull.HasChanges, afterPull.IsTableSpecific));
    }

    [Fact]
    public async Task Detector_WithoutTableFigures_ReportsChangesWithoutNames()
    {
        // The status has HasPendingPull but no per-table figures, so the detector can only say
        // that something changed, not which tables.
        var transport = new ScriptedTransport { Status = () => new SyncStatus { HasPendingPull = true } };
        await using var device = new Device(configure: services => services.AddSingleton<ISyncTransport>(transport));

        var changes = await device.Get<ISyncChangeDetector>().CheckRemoteChangesAsync("alice");

        Assert.Equal((true, false), (changes.HasChanges, changes.IsTableSpecific));
    }

    [Fact]
    public async Task HintService_BringsARowToAnotherDeviceWithNoSyncCalledThere()
    {
        await using var server = await StandInServer.StartAsync();
        Action<IServiceCollection> realtime = services => services
            .AddSyncableEntity<LiveTask>()
            .AddSyncRealtimeHintTable("liveTasks");
        await using var deviceA = new Device(server.Url, realtime);
        // The short debounce on B makes the hint-triggered run start soon after the hint arrives,
        // which keeps the Eventually wait short.
        await using var deviceB = new Device(server.Url, realtime, options => options.RealtimeSyncDebounce = TimeSpan.FromMilliseconds(20));
        var tasksB = await deviceB.StoreAsync<LiveTask>();
        var hints = deviceB.Get<ISyncRealtimeHintService>();
        // B never calls SyncAsync, so only the hint service can bring A's row into tasksB.
        await hints.StartAsync();

        var task = new LiveTask { Text = "call back" };
        await (await deviceA.StoreAsync<LiveTask>()).SaveAsync(task);
        await deviceA.Engine.SyncAsync();

        // The hint-driven run happens in the background, so the test polls until the row is
        // readable.
        await Eventually.TrueAsync(async () => await tasksB.GetAsync(task.Id) is not null);
        await hints.StopAsync();
        Assert.Equal("call back", (await tasksB.GetAsync(task.Id))!.Text);
    }

    [Fact]
    public async Task HintService_CollapsesRepeatedHintsIntoOneRun()
    {
        // Calls 1 to 3 answer with a liveTasks hint whose revision equals the call number, and
        // later calls throw. SeenRevisions of 0, 1, 2 therefore show that each call passes on the
        // revision from the previous hint.
        var transport = new ScriptedHints((_, call) => call <= 3
            ? [new SyncRealtimeHint("liveTasks", null, call)]
            : throw new HttpRequestException("no more hints"));
        var engine = new CountingEngine();
        using var service = HintService(transport, engine, options => options.RealtimeSyncDebounce = TimeSpan.FromMilliseconds(300));

        await service.StartAsync();
        await Eventually.TrueAsync(() => Task.FromResult(engine.Runs > 0));
        await Task.Delay(400);
        await service.StopAsync();

        Assert.Equal(1, engine.Runs);
        Assert.Equal([0L, 1L, 2L], transport.SeenRevisions.Take(3));
    }

    [Fact]
    public async Task HintService_DoublesItsReconnectDelayUpToTheMaximum()
    {
        // Every call fails, so the service stays in its reconnect loop and Calls records one time
        // per attempt.
        var transport = new ScriptedHints((_, _) => throw new HttpRequestException("offline"));
        using var service = HintService(transport, new CountingEngine(), options =>
        {
            options.RealtimeReconnectInitialDelay = TimeSpan.FromMilliseconds(100);
            options.RealtimeReconnectMaxDelay = TimeSpan.FromMilliseconds(150);
        });

        await service.StartAsync();
        await Eventually.TrueAsync(() => Task.FromResult(transport.Calls.Count >= 6));
        await service.StopAsync();

        // Doubling without the cap would make the fifth gap 1.6 s.
        var gaps = transport.Calls.Zip(transport.Calls.Skip(1), (earlier, later) => later - earlier).ToArray();
        Assert.True(gaps[0] >= TimeSpan.FromMilliseconds(90), $"first gap {gaps[0]}");
        Assert.True(gaps[1] >= TimeSpan.FromMilliseconds(140), $"second gap {gaps[1]}");
        // The 1 s upper bound stays loose for slow machines while still ruling out uncapped
        // doubling.
        Assert.True(gaps[4] < TimeSpan.FromMilliseconds(1000), $"fifth gap {gaps[4]}");
    }

    private static SyncRealtimeHintService HintService(
        ISyncRealtimeHintTransport transport,
        ISyncEngine engine,
        Action<SyncOptions> configure)
    {
        var options = new SyncOptions { UseInternalAutoSyncTimer = false };
        // configure runs after the defaults are set, so each test overrides only the timings it
        // checks.
        configure(options);
        // The one watched table is "liveTasks", the same name ScriptedHints answers with.
        return new SyncRealtimeHintService(transport, engine, options, [new("liveTasks")], new TestUser(), null);
    }

    private sealed class ScriptedHints(Func<string, int, IReadOnlyList<SyncRealtimeHint>> answer) : ISyncRealtimeHintTransport
    {
        public List<DateTime> Calls { get; } = [];
        public List<long> SeenRevisions { get; } = [];

        public Task<IReadOnlyList<SyncRealtimeHint>> WaitForHintsAsync(string userId, IReadOnlyList<SyncRealtimeHint> seen, CancellationToken ct = default)
        {
            Calls.Add(DateTime.UtcNow);
            SeenRevisions.Add(seen.Single().Revision);
            // Cancellation is checked after the call is recorded, so the attempt that StopAsync
            // cancels still appears in Calls.
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(answer(userId, Calls.Count));
        }
    }

    private sealed class CountingEngine : ISyncEngine
    {
        private int _runs;

        public int Runs => _runs;
        public bool IsSyncing => false;
        public DateTimeOffset? LastSyncAt => null;

        /// <summary>
        /// Subscriptions are discarded, so these events never reach a handler.
        /// </summary>
        public event Action<SyncResult>? SyncCompleted { add { } remove { } }
        public event Action<SyncProgress>? SyncProgressChanged { add { } remove { } }

        public Task<SyncResult> SyncRealtimeAsync(string tableName, CancellationToken ct = default)
        {
            Interlocked.Increment(ref _runs);
            return Task.FromResult(new SyncResult { Success = true });
        }

        public Task<SyncResult> SyncAsync(CancellationToken ct = default) => throw new InvalidOperationException();
        public Task<SyncResult> SyncAsync(SyncStrategy strategyFilter, CancellationToken ct = default) => throw new InvalidOperationException();
        public void NotifyChanged(string tableName) => throw new InvalidOperationException();
    }
}
