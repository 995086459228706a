/*
 * Registers SQLite-backed app and per-user data stores with dependency injection. The app database
 * path is the explicit argument if given, else IAppDataPath, else IUserDataPath, else a NextUI
 * folder under local application data. Creating the app store starts its background
 * initialization, followed by the legacy app-storage migration. Per-user stores come from a
 * factory that caches one store per user id.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NextUI.Core.IO;
using NextUI.Core.Storage;
using SQLite;

namespace NextUI.Sync.Storage;

public static class DataStoreServiceCollectionExtensions
{
    public static IServiceCollection AddNextUIAppDataStore(this IServiceCollection services, string? dbPath = null)
    {
        // TryAddSingleton leaves an existing IAppDataStore registration untouched. The factory
        // runs on first resolution, not at registration.
        services.TryAddSingleton<IAppDataStore>(sp =>
        {
            var resolvedDbPath = dbPath ?? ResolveAppDbPath(sp);
            var appDataRoot = ResolveAppDataRoot(sp, resolvedDbPath);
            var store = new SqliteDataStore(resolvedDbPath);

            // Initialization is started but not awaited. The store's Connection and accessors
            // block on this task, so the migration finishes before their first use.
            store.BeginInitialize(async (SQLiteAsyncConnection conn) =>
            {
                await DataStoreMigration.MigrateAppStorageAsync(conn, appDataRoot);
            });

            return store;
        });
        return services;
    }

    public static IServiceCollection AddNextUIUserDataStore(this IServiceCollection services)
    {
        services.TryAddSingleton<IUserDataStoreFactory, UserDataStoreFactory>();
        return services;
    }

    static string ResolveAppDbPath(IServiceProvider sp)
    {
        var appDataPath = sp.GetService<IAppDataPath>();
        if (appDataPath is not null)
            return appDataPath.AppDatabase;

        var userDataPath = sp.GetService<IUserDataPath>();
        if (userDataPath is not null)
            return Path.Combine(userDataPath.AppDataRoot, "app.db");

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NextUI", "app.db");
    }

    /// <summary>
    /// Uses the same provider order as ResolveAppDbPath. With neither provider, the legacy file is
    /// looked for beside the app database; for example, /data/app.db gives /data.
    /// </summary>
    static string ResolveAppDataRoot(IServiceProvider sp, string appDbPath)
    {
        var appDataPath = sp.GetService<IAppDataPath>();
        if (appDataPath is not null)
            return appDataPath.AppDataRoot;

        var userDataPath = sp.GetService<IUserDataPath>();
        if (userDataPath is not null)
            return userDataPath.AppDataRoot;

        return Path.GetDirectoryName(appDbPath)
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NextUI");
    }
}

/// <summary>
/// Creates one SqliteDataStore per user id on first request, under a lock. Stores are never removed
/// here and are not initialized here.
/// </summary>
internal class UserDataStoreFactory : IUserDataStoreFactory
{
    private readonly IUserDataPath _userDataPath;
    private readonly System.Collections.Generic.Dictionary<string, SqliteDataStore> _stores = new();
    private readonly object _lock = new();

    public UserDataStoreFactory(IUserDataPath userDataPath) => _userDataPath = userDataPath;

    public SqliteDataStore Create(string userId)
    {
        lock (_lock)
        {
            if (_stores.TryGetValue(userId, out var existing))
                return existing;

            var store = new SqliteDataStore(_userDataPath.GetUserDatabase(userId));
            _stores[userId] = store;
            return store;
        }
    }
}
