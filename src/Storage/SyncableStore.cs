using System.Linq.Expressions;
using System.Reflection;
using SQLite;
using NextUI.Core.Storage;
using NextUI.Core.Sync;
using NextUI.Sync.Clock;

namespace NextUI.Sync.Storage;

/// <summary>
/// Implementation of ISyncableStore&lt;T&gt; that handles all store operations
/// and leverages the framework's entity serialization and storage.
/// </summary>
public class SyncableStore<T> : ISyncableStore<T> where T : SyncableEntity, new()
{
    /// <summary>
    /// Key for this type's rows in the version metadata store; shared by every store of T.
    /// </summary>
    private static readonly string _entityTableName = typeof(T).Name;
    /// <summary>
    /// SyncableAttribute for this store's entity type, if present. Cached once.
    /// For FullPush entities a push is triggered after each write.
    /// </summary>
    private static readonly SyncableAttribute? _syncableAttr =
        typeof(T).GetCustomAttribute<SyncableAttribute>();

    private readonly SQLiteAsyncConnection _db;
    private readonly ISyncClock _syncClock;
    private readonly SemaphoreSlim? _operationLock;
    /// <summary>
    /// Null means the store never reports itself as disposed.
    /// </summary>
    private readonly Func<bool>? _isDisposed;

    /// <summary>
    /// The sync engine for fire-and-forget push on realtime-enabled entities.
    /// Null until assigned.
    /// </summary>
    public ISyncEngine? SyncEngine { get; set; }

    internal SyncableStore(SQLiteAsyncConnection db, ISyncClock? syncClock = null)
        : this(db, syncClock, operationLock: null, isDisposed: null)
    {
    }

    internal SyncableStore(
        SQLiteAsyncConnection db,
        ISyncClock? syncClock,
        SemaphoreSlim? operationLock,
        Func<bool>? isDisposed)
    {
        _db = db;
        // Without an injected clock each store gets its own randomly seeded clock.
        _syncClock = syncClock ?? HybridLogicalSyncClock.CreateRandom();
        _operationLock = operationLock;
        _isDisposed = isDisposed;
    }

    public event Action<T>? EntityChanged;

