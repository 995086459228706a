/*
 * Builds the fixtures the sync tests share: two syncable entity types, fixed user, path and
 * server-profile providers, and a Device that wires them into its own service container and temp
 * folder. A Device registers the current-user context accessor before calling AddNextUISync, then
 * applies caller overrides last, so a test can replace any registration or sync option.
 * StandInServer starts the data server app on a free loopback port and exposes its bound address
 * for a Device's server URL. Eventually polls an asynchronous condition so tests can wait for
 * background sync effects without fixed sleeps.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.IO;
using NextUI.Core.Sync;
using NextUI.DataServer;
using NextUI.Identity.ServerProfile;
using NextUI.Sync.Engine;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Tests;

[Syncable("notes")]
public sealed class Note : SyncableEntity
{
    public string Title { get; set; } = "";
    public int Stars { get; set; }
}

[Syncable("liveTasks", Strategy = SyncStrategy.Realtime)]
public sealed class LiveTask : SyncableEntity
{
    public string Text { get; set; } = "";
}

/// <summary>
/// Defaults describe a signed-in, online user "alice" with a server configured; tests flip the
/// settable properties to reach guest, offline or local-mode paths.
/// </summary>
public sealed class TestUser : ICurrentUserProvider
{
    public string? UserId { get; set; } = "alice";
    public bool IsGuest { get; set; }
    public bool IsAuthenticated { get; set; } = true;
    public bool HasServerConfigured { get; set; } = true;
    public bool IsLocalMode { get; set; }
    public bool IsNetworkAvailable { get; set; } = true;
}

public sealed record UserFolders(string Root) : IUserPathFactory
{
    /// <summary>
    /// Gives the context accessor a per-user database at Root/users/{userId}/user.db, so each user
    /// of one device gets a separate file under the device folder.
    /// </summary>
    public string ForUser(string userId) => Path.Combine(Root, "users", userId, "user.db");
}

public sealed record AppPaths(string AppDataRoot) : IAppDataPath, IUserDataPath
{
    public string AppDatabase => Path.Combine(AppDataRoot, "app.db");
    public string SyncLogDatabase => Path.Combine(AppDataRoot, "sync-log.db");
    public string GetUserDatabase(string userId) => Path.Combine(AppDataRoot, "users", userId, "data.db");
}

public sealed record Profile(string? Url) : IServerProfileService
{
    public Task<ServerProfileInfo?> GetActiveProfileAsync() =>
        Task.FromResult(Url is null ? null : new ServerProfileInfo(new ServerEndpoint(Url)));
}

/// <summary>One device's container, joined as a host joins it, in a folder of its own.</summary>
public sealed class Device : IAsyncDisposable
{
    /// <summary>
    /// Folder and User come from property initializers, which run before this body, so both are
    /// ready to be captured by the registrations below.
    /// </summary>
    public Device(string? serverUrl = null, Action<IServiceCollection>? configure = null, Action<SyncOptions>? options = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<ICurrentUserProvider>(User);
        services.AddSingleton<IServerProfileService>(new Profile(serverUrl));
        services.AddSingleton<IAppDataPath>(new AppPaths(Folder));
        // The factory runs at first resolution, so it sees every SyncableEntityRegistration added
        // later, including those added through configure.
        services.AddSingleton<ISyncableDbContextAccessor>(sp => new CurrentUserSyncableDbContextAccessor(
            User,
            new UserFolders(Folder),
            sp.GetServices<SyncableEntityRegistration>(),
            syncClock: sp.GetRequiredService<ISyncClock>()));
        services.AddNextUISync(syncOptions =>
        {
            // Set before the caller's options run, so a test can still turn the internal timer
            // back on.
            syncOptions.UseInternalAutoSyncTimer = false;
            options?.Invoke(syncOptions);
        });
        services.AddSyncableEntity<Note>();
        // Runs after the defaults; with the container's last-registration-wins rule for single
        // services, a test's registrations replace the ones above.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public string Folder { get; } = TempFolder();
    public TestUser User { get; } = new();
    public ServiceProvider Services { get; }
    public ISyncEngine Engine => Get<ISyncEngine>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// The null-forgiving operator only silences the compiler; if no context is returned, the
    /// failure shows up at the first member access, such as GetStore in StoreAsync.
    /// </summary>
    public async Task<SyncableDbContext> ContextAsync() =>
        (await Get<ISyncableDbContextAccessor>().GetCurrentAsync())!;

    public async Task<SyncableStore<T>> StoreAsync<T>() where T : SyncableEntity, new() =>
        (await ContextAsync()).GetStore<T>();

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed before the folder is deleted, so the services it owns are shut
        // down before their files are removed.
        await Services.DisposeAsync();
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, recursive: true);
    }

    /// <summary>
    /// Format "N" gives 32 hex digits without dashes, so every call yields a fresh folder under the
    /// shared nextui-sync-tests directory.
    /// </summary>
    public static string TempFolder() =>
        Path.Combine(Path.GetTempPath(), "nextui-sync-tests", Guid.NewGuid().ToString("N"));
}

/// <summary>The data server stand-in, on a free loopback port for one test.</summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServer(WebApplication app) => _app = app;

    /// <summary>
    /// Port 0 lets the system pick a free port; the first entry of Urls is read after StartAsync
    /// has bound it.
    /// </summary>
    public string Url => _app.Urls.First();

    public static async Task<StandInServer> StartAsync()
    {
        var app = DataServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StandInServer(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public static class Eventually
{
    /// <summary>Polls until the condition holds or ten seconds pass.</summary>
    public static async Task TrueAsync(Func<Task<bool>> condition)
    {
        // The deadline is checked only after a failed poll, so a condition that holds at once
        // never touches it; at 50 ms between polls, ten seconds allow roughly 200 attempts.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition did not hold in time.");
            await Task.Delay(50);
        }
    }
}
