/*
 * Keeps a per-user, in-memory cache of preference values in front of a syncable per-user store
 * that the db context accessor supplies, and reads and writes rows through that store. Get and Set
 * use the cache first; on a thread whose synchronization context looks like a UI one they queue
 * background loads or saves instead of blocking, and elsewhere they wait for the async work. Each
 * user's state holds the cache, one shared store task, the locks and the in-flight saves that
 * FlushPendingWritesAsync waits on. Changed is raised after the cache is updated, from background
 * loads and from the store's EntityChanged event.
 */
using System.Collections.Concurrent;
using System.Linq;
using NextUI.Core;

namespace NextUI.Sync.Storage;

public sealed class SyncUserPreferenceStore : IUserPreferenceSyncStore, IUserPreferenceSyncWarmup, IUserPreferenceSyncFlush
{
    private readonly ISyncableDbContextAccessor _dbContextAccessor;
    /// <summary>
    /// One UserStoreState per user id, created on first use; the shown code never removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, UserStoreState> _states =
        new(StringComparer.Ordinal);

    public SyncUserPreferenceStore(ISyncableDbContextAccessor dbContextAccessor)
    {
        _dbContextAccessor = dbContextAccessor ?? throw new ArgumentNullException(nameof(dbContextAccessor));
    }

    public event Action<string, UserPreferenceSyncSlot>? Changed;

    /// <summary>
    /// A cached entry whose Value is null counts as a hit, so a slot already known to have no row
    /// returns null without another read.
    /// </summary>
    public string? Get(string userId, UserPreferenceSyncSlot slot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        var state = GetState(userId);
        if (state.Cache.TryGetValue(slot.RecordId, out var cached))
            return cached.Value;

        // On a UI-like context a miss returns null at once; the queued load fills the cache and
        // may raise Changed, so callers can read again.
        if (ShouldAvoidBlockingCurrentThread())
        {
            QueueSlotLoad(userId, slot, state);
            return null;
        }

        // Returns null when the store has no row for the slot; an exception from the load reaches
        // the caller on this path.
        return LoadSlotAsync(userId, slot, state, notifyIfChanged: false)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult()?.Value;
    }

    public void Set(string userId, UserPreferenceSyncSlot slot, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        var state = GetState(userId);
        // The cache is written before the save so a following Get sees the new value even while
        // the save is still running.
        state.Cache[slot.RecordId] = SyncValueCacheEntry.FromValue(value);

        if (ShouldAvoidBlockingCurrentThread())
        {
            QueueSlotSave(userId, slot, value, state);
            return;
        }

        // Failures here reach the caller, while queued saves drop them.
        SaveSlotAsync(userId, slot, value, state, CancellationToken.None)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();
    }

