/*
 * Checks four things about user preferences and agents. The preference store keeps values per
 * user, raises Changed, and syncs them to a second device as preference rows. When a
 * synchronization context is installed, writes wait for a flush and reads come only from a
 * per-instance cache. The agent directory saves definitions in the signed-in user's database and
 * uses a host-supplied fallback while signed out. GatedAccessor stalls per-user database lookups
 * until a test releases it, so a Set can land while the first load is still pending, and
 * MemoryAgentDirectory is the in-memory fallback.
 */
using NextUI.AI.Abstractions;
using NextUI.Core;
using NextUI.Sync.Agents;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Tests;

public class PreferenceAndAgentTests
{
    /// <summary>
    /// One slot shared by every test here; its RecordId is the key the synced row is stored under.
    /// </summary>
    private static readonly UserPreferenceSyncSlot Theme = new("theme", UserPreferenceSyncScopeKind.Application, "app");

    [Fact]
    public async Task Preferences_AreKeptPerUser_AndSyncToAnotherDeviceAsUserPreferenceRows()
    {
        await using var server = await StandInServer.StartAsync();
        await using var deviceA = new Device(server.Url);
        await using var deviceB = new Device(server.Url);
        var preferences = deviceA.Get<IUserPreferenceSyncStore>();
        var changed = new List<(string, UserPreferenceSyncSlot)>();
        // Collects each (user, slot) pair the store reports, so the test can check that Set
        // announced the change.
        preferences.Changed += (userId, slot) => changed.Add((userId, slot));

        preferences.Set("alice", Theme, "dark");

        Assert.Equal("dark", preferences.Get("alice", Theme));
        // Values are keyed by user id, so a value set for alice never shows up for bob.
        Assert.Null(preferences.Get("bob", Theme));
        Assert.Contains(("alice", Theme), changed);
        // Only the single preference row is pending on A, so exactly one row is pushed and later
        // pulled by B.
        Assert.Equal(1, (await deviceA.Engine.SyncAsync()).PushedCount);
        Assert.Equal(1, (await deviceB.Engine.SyncAsync()).PulledCount);
        var row = (await (await deviceB.StoreAsync<SyncUserPreferenceEntity>()).GetAsync(Theme.RecordId))!;
        // The scope kind travels as the enum's name text, "Application", next to the key, scope id
        // and value.
        Assert.Equal(("theme", "Application", "app", "dark"), (row.PreferenceKey, row.ScopeKind, row.ScopeId, row.Value));
        // A store resolved on B reads the pulled row, which shows that synced rows feed the
        // preference API and not only the table.
        Assert.Equal("dark", deviceB.Get<IUserPreferenceSyncStore>().Get("alice", Theme));
    }

