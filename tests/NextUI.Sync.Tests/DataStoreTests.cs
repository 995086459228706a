/*
 * Covers the SQLite-backed stores: the app-wide key-value store, SqliteDataStore table
 * registration and its after-initialize callback, and the per-user store factory. For the app-wide
 * store the tests check namespaces, raw strings versus JSON for typed values, and migration of a
 * legacy app-storage.db. Every test opens its stores under a folder from Device.TempFolder.
 */
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.IO;
using NextUI.Core.Storage;
using NextUI.Sync.Storage;
using SQLite;

namespace NextUI.Sync.Tests;

public class DataStoreTests
{
    [Fact]
    public async Task AppDataStore_KeepsNamespacesApart_StringsRawAndTypedValuesAsJson()
    {
        await using var services = AppServices(new AppPaths(Device.TempFolder()));
        var store = services.GetRequiredService<IAppDataStore>();
        var core = store.GetKeyValue("core");
        var other = store.GetKeyValue("other");

        core.Set("name", "plain text");
        core.Set("size", new Size(3, 4));
        await core.SetAsync("count", 7);
        await other.SetAsync("name", "elsewhere");

        Assert.Equal("plain text", core.Get<string>("name"));
        Assert.Equal("{\"Width\":3,\"Height\":4}", core.Get("size"));
        Assert.Equal(new Size(3, 4), await core.GetAsync<Size>("size"));
        Assert.Equal(7, core.Get<int>("count"));
        Assert.Equal("elsewhere", await other.GetAsync("name"));
        core.Remove("name");
        await core.RemoveAsync("count");
        Assert.Equal(["size"], core.GetKeys());
        Assert.Null(await core.GetAsync("name"));
    }

    [Fact]
    public async Task AppDataStore_MigratesLegacyAppStorageWithoutOverwritingNewerValues()
    {
        var paths = new AppPaths(Device.TempFolder());
        // The first provider writes a newer "theme" and is disposed before the legacy file exists,
        // so the later migration meets a key that is already set.
        await using (var first = AppServices(paths))
            first.GetRequiredService<IAppDataStore>().GetKeyValue("core").Set("theme", "newer");
        // The legacy file sits in AppDataRoot. Its preferences rows must land in the "core"
        // namespace and its identity_storage rows in "identity", keys already present must win,
        // and a ".migrated" file must exist afterwards.
        var legacyPath = Path.Combine(paths.AppDataRoot, "app-storage.db");
        using (var legacy = new SQLiteConnection(legacyPath))
        {
            legacy.Execute("CREATE TABLE preferences (key TEXT, value TEXT)");
            legacy.Execute("CREATE TABLE identity_storage (key TEXT, value TEXT)");
            legacy.Execute("INSERT INTO preferences VALUES ('theme', 'legacy'), ('language', 'fr')");
            legacy.Execute("INSERT INTO identity_storage VALUES ('account', 'a-1')");
        }

        // A second provider over the same paths is where the migration has to run, by the time the
        // store is resolved.
        await using var services = AppServices(paths);
        var store = services.GetRequiredService<IAppDataStore>();

        Assert.Equal("newer", store.GetKeyValue("core").Get("theme"));
        Assert.Equal("fr", store.GetKeyValue("core").Get("language"));
        Assert.Equal("a-1", store.GetKeyValue("identity").Get("account"));
        Assert.True(File.Exists(legacyPath + ".migrated"));
    }

    [Fact]
    public async Task SqliteDataStore_GivesStoresForTablesRegisteredBeforeInitialization()
    {
        await using var store = new SqliteDataStore(Path.Combine(Device.TempFolder(), "data.db"));
        // The table is registered before InitializeAsync and is listed as "core_Note", the
        // namespace then the type name. Registering after initialization must throw
        // InvalidOperationException.
        store.RegisterTable<Note>("core");
        await store.InitializeAsync();
        var notes = store.GetStore<Note>();

        await notes.SaveAsync(new Note { Id = "n1", Title = "kept" });

        Assert.Equal("kept", (await notes.GetAsync("n1"))!.Title);
        Assert.Equal("core_Note", Assert.Single(store.Registrations).FullName);
        Assert.Throws<InvalidOperationException>(() => store.RegisterTable<LiveTask>("core"));
    }

    [Fact]
    public async Task SqliteDataStore_LetsTheAfterInitializeCallbackUseTheStore()
    {
        await using var store = new SqliteDataStore(Path.Combine(Device.TempFolder(), "data.db"));

        // The callback writes through the store it is initializing, so the store must already be
        // usable inside it. The 10-second WhenAny turns a hang into a failed assertion.
        var initialized = store.BeginInitialize(_ => store.GetKeyValue("core").SetAsync("seeded", "yes"));

        Assert.Same(initialized, await Task.WhenAny(initialized, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Equal("yes", store.GetKeyValue("core").Get("seeded"));
    }

    [Fact]
    public async Task UserDataStoreFactory_GivesOneStorePerUserOnTheirDatabase()
    {
        var paths = new AppPaths(Device.TempFolder());
        await using var services = new ServiceCollection()
            .AddSingleton<IUserDataPath>(paths)
            .AddNextUIUserDataStore()
            .BuildServiceProvider();
        var factory = services.GetRequiredService<IUserDataStoreFactory>();

        // Create must hand back the same store for a repeated user id and a different one for
        // another id. InitializeAsync creates the file at the path IUserDataPath gives for that
        // user.
        var alice = factory.Create("alice");
        await alice.InitializeAsync();

        Assert.Same(alice, factory.Create("alice"));
        Assert.NotSame(alice, factory.Create("bob"));
        Assert.True(File.Exists(paths.GetUserDatabase("alice")));
    }

    private static ServiceProvider AppServices(IAppDataPath paths) =>
        new ServiceCollection().AddSingleton(paths).AddNextUIAppDataStore().BuildServiceProvider();

    private sealed record Size(int Width, int Height);
}
