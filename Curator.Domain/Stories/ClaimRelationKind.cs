/*
 * Lists the kinds of relation between two claims; Contradicts is the only value.
 */
namespace Curator.Domain.Stories;

public enum ClaimRelationKind
{
    Contradicts
}
