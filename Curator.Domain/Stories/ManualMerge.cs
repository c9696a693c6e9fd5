namespace Curator.Domain.Stories;

/// <summary>
/// One row per absorbed story; a multi-story merge writes several rows that share BatchId.
/// </summary>
public class ManualMerge : Entity
{
    /// <summary>
    /// Upper bound on Note, kept in step with the comment on Note below.
    /// </summary>
    public const int NoteMaxLength = 2000;

    public DateTime At { get; set; }
    public string Actor { get; set; } = null!;
    public ManualMergeOrigin Origin { get; set; }

    /// Ties the survivor rows of one multi-select merge together.
    public Guid BatchId { get; set; }

    /// Owner-facing annotation. Free text, at most 2,000 characters.
    public string? Note { get; set; }

    public long SurvivorStoryId { get; set; }
    public long AbsorbedStoryId { get; set; }

    /// <summary>
    /// Snapshot of both stories at merge time, so the record stays readable after the absorbed
    /// story changes.
    /// </summary>
    public string? SurvivorTitle { get; set; }
    public string? AbsorbedTitle { get; set; }
    public int SurvivorItemCount { get; set; }
    public int AbsorbedItemCount { get; set; }
    public DateTime SurvivorCreatedAt { get; set; }
    public DateTime AbsorbedCreatedAt { get; set; }
    public double ActivityGapHours { get; set; }

    /// Cosine of the two stories' unnormalised vector sums; null when either story had no vector.
    public double? CentroidSimilarity { get; set; }

    /// Best item-to-item cosine between the two stories.
    public double? MaxItemSimilarity { get; set; }

    public string? EmbeddingModel { get; set; }
    /// <summary>
    /// Thresholds in force when the merge was made, recorded for comparison with the similarities
    /// above.
    /// </summary>
    public double AutoMergeThreshold { get; set; }
    public double AdjudicationThreshold { get; set; }

    /// The absorbed story's full lifetime, CreatedAt to LastActivityAt.
    public TimeSpan StoryLifetime { get; set; }
}
