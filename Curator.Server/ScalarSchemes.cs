// Security scheme names shown in the API reference.
internal static class ScalarSchemes
{
    /// <summary>
    /// These strings must match the names the security schemes are registered under.
    /// </summary>
    public const string Auth0 = "Auth0";
    public const string ElApiKey = "ElApiKey";
}
