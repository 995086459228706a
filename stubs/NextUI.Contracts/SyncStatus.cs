// Stand-in for the NextUI.Core.Sync status, log and change-detection contracts: only the members
// NextUI.Sync calls or implements.
namespace NextUI.Core.Sync;

public enum SyncDisplayState
{
    Idle,
    Syncing,
    HasPending,
    Offline,
    Error,
    Disabled,
}

public enum SyncPrecheckIssue
{
    None,
    GuestMode,
    EmailNotVerified,
    NotAuthenticated,
    NoServer,
    LocalMode,
    NoNetwork,
}

/// <summary>Whether a sync may run, and what the user can open to unblock it.</summary>
public sealed record SyncPrecheck(
    bool CanSync,
    SyncPrecheckIssue Issue,
    string? VerificationUrl = null,
    string? EmailChangeUrl = null)
{
    public static SyncPrecheck Ok() => new(true, SyncPrecheckIssue.None);

    public static SyncPrecheck Blocked(SyncPrecheckIssue issue, string? verificationUrl = null, string? emailChangeUrl = null) =>
        new(false, issue, verificationUrl, emailChangeUrl);
}

public sealed class SyncEntityStatus
{
    public string TableName { get; init; } = "";
    public SyncStrategy Strategy { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    public int PendingCount { get; init; }
    public bool HasRemoteChanges { get; init; }
    public bool HasError { get; init; }
    public string? ErrorMessage { get; init; }
}

public enum SyncTrigger
{
    Manual,
}

public sealed class SyncLogEntry
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Timestamp { get; init; }
    public bool Success { get; init; }
    public int PushedCount { get; init; }
    public int PulledCount { get; init; }
    public string? ErrorMessage { get; init; }
    public TimeSpan Duration { get; init; }
    public SyncTrigger Trigger { get; init; }
}

public sealed class SyncLogFilter
{
    public bool? SuccessOnly { get; init; }
    public DateTimeOffset? Since { get; init; }
    public int? Limit { get; init; }
}

/// <summary>
/// Remote changes not pulled yet: named tables, or HasChanges alone when the server names none.
/// </summary>
public sealed class SyncRemotePendingChanges
{
    public bool HasChanges { get; init; }
    public bool IsTableSpecific { get; init; }
    public IReadOnlyCollection<string> TableNames { get; init; } = [];
}

public interface ISyncStatusService
{
    event Action? StateChanged;
    SyncDisplayState DisplayState { get; }
    SyncProgress? CurrentProgress { get; }
    DateTimeOffset? LastSyncAt { get; }
    SyncResult? LastResult { get; }
    string? DisabledReason { get; }
    bool HasPendingChanges { get; }
    bool HasLocalPendingChanges { get; }
    bool HasRemotePendingChanges { get; }
    IReadOnlyList<SyncLogEntry> RecentLogs { get; }
    SyncPrecheck CheckPreconditions();
    IReadOnlyList<SyncEntityStatus> GetEntityStatuses();
    IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null);
    Task<SyncResult> ManualSyncAsync();
}

public interface ISyncPendingStatusReporter
{
    Task UpdateRemotePendingChangesAsync(SyncRemotePendingChanges remoteChanges, CancellationToken ct = default);
    Task RefreshPendingChangesAsync(CancellationToken ct = default);
}

/// <summary>The two checks a lifecycle trigger gates a sync run on.</summary>
public interface ISyncChangeDetector
{
    /// <summary>Whether the current user's database holds rows waiting to be pushed.</summary>
    Task<bool> HasLocalChangesAsync(CancellationToken ct = default);

    /// <summary>The tables the server holds past the stored cursors.</summary>
    Task<SyncRemotePendingChanges> CheckRemoteChangesAsync(string userId, CancellationToken ct = default);
}

/// <summary>A table whose server revision reached <see cref="Revision"/>; a null namespace means any.</summary>
public sealed record SyncRealtimeHint(string TableName, string? Namespace, long Revision);

public interface ISyncRealtimeHintTransport
{
    /// <summary>
    /// Waits until the server holds a revision past the seen one for any of the given tables, or
    /// its bounded wait ends with none (an empty list).
    /// </summary>
    Task<IReadOnlyList<SyncRealtimeHint>> WaitForHintsAsync(
        string userId,
        IReadOnlyList<SyncRealtimeHint> seen,
        CancellationToken ct = default);
}

public interface ISyncRealtimeHintService
{
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
}
