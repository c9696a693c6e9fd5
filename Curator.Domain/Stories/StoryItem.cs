using Curator.Domain.Items;

namespace Curator.Domain.Stories;

/// <summary>
/// Attaches one item to one story, recording how and with what confidence.
/// </summary>
public class StoryItem : Entity
{
    public long StoryId { get; set; }
    public Story Story { get; set; } = null!;
    public long ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public DateTime AttachedAt { get; set; }

    /// PublishedAt ?? IngestedAt, surrogated at attach time.
    public DateTime EffectiveAt { get; set; }

    /// <summary>
    /// Method decides which of Similarity, Model, PromptVersion and Reason are set, as the comments
    /// below describe.
    /// </summary>
    public AttachMethod Method { get; set; }

    /// Centroid cosine at attach; null for New (no centroid existed) and Manual.
    public double? Similarity { get; set; }

    public string? Model { get; set; }
    public string? PromptVersion { get; set; }

    /// Adjudicator's one-clause rationale; null for New, Similarity and Manual.
    public string? Reason { get; set; }
}