    public Task PreloadUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var state = GetState(userId);
        return PreloadUserCoreAsync(userId, state, cancellationToken);
    }

    /// <summary>
    /// Loops because saves queued while a round is awaited are not in that round's snapshot; it
    /// returns only after a snapshot comes back empty. Cancellation is checked between rounds, not
    /// while awaiting.
    /// </summary>
    public async Task FlushPendingWritesAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var pending = _states.Values
                .SelectMany(state => state.GetPendingSaveSnapshot())
                .ToArray();
            if (pending.Length == 0)
                return;

            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }

    private async Task PreloadUserCoreAsync(
        string userId,
        UserStoreState state,
        CancellationToken cancellationToken)
    {
        // PreloadLock lets only one preload per user run at a time; Get, Set and the background
        // tasks do not take it.
        await state.PreloadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await GetStoreAsync(userId, state).ConfigureAwait(false);
            var entities = await store.QueryAsync().ConfigureAwait(false);
            foreach (var entity in entities)
            {
                var slot = BuildSlot(entity);
                // Overwrites whatever the cache holds for every row returned.
                state.Cache[slot.RecordId] = SyncValueCacheEntry.FromEntity(entity);
            }
        }
        finally
        {
            state.PreloadLock.Release();
        }
    }

    private UserStoreState GetState(string userId) =>
        _states.GetOrAdd(userId, _ => new UserStoreState());

    /// <summary>
    /// The store task is created once per user and shared; if it faults, the faulted task stays
    /// stored and every later call sees the same exception.
    /// </summary>
    private Task<SyncableStore<SyncUserPreferenceEntity>> GetStoreAsync(string userId, UserStoreState state) =>
        state.GetOrCreateStoreTask(() => ResolveStoreAsync(userId, state));

    private async Task<SyncableStore<SyncUserPreferenceEntity>> ResolveStoreAsync(string userId, UserStoreState state)
    {
        // Throws when the accessor yields no context for the user, which faults the shared store
        // task.
        var db = await _dbContextAccessor.GetForUserAsync(userId).ConfigureAwait(false)
                 ?? throw new InvalidOperationException($"No syncable user store is available for '{userId}'.");
        var store = db.GetStore<SyncUserPreferenceEntity>();
        EnsureSubscribed(userId, state, store);
        return store;
    }

    private async Task<SyncUserPreferenceEntity?> LoadSlotAsync(
        string userId,
        UserPreferenceSyncSlot slot,
        UserStoreState state,
        bool notifyIfChanged)
    {
        var previousValue = state.Cache.TryGetValue(slot.RecordId, out var cached) ? cached.Value : null;

        var store = await GetStoreAsync(userId, state).ConfigureAwait(false);
        var entityId = SyncUserPreferenceEntity.BuildId(slot);
        var entity = await store.GetAsync(entityId).ConfigureAwait(false);

        // Only a slot still missing from the cache is filled: a Set or store change made during the
        // load left a newer value there than the row read here.
        if (!state.Cache.TryAdd(slot.RecordId, SyncValueCacheEntry.FromEntity(entity)))
            return entity;

        // Only queued loads pass true, as the blocking Get returns the value itself. Example: an
        // uncached slot whose row holds a non-null Value is cached and Changed is raised so the UI
        // can read it.
        if (notifyIfChanged &&
            entity is not null &&
            !string.Equals(previousValue, entity.Value, StringComparison.Ordinal))
        {
            Changed?.Invoke(userId, slot);
        }

        return entity;
    }

    private async Task SaveSlotAsync(
        string userId,
        UserPreferenceSyncSlot slot,
        string? value,
        UserStoreState state,
        CancellationToken cancellationToken)
    {
        // WriteLock runs one read-modify-save at a time per user so two saves do not interleave on
        // one row.
        await state.WriteLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await GetStoreAsync(userId, state).ConfigureAwait(false);
            var entityId = SyncUserPreferenceEntity.BuildId(slot);
            // When no row exists a new entity is built with the slot's id; the scope fields and
            // value are rewritten on every save.
            var entity = await store.GetAsync(entityId).ConfigureAwait(false) ?? new SyncUserPreferenceEntity
            {
                Id = entityId
            };

            // The enum name is stored as text and read back case-insensitively by ParseScopeKind.
            entity.ScopeKind = slot.ScopeKind.ToString();
            entity.ScopeId = slot.ScopeId;
            entity.PreferenceKey = slot.Key;
            entity.Value = value;

            await store.SaveAsync(entity).ConfigureAwait(false);
        }
        finally
        {
            state.WriteLock.Release();
        }
    }

    private void QueueSlotLoad(string userId, UserPreferenceSyncSlot slot, UserStoreState state)
    {
        // PendingLoads dedupes: while a load for this slot runs, further misses do not start
        // another one.
        if (!state.PendingLoads.TryAdd(slot.RecordId, 0))
            return;

        // Fire-and-forget; on failure the slot stays uncached and the finally clears the pending
        // mark, so the next Get queues a new load.
        _ = Task.Run(async () =>
        {
            try
            {
                await LoadSlotAsync(userId, slot, state, notifyIfChanged: true).ConfigureAwait(false);
            }
            catch
            {
                // Ignore background cache warmup errors and leave the slot empty.
            }
            finally
            {
                state.PendingLoads.TryRemove(slot.RecordId, out _);
            }
        });
    }

    private void QueueSlotSave(string userId, UserPreferenceSyncSlot slot, string? value, UserStoreState state)
    {
        var saveTask = Task.Run(async () =>
        {
            try
            {
                await SaveSlotAsync(userId, slot, value, state, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Settings writes are best-effort background operations on UI threads.
            }
        });

        // Tracked so FlushPendingWritesAsync can wait for it; the catch inside means the tracked
        // task does not fault.
        state.TrackPendingSave(saveTask);
    }

    private void EnsureSubscribed(string userId, UserStoreState state, SyncableStore<SyncUserPreferenceEntity> store)
    {
        // Adds the handler at most once per user state.
        if (Interlocked.Exchange(ref state.SubscriptionInitialized, 1) == 1)
            return;

        // Every EntityChanged replaces the cached value and raises Changed, whether or not the
        // value differs.
        store.EntityChanged += entity =>
        {
            var slot = BuildSlot(entity);
            state.Cache[slot.RecordId] = SyncValueCacheEntry.FromEntity(entity);
            Changed?.Invoke(userId, slot);
        };
    }

    /// <summary>
    /// Mutable per-user state shared by all calls for that user id.
    /// </summary>
    private sealed class UserStoreState
    {
        private readonly object _gate = new();
        private readonly object _pendingSaveGate = new();
        private readonly List<Task> _pendingSaves = [];
        private Task<SyncableStore<SyncUserPreferenceEntity>>? _storeTask;
        /// <summary>
        /// A public field so Interlocked.Exchange can take it by ref: 0 until subscribed, then 1.
        /// </summary>
        public int SubscriptionInitialized;
        public ConcurrentDictionary<string, SyncValueCacheEntry> Cache { get; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Used as a set of slot record ids; the byte value carries nothing.
        /// </summary>
        public ConcurrentDictionary<string, byte> PendingLoads { get; } =
            new(StringComparer.Ordinal);
        public SemaphoreSlim PreloadLock { get; } = new(1, 1);
        public SemaphoreSlim WriteLock { get; } = new(1, 1);

        public Task<SyncableStore<SyncUserPreferenceEntity>> GetOrCreateStoreTask(
            Func<Task<SyncableStore<SyncUserPreferenceEntity>>> factory)
        {
            // The lock makes the factory run at most once per state.
            lock (_gate)
            {
                _storeTask ??= factory();
                return _storeTask;
            }
        }

        public void TrackPendingSave(Task task)
        {
            lock (_pendingSaveGate)
            {
                _pendingSaves.Add(task);
            }

            // If the task has already finished, the continuation still runs and removes it, so the
            // list does not keep finished saves.
            _ = task.ContinueWith(
                completed =>
                {
                    lock (_pendingSaveGate)
                    {
                        _pendingSaves.Remove(completed);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        public Task[] GetPendingSaveSnapshot()
        {
            lock (_pendingSaveGate)
            {
                // A copy, so callers can await the tasks without holding the lock.
                return _pendingSaves.ToArray();
            }
        }
    }

    /// <summary>
    /// Wrapping the value lets a null value (no row) be cached apart from a slot that was never
    /// read.
    /// </summary>
    private sealed class SyncValueCacheEntry
    {
        public SyncValueCacheEntry(string? value) => Value = value;

        public string? Value { get; }

        public static SyncValueCacheEntry FromEntity(SyncUserPreferenceEntity? entity) =>
            new(entity?.Value);

        public static SyncValueCacheEntry FromValue(string? value) =>
            new(value);
    }

    /// <summary>
    /// Treats the thread as a UI thread when the synchronization context's type name contains any
    /// listed word, ignoring case; with no context (thread pool, console) it returns false and
    /// callers block.
    /// </summary>
    private static bool ShouldAvoidBlockingCurrentThread()
    {
        var context = SynchronizationContext.Current;
        if (context is null)
            return false;

        var contextName = context.GetType().FullName ?? context.GetType().Name;
        return contextName.Contains("Dispatcher", StringComparison.OrdinalIgnoreCase) ||
               contextName.Contains("Renderer", StringComparison.OrdinalIgnoreCase) ||
               contextName.Contains("UIKit", StringComparison.OrdinalIgnoreCase) ||
               contextName.Contains("Maui", StringComparison.OrdinalIgnoreCase) ||
               contextName.Contains("Android", StringComparison.OrdinalIgnoreCase) ||
               contextName.Contains("Handler", StringComparison.OrdinalIgnoreCase) ||
               contextName.Contains("WinUI", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null ScopeId becomes the empty string.
    /// </summary>
    private static UserPreferenceSyncSlot BuildSlot(SyncUserPreferenceEntity entity) =>
        new(
            entity.PreferenceKey,
            ParseScopeKind(entity.ScopeKind),
            entity.ScopeId ?? string.Empty);

    /// <summary>
    /// A null or unrecognised scope kind falls back to Application.
    /// </summary>
    private static UserPreferenceSyncScopeKind ParseScopeKind(string? value) =>
        Enum.TryParse<UserPreferenceSyncScopeKind>(value, ignoreCase: true, out var parsed)
            ? parsed
            : UserPreferenceSyncScopeKind.Application;
}
