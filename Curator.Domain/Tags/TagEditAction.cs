/*
 * Tells adding a tag to an item apart from removing it.
 */
namespace Curator.Domain.Tags;

public enum TagEditAction
{
    Add,
    Remove
}
