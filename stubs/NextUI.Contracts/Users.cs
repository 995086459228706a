// Stand-in for the NextUI.Core.Sync user contracts, which the library's caller implements.
namespace NextUI.Core.Sync;

public interface ICurrentUserProvider
{
    string? UserId { get; }
    bool IsGuest { get; }
    bool IsAuthenticated { get; }
    bool HasServerConfigured { get; }
    bool IsLocalMode { get; }
    bool IsNetworkAvailable { get; }
}

public interface ICurrentUserStateNotifier
{
    event Action? UserStateChanged;
}

/// <summary>The id the user's data syncs under, when it differs from the signed-in id.</summary>
public interface ISyncUserIdProvider
{
    string? SyncUserId { get; }
}

public interface ISyncEmailVerificationStateProvider
{
    bool RequiresRemoteEmailVerification { get; }
    string? RemoteEmailVerificationUrl { get; }
    string? RemoteEmailChangeUrl { get; }
}

public interface ISyncAccessTokenProvider
{
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}
