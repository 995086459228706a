/*
 * Wires the sync subsystem into dependency injection. AddNextUISync builds one SyncOptions and
 * registers factories for the clock, HTTP transports, engine, change detector, log store and
 * status services, each resolved as a singleton on first use. Most registrations use TryAdd, so a
 * service registered before the call wins; SyncOptions and entity registrations use plain Add.
 * Entity and realtime-hint registrations are stored as singleton instances that the engine, change
 * detector and hint service collect with GetServices. Both HTTP transports look up the server URL
 * and access token through callbacks that open a fresh scope on each call and turn any failure
 * into null.
 */
using NextUI.Core;
using NextUI.Core.IO;
using NextUI.Core.Sync;
using NextUI.Sync.Clock;
using NextUI.Sync.Engine;
using NextUI.Sync.Services;
using NextUI.Sync.Storage;
using NextUI.Sync.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace NextUI.Sync;

    /// <summary>
    /// Extension methods for registering synchronization services with dependency injection.
    /// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Fallback used when the registered status service does not implement
    /// ISyncPendingStatusReporter; both methods do nothing beyond observing cancellation.
    /// </summary>
    private sealed class NoopSyncPendingStatusReporter : ISyncPendingStatusReporter
    {
        /// <summary>
        /// Holds no state, so one shared instance serves every resolution.
        /// </summary>
        public static readonly NoopSyncPendingStatusReporter Instance = new();

        public Task UpdateRemotePendingChangesAsync(SyncRemotePendingChanges remoteChanges, CancellationToken ct = default)
        {
            // Throws OperationCanceledException if the token is already cancelled; otherwise
            // completes synchronously.
            ct.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public Task RefreshPendingChangesAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Adds delta synchronization services to the service collection.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <param name="configure">Optional action to configure sync options.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddNextUISync(
        this IServiceCollection services,
        Action<SyncOptions>? configure = null)
    {
        // Options are built and configured at registration time, not at resolution, so the
        // configure delegate runs exactly once per call.
        var options = new SyncOptions();
        configure?.Invoke(options);

        // Plain AddSingleton: calling AddNextUISync twice adds a second SyncOptions, and
        // GetRequiredService then returns the last one registered.
        services.AddSingleton(options);
        // TryAdd keeps a clock the host registered earlier; otherwise one clock is created on
        // first resolution and shared.
        services.TryAddSingleton<ISyncClock>(_ => HybridLogicalSyncClock.CreateRandom());

        services.TryAddSingleton<IUserPreferenceSyncStore, SyncUserPreferenceStore>();
        // Adds the preference entity registration only if no instance registration for that type
        // exists, so repeated calls do not add it twice; registrations made through a factory or
        // implementation type are not seen by this check.
        if (!services.Any(descriptor =>
                descriptor.ServiceType == typeof(SyncableEntityRegistration) &&
                descriptor.ImplementationInstance is SyncableEntityRegistration registration &&
                registration.EntityType == typeof(SyncUserPreferenceEntity)))
        {
            services.AddSingleton(new SyncableEntityRegistration(typeof(SyncUserPreferenceEntity)));
        }

        services.TryAddSingleton<ISyncTransport>(sp =>
        {
            // Uses the "NextUISync" named client when IHttpClientFactory is registered, otherwise
            // a plain new HttpClient.
            var httpClient = sp.GetService<IHttpClientFactory>()?.CreateClient("NextUISync") ?? new HttpClient();
            // May be null; the callbacks then resolve from the root provider.
            var scopeFactory = sp.GetService<IServiceScopeFactory>();
            var syncOptions = sp.GetRequiredService<SyncOptions>();
            return new HttpSyncTransport(
                httpClient,
                async cancellationToken =>
                {
                    try
                    {
                        // A new scope per call lets scoped services be used from this singleton;
                        // the scope is disposed when the callback returns.
                        using var scope = scopeFactory?.CreateScope();
                        var profileService = (scope?.ServiceProvider ?? sp).GetService<NextUI.Identity.ServerProfile.IServerProfileService>();
                        if (profileService == null)
                        {
                            return null;
                        }

                        var profile = await profileService.GetActiveProfileAsync().ConfigureAwait(false);
                        return profile?.DataServer?.Url;
                    }
                    catch
                    {
                        return null;
                    }
                },
                async cancellationToken =>
                {
                    try
                    {
                        using var scope = scopeFactory?.CreateScope();
                        var scopedProvider = scope?.ServiceProvider ?? sp;
                        var syncTokenProvider = scopedProvider.GetService<ISyncAccessTokenProvider>();
                        if (syncTokenProvider != null)
                        {
                            return await syncTokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                        }

                        var identityService = scopedProvider.GetService<NextUI.Identity.IIdentityService>();
                        if (identityService == null)
                        {
                            return null;
                        }

                        return await identityService.GetAccessTokenAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        return null;
                    }
                },
                cancellationToken => Task.FromResult(syncOptions.Namespace));
        });
        // Same URL and token lookup as the sync transport, but this transport takes no namespace
        // callback.
        services.TryAddSingleton<ISyncRealtimeHintTransport>(sp =>
        {
            // CreateClient never returns null, so with IHttpClientFactory registered the
            // "NextUISyncRealtime" client is used; without it both lookups yield null and a plain
            // HttpClient is created.
            var httpClient = sp.GetService<IHttpClientFactory>()?.CreateClient("NextUISyncRealtime")
                ?? sp.GetService<IHttpClientFactory>()?.CreateClient("NextUISync")
                ?? new HttpClient();
            var scopeFactory = sp.GetService<IServiceScopeFactory>();
            return new HttpSyncRealtimeHintTransport(
                httpClient,
                async cancellationToken =>
                {
                    try
                    {
                        using var scope = scopeFactory?.CreateScope();
                        var profileService = (scope?.ServiceProvider ?? sp).GetService<NextUI.Identity.ServerProfile.IServerProfileService>();
                        if (profileService == null)
                        {
                            return null;
                        }

                        var profile = await profileService.GetActiveProfileAsync().ConfigureAwait(false);
                        return profile?.DataServer?.Url;
                    }
                    catch
                    {
                        return null;
                    }
                },
                async cancellationToken =>
                {
                    try
                    {
                        using var scope = scopeFactory?.CreateScope();
                        var scopedProvider = scope?.ServiceProvider ?? sp;
                        var syncTokenProvider = scopedProvider.GetService<ISyncAccessTokenProvider>();
                        if (syncTokenProvider != null)
                        {
                            return await syncTokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                        }

                        var identityService = scopedProvider.GetService<NextUI.Identity.IIdentityService>();
                        if (identityService == null)
                        {
                            return null;
                        }

                        return await identityService.GetAccessTokenAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        return null;
                    }
                });
        });
        // Receives every SyncableEntityRegistration present when the engine is first resolved,
        // including the preference entity added above.
        services.TryAddSingleton<ISyncEngine>(sp =>
        {
            var accessor = sp.GetRequiredService<ISyncableDbContextAccessor>();
            var transport = sp.GetRequiredService<ISyncTransport>();
            var syncOptions = sp.GetRequiredService<SyncOptions>();
            var registrations = sp.GetServices<SyncableEntityRegistration>();
            // Prefer ISyncUserIdProvider, fall back to ICurrentUserProvider
            var syncUserIdProvider = sp.GetService<ISyncUserIdProvider>();
            var userProvider = sp.GetService<ICurrentUserProvider>();
            return new SyncEngine(
                accessor,
                transport,
                () => syncUserIdProvider?.SyncUserId ?? userProvider?.UserId,
                syncOptions,
                registrations);
        });
        // Places the log in IAppDataPath's sync-log database when that service is registered;
        // otherwise in sync-log.db under IUserDataPath's root, or under a NextUI folder in local
        // application data.
        services.TryAddSingleton<SyncLogStore>(sp =>
        {
            var appDataPath = sp.GetService<IAppDataPath>();
            if (appDataPath != null)
            {
                // Creates the app-data root so the directory exists before the store is
                // constructed.
                Directory.CreateDirectory(appDataPath.AppDataRoot);
                var syncOptions = sp.GetRequiredService<SyncOptions>();
                var store = new SyncLogStore(appDataPath.SyncLogDatabase, syncOptions.MaxSyncLogEntries);
                // Initialization is started here, before the store is returned, so every consumer
                // receives a store whose initialization has already begun.
                store.BeginInitialize();
                return store;
            }

            var root = sp.GetService<IUserDataPath>()?.AppDataRoot
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NextUI");
            Directory.CreateDirectory(root);
            var dbPath = Path.Combine(root, "sync-log.db");
            var fallbackOptions = sp.GetRequiredService<SyncOptions>();
            var fallbackStore = new SyncLogStore(dbPath, fallbackOptions.MaxSyncLogEntries);
            fallbackStore.BeginInitialize();
            return fallbackStore;
        });
        // The context is resolved from the root provider on the first access of the Lazy, not when
        // the accessor is built, and that value is then reused.
        services.TryAddSingleton<ISyncableDbContextAccessor>(sp =>
            new FixedSyncableDbContextAccessor(new Lazy<SyncableDbContext>(() => sp.GetService<SyncableDbContext>()!)));
        // Built from the same accessor, transport, options and entity registrations as the engine,
        // so both work over one entity set.
        services.TryAddSingleton<ISyncChangeDetector>(sp =>
        {
            var accessor = sp.GetRequiredService<ISyncableDbContextAccessor>();
            var transport = sp.GetRequiredService<ISyncTransport>();
            var syncOptions = sp.GetRequiredService<SyncOptions>();
            var registrations = sp.GetServices<SyncableEntityRegistration>();
            return new SyncChangeDetector(accessor, transport, syncOptions, registrations);
        });
        // ICurrentUserProvider is required here, so resolving the status service throws when none
        // is registered, unlike the engine where it is optional; the preference flush is passed
        // only when the registered preference store also implements IUserPreferenceSyncFlush, and
        // is null otherwise.
        services.TryAddSingleton<ISyncStatusService>(sp =>
        {
            var orchestrator = sp.GetRequiredService<ISyncEngine>();
            var userProvider = sp.GetRequiredService<ICurrentUserProvider>();
            var loggingService = sp.GetService<SyncLogStore>();
            var accessor = sp.GetService<ISyncableDbContextAccessor>();
            var preferenceFlush = sp.GetService<IUserPreferenceSyncStore>() as IUserPreferenceSyncFlush;
            return new SyncStatusService(orchestrator, userProvider, loggingService, accessor, preferenceFlush);
        });
        // When the status service also implements the reporter interface, both interfaces resolve
        // to that one instance; otherwise the no-op reporter is used.
        services.TryAddSingleton<ISyncPendingStatusReporter>(sp =>
            sp.GetRequiredService<ISyncStatusService>() as ISyncPendingStatusReporter
            ?? NoopSyncPendingStatusReporter.Instance);
        // Takes every SyncRealtimeHintRegistration; both user providers are optional and passed as
        // null when absent.
        services.TryAddSingleton<ISyncRealtimeHintService>(sp =>
            new SyncRealtimeHintService(
                sp.GetRequiredService<ISyncRealtimeHintTransport>(),
                sp.GetRequiredService<ISyncEngine>(),
                sp.GetRequiredService<SyncOptions>(),
                sp.GetServices<SyncRealtimeHintRegistration>(),
                sp.GetService<ICurrentUserProvider>(),
                sp.GetService<ISyncUserIdProvider>()));

        return services;
    }

    /// <summary>
    /// Registers an entity type for synchronization.
    /// </summary>
    /// <typeparam name="T">The entity type to register.</typeparam>
    /// <param name="services">The service collection to register the entity with.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddSyncableEntity<T>(this IServiceCollection services)
        where T : SyncableEntity, new()
    {
        // The null literal binds to the string? overload, so both entry points share its
        // validation and registration.
        return services.AddSyncableEntity<T>(null);
    }

    /// <summary>
    /// Registers an entity type for synchronization under a custom namespace.
    /// </summary>
    /// <typeparam name="T">The entity type to register.</typeparam>
    /// <param name="services">The service collection to register the entity with.</param>
    /// <param name="syncNamespace">Optional namespace override. Null uses <see cref="SyncOptions.Namespace"/> at sync time.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddSyncableEntity<T>(this IServiceCollection services, string? syncNamespace)
        where T : SyncableEntity, new()
    {
        // Validation runs at registration time, before any service provider is built.
        SyncContractValidator.ValidateEntityType<T>();
        // No duplicate check here: calling this twice for the same type adds two registrations.
        services.AddSingleton(new SyncableEntityRegistration(typeof(T), syncNamespace));
        return services;
    }

    /// <summary>
    /// Registers a server table to be scanned for realtime cursor hints.
    /// </summary>
    /// <param name="services">The service collection to register the hint table with.</param>
    /// <param name="tableName">The server table name to query for cursor hints.</param>
    /// <param name="syncNamespace">Optional namespace override. Null queries all namespaces.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddSyncRealtimeHintTable(
        this IServiceCollection services,
        string tableName,
        string? syncNamespace = null)
    {
        // Rejects whitespace-only names as well as null and empty ones.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new ArgumentException("Realtime hint table name is required.", nameof(tableName));
        }

        // Skips the add when an instance registration with the same table and namespace exists;
        // comparison is ordinal, so "Items" and "items" are distinct, and a null namespace matches
        // only null, not an empty string.
        if (!services.Any(descriptor =>
                descriptor.ServiceType == typeof(SyncRealtimeHintRegistration) &&
                descriptor.ImplementationInstance is SyncRealtimeHintRegistration registration &&
                string.Equals(registration.TableName, tableName, StringComparison.Ordinal) &&
                string.Equals(registration.Namespace, syncNamespace, StringComparison.Ordinal)))
        {
            services.AddSingleton(new SyncRealtimeHintRegistration(tableName, syncNamespace));
        }

        return services;
    }
}
