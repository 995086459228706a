// Stand-in for the NextUI.Core.Sync engine and transport contracts: only the members NextUI.Sync
// calls or implements.
using System.Text.Json.Nodes;

namespace NextUI.Core.Sync;

public enum SyncState
{
    Pending,
    Synced,
    Error,
}

public enum SyncStrategy
{
    Realtime,
    Periodic,
    Manual,
    LastWriteWins,
    Crdt,
    Merge,
    /// <summary>Pushed right after each write, so it runs with the Realtime scopes.</summary>
    FullPush = Realtime,
}

/// <summary>
/// On a class, the synced table name and its strategy; on a property, its JSON key.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class SyncableAttribute(string key) : Attribute
{
    public string Key { get; } = key;

    /// <summary>Periodic unless set, as the engine treats a class without the attribute.</summary>
    public SyncStrategy Strategy { get; set; } = SyncStrategy.Periodic;
}

public enum SyncPhase
{
    Pushing,
    Pulling,
    Completed,
}

public sealed class SyncProgress
{
    public SyncPhase Phase { get; init; }
    public string? CurrentTable { get; init; }
}

public sealed class SyncResult
{
    public bool Success { get; init; }
    public int PushedCount { get; init; }
    public int PulledCount { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}

public interface ISyncEngine
{
    bool IsSyncing { get; }
    DateTimeOffset? LastSyncAt { get; }
    event Action<SyncResult>? SyncCompleted;
    event Action<SyncProgress>? SyncProgressChanged;
    Task<SyncResult> SyncAsync(CancellationToken ct = default);
    Task<SyncResult> SyncAsync(SyncStrategy strategyFilter, CancellationToken ct = default);
    Task<SyncResult> SyncRealtimeAsync(string tableName, CancellationToken ct = default);
    void NotifyChanged(string tableName);
}

public sealed class SyncPushRequest
{
    public string UserId { get; init; } = "";
    public string Namespace { get; init; } = "";
    public Dictionary<string, JsonArray> Tables { get; init; } = new(StringComparer.Ordinal);
}

public sealed class SyncPushResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class SyncPullRequest
{
    public string UserId { get; init; } = "";
    public string Namespace { get; init; } = "";
    public Dictionary<string, DateTime> SinceTimestamps { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> ServerRevisions { get; init; } = new(StringComparer.Ordinal);
}

public sealed class SyncPullResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Dictionary<string, JsonArray> Tables { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, DateTime> ServerTimestamps { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> ServerRevisions { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>What the server holds for a user, per table.</summary>
public sealed class SyncStatus
{
    public bool HasPendingPull { get; init; }
    public Dictionary<string, DateTime> ServerTimestamps { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> ServerRevisions { get; init; } = new(StringComparer.Ordinal);
}

public interface ISyncTransport
{
    Task<SyncPushResult> PushAsync(SyncPushRequest request, CancellationToken ct = default);
    Task<SyncPullResult> PullAsync(SyncPullRequest request, CancellationToken ct = default);
    Task<SyncStatus> CheckAsync(string userId, CancellationToken ct = default);
}