    public async Task<T?> GetAsync(string id)
    {
        return await WithConnectionAsync(async () =>
        {
            var entity = await _db.Table<T>().FirstOrDefaultAsync(e => e.Id == id);
            return await HydrateSyncVersionAsync(entity).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// UpdateAsync returns the number of rows changed; 0 means the id is not stored yet. The
    /// metadata is written afterwards with the same version.
    /// </summary>
    private async Task SaveInternalAsync(T entity, SyncVersion version)
    {
        // Explicitly UPDATE first and fall back to INSERT if no row matched.
        if (await _db.UpdateAsync(entity) == 0)
            await _db.InsertAsync(entity);
        await SyncVersionMetadataStore.UpsertAsync(
            _db,
            _entityTableName,
            entity.Id,
            version,
            entity.SyncDeletedAt).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<T>> QueryAsync(Expression<Func<T, bool>>? predicate = null)
    {
        return await WithConnectionAsync(async () =>
        {
            var query = _db.Table<T>();
            if (predicate != null)
                query = query.Where(predicate);

            var results = await query.ToListAsync();
            await HydrateSyncVersionsAsync(results).ConfigureAwait(false);
            // The cast fixes TResult as IReadOnlyList<T> to match the method's return type.
            return (IReadOnlyList<T>)results;
        }).ConfigureAwait(false);
    }

    public async Task SaveAsync(T entity)
    {
        var version = _syncClock.NextLocalVersion();
        ApplySyncVersion(entity, version);
        // Reset SyncState so the next push picks this up.
        // Synced and Error rows go back to Pending; Pending rows are left as they are.
        if (entity.SyncState == SyncState.Synced || entity.SyncState == SyncState.Error)
            entity.SyncState = SyncState.Pending;

        await WithConnectionAsync(() => SaveInternalAsync(entity, version)).ConfigureAwait(false);
        // Raised outside the lock for the same reason as the other events; the row is already
        // saved when handlers run.
        EntityChanged?.Invoke(entity);

        // FullPush entities trigger a fire-and-forget push after each write.
        // Errors thrown synchronously are ignored; the entity stays Pending
        // and goes out with the next sync.
        if (SyncEngine is not null && _syncableAttr?.Strategy == SyncStrategy.FullPush)
        {
            try { SyncEngine.SyncRealtimeAsync(_syncableAttr.Key); }
            catch { /* offline: entity stays queued for next drain */ }
        }
    }

    public async Task DeleteAsync(string id)
    {
        // Soft delete: stamp SyncDeletedAt, bump the version and mark the row
        // Pending so the next sync pushes the tombstone.
        var entity = await WithConnectionAsync(async () =>
        {
            var existing = await _db.Table<T>().FirstOrDefaultAsync(e => e.Id == id);
            // Unknown ids are a no-op: nothing is written and no event fires.
            if (existing is null)
                return null;

            // One clock reading supplies both the deletion time and the version, so the
            // tombstone's time and version agree.
            var version = _syncClock.NextLocalVersion();
            existing.SyncDeletedAt = version.PhysicalTimeUtc;
            ApplySyncVersion(existing, version);
            existing.SyncState = SyncState.Pending;
            await _db.UpdateAsync(existing);
            await SyncVersionMetadataStore.UpsertAsync(
                _db,
                _entityTableName,
                existing.Id,
                version,
                existing.SyncDeletedAt).ConfigureAwait(false);
            // The row is kept as a tombstone rather than deleted.
            return existing;
        }).ConfigureAwait(false);

        if (entity is null)
            return;

        // Raised after the lock is released so handlers can call back into the store without
        // blocking on the semaphore.
        EntityChanged?.Invoke(entity);
    }

    public async Task<ChangeSet<T>> GetPendingChangesAsync()
    {
        return await WithConnectionAsync(async () =>
        {
            // Include both fresh-Pending and Error so persistent failures keep retrying
            // on every drain instead of being silently dropped.
            var changes = await _db.Table<T>()
                               .Where(e => e.SyncStateValue == (int)SyncState.Pending
                                        || e.SyncStateValue == (int)SyncState.Error)
                               .ToListAsync();
            await HydrateSyncVersionsAsync(changes).ConfigureAwait(false);
            return new ChangeSet<T> { Items = changes };
        }).ConfigureAwait(false);
    }

    public async Task<int> GetPendingCountAsync()
    {
        // Must use the same filter as GetPendingChangesAsync so the count matches the rows a drain
        // would send.
        return await WithConnectionAsync(() => _db.Table<T>().Where(e => e.SyncStateValue == (int)SyncState.Pending || e.SyncStateValue == (int)SyncState.Error).CountAsync()).ConfigureAwait(false);
    }

    public Task MarkSyncedAsync(IEnumerable<string> ids)
    {
        // Each id gets a default version, which the check below treats as unconditional, so these
        // rows become Synced even if they were written again after the push.
        return MarkSyncedAsync(ids.Select(id => new KeyValuePair<string, SyncVersion>(id, default(SyncVersion))));
    }

    public async Task MarkSyncedAsync(IEnumerable<KeyValuePair<string, SyncVersion>> pushed)
    {
        // Reuse the caller's list when possible so a lazy sequence is enumerated only once, both
        // for the metadata lookup and for the loop.
        var pushedList = pushed as IReadOnlyList<KeyValuePair<string, SyncVersion>>
                         ?? pushed.ToList();
        // An empty input returns without taking the lock or touching the database.
        if (pushedList.Count == 0) return;

        var toUpdate = new List<T>();
        await WithConnectionAsync(async () =>
        {
            var metadata = await SyncVersionMetadataStore.GetManyAsync(
                _db,
                _entityTableName,
                pushedList.Select(p => p.Key)).ConfigureAwait(false);

            // Versions live in the metadata store rather than on the row, so the row is
            // re-hydrated before comparing it with the pushed version.
            foreach (var (id, pushedVersion) in pushedList)
            {
                var entity = await _db.Table<T>().FirstOrDefaultAsync(e => e.Id == id);
                if (entity != null)
                {
                    if (metadata.TryGetValue(id, out var syncMetadata))
                    {
                        entity.SyncVersion = syncMetadata.SyncVersion;
                        entity.SyncDeletedAt = syncMetadata.SyncDeletedAt;
                    }
                    else
                    {
                        entity.SyncVersion = default(SyncVersion);
                        entity.SyncDeletedAt = null;
                    }

                    // Only mark Synced + fire EntityChanged when the entity's
                    // current SyncVersion matches the pushed one — otherwise a
                    // new local write happened mid-drain and we must NOT stomp it.
                    if (pushedVersion.IsDefault || GetEffectiveSyncVersion(entity) == pushedVersion)
                    {
                        // Rows whose version moved on are left out of the batch and keep their
                        // Pending or Error state.
                        entity.SyncState = SyncState.Synced;
                        toUpdate.Add(entity);
                    }
                }
            }

            // UpdateAll runs the whole batch in a single transaction.
            if (toUpdate.Count > 0)
                await _db.UpdateAllAsync(toUpdate).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // Events fire only after the batch update has completed, one per row actually marked
        // Synced.
        foreach (var entity in toUpdate)
            EntityChanged?.Invoke(entity);
    }

    /// <summary>
    /// Marks entities in this store as Pending so the next SyncAsync() pushes
    /// them up again.
    ///
    /// Rows currently in <see cref="SyncState.Synced"/> or <see cref="SyncState.Error"/>
    /// are flipped to Pending; rows that are already Pending stay Pending. Called as a
    /// single UPDATE so it's cheap even on tables with thousands of rows.
    /// </summary>
    public async Task<int> MarkAllOutOfSyncAsync()
    {
        // Table-name interpolation below comes from typeof(T).Name (compile-time,
        // not user input). Naive `"` escaping for completeness in case a future
        // type name ever contains a quote.
        var tableName = typeof(T).Name.Replace("\"", "\"\"");
        var updated = await WithConnectionAsync(() =>
            _db.ExecuteAsync(
                $"UPDATE \"{tableName}\" SET SyncStateValue = ? WHERE SyncStateValue = ? OR SyncStateValue = ?",
                (int)SyncState.Pending,
                (int)SyncState.Synced,
                (int)SyncState.Error)).ConfigureAwait(false);

        // Fire one bulk notify instead of N per-row EntityChanged events.
        if (updated > 0)
            EntityChanged?.Invoke(new T());

        return updated;
    }

    public async Task ApplyRemoteChangesAsync(ChangeSet<T> remote)
    {
        foreach (var remoteEntity in remote.Items)
        {
            // Normalise first: a row with no version but a deletion time gets a version derived
            // from that time, so it compares the same way as local rows do.
            remoteEntity.SyncVersion = GetEffectiveSyncVersion(remoteEntity);
            // The clock sees every remote version before any comparison or later local write.
            _syncClock.ObserveRemoteVersion(remoteEntity.SyncVersion);

            // The lookup and the write hold the lock once, so a local save of the same id can't
            // land between them.
            var applied = await WithConnectionAsync(async () =>
            {
                var local = await HydrateSyncVersionAsync(
                    await _db.Table<T>().FirstOrDefaultAsync(e => e.Id == remoteEntity.Id)).ConfigureAwait(false);
                // A local tombstone still counts as present, so it goes through the version
                // comparison below rather than being inserted again.
                if (local == null)
                {
                    // Remote has entity we don't - insert it.
                    remoteEntity.SyncState = SyncState.Synced;
                    await _db.InsertAsync(remoteEntity);
                    await SyncVersionMetadataStore.UpsertAsync(
                        _db,
                        _entityTableName,
                        remoteEntity.Id,
                        remoteEntity.SyncVersion,
                        remoteEntity.SyncDeletedAt).ConfigureAwait(false);
                    return true;
                }
                if (remoteEntity.SyncVersion >= GetEffectiveSyncVersion(local))
                {
                    // Remote is newer or equal (server wins) - update local
                    remoteEntity.SyncState = SyncState.Synced;
                    await _db.UpdateAsync(remoteEntity);
                    await SyncVersionMetadataStore.UpsertAsync(
                        _db,
                        _entityTableName,
                        remoteEntity.Id,
                        remoteEntity.SyncVersion,
                        remoteEntity.SyncDeletedAt).ConfigureAwait(false);
                    return true;
                }
                // else: local is newer - keep local, will push on next sync
                return false;
            }).ConfigureAwait(false);
            if (applied)
                EntityChanged?.Invoke(remoteEntity);
        }
    }

    private async Task WithConnectionAsync(Func<Task> action)
    {
        // Fails before waiting, so a disposed store never queues on the lock.
        ThrowIfDisposed();

        // With no lock supplied, operations are not serialised against each other.
        if (_operationLock is null)
        {
            await action().ConfigureAwait(false);
            return;
        }

        // SemaphoreSlim is not reentrant, so an action must not call another public store method
        // that takes this lock, or it waits forever.
        await _operationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again after the wait because the store may have been disposed while this
            // call was queued.
            ThrowIfDisposed();
            await action().ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private async Task<TResult> WithConnectionAsync<TResult>(Func<Task<TResult>> action)
    {
        ThrowIfDisposed();

        if (_operationLock is null)
            return await action().ConfigureAwait(false);

        await _operationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed?.Invoke() == true)
            throw new ObjectDisposedException("SyncableDbContext");
    }

    private static void ApplySyncVersion(T entity, SyncVersion version)
    {
        entity.SyncVersion = version;
    }

    /// <summary>
    /// Order of preference: stored version, then a version derived from the deletion time, then
    /// default. A live row with no metadata yields default.
    /// </summary>
    private static SyncVersion GetEffectiveSyncVersion(T entity)
    {
        if (!entity.SyncVersion.IsDefault)
            return entity.SyncVersion;

        return entity.SyncDeletedAt is { } deletedAt
            ? SyncableSerializer.CreateLegacySyncVersion(deletedAt)
            : default(SyncVersion);
    }

    private async Task<T?> HydrateSyncVersionAsync(T? entity)
    {
        if (entity == null)
            return null;

        var metadata = await SyncVersionMetadataStore.GetAsync(_db, _entityTableName, entity.Id).ConfigureAwait(false);
        // Missing metadata resets the version to default instead of keeping whatever the in-memory
        // object carried.
        entity.SyncVersion = metadata?.SyncVersion ?? default(SyncVersion);
        entity.SyncDeletedAt = metadata?.SyncDeletedAt;
        return entity;
    }

    private async Task HydrateSyncVersionsAsync(IReadOnlyList<T> entities)
    {
        if (entities.Count == 0)
            return;

        var metadata = await SyncVersionMetadataStore.GetManyAsync(
            _db,
            _entityTableName,
            entities.Select(x => x.Id)).ConfigureAwait(false);

        foreach (var entity in entities)
        {
            if (metadata.TryGetValue(entity.Id, out var entityMetadata))
            {
                entity.SyncVersion = entityMetadata.SyncVersion;
                entity.SyncDeletedAt = entityMetadata.SyncDeletedAt;
                continue;
            }

            entity.SyncVersion = default(SyncVersion);
            entity.SyncDeletedAt = null;
        }
    }
}