    [Fact]
    public async Task OnAUiThread_WritesWaitForAFlush_AndReadsComeFromTheCache()
    {
        await using var device = new Device();
        var accessor = device.Get<ISyncableDbContextAccessor>();
        // Two instances over one accessor share only the database, so the reader can see the
        // writer's value only once the flush has reached it.
        var writer = new SyncUserPreferenceStore(accessor);
        var reader = new SyncUserPreferenceStore(accessor);

        string? firstRead;
        var previous = SynchronizationContext.Current;
        // Any non-null context here sends the store down its UI-thread path; the previous context
        // is restored in finally so the test's own awaits are unaffected.
        SynchronizationContext.SetSynchronizationContext(new TestDispatcherSynchronizationContext());
        try
        {
            writer.Set("alice", Theme, "light");
            // The read does not block on the database: alice's cache is not loaded yet, so it
            // returns null, as asserted below.
            firstRead = reader.Get("alice", Theme);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        await writer.FlushPendingWritesAsync();
        // The flush commits the queued Set, and preloading fills the reader's cache for alice so
        // its next Get sees "light".
        await reader.PreloadUserAsync("alice");

        Assert.Null(firstRead);
        Assert.Equal("light", (await (await device.StoreAsync<SyncUserPreferenceEntity>()).GetAsync(Theme.RecordId))!.Value);
        Assert.Equal("light", reader.Get("alice", Theme));
    }

    [Fact]
    public async Task OnAUiThread_ASetWhileTheFirstReadLoads_KeepsTheNewValue()
    {
        await using var device = new Device();
        var accessor = device.Get<ISyncableDbContextAccessor>();
        // Seeds "light" in the database through an ungated store before the gated store exists.
        new SyncUserPreferenceStore(accessor).Set("alice", Theme, "light");
        var gate = new TaskCompletionSource();
        // Every GetForUserAsync call on this store waits on the gate, so the first load stays
        // pending until the test releases it.
        var preferences = new SyncUserPreferenceStore(new GatedAccessor(accessor, gate.Task));
        var seen = new List<string?>();
        // Each Changed handler reads the current value back; the lock guards the list because
        // handlers may run off the test thread.
        preferences.Changed += (userId, slot) => { lock (seen) seen.Add(preferences.Get(userId, slot)); };

        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new TestDispatcherSynchronizationContext());
        try
        {
            // Starts alice's first load, which stalls at the gate; the Set that follows therefore
            // lands before the stored "light" arrives.
            preferences.Get("alice", Theme);
            preferences.Set("alice", Theme, "dark");
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        // Releasing the gate lets the stale load finish after the Set; the assertions require that
        // it neither replaces "dark" nor surfaces "light" through an event.
        gate.SetResult();
        await preferences.FlushPendingWritesAsync();

        Assert.Equal("dark", preferences.Get("alice", Theme));
        lock (seen) Assert.All(seen, value => Assert.Equal("dark", value));
    }

    [Fact]
    public async Task AgentDirectory_SavesListsGetsAndDeletesInTheUsersDatabase()
    {
        var fallback = new MemoryAgentDirectory();
        // The factory returns this test's fallback instance so the test can inspect it afterwards.
        await using var device = new Device(configure: services => services.AddSyncAgentDirectory(_ => fallback));
        var directory = device.Get<INextUIAgentDirectory>();
        var changes = 0;
        directory.Changed += () => changes++;

        // The id contains a dot; the row read back below is keyed "writer_v2" while its AgentId
        // keeps the dot.
        await directory.SaveAsync(new NextUIAgentDefinition { AgentId = "writer.v2" });
        await directory.SaveAsync(new NextUIAgentDefinition { AgentId = "critic" });
        await directory.SaveAsync(new NextUIAgentDefinition { AgentId = "planner" });
        await directory.DeleteAsync("critic");
        // The second delete hits an id that is already gone and is expected to complete without
        // throwing.
        await directory.DeleteAsync("critic");

        // The listing comes back ordered by agent id, so "planner" precedes "writer.v2" whatever
        // the save order was.
        Assert.Equal(["planner", "writer.v2"], (await directory.ListAsync()).Select(definition => definition.AgentId));
        Assert.Equal("writer.v2", (await directory.GetAsync("writer.v2"))!.AgentId);
        Assert.Null(await directory.GetAsync("critic"));
        var row = (await (await device.StoreAsync<SyncAgentDefinitionEntity>()).GetAsync("writer_v2"))!;
        Assert.Equal("writer.v2", row.AgentId);
        // Three saves and at least one delete raise Changed; ">=" leaves open whether the repeated
        // delete raises it too.
        Assert.True(changes >= 4);
        // With a user signed in, nothing reaches the fallback.
        Assert.Empty(fallback.Definitions);
    }

    [Fact]
    public async Task AgentDirectory_UsesTheFallbackSignedOut_AndSeedsFromItOnce()
    {
        var fallback = new MemoryAgentDirectory();
        await using var device = new Device(configure: services => services.AddSyncAgentDirectory(_ => fallback, seedFromFallback: true));
        var directory = device.Get<INextUIAgentDirectory>();
        // Signing out makes the directory route the next save to the fallback.
        device.User.UserId = null;

        await directory.SaveAsync(new NextUIAgentDefinition { AgentId = "shared", ScopeId = "device" });
        device.User.UserId = "alice";
        // The first listing after sign-in seeds the user's database with the fallback's single
        // definition.
        var seeded = Assert.Single(await directory.ListAsync());
        await directory.DeleteAsync("shared");

        // The delete removed only the user's seeded copy; the fallback still holds "shared".
        Assert.Equal(["shared"], fallback.Definitions.Keys);
        // The copy is stored as installation-scoped with no ScopeId, even though the fallback's
        // definition carried ScopeId "device".
        Assert.Equal((NextUIAgentDefinitionScope.Installation, null), (seeded.Scope, seeded.ScopeId));
        // An empty listing after the delete shows that seeding ran once and did not copy "shared"
        // back in.
        Assert.Empty(await directory.ListAsync());
    }

    /// <summary>
    /// Holds no behavior; it only makes SynchronizationContext.Current non-null while installed.
    /// </summary>
    private sealed class TestDispatcherSynchronizationContext : SynchronizationContext;

    /// <summary>Holds the user's database back until the test opens the gate.</summary>
    private sealed class GatedAccessor(ISyncableDbContextAccessor inner, Task gate) : ISyncableDbContextAccessor
    {
        /// <summary>
        /// Passes straight through; only per-user lookups are held by the gate.
        /// </summary>
        public SyncableDbContext? TryGetCurrent() => inner.TryGetCurrent();

        public Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default) => inner.GetCurrentAsync(ct);

        public async Task<SyncableDbContext?> GetForUserAsync(string userId, CancellationToken ct = default)
        {
            // Waits for the test to open the gate before the inner accessor opens the user's
            // database.
            await gate;
            return await inner.GetForUserAsync(userId, ct);
        }
    }

    /// <summary>The directory a host hands in for use without a user database.</summary>
    private sealed class MemoryAgentDirectory : INextUIAgentDirectory
    {
        /// <summary>
        /// Public so tests can check what reached the fallback.
        /// </summary>
        public Dictionary<string, NextUIAgentDefinition> Definitions { get; } = [];

        public event Action? Changed;

        public ValueTask<IReadOnlyList<NextUIAgentDefinition>> ListAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<IReadOnlyList<NextUIAgentDefinition>>(Definitions.Values.ToList());

        public ValueTask<NextUIAgentDefinition?> GetAsync(string agentId, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(Definitions.GetValueOrDefault(agentId));

        public ValueTask SaveAsync(NextUIAgentDefinition definition, CancellationToken cancellationToken = default)
        {
            // Saving an existing id replaces its definition.
            Definitions[definition.AgentId] = definition;
            Changed?.Invoke();
            return ValueTask.CompletedTask;
        }

        public ValueTask DeleteAsync(string agentId, CancellationToken cancellationToken = default)
        {
            Definitions.Remove(agentId);
            return ValueTask.CompletedTask;
        }
    }
}
