/*
 * Stores string values per namespace in the shared __kv table, keyed by the pair (ns, key), with
 * typed overloads that go through System.Text.Json. Synchronous methods borrow the async
 * connection's underlying connection and hold its lock for one statement. Asynchronous methods go
 * through the async connection directly. Typed reads return default when the key is missing or the
 * stored text does not deserialize, and writing null removes the key. Strings bypass JSON in both
 * directions, so they are stored and read back raw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NextUI.Core.Storage;
using SQLite;

namespace NextUI.Sync.Storage;

public class SqliteKeyValueStore : IKeyValueStore
{
    private readonly SQLiteAsyncConnection _db;
    private readonly string _ns;

    /// <summary>
    /// Property names match case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    internal SqliteKeyValueStore(SQLiteAsyncConnection db, string ns)
    {
        _db = db;
        _ns = ns;
    }

    /// <summary>
    /// Holding the lock serializes these calls with other users of the same underlying connection.
    /// </summary>
    private TResult WithConnection<TResult>(Func<SQLiteConnectionWithLock, TResult> action)
    {
        var connection = _db.GetConnection();
        using (connection.Lock())
            return action(connection);
    }

    // ---- sync ----

    public string? Get(string key)
    {
        // Returns null when no row matches. At most one row can match, because ns and key form the
        // table's primary key.
        return WithConnection(connection =>
            connection.Query<KvEntry>(
                "SELECT * FROM __kv WHERE ns = ? AND key = ?", _ns, key)
                .FirstOrDefault()?.Value);
    }

    public T? Get<T>(string key)
    {
        var json = Get(key);
        if (json is null) return default;
        if (typeof(T) == typeof(string)) return (T)(object)json;
        try { return JsonSerializer.Deserialize<T>(json, JsonOptions); }
        catch { return default; }
    }

    public void Set(string key, string value)
    {
        // INSERT OR REPLACE overwrites any value already stored for the same (ns, key) pair.
        WithConnection(connection =>
            connection.Execute(
                "INSERT OR REPLACE INTO __kv (ns, key, value) VALUES (?, ?, ?)",
                _ns, key, value));
    }

    public void Set<T>(string key, T value)
    {
        // For example, Set<int?>("k", null) deletes k, so a later Get<int?>("k") returns null.
        if (value is null) { Remove(key); return; }
        var json = typeof(T) == typeof(string)
            ? (string)(object)value!
            : JsonSerializer.Serialize(value, JsonOptions);
        Set(key, json);
    }

    public void Remove(string key)
    {
        WithConnection(connection =>
            connection.Execute(
                "DELETE FROM __kv WHERE ns = ? AND key = ?", _ns, key));
    }

    public IReadOnlyList<string> GetKeys()
    {
        // Lists only this namespace's keys. Key is never null here because the column is NOT NULL.
        return WithConnection(connection =>
            connection.Query<KvEntry>(
                "SELECT * FROM __kv WHERE ns = ?", _ns)
                .Select(e => e.Key!)
                .ToList()
                .AsReadOnly());
    }

    // ---- async ----

    public async Task<string?> GetAsync(string key)
    {
        var results = await _db.QueryAsync<KvEntry>(
            "SELECT * FROM __kv WHERE ns = ? AND key = ?", _ns, key);
        return results.FirstOrDefault()?.Value;
    }

    public async Task<T?> GetAsync<T>(string key)
    {
        var json = await GetAsync(key);
        if (json is null) return default;
        if (typeof(T) == typeof(string)) return (T)(object)json!;
        try { return JsonSerializer.Deserialize<T>(json, JsonOptions); }
        catch { return default; }
    }

    public Task SetAsync(string key, string value)
    {
        return _db.ExecuteAsync(
            "INSERT OR REPLACE INTO __kv (ns, key, value) VALUES (?, ?, ?)",
            _ns, key, value);
    }

    public async Task SetAsync<T>(string key, T value)
    {
        // Follows the same rules as Set<T>, but through the async connection.
        if (value is null) { await RemoveAsync(key); return; }
        var json = typeof(T) == typeof(string)
            ? (string)(object)value!
            : JsonSerializer.Serialize(value, JsonOptions);
        await SetAsync(key, json);
    }

    public Task RemoveAsync(string key)
    {
        return _db.ExecuteAsync(
            "DELETE FROM __kv WHERE ns = ? AND key = ?", _ns, key);
    }
}

/// <summary>
/// Maps rows of __kv by column name, so SELECT * fills all three properties.
/// </summary>
[Table("__kv")]
class KvEntry
{
    [Column("ns")] public string? Ns { get; set; }
    [Column("key")] public string? Key { get; set; }
    [Column("value")] public string? Value { get; set; }
}
