using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NextUI.Core.Storage;
using NextUI.Core.Sync;
using NextUI.Sync.Clock;
using SQLite;

namespace NextUI.Sync.Storage;

/// <summary>
/// One SQLite file holding the __tables registry, the __kv store, the sync metadata, and every
/// registered entity table.
/// </summary>
public class SqliteDataStore : IUserDataStore, IAppDataStore
{
    private readonly string _dbPath;
    private readonly ISyncClock _syncClock;

    private SQLiteAsyncConnection? _connection;

    /// <summary>True once <see cref="InitializeAsync"/> has completed successfully.</summary>
    public bool IsInitialized => _connection != null;

    /// <summary>
    /// The underlying async connection.
    /// Throws <see cref="InvalidOperationException"/> when called before <see cref="InitializeAsync"/>.
    /// </summary>
    public SQLiteAsyncConnection Connection
    {
        get
        {
            // If BeginInitialize was called, this blocks until background initialization completes
            // and rethrows its failure, except inside its own after-initialize callback.
            EnsureInitialized();
            return _connection ?? throw new InvalidOperationException("Call InitializeAsync() first.");
        }
    }

    private readonly List<TableRegistration> _registrations = new();
    private readonly ConcurrentDictionary<Type, object> _stores = new();
    private readonly ConcurrentDictionary<string, SqliteKeyValueStore> _kvStores = new();
    private readonly System.Threading.SemaphoreSlim _initLock = new(1, 1);
    private Task? _initTask;
    /// <summary>True inside the after-initialize callback, which must not wait on its own task.</summary>
    private readonly System.Threading.AsyncLocal<bool> _inAfterInitialize = new();

    public SqliteDataStore(string dbPath, ISyncClock? syncClock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        _dbPath = dbPath;
        // Without a supplied clock, a randomly seeded hybrid logical clock is started from the
        // default version.
        _syncClock = syncClock ?? HybridLogicalSyncClock.CreateRandom();
    }

    // Register before calling InitializeAsync.

    public void RegisterTable<T>(string ns, TableOptions? options = null) where T : class, ISyncableEntity, new()
    {
        // Tables are created only inside InitializeAsync, so a later registration would never get
        // a table.
        if (IsInitialized)
            throw new InvalidOperationException("Cannot register tables after initialization.");

        var type = typeof(T);
        if (typeof(SyncableEntity).IsAssignableFrom(type))
            SyncContractValidator.ValidateEntityType(type);
        // A duplicate type is ignored, so the first namespace and options win.
        if (_registrations.Any(r => r.EntityType == type)) return;
        _registrations.Add(new TableRegistration
        {
            Namespace    = ns,
            ShortName    = type.Name,
            EntityType   = type,
            Options      = options ?? new TableOptions()
        });
    }

    // Initialize

    public async Task InitializeAsync()
    {
        // Lock-free fast path. The check repeats under the lock because another caller may have
        // finished meanwhile.
        if (IsInitialized) return;

        await _initLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsInitialized) return; // double-checked after acquiring lock

            // The native provider must be in place before the first connection opens.
            SQLitePclRuntime.EnsureInitialized();

            // Ensure parent directory exists before opening the connection.
            var dir = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var conn = new SQLiteAsyncConnection(_dbPath);

            // Enable WAL for better concurrent read performance.
            await conn.ExecuteScalarAsync<string>("PRAGMA journal_mode=WAL");

            // Metadata table — created before any user tables.
            await conn.ExecuteAsync("""
                CREATE TABLE IF NOT EXISTS __tables (
                    full_name      TEXT PRIMARY KEY,
                    namespace      TEXT NOT NULL,
                    short_name     TEXT NOT NULL,
                    syncable       INTEGER DEFAULT 0,
                    merge_strategy TEXT,
                    schema_ver     INTEGER DEFAULT 1,
                    created_at     TEXT NOT NULL
                )
                """);

            // KV table — created before any user tables.
            await conn.ExecuteAsync("""
                CREATE TABLE IF NOT EXISTS __kv (
                    ns    TEXT NOT NULL,
                    key   TEXT NOT NULL,
                    value TEXT,
                    PRIMARY KEY (ns, key)
                )
                """);

            // Sync metadata table.
            await SyncVersionMetadataStore.EnsureSchemaAsync(conn);

