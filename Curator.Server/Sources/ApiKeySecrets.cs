using System.Security.Cryptography;
using System.Text;

using Curator.Domain.Sources;

namespace Curator.Server.Sources;

/// <summary>
/// Generation and hashing of API key secrets. Only a secret's hash is compared
/// against stored keys.
/// </summary>
public static class ApiKeySecrets
{
  /// <summary>General key carrier prefix, present in every generated key.</summary>
  public const string CommonPrefix = "cur_";

  /// <summary>Prefix of an EL key secret.</summary>
  public const string ElPrefix = "cur_el_";

  /// <summary>Prefix of an MCP key secret.</summary>
  public const string McpPrefix = "cur_mcp_";

  public static string Generate(ApiKeyScope scope = ApiKeyScope.El)
  {
    // Every scope other than Mcp gets the EL prefix.
    string prefix = scope == ApiKeyScope.Mcp ? McpPrefix : ElPrefix;
    // 32 random bytes encode to 43 URL-safe characters after padding is trimmed, so a secret is 50
    // characters with cur_el_ or 51 with cur_mcp_.
    return prefix + Base64Url(RandomNumberGenerator.GetBytes(32));
  }

  /// <summary>
  /// Hex is lowercase, so stored hashes must be lowercase hex for the equality lookup to match.
  /// </summary>
  public static string Hash(string secret) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

  /// <summary>The leading characters of a secret, safe to display.</summary>
  public static string DisplayPrefix(string secret) => secret.Substring(0, Math.Min(ApiKey.PrefixLength, secret.Length));

  private static string Base64Url(byte[] bytes)
  {
    return Convert.ToBase64String(bytes)
      .TrimEnd('=')
      .Replace('+', '-')
      .Replace('/', '_');
  }
}
