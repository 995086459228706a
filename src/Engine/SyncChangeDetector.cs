using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Engine;

/// <summary>
/// Answers the two checks a <see cref="SyncTriggerPolicy"/> gates a run on: rows waiting to be
/// pushed, and tables the server holds past the stored cursors.
/// </summary>
public sealed class SyncChangeDetector : ISyncChangeDetector
{
    private const string DefaultNamespace = "_default";

    private readonly ISyncableDbContextAccessor _dbContextAccessor;
    private readonly ISyncTransport _transport;
    private readonly SyncOptions _options;
    /// <summary>
    /// Each entity's table and namespace override; as in the engine, the last non-blank
    /// registration of a type wins and null means SyncOptions.Namespace at check time.
    /// </summary>
    private readonly IReadOnlyList<(string TableName, string? Namespace)> _tables;

    public SyncChangeDetector(
        ISyncableDbContextAccessor dbContextAccessor,
        ISyncTransport transport,
        SyncOptions options,
        IEnumerable<SyncableEntityRegistration> entityRegistrations)
    {
        _dbContextAccessor = dbContextAccessor ?? throw new ArgumentNullException(nameof(dbContextAccessor));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _tables = entityRegistrations
            .GroupBy(registration => registration.EntityType)
            .Select(group => (
                SyncableSerializer.GetTableName(group.Key),
                group.LastOrDefault(registration => !string.IsNullOrWhiteSpace(registration.Namespace))?.Namespace))
            .ToArray();
    }

    public async Task<bool> HasLocalChangesAsync(CancellationToken ct = default)
    {
        var dbContext = await _dbContextAccessor.GetCurrentAsync(ct).ConfigureAwait(false);
        if (dbContext is null)
            return false;

        foreach (var entityType in dbContext.RegisteredEntityTypes)
        {
            // GetStore is generic and the type is known only at run time, so the store and its
            // count are reached by reflection.
            var store = typeof(SyncableDbContext).GetMethod(nameof(SyncableDbContext.GetStore))!
                .MakeGenericMethod(entityType)
                .Invoke(dbContext, null)!;
            var pendingCount = await ((Task<int>)store.GetType().GetMethod("GetPendingCountAsync")!.Invoke(store, null)!)
                .ConfigureAwait(false);
            if (pendingCount > 0)
                return true;
        }

        return false;
    }

    public async Task<SyncRemotePendingChanges> CheckRemoteChangesAsync(string userId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var status = await _transport.CheckAsync(userId, ct).ConfigureAwait(false);
        // Without per-table figures the server only says whether it holds rows at all.
        if (status.ServerRevisions.Count == 0 && status.ServerTimestamps.Count == 0)
            return new SyncRemotePendingChanges { HasChanges = status.HasPendingPull };

        var dbContext = await _dbContextAccessor.GetForUserAsync(userId, ct).ConfigureAwait(false);
        var cursorsByNamespace = new Dictionary<string, IReadOnlyDictionary<string, SyncCursorState>>(StringComparer.Ordinal);
        var changedTables = new List<string>();
        foreach (var (tableName, tableNamespace) in _tables)
        {
            var configured = tableNamespace ?? _options.Namespace;
            var syncNamespace = string.IsNullOrWhiteSpace(configured) ? DefaultNamespace : configured;
            if (!cursorsByNamespace.TryGetValue(syncNamespace, out var cursors))
            {
                cursors = dbContext is null
                    ? new Dictionary<string, SyncCursorState>()
                    : await dbContext.GetSyncCursorStatesAsync(syncNamespace).ConfigureAwait(false);
                cursorsByNamespace[syncNamespace] = cursors;
            }

            cursors.TryGetValue(tableName, out var cursor);
            if (IsAhead(status, tableName, cursor))
                changedTables.Add(tableName);
        }

        return new SyncRemotePendingChanges
        {
            HasChanges = changedTables.Count > 0,
            IsTableSpecific = true,
            TableNames = changedTables,
        };
    }

    /// <summary>
    /// A table with no stored cursor is ahead wherever the server lists it. Revisions decide when
    /// the server gives one; its last-modified time only when it doesn't.
    /// </summary>
    private static bool IsAhead(SyncStatus status, string tableName, SyncCursorState cursor)
    {
        if (status.ServerRevisions.TryGetValue(tableName, out var revision))
            return revision > cursor.ServerRevision;

        return status.ServerTimestamps.TryGetValue(tableName, out var lastModified)
            && (cursor.ServerTimestamp is not { } seen || lastModified > seen);
    }
}