            // User tables.
            foreach (var reg in _registrations)
            {
                await conn.CreateTableAsync(reg.EntityType);

                // An existing __tables row is left untouched, so its created_at and options stay
                // as first recorded.
                if (await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM __tables WHERE full_name = ?",
                        reg.FullName) == 0)
                {
                    await conn.ExecuteAsync(
                        "INSERT INTO __tables (full_name, namespace, short_name, syncable, merge_strategy, schema_ver, created_at) " +
                        "VALUES (?, ?, ?, ?, ?, ?, ?)",
                        reg.FullName,
                        reg.Namespace,
                        reg.ShortName,
                        reg.Options.Syncable != false ? 1 : 0,
                        reg.Options.MergeStrategy,
                        reg.Options.SchemaVersion,
                        DateTime.UtcNow.ToString("O"));
                }
            }

            // Publish: other threads see a fully-initialized connection only after this assignment.
            _connection = conn;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Starts <see cref="InitializeAsync"/> in the background. Safe to call multiple times —
    /// only the first call starts the work. Call <see cref="InitializeAsync"/> to wait for it.
    /// </summary>
    /// <param name="afterInitialize">
    /// Optional async callback that receives the live connection after initialization.
    /// Use this to hook in one-time startup migrations before the first query runs.
    /// </param>
    public Task BeginInitialize(Func<SQLiteAsyncConnection, Task>? afterInitialize = null)
        => _initTask ??= Task.Run(async () =>
        {
            await InitializeAsync().ConfigureAwait(false);
            // The callback runs after every table exists and receives the published connection.
            if (afterInitialize is not null)
            {
                _inAfterInitialize.Value = true;
                await afterInitialize(_connection!).ConfigureAwait(false);
            }
        });

    /// <summary>
    /// Blocks synchronously on the background initialization. It does nothing when BeginInitialize
    /// was never called, or when the after-initialize callback itself reaches the store.
    /// </summary>
    private void EnsureInitialized()
    {
        if (!_inAfterInitialize.Value)
            _initTask?.GetAwaiter().GetResult();
    }

    // Accessors

    public ISyncableStore<T> GetStore<T>() where T : class, ISyncableEntity, new()
    {
        EnsureInitialized();
        var type = typeof(T);
        if (_stores.TryGetValue(type, out var existing))
            return (ISyncableStore<T>)existing;

        // Capture under the assumption that initialization has already completed.
        var conn = _connection
            ?? throw new InvalidOperationException("Call InitializeAsync() before GetStore().");


        if (!typeof(SyncableEntity).IsAssignableFrom(type))
            throw new InvalidOperationException(
                $"Type {type.Name} must inherit from SyncableEntity to use GetStore<T>().");

        // SyncableStore has a non-public (connection, clock) constructor, hence the reflection.
        // GetOrAdd keeps a single instance per entity type.
        return (ISyncableStore<T>)_stores.GetOrAdd(type, _ =>
            Activator.CreateInstance(
                typeof(SyncableStore<>).MakeGenericType(type),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null,
                new object[] {conn, _syncClock },
                null)!);
    }

    public IKeyValueStore GetKeyValue(string ns)
    {
        EnsureInitialized();

        var conn = _connection
            ?? throw new InvalidOperationException("Call InitializeAsync() before GetKeyValue().");

        // Each namespace gets one cached store, and all of them share the connection and the __kv
        // table.
        return _kvStores.GetOrAdd(ns, n => new SqliteKeyValueStore(conn, n));
    }

    public IReadOnlyList<TableRegistration> Registrations => _registrations.AsReadOnly();

    // Dispose

    public async ValueTask DisposeAsync()
    {
        // After this, IsInitialized reports false.
        if (_connection != null)
        {
            await _connection.CloseAsync();
            _connection = null;
        }
    }
}

public class TableRegistration
{
    /// <summary>
    /// For example, namespace "core" with type Note gives "core_Note", the primary key in __tables.
    /// </summary>
    public string FullName => $"{Namespace}_{ShortName}";
    public string Namespace { get; init; } = "";
    public string ShortName { get; init; } = "";
    public Type EntityType { get; init; } = typeof(object);
    public TableOptions Options { get; init; } = new();
}
