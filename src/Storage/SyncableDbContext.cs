using System.Collections.Concurrent;
using NextUI.Core.Sync;
using SQLite;

namespace NextUI.Sync.Storage;

/// <summary>
/// One user's syncable database: a table per registered entity, the version and cursor metadata,
/// and one <see cref="SyncableStore{T}"/> per entity type.
/// </summary>
public sealed class SyncableDbContext : IAsyncDisposable
{
    private readonly string _databasePath;
    private readonly ISyncClock? _syncClock;
    private readonly List<Type> _entityTypes = new();
    private readonly ConcurrentDictionary<Type, object> _stores = new();
    /// <summary>
    /// Shared by every store, so a read-modify-write on the connection and its metadata rows is
    /// never interleaved with another store's.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private SQLiteAsyncConnection? _connection;
    private volatile bool _disposed;

    /// <param name="databasePath">The user's database file; legacy files are looked for beside it.</param>
    /// <param name="syncClock">Shared by the stores; without one each store starts its own.</param>
    public SyncableDbContext(string databasePath, ISyncClock? syncClock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = databasePath;
        _syncClock = syncClock;
    }

    /// <summary>Raised after any of this context's stores changed a row.</summary>
    public event Action? Changed;

    /// <summary>In registration order, which is the order a sync pushes and pulls them.</summary>
    public IReadOnlyList<Type> RegisteredEntityTypes => _entityTypes;

    public void RegisterEntity<T>() where T : SyncableEntity, new()
    {
        // Tables are created by InitializeAsync alone, so a later type would have none.
        if (_connection is not null)
            throw new InvalidOperationException("Register entities before InitializeAsync().");

        if (!_entityTypes.Contains(typeof(T)))
            _entityTypes.Add(typeof(T));
    }

    public async Task InitializeAsync()
    {
        SQLitePclRuntime.EnsureInitialized();
        var userDir = Path.GetDirectoryName(Path.GetFullPath(_databasePath))!;
        Directory.CreateDirectory(userDir);

        var connection = new SQLiteAsyncConnection(_databasePath);
        await SyncVersionMetadataStore.EnsureSchemaAsync(connection).ConfigureAwait(false);
        await SyncCursorMetadataStore.EnsureSchemaAsync(connection).ConfigureAwait(false);
        foreach (var entityType in _entityTypes)
            await connection.CreateTableAsync(entityType).ConfigureAwait(false);

        await DataStoreMigration.MigrateSyncDbAsync(connection, userDir, _entityTypes).ConfigureAwait(false);
        _connection = connection;
    }

    public SyncableStore<T> GetStore<T>() where T : SyncableEntity, new()
    {
        var connection = Connection;
        return (SyncableStore<T>)_stores.GetOrAdd(typeof(T), _ =>
        {
            var store = new SyncableStore<T>(connection, _syncClock, _operationLock, () => _disposed);
            store.EntityChanged += _ => Changed?.Invoke();
            return store;
        });
    }

    internal Task<IReadOnlyDictionary<string, SyncCursorState>> GetSyncCursorStatesAsync(string ns) =>
        SyncCursorMetadataStore.GetAllAsync(Connection, ns);

    internal Task UpdateSyncCursorStateAsync(string tableName, long serverRevision, DateTime? serverTimestamp, string ns) =>
        SyncCursorMetadataStore.UpsertAsync(Connection, tableName, serverRevision, serverTimestamp, ns);

    private SQLiteAsyncConnection Connection
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _connection ?? throw new InvalidOperationException("Call InitializeAsync() first.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for a running store operation to finish; queued ones then see the flag and throw.
        await _operationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                return;

            _disposed = true;
            if (_connection is not null)
                await _connection.CloseAsync().ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }
}
