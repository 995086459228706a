// Stand-in for the NextUI.Identity.ServerProfile contracts, which the library's caller implements.
namespace NextUI.Identity.ServerProfile;

public sealed record ServerEndpoint(string Url);

public sealed record ServerProfileInfo(ServerEndpoint? DataServer);

public interface IServerProfileService
{
    Task<ServerProfileInfo?> GetActiveProfileAsync();
}
