/*
 * Checks the sync engine, against a server shared by two devices or against ScriptedTransport. A
 * run pushes pending rows, marks them synced and pulls with a moving cursor, and two devices
 * writing one row converge on the newer write. A failed push keeps its rows pending and skips that
 * table's pull. The tests also cover the error messages, strategy and realtime table filtering,
 * debouncing, the internal timer, and a realtime run canceling a running full sync.
 * ScriptedTransport answers pushes through delegates, records the table names it is asked to pull
 * and answers every pull with no rows.
 */
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Tests;

public class SyncEngineTests
{
    [Fact]
    public async Task SyncAsync_PushesMarksSyncedPullsAndMovesTheCursor()
    {
        await using var server = await StandInServer.StartAsync();
        await using var deviceA = new Device(server.Url);
        await using var deviceB = new Device(server.Url);
        var notesA = await deviceA.StoreAsync<Note>();
        var note = new Note { Title = "hello", Stars = 4 };
        await notesA.SaveAsync(note);

        var pushed = await deviceA.Engine.SyncAsync();
        // B starts empty, so its first run pulls A's row.
        var pulled = await deviceB.Engine.SyncAsync();

        Assert.Equal((true, 1), (pushed.Success, pushed.PushedCount));
        Assert.Equal(SyncState.Synced, (await notesA.GetAsync(note.Id))!.SyncState);
        Assert.Equal((true, 1), (pulled.Success, pulled.PulledCount));
        var received = (await (await deviceB.StoreAsync<Note>()).GetAsync(note.Id))!;
        // The pulled row keeps A's SyncVersion exactly.
        Assert.Equal(("hello", 4, note.SyncVersion), (received.Title, received.Stars, received.SyncVersion));
        // The cursor moved past A's row, so a second pull brings nothing.
        Assert.Equal(0, (await deviceB.Engine.SyncAsync()).PulledCount);
        // LastSyncAt is set once a run succeeds.
        Assert.NotNull(deviceB.Engine.LastSyncAt);
    }

    [Fact]
    public async Task TwoDevicesWritingOneRow_EndWithTheNewerWrite()
    {
        await using var server = await StandInServer.StartAsync();
        await using var deviceA = new Device(server.Url);
        await using var deviceB = new Device(server.Url);
        var notesA = await deviceA.StoreAsync<Note>();
        var notesB = await deviceB.StoreAsync<Note>();
        var shared = new Note { Title = "start" };
        await notesA.SaveAsync(shared);
        await deviceA.Engine.SyncAsync();
        await deviceB.Engine.SyncAsync();

        var onB = (await notesB.GetAsync(shared.Id))!;
        onB.Title = "older edit on B";
        await notesB.SaveAsync(onB);
        // The pause puts A's edit a clear clock step after B's, so A's version is the newer one.
        await Task.Delay(20);
        shared.Title = "newer edit on A";
        await notesA.SaveAsync(shared);
        // A pushes first; B's older push is refused by the server and its pull brings A's row.
        await deviceA.Engine.SyncAsync();
        await deviceB.Engine.SyncAsync();
        // A's third run lets A pull any rows from B's run; A's title must still be its own edit.
        await deviceA.Engine.SyncAsync();

        Assert.Equal("newer edit on A", (await notesB.GetAsync(shared.Id))!.Title);
        Assert.Equal("newer edit on A", (await notesA.GetAsync(shared.Id))!.Title);
    }

    [Fact]
    public async Task FailedPush_KeepsRowsPendingAndSkipsThatTablesPull()
    {
        // Every push is refused with the same message.
        var transport = new ScriptedTransport { Push = _ => new SyncPushResult { Success = false, ErrorMessage = "refused" } };
        await using var device = new Device(configure: services => services.AddSingleton<ISyncTransport>(transport));
        var notes = await device.StoreAsync<Note>();
        await notes.SaveAsync(new Note());

        var result = await device.Engine.SyncAsync();

        Assert.False(result.Success);
        // The error names the operation, the scope and table ("_default.notes"), then the
        // transport's message.
        Assert.Equal("push _default.notes: refused", result.ErrorMessage);
        Assert.Equal(1, await notes.GetPendingCountAsync());
        // Only userPreferences was pulled; the notes pull was skipped because its push failed.
        Assert.Equal(["userPreferences"], transport.PulledTables);
        // A failed run leaves LastSyncAt unset.
        Assert.Null(device.Engine.LastSyncAt);
    }

    [Fact]
    public async Task SyncAsync_ReportsAMissingUserAndAMissingDataServer()
    {
        await using var device = new Device(serverUrl: null);

        var unconfigured = await device.Engine.SyncAsync();
        // Signing out makes the next run stop at once with a fixed message.
        device.User.UserId = null;
        var signedOut = await device.Engine.SyncAsync();

        // Checked with Contains because the message may list errors for other tables too.
        Assert.Contains("pull _default.notes: Data server not configured.", unconfigured.ErrorMessage);
        Assert.Equal((false, "No user signed in."), (signedOut.Success, signedOut.ErrorMessage));
    }

