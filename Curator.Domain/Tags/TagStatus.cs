/*
 * Marks a tag as active or merged.
 */
namespace Curator.Domain.Tags;

public enum TagStatus
{
    Active,
    Merged
}
