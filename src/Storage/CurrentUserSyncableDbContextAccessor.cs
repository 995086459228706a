/*
 * Hands out one SyncableDbContext per user id. The id comes from the sync user id provider when it
 * gives a non-blank value, and from the current user provider otherwise. A context is built on its
 * first request: it is pointed at that user's path, each distinct registered entity type is
 * registered on it by reflection, and it is initialized before being returned. The creation task
 * for each user is cached, so concurrent requests for one user share a single creation.
 * TryGetCurrent returns only contexts whose creation has already finished, and disposal closes
 * only those.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NextUI.Core.IO;
using NextUI.Core.Sync;

namespace NextUI.Sync.Storage;

public sealed class CurrentUserSyncableDbContextAccessor : ISyncableDbContextAccessor, IAsyncDisposable
{
    /// <summary>
    /// Keys use ordinal comparison, so ids differing only in case get separate contexts. GetOrAdd
    /// may build more than one Lazy in a race, but only the stored one is ever read, so
    /// CreateContextAsync runs once per user.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<SyncableDbContext>>> _contexts =
        new(StringComparer.Ordinal);

    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ISyncUserIdProvider? _syncUserIdProvider;
    private readonly IUserPathFactory _userPathFactory;
    private readonly ISyncClock? _syncClock;
    private readonly IReadOnlyList<Type> _entityTypes;

    public CurrentUserSyncableDbContextAccessor(
        ICurrentUserProvider currentUserProvider,
        IUserPathFactory userPathFactory,
        IEnumerable<SyncableEntityRegistration> entityRegistrations,
        ISyncUserIdProvider? syncUserIdProvider = null,
        ISyncClock? syncClock = null)
    {
        _currentUserProvider = currentUserProvider ?? throw new ArgumentNullException(nameof(currentUserProvider));
        _syncUserIdProvider = syncUserIdProvider;
        _userPathFactory = userPathFactory ?? throw new ArgumentNullException(nameof(userPathFactory));
        _syncClock = syncClock;
        _entityTypes = entityRegistrations?
            .Select(x => x.EntityType)
            .Distinct()
            .ToArray() ?? throw new ArgumentNullException(nameof(entityRegistrations));
    }

    public SyncableDbContext? TryGetCurrent()
    {
        var userId = GetEffectiveUserId();
        if (string.IsNullOrWhiteSpace(userId))
            return null;

        // Never starts creation. It returns null when the user has no entry, when creation was
        // never triggered, or when the task is still running or has faulted.
        return _contexts.TryGetValue(userId, out var lazy) && lazy.IsValueCreated
            ? lazy.Value.IsCompletedSuccessfully ? lazy.Value.Result : null
            : null;
    }

    public async Task<SyncableDbContext> GetCurrentAsync(CancellationToken ct = default)
    {
        var userId = GetEffectiveUserId();
        if (string.IsNullOrWhiteSpace(userId))
            return null!;

        return await GetForUserAsync(userId, ct).ConfigureAwait(false);
    }

    public async Task<SyncableDbContext> GetForUserAsync(string userId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var context = await _contexts.GetOrAdd(
            userId,
            static (id, state) => new Lazy<Task<SyncableDbContext>>(
                () => state.CreateContextAsync(id),
                LazyThreadSafetyMode.ExecutionAndPublication),
            this).Value.ConfigureAwait(false);
        // The creation task is shared and gets no token, so cancellation only takes effect here,
        // after it completes. A faulted task stays cached, so later calls for the same user
        // rethrow that failure.
        ct.ThrowIfCancellationRequested();

        return context;
    }

    private async Task<SyncableDbContext> CreateContextAsync(string userId)
    {
        var context = new SyncableDbContext(_userPathFactory.ForUser(userId), _syncClock);
        foreach (var entityType in _entityTypes)
            RegisterEntity(context, entityType);
        await context.InitializeAsync().ConfigureAwait(false);
        return context;
    }

    private static void RegisterEntity(SyncableDbContext context, Type entityType)
    {
        // Entity types are known here only as Type values, so the generic RegisterEntity is closed
        // over each one at runtime.
        var method = typeof(SyncableDbContext)
            .GetMethod(
                nameof(SyncableDbContext.RegisterEntity),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)!
            .MakeGenericMethod(entityType);

        method.Invoke(context, null);
    }

    private string? GetEffectiveUserId()
    {
        // The sync id wins when non-blank. For example, a sync id "a" and a current user "b"
        // resolve to "a".
        var syncUserId = _syncUserIdProvider?.SyncUserId;
        if (!string.IsNullOrWhiteSpace(syncUserId))
            return syncUserId;

        return _currentUserProvider.UserId;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var lazy in _contexts.Values)
        {
            // Skips entries that were never started, are still pending, or faulted. A running
            // creation is not awaited, so its context is not disposed here.
            if (!lazy.IsValueCreated)
                continue;

            var task = lazy.Value;
            if (task.IsCompletedSuccessfully)
                await task.Result.DisposeAsync().ConfigureAwait(false);
        }
    }
}
