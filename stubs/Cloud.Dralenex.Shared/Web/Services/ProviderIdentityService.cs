// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): the identity of the request's
// signed-in user as the sign-in provider gives it.
using System.Security.Claims;

namespace Cloud.Dralenex.Shared.Web.Services;

public abstract class ProviderIdentityService {
    /// <summary>The provider's identifier (the token's <c>sub</c>) of the current user; empty outside a request.</summary>
    public abstract string CurrentIdentifier { get; }

    /// <summary>The claims of the request's token.</summary>
    public abstract ClaimsIdentity? GetBaseInfo();

    /// <summary>The claims the provider's userinfo endpoint gives for the current user.</summary>
    public abstract Task<ClaimsIdentity?> GetUserInfo(CancellationToken cancellationToken);
}
