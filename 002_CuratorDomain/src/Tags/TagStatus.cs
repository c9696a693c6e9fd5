namespace Curator.Domain.Tags;

public enum TagStatus
{
    /// <summary>
    /// Merged tags have been folded into another tag.
    /// </summary>
    Active,
    Merged
}
