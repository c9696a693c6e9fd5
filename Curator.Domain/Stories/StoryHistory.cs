namespace Curator.Domain.Stories;

/// <summary>
/// Audit row for a story's changes; Details is optional free text.
/// </summary>
public class StoryHistory : Entity
{
    public long StoryId { get; set; }
    public DateTime At { get; set; }
    public string Action { get; set; } = null!;

    /// Human-readable username, or "system". Never an enum, never a numeric id.
    public string Actor { get; set; } = null!;

    public string? Details { get; set; }
}
