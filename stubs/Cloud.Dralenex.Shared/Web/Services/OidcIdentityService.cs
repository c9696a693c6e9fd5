// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): reads the user from the JWT of
// the request and asks the OIDC provider's userinfo endpoint (from its discovery document) for more.
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Cloud.Dralenex.Shared.Web.Services;

public class OidcIdentityService(
    IHttpContextAccessor httpContextAccessor,
    IOptionsMonitor<JwtBearerOptions> jwtOptions
) : ProviderIdentityService {
    public override string CurrentIdentifier =>
        httpContextAccessor.HttpContext?.User.FindFirst("sub")?.Value
        ?? httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.NameIdentifier)?.Value
        ?? string.Empty;

    public override ClaimsIdentity? GetBaseInfo() => httpContextAccessor.HttpContext?.User.Identity as ClaimsIdentity;

    public override async Task<ClaimsIdentity?> GetUserInfo(CancellationToken cancellationToken) {
        var context = httpContextAccessor.HttpContext;
        var authorization = context?.Request.Headers.Authorization.ToString();
        if (context is null || string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) {
            return null;
        }
        var options = jwtOptions.Get(JwtBearerDefaults.AuthenticationScheme);
        if (options.ConfigurationManager is null) {
            return null;
        }
        var discovery = await options.ConfigurationManager.GetConfigurationAsync(cancellationToken);
        if (string.IsNullOrEmpty(discovery.UserInfoEndpoint)) {
            return null;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, discovery.UserInfoEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization["Bearer ".Length..].Trim());
        using var response = await options.Backchannel.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var claims = document.RootElement.EnumerateObject()
            .Where(property => property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            .Select(property => new Claim(property.Name, property.Value.ToString()));
        return new ClaimsIdentity(claims, "userinfo", "name", "application/role");
    }
}
