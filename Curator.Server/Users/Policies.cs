namespace Curator.Server.Users;

// Authorization policy names + the claims they describe. The claim *type* of a
// user's roles is Roles.ClaimType ("application/role").
public static class Policies
{
    // Any authenticated account (user or administrator).
    public const string User = nameof(User);

    // Administrator only.
    public const string Administrator = nameof(Administrator);

    // The EL API key policy.
    public const string ElApiKey = nameof(ElApiKey);

    // The MCP API key policy.
    public const string McpApiKey = nameof(McpApiKey);
}

/// <summary>
/// Role values stored under ClaimType; they are lower-case and differ from the Policies names.
/// </summary>
public static class Roles
{
    // The claim type that carries a user's roles.
    public const string ClaimType = "application/role";

    // Values of the claim above.
    public const string User = "user";
    /// <summary>
    /// An administrator also satisfies the User policy, which admits any authenticated account.
    /// </summary>
    public const string Administrator = "administrator";
}
