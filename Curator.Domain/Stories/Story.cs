namespace Curator.Domain.Stories;

public class Story : Entity
{
    /// <summary>
    /// Length caps for Title, SummaryModel and SummaryPromptVersion.
    /// </summary>
    public const int TitleMaxLength = 1000;
    public const int ModelMaxLength = 200;
    public const int PromptVersionMaxLength = 50;

    public string Title { get; set; } = null!;
    public string? Summary { get; set; }
    public string? SummaryModel { get; set; }
    public string? SummaryPromptVersion { get; set; }
    public DateTime? SummarizedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }

    /// Bumps whenever the claims change; the summariser compares it to `SummaryRevision`.
    public int ClaimsRevision { get; set; }

    /// The `ClaimsRevision` the current summary was generated from.
    public int SummaryRevision { get; set; }

    /// <summary>
    /// When the next summary run is due; null when none is scheduled.
    /// </summary>
    public DateTime? SummaryScheduledFor { get; set; }

    /// True while the claims need a rebuild the summariser has not yet run.
    public bool RebuildPending { get; set; }

    /// <summary>
    /// A Merged story points at its survivor through MergedIntoId; Active stories leave it null.
    /// </summary>
    public StoryStatus Status { get; set; }
    public long? MergedIntoId { get; set; }

    /// Unnormalised sum of member vectors; for Active stories cosine(member, this) == cosine(member, centroid).
    public byte[]? VectorSum { get; set; }
    /// <summary>
    /// Model of the vectors summed in VectorSum; vectors from different models must not be mixed
    /// into one sum.
    /// </summary>
    public string? VectorModel { get; set; }

    /// Active non-superseded items.
    public int ItemCount { get; set; }

    public List<StoryItem> Items { get; set; } = [];
}
