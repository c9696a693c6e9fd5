/*
 * Marks a story as active or merged into another story.
 */
namespace Curator.Domain.Stories;

public enum StoryStatus
{
    Active,
    Merged
}
