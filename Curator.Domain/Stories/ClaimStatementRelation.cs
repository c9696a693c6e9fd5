/*
 * Lists how a statement can relate to a claim; Supports is the only value.
 */
namespace Curator.Domain.Stories;

public enum ClaimStatementRelation
{
    Supports
}
