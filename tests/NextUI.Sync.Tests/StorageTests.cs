/*
 * Checks the per-entity store and its surroundings. Saves are tracked as pending rows, deletes are
 * soft, and MarkSynced only clears a row whose version still matches. Remote rows apply by newest
 * SyncVersion, also when local saves to the same ids interleave. The serializer produces a JSON
 * row that carries an entity, tombstone included, into another database. The accessor keeps one
 * database per effective user and migrates a legacy sync.db. Shifted builds versions a given
 * number of ticks apart.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;
using SQLite;

namespace NextUI.Sync.Tests;

public class StorageTests
{
    [Fact]
    public async Task Store_SavesGetsQueriesAndSoftDeletes_KeepingRowsPending()
    {
        await using var device = new Device();
        var context = await device.ContextAsync();
        var store = context.GetStore<Note>();
        var changes = 0;
        // Counts context-level change notifications, one per save or delete, as asserted below.
        context.Changed += () => changes++;
        var first = new Note { Title = "first", Stars = 1 };
        var second = new Note { Title = "second", Stars = 5 };

        await store.SaveAsync(first);
        await store.SaveAsync(second);
        // A delete is soft: the row stays readable, is flagged IsDeleted and remains pending so
        // the deletion can be pushed.
        await store.DeleteAsync(first.Id);

        Assert.Equal("second", (await store.GetAsync(second.Id))!.Title);
        Assert.Equal([second.Id], (await store.QueryAsync(note => note.Stars > 2)).Select(note => note.Id));
        var deleted = (await store.GetAsync(first.Id))!;
        Assert.True(deleted.IsDeleted);
        Assert.Equal(SyncState.Pending, deleted.SyncState);
        // Both rows count as pending, the soft-deleted one included.
        Assert.Equal(2, (await store.GetPendingChangesAsync()).Count);
        Assert.Equal(2, await store.GetPendingCountAsync());
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task MarkSynced_TakesOnlyThePushedVersion_AndMarkAllOutOfSyncMakesRowsPendingAgain()
    {
        await using var device = new Device();
        var store = await device.StoreAsync<Note>();
        var note = new Note { Title = "draft" };
        await store.SaveAsync(note);
        // SaveAsync stamps a new SyncVersion onto the object, so this captures the version that a
        // push would have sent.
        var pushedVersion = note.SyncVersion;
        note.Title = "written during the push";
        await store.SaveAsync(note);

        // The row was saved again after this version was taken, so marking only the older version
        // keeps it pending.
        await store.MarkSyncedAsync([KeyValuePair.Create(note.Id, pushedVersion)]);
        Assert.Equal(SyncState.Pending, (await store.GetAsync(note.Id))!.SyncState);

        await store.MarkSyncedAsync([KeyValuePair.Create(note.Id, note.SyncVersion)]);
        Assert.Equal(SyncState.Synced, (await store.GetAsync(note.Id))!.SyncState);
        Assert.Equal(0, await store.GetPendingCountAsync());

        // Returns how many rows it made pending again: the single note.
        Assert.Equal(1, await store.MarkAllOutOfSyncAsync());
        Assert.Equal(SyncState.Pending, (await store.GetAsync(note.Id))!.SyncState);
    }

    [Fact]
    public async Task ApplyRemoteChanges_KeepsTheNewerVersion()
    {
        await using var device = new Device();
        var store = await device.StoreAsync<Note>();
        var local = new Note { Title = "local" };
        await store.SaveAsync(local);
        // Same id, one tick older than the local version, so the remote row is ignored.
        var older = new Note { Id = local.Id, Title = "older", SyncVersion = Shifted(local.SyncVersion, -1) };
        // An id unknown locally is inserted and stored as Synced.
        var unknown = new Note { Title = "new row", SyncVersion = local.SyncVersion };

        await store.ApplyRemoteChangesAsync(new ChangeSet<Note> { Items = [older, unknown] });

        Assert.Equal("local", (await store.GetAsync(local.Id))!.Title);
        Assert.Equal(SyncState.Synced, (await store.GetAsync(unknown.Id))!.SyncState);

        var newer = new Note { Id = local.Id, Title = "newer", SyncVersion = Shifted(local.SyncVersion, 1) };
        await store.ApplyRemoteChangesAsync(new ChangeSet<Note> { Items = [newer] });
        var applied = (await store.GetAsync(local.Id))!;
        Assert.Equal(("newer", SyncState.Synced), (applied.Title, applied.SyncState));
        // The clock moved past the remote version, so the next local write wins over it.
        await store.SaveAsync(applied);
        Assert.True(applied.SyncVersion.CompareTo(newer.SyncVersion) > 0);
    }

    [Fact]
    public async Task ApplyRemoteChanges_NeverOverwritesALocalSaveOfTheSameIdMadeMeanwhile()
    {
        await using var device = new Device();
        var store = await device.StoreAsync<Note>();
        // An hour old, so every remote version is older than any local save made during the test.
        var hourAgo = new SyncVersion(DateTime.UtcNow.AddHours(-1).Ticks, 0, 1);
        var remote = Enumerable.Range(0, 100).Select(i => new Note { Id = $"n{i}", Title = "remote", SyncVersion = hourAgo }).ToList();

        // The saves queue on the store's lock while the remote rows go in, so they take turns.
        var applying = store.ApplyRemoteChangesAsync(new ChangeSet<Note> { Items = remote });
        foreach (var row in remote)
            await store.SaveAsync(new Note { Id = row.Id, Title = "local" });
        await applying;

        // Every row keeps its local title whichever got the lock first, because the local versions
        // are newer.
        Assert.All(await store.QueryAsync(), note => Assert.Equal("local", note.Title));
    }

    [Fact]
    public async Task Serializer_CarriesARowIntoAnotherDatabaseUnchanged()
    {
        await using var deviceA = new Device();
        await using var deviceB = new Device();
        var storeA = await deviceA.StoreAsync<Note>();
        var note = new Note { Title = "tombstone", Stars = 3 };
        await storeA.SaveAsync(note);
        await storeA.DeleteAsync(note.Id);
        var sent = (await storeA.GetAsync(note.Id))!;

        // The JSON row puts the entity's own fields under "data" in declaration order and the Id
        // under "rowId".
        var row = SyncableSerializer.ToJsonObject(sent);
        var storeB = await deviceB.StoreAsync<Note>();
        await storeB.ApplyRemoteChangesAsync(new ChangeSet<Note> { Items = [SyncableSerializer.FromJsonObject<Note>(row)] });

        Assert.Equal("notes", SyncableSerializer.GetTableName(typeof(Note)));
        Assert.Equal(["title", "stars"], ((System.Text.Json.Nodes.JsonObject)row["data"]!).Select(p => p.Key));
        Assert.Equal(note.Id, row["rowId"]!.GetValue<string>());
        var received = (await storeB.GetAsync(note.Id))!;
        // Title, stars, version, deletion time and the tombstone flag all arrive unchanged on
        // device B.
        Assert.Equal(
            (sent.Title, sent.Stars, sent.SyncVersion, sent.SyncDeletedAt, true),
            (received.Title, received.Stars, received.SyncVersion, received.SyncDeletedAt, received.IsDeleted));
    }

    [Fact]
    public async Task Accessor_GivesEachEffectiveUserADatabaseOfTheirOwn()
    {
        await using var device = new Device();
        var accessor = device.Get<ISyncableDbContextAccessor>();
        // The device starts with alice as its user.
        var alice = (await accessor.GetCurrentAsync())!;
        await alice.GetStore<Note>().SaveAsync(new Note { Title = "alice's" });

        device.User.UserId = "bob";
        var bob = (await accessor.GetCurrentAsync())!;

        Assert.NotSame(alice, bob);
        // Asking again for alice's database returns the same open instance instead of a new one.
        Assert.Same(alice, await accessor.GetForUserAsync("alice"));
        Assert.Same(bob, accessor.TryGetCurrent());
        Assert.Empty(await bob.GetStore<Note>().QueryAsync());
        // Each user's database file is users/<id>/user.db under the device folder.
        Assert.True(File.Exists(Path.Combine(device.Folder, "users", "bob", "user.db")));

        // The sync user id comes before the signed-in one.
        await using var bySyncId = new CurrentUserSyncableDbContextAccessor(
            device.User, new UserFolders(device.Folder), [new(typeof(Note))], new SyncUser("alice"));
        // The provider's sync id "alice" is chosen over the signed-in "bob", so this accessor sees
        // alice's one note.
        Assert.Single(await (await bySyncId.GetCurrentAsync()).GetStore<Note>().QueryAsync());

        device.User.UserId = null;
        // With no signed-in user there is no database, and the accessor returns null.
        Assert.Null(await accessor.GetCurrentAsync());
    }

    [Fact]
    public async Task InitializeAsync_CopiesInALegacySyncDbAndArchivesIt()
    {
        await using var device = new Device();
        // Opens the default user's context first, so the folder tree exists before carol's folder
        // is made.
        await device.ContextAsync();
        var userDir = Path.Combine(device.Folder, "users", "carol");
        Directory.CreateDirectory(userDir);
        var legacyPath = Path.Combine(userDir, "sync.db");
        // Writes a legacy sync.db with SQLite directly into carol's folder while carol is not yet
        // the active user.
        using (var legacy = new SQLiteConnection(legacyPath))
        {
            legacy.CreateTable<Note>();
            legacy.Insert(new Note { Id = "legacy-1", Title = "from sync.db" });
        }

        device.User.UserId = "carol";
        // Opening carol's store copies in the legacy rows and renames the old file with a
        // ".migrated" suffix.
        var store = await device.StoreAsync<Note>();

        Assert.Equal("from sync.db", (await store.GetAsync("legacy-1"))!.Title);
        Assert.False(File.Exists(legacyPath));
        Assert.True(File.Exists(legacyPath + ".migrated"));
    }

    /// <summary>
    /// Moves only the physical ticks and keeps the logical counter and node id.
    /// </summary>
    private static SyncVersion Shifted(SyncVersion version, long ticks) =>
        new(version.PhysicalTicksUtc + ticks, version.LogicalCounter, version.NodeId);

    /// <summary>
    /// Supplies a fixed sync user id through ISyncUserIdProvider.
    /// </summary>
    private sealed record SyncUser(string? SyncUserId) : ISyncUserIdProvider;
}
