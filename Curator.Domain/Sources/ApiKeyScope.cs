namespace Curator.Domain.Sources;

/// <summary>
/// Surfaces an API key can unlock.
/// </summary>
public enum ApiKeyScope
{
    /// Cron loop HTTP surface.
    El,
    /// MCP surface, used by Claude Code.
    Mcp
}
