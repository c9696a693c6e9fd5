/*
 * Authenticates a request by hashing the presented secret with SHA-256 and loading the ApiKey row
 * with that hash. A missing secret gives NoResult, an unknown or revoked key gives Fail, and a
 * match yields a principal with subject, name and lowercased scope claims.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

using Curator.Data;
using Curator.Domain.Sources;

namespace Curator.Server.Sources;

/// <summary>
/// Authenticates requests via an API key. The key travels in X-Api-Key or as an
/// Authorization: Bearer cur_... token; a matching, unrevoked key yields a
/// principal whose name is the key's Name and the key scope as a claim.
/// </summary>
public class ElApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
  public const string SchemeName = "ElApiKey";
  public const string HeaderName = "X-Api-Key";
  /// <summary>
  /// The value is the scope enum name lowercased, so Mcp becomes "mcp".
  /// </summary>
  public const string ScopeClaimType = "curator/scope";

  public ElApiKeyAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    System.Text.Encodings.Web.UrlEncoder encoder,
    CuratorDbContext _db)
    : base(options, logger, encoder)
  {
    _dbContext = _db;
  }

  protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
  {
    string? secret = ReadSecret(Request);
    if (secret == null)
    {
      // NoResult rather than Fail, so requests without a key are not rejected by this handler.
      return AuthenticateResult.NoResult();
    }
 
    string hash = ApiKeySecrets.Hash(secret);
    // The lookup is read-only and is cancelled with the request; SingleOrDefaultAsync throws if
    // two rows share a hash.
    ApiKey? key = await _dbContext.ApiKeys
      .AsNoTracking()
      .SingleOrDefaultAsync(apiKey => apiKey.KeyHash == hash,
        Context.RequestAborted);
    // A revoked key fails even when its hash matches.
    if (key == null ||
        key.RevokedAt.HasValue ||
        !CryptographicOperations.FixedTimeEquals(
          Encoding.ASCII.GetBytes(key.KeyHash),
          Encoding.ASCII.GetBytes(hash)))
    {
      return AuthenticateResult.Fail("Invalid or revoked API key.");
    }
    // Passing "name" as the name claim type makes Identity.Name return the key's Name.
    ClaimsIdentity identity = new ClaimsIdentity(new[]
    {
      new Claim("sub", $"api-key:{key.PublicId}"),
      new Claim("name", key.Name),
      new Claim(ScopeClaimType, key.Scope.ToString().ToLowerInvariant())
    }, SchemeName, "name", null);
    AuthenticationTicket ticket = new AuthenticationTicket(
      new ClaimsPrincipal(identity), SchemeName);
    return AuthenticateResult.Success(ticket);
  }

  private static string? ReadSecret(HttpRequest request)
  {
    // X-Api-Key takes precedence over Authorization, and its trimmed value is used without
    // checking any prefix.
    if (request.Headers.TryGetValue(HeaderName, out Microsoft.Extensions.Primitives.StringValues header) &&
        !string.IsNullOrWhiteSpace(header.ToString()))
    {
      return header.ToString().Trim();
    }
    string authorization = request.Headers.Authorization.ToString();
    if (authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
    {
      string token = authorization.Substring(BearerPrefix.Length).Trim();
      // Only bearer tokens beginning with "cur_" are taken; any other bearer token yields no
      // secret.
      if (token.StartsWith(ApiKeySecrets.CommonPrefix, StringComparison.Ordinal))
      {
        return token;
      }
    }
    return null;
  }

  private CuratorDbContext _dbContext;

  private const string BearerPrefix = "Bearer ";
}
