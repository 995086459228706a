// Stand-in for the NextUI.Core user-preference contracts: only the members NextUI.Sync calls or
// implements.
using System.Security.Cryptography;
using System.Text;

namespace NextUI.Core;

public enum UserPreferenceSyncScopeKind
{
    Anonymous,
    Application,
}

/// <summary>One synced preference: a key within a scope.</summary>
public sealed record UserPreferenceSyncSlot(string Key, UserPreferenceSyncScopeKind ScopeKind, string ScopeId)
{
    /// <summary>
    /// A hash of the three parts, so every device names the slot's row alike and no separator in a
    /// part can make two slots collide.
    /// </summary>
    public string RecordId { get; } = Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes($"{ScopeKind}\0{ScopeId}\0{Key}")));
}

public interface IUserPreferenceSyncStore
{
    event Action<string, UserPreferenceSyncSlot>? Changed;
    string? Get(string userId, UserPreferenceSyncSlot slot);
    void Set(string userId, UserPreferenceSyncSlot slot, string value);
}

public interface IUserPreferenceSyncWarmup
{
    Task PreloadUserAsync(string userId, CancellationToken cancellationToken = default);
}

public interface IUserPreferenceSyncFlush
{
    Task FlushPendingWritesAsync(CancellationToken cancellationToken = default);
}
