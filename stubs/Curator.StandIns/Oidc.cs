// Stands in for the OIDC provider (Curator's Authentication:Oidc:Authority, here
// http://127.0.0.1:PORT/oidc/): discovery document, JWKS and userinfo, plus a token endpoint that
// mints RS256 access tokens for runs and tests:
//   GET /oidc/token?sub=alice&name=Alice&role=admin&role=editor[&aud=curator]
// answers {"access_token", "token_type": "Bearer", "expires_in": 3600}. Without name the token has
// no name claim and userinfo answers name = "User " + sub.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Curator.StandIns;

/// <summary>The signing key of one stand-in app, generated at start.</summary>
public sealed class OidcKey : IDisposable
{
    public RSA Rsa { get; } = RSA.Create(2048);

    public string Kid => Convert.ToHexStringLower(SHA256.HashData(Rsa.ExportParameters(false).Modulus!))[..16];

    public void Dispose() => Rsa.Dispose();
}

public static class Oidc
{
    public const string RoleClaim = "application/role";
    static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    public static void Map(RouteGroupBuilder oidc)
    {
        // The discovery document lists no authorization_endpoint, which OpenID Connect Discovery
        // requires of a provider; tokens come only from the /token helper below.
        oidc.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["jwks_uri"] = issuer + ".well-known/jwks.json",
                ["userinfo_endpoint"] = issuer + "userinfo",
                ["response_types_supported"] = new[] { "token" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["claims_supported"] = new[] { "sub", "name", RoleClaim },
            });
        });

        oidc.MapGet("/.well-known/jwks.json", (OidcKey key) =>
        {
            var parameters = key.Rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = "RS256", kid = key.Kid,
                        n = Base64Url.EncodeToString(parameters.Modulus), e = Base64Url.EncodeToString(parameters.Exponent) },
                },
            });
        });

        // A real OAuth 2.0 token endpoint takes a POST carrying a grant, while this one mints a
        // signed token from a plain GET for whatever sub, name, roles and aud the query names,
        // without authenticating the caller.
        oidc.MapGet("/token", (HttpRequest request, OidcKey key) =>
        {
            var sub = request.Query["sub"].ToString();
            if (string.IsNullOrWhiteSpace(sub))
                return Results.Json(new { error = "invalid_request", error_description = "sub is required." }, statusCode: 400);
            var now = DateTimeOffset.UtcNow;
            var payload = new JsonObject
            {
                ["iss"] = Issuer(request),
                ["aud"] = request.Query["aud"] is { Count: > 0 } aud ? aud.ToString() : "curator",
                ["sub"] = sub,
                ["iat"] = now.ToUnixTimeSeconds(),
                ["nbf"] = now.ToUnixTimeSeconds(),
                ["exp"] = (now + Lifetime).ToUnixTimeSeconds(),
            };
            if (request.Query["name"] is { Count: > 0 } name && name.ToString().Length > 0)
                payload["name"] = name.ToString();
            var roles = request.Query["role"].Where(role => !string.IsNullOrEmpty(role)).Select(role => (JsonNode)role!).ToArray();
            if (roles.Length == 1) payload[RoleClaim] = roles[0];
            else if (roles.Length > 1) payload[RoleClaim] = new JsonArray(roles);
            return Results.Json(new { access_token = Sign(key, payload), token_type = "Bearer", expires_in = (int)Lifetime.TotalSeconds });
        });

        oidc.MapMethods("/userinfo", ["GET", "POST"], (HttpRequest request, HttpResponse response, OidcKey key) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            var claims = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? Validate(key, authorization["Bearer ".Length..].Trim(), Issuer(request))
                : null;
            if (claims is null)
            {
                response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                return Results.Json(new { error = "invalid_token" }, statusCode: 401);
            }
            var sub = claims["sub"]!.GetValue<string>();
            var answer = new JsonObject
            {
                ["sub"] = sub,
                ["name"] = claims["name"]?.GetValue<string>() ?? "User " + sub,
            };
            if (claims[RoleClaim] is { } role) answer[RoleClaim] = role.DeepClone();
            return Results.Text(answer.ToJsonString(), "application/json");
        });
    }

    /// <summary>The authority as the caller addressed it, with its trailing slash.</summary>
    static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/oidc/";

    static string Sign(OidcKey key, JsonObject payload)
    {
        var header = new JsonObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = key.Kid };
        var signed = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header.ToJsonString()))
            + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = key.Rsa.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signed + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>The claims of a token this app signed, still valid and issued by this authority;
    /// null otherwise.</summary>
    static JsonObject? Validate(OidcKey key, string token, string issuer)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var signature = Base64Url.DecodeFromChars(parts[2]);
            if (!key.Rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!.AsObject();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (claims["exp"]?.GetValue<long>() is not { } exp || exp <= now) return null;
            if (claims["iss"]?.GetValue<string>() != issuer || claims["sub"] is null) return null;
            return claims;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
