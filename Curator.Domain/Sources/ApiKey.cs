namespace Curator.Domain.Sources;

public class ApiKey : Entity
{
    public const int NameMaxLength = 100;
    /// <summary>
    /// Length of the stored Prefix, which includes the "cur_" part.
    /// </summary>
    public const int PrefixLength = 12;

    public string Name { get; set; } = null!;

    /// SHA-256 digest of the plaintext.
    public string KeyHash { get; set; } = null!;

    /// First 12 chars of `cur_el_<base64url>` or `cur_mcp_<base64url>`, plaintext, stored so the Settings list can show "cur_el_AbCde..." without exposing the key.
    public string Prefix { get; set; } = null!;

    /// <summary>
    /// Chooses which surface, cron or MCP, accepts this key.
    /// </summary>
    public ApiKeyScope Scope { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = null!;
    /// <summary>
    /// Null while the key is active; once set, the key is revoked.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
}