    [Fact]
    public async Task StrategyAndRealtimeRuns_SyncOnlyTheirTables()
    {
        await using var server = await StandInServer.StartAsync();
        // Registers LiveTask, stored as "liveTasks", alongside the device's notes.
        await using var device = new Device(server.Url, services => services.AddSyncableEntity<LiveTask>());
        var notes = await device.StoreAsync<Note>();
        var tasks = await device.StoreAsync<LiveTask>();
        await notes.SaveAsync(new Note());
        await tasks.SaveAsync(new LiveTask());

        var realtime = await device.Engine.SyncAsync(SyncStrategy.Realtime);
        Assert.Equal((true, 1), (realtime.Success, realtime.PushedCount));
        // The realtime strategy pushed only liveTasks; the note stays pending.
        Assert.Equal((1, 0), (await notes.GetPendingCountAsync(), await tasks.GetPendingCountAsync()));

        // A table that isn't realtime gives a realtime run nothing to do.
        Assert.Equal(0, (await device.Engine.SyncRealtimeAsync("notes")).PushedCount);
        // A blank table name makes the realtime run fail.
        Assert.False((await device.Engine.SyncRealtimeAsync(" ")).Success);
        await tasks.SaveAsync(new LiveTask());
        // Naming liveTasks pushes the newly pending row.
        Assert.Equal(1, (await device.Engine.SyncRealtimeAsync("liveTasks")).PushedCount);
    }

    [Fact]
    public async Task NotifyChanged_RunsOneSyncAfterABurst()
    {
        // Three notifications within 100 ms collapse into one run.
        await using var device = new Device(options: options => options.DebounceDelay = TimeSpan.FromMilliseconds(100));
        var runs = 0;
        device.Engine.SyncCompleted += _ => Interlocked.Increment(ref runs);

        device.Engine.NotifyChanged("notes");
        device.Engine.NotifyChanged("notes");
        device.Engine.NotifyChanged("notes");

        await Eventually.TrueAsync(() => Task.FromResult(runs > 0));
        // Waits well past another debounce period to show that no second run follows.
        await Task.Delay(300);
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task InternalTimer_SyncsOnItsInterval()
    {
        await using var device = new Device(options: options =>
        {
            options.UseInternalAutoSyncTimer = true;
            // With a 50 ms interval the timer produces at least two runs without any trigger.
            options.SyncInterval = TimeSpan.FromMilliseconds(50);
        });
        var runs = 0;
        device.Engine.SyncCompleted += _ => Interlocked.Increment(ref runs);

        await Eventually.TrueAsync(() => Task.FromResult(runs >= 2));
    }

    [Fact]
    public async Task RealtimeRun_PreemptsARunningFullSync()
    {
        var pushStarted = new TaskCompletionSource();
        var transport = new ScriptedTransport
        {
            BlockingPush = async (request, ct) =>
            {
                // Only a push that includes notes blocks; others succeed immediately, so the
                // liveTasks push can finish.
                if (!request.Tables.ContainsKey("notes"))
                    return new SyncPushResult { Success = true };
                pushStarted.TrySetResult();
                // Blocks until the engine cancels the token.
                await Task.Delay(Timeout.Infinite, ct);
                return new SyncPushResult { Success = true };
            },
        };
        await using var device = new Device(configure: services => services
            .AddSingleton<ISyncTransport>(transport)
            .AddSyncableEntity<LiveTask>());
        await (await device.StoreAsync<Note>()).SaveAsync(new Note());
        await (await device.StoreAsync<LiveTask>()).SaveAsync(new LiveTask());

        // Not awaited, so the realtime run can start while this push is blocked.
        var full = device.Engine.SyncAsync(SyncStrategy.Periodic);
        await pushStarted.Task;
        var realtime = await device.Engine.SyncRealtimeAsync("liveTasks");

        // The full run ends with this cancellation message instead of hanging.
        Assert.Equal("Sync was canceled to let realtime tables run.", (await full).ErrorMessage);
        Assert.Equal((true, 1), (realtime.Success, realtime.PushedCount));
    }
}

/// <summary>A transport whose answers each test sets; pulls succeed with no rows.</summary>
public sealed class ScriptedTransport : ISyncTransport
{
    /// <summary>
    /// Answers pushes when BlockingPush is unset; with neither set, pushes succeed.
    /// </summary>
    public Func<SyncPushRequest, SyncPushResult>? Push { get; init; }
    /// <summary>
    /// Asynchronous push answer that receives the token; it takes precedence over Push.
    /// </summary>
    public Func<SyncPushRequest, CancellationToken, Task<SyncPushResult>>? BlockingPush { get; init; }
    public Func<SyncStatus> Status { get; init; } = () => new SyncStatus();
    /// <summary>
    /// Table names from each pull request, in call order.
    /// </summary>
    public List<string> PulledTables { get; } = [];

    public Task<SyncPushResult> PushAsync(SyncPushRequest request, CancellationToken ct = default) =>
        BlockingPush?.Invoke(request, ct) ?? Task.FromResult(Push?.Invoke(request) ?? new SyncPushResult { Success = true });

    public Task<SyncPullResult> PullAsync(SyncPullRequest request, CancellationToken ct = default)
    {
        // Records the table keys of the pull's ServerRevisions and returns an empty successful
        // pull.
        PulledTables.AddRange(request.ServerRevisions.Keys);
        return Task.FromResult(new SyncPullResult { Success = true });
    }

    /// <summary>
    /// Returns whatever status the Status delegate builds, ignoring the user id.
    /// </summary>
    public Task<SyncStatus> CheckAsync(string userId, CancellationToken ct = default) => Task.FromResult(Status());
}
