namespace Curator.Domain.Stories;

public class UserStory : Entity
{
    public long UserId { get; set; }
    public long StoryId { get; set; }

    /// <summary>
    /// Each flag has its own timestamp, which is null while the flag is off.
    /// </summary>
    public bool Followed { get; set; }
    public DateTime? FollowedAt { get; set; }

    public bool Saved { get; set; }
    public DateTime? SavedAt { get; set; }

    public bool Hidden { get; set; }
    public DateTime? HiddenAt { get; set; }

    /// Snapshot of the story's distinct source count at hide time — the baseline the resurface threshold is computed from.
    public int? HiddenSourceCount { get; set; }

    /// <summary>All three toggles are off — the row should be deleted.</summary>
    public bool IsEmpty => !Followed && !Saved && !Hidden;

    /// The resurface threshold of a hidden story, computed from the hide-time baseline: double the
    /// baseline when it is 2 or more, the baseline plus 2 below that.
    public static int ResurfaceThreshold(int hiddenSourceCount)
        => hiddenSourceCount >= 2 ? hiddenSourceCount * 2 : hiddenSourceCount + 2;
}
