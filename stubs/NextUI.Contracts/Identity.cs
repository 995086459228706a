// Stand-in for the NextUI.Identity contracts, which the library's caller implements.
namespace NextUI.Identity;

public interface IIdentityService
{
    Task<string?> GetAccessTokenAsync();
}
