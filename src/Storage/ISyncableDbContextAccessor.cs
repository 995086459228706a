namespace NextUI.Sync.Storage;

/// <summary>
/// Resolves the per-user <see cref="SyncableDbContext"/> for the currently authenticated user. Returns <c>null</c> when
/// no user database is available, so local-first callers can keep working unauthenticated.
/// </summary>
public interface ISyncableDbContextAccessor
{
    SyncableDbContext? TryGetCurrent();
    /// <summary>
    /// SyncAgentDirectory calls this on every operation and treats null as signed out.
    /// </summary>
    Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default);
    Task<SyncableDbContext?> GetForUserAsync(string userId, CancellationToken ct = default);
}
