/*
 * Checks the sync status service. Its display state is derived from guest mode, network
 * availability, locally pending rows and the last result. Remote pending markers can target named
 * tables or all of them. A manual sync writes a log entry that the full-log filters can select.
 * The log store returns entries newest first with their offsets and trims to its maximum count.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Tests;

public class StatusTests
{
    [Fact]
    public async Task DisplayState_FollowsPreconditionsPendingRowsAndTheLastResult()
    {
        // Without a server URL the manual sync below has to fail, which is what drives the Error
        // state.
        await using var device = new Device(serverUrl: null);
        var status = device.Get<ISyncStatusService>();
        // Counts pending rows first, so Idle reflects a counted zero.
        await device.Get<ISyncPendingStatusReporter>().RefreshPendingChangesAsync();
        Assert.Equal(SyncDisplayState.Idle, status.DisplayState);

        device.User.IsGuest = true;
        // Guest mode outranks everything else and reports "GuestMode" as the reason.
        Assert.Equal((SyncDisplayState.Disabled, "GuestMode"), (status.DisplayState, status.DisabledReason));
        device.User.IsGuest = false;
        device.User.IsNetworkAvailable = false;
        Assert.Equal(SyncDisplayState.Offline, status.DisplayState);
        device.User.IsNetworkAvailable = true;

        await (await device.StoreAsync<Note>()).SaveAsync(new Note());
        // The pending count updates asynchronously after the save, so the state is polled until it
        // changes.
        await Eventually.TrueAsync(() => Task.FromResult(status.DisplayState == SyncDisplayState.HasPending));
        Assert.Equal(1, status.GetEntityStatuses().Single(entity => entity.TableName == "notes").PendingCount);

        var result = await status.ManualSyncAsync();
        // With no server the run fails, and the display switches to Error.
        Assert.False(result.Success);
        Assert.Equal(SyncDisplayState.Error, status.DisplayState);
    }

    [Fact]
    public async Task UpdateRemotePendingChanges_MarksTheNamedTablesOrAllOfThem()
    {
        await using var device = new Device();
        var status = device.Get<ISyncStatusService>();
        var reporter = device.Get<ISyncPendingStatusReporter>();

        await reporter.UpdateRemotePendingChangesAsync(new SyncRemotePendingChanges
        {
            HasChanges = true,
            IsTableSpecific = true,
            TableNames = ["Notes"],
        });
        // "Notes" in the payload matches the table "notes", so the table-name match ignores case.
        Assert.Equal(["notes"], status.GetEntityStatuses().Where(entity => entity.HasRemoteChanges).Select(entity => entity.TableName));

        // A payload that isn't table-specific marks every table as having remote changes.
        await reporter.UpdateRemotePendingChangesAsync(new SyncRemotePendingChanges { HasChanges = true });
        Assert.All(status.GetEntityStatuses(), entity => Assert.True(entity.HasRemoteChanges));
        Assert.True(status.HasRemotePendingChanges);

        // An empty payload clears the remote markers, and with nothing pending locally
        // HasPendingChanges becomes false.
        await reporter.UpdateRemotePendingChangesAsync(new SyncRemotePendingChanges());
        Assert.False(status.HasPendingChanges);
    }

    [Fact]
    public async Task ManualSync_WritesALogEntryThatGetFullLogFilters()
    {
        // Not in a using block, because the server is shut down mid-test so that the second sync
        // fails.
        var server = await StandInServer.StartAsync();
        await using var device = new Device(server.Url);
        var status = device.Get<ISyncStatusService>();
        await (await device.StoreAsync<Note>()).SaveAsync(new Note());

        var succeeded = await status.ManualSyncAsync();
        await server.DisposeAsync();
        var failed = await status.ManualSyncAsync();

        Assert.Equal((true, 1), (succeeded.Success, succeeded.PushedCount));
        Assert.False(failed.Success);
        // The log lives in the device folder under the name sync-log.db.
        Assert.True(File.Exists(Path.Combine(device.Folder, "sync-log.db")));
        var all = status.GetFullLog();
        // The full log lists newest first: the failed run, then the successful one.
        Assert.Equal([false, true], all.Select(entry => entry.Success));
        Assert.All(all, entry => Assert.Equal(SyncTrigger.Manual, entry.Trigger));
        // SuccessOnly keeps only the first run, which pushed the one note.
        Assert.Equal(1, Assert.Single(status.GetFullLog(new SyncLogFilter { SuccessOnly = true })).PushedCount);
        // Limit 1 keeps the newest entry, the failed run with its error.
        Assert.Equal(failed.ErrorMessage, Assert.Single(status.GetFullLog(new SyncLogFilter { Limit = 1 })).ErrorMessage);
        // A Since bound in the future excludes every entry.
        Assert.Empty(status.GetFullLog(new SyncLogFilter { Since = DateTimeOffset.UtcNow.AddMinutes(1) }));
        Assert.Equal(2, status.RecentLogs.Count);
    }

    [Fact]
    public async Task SyncLogStore_ReturnsNewestFirstWithTheirOffsetsAndKeepsTheNewestOnly()
    {
        var folder = Device.TempFolder();
        Directory.CreateDirectory(folder);
        // maxEntries 2 caps the stored log at two rows.
        var store = new SyncLogStore(Path.Combine(folder, "log.db"), maxEntries: 2);
        await store.InitializeAsync();
        // A non-UTC offset checks that timestamps keep their offset when read back.
        var start = new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.FromHours(2));

        foreach (var minutes in new[] { 0, 2, 1 })
            await store.AddAsync(new SyncLogEntry { Timestamp = start.AddMinutes(minutes), Success = true });

        var recent = await store.GetRecentAsync(10);
        Assert.Equal([start.AddMinutes(2), start.AddMinutes(1)], recent.Select(entry => entry.Timestamp));
        Assert.All(recent, entry => Assert.Equal(TimeSpan.FromHours(2), entry.Timestamp.Offset));
    }
}
