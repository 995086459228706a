// Stand-in for the NextUI.Core.Storage contracts: only the members NextUI.Sync calls or implements.
using System.Linq.Expressions;

namespace NextUI.Core.Storage;

public interface ISyncableEntity
{
    string Id { get; set; }
}

public interface ISyncableStore<T> where T : class, ISyncableEntity
{
    event Action<T>? EntityChanged;
    Task<T?> GetAsync(string id);
    Task<IReadOnlyList<T>> QueryAsync(Expression<Func<T, bool>>? predicate = null);
    Task SaveAsync(T entity);
    Task DeleteAsync(string id);
}

public interface IKeyValueStore
{
    string? Get(string key);
    T? Get<T>(string key);
    void Set(string key, string value);
    void Set<T>(string key, T value);
    void Remove(string key);
    IReadOnlyList<string> GetKeys();
    Task<string?> GetAsync(string key);
    Task<T?> GetAsync<T>(string key);
    Task SetAsync(string key, string value);
    Task SetAsync<T>(string key, T value);
    Task RemoveAsync(string key);
}

public sealed class TableOptions
{
    public bool? Syncable { get; init; }
    public string? MergeStrategy { get; init; }
    public int SchemaVersion { get; init; } = 1;
}

/// <summary>A SQLite file of registered tables and key-value namespaces.</summary>
public interface IUserDataStore : IAsyncDisposable
{
    bool IsInitialized { get; }
    void RegisterTable<T>(string ns, TableOptions? options = null) where T : class, ISyncableEntity, new();
    Task InitializeAsync();
    ISyncableStore<T> GetStore<T>() where T : class, ISyncableEntity, new();
    IKeyValueStore GetKeyValue(string ns);
}

/// <summary>The installation-wide data store.</summary>
public interface IAppDataStore : IUserDataStore
{
}
