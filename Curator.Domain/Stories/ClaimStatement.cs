/*
 * Joins a claim to a statement, recording how they relate, which can only be Supports, and the
 * model, prompt version and time of the link.
 */
namespace Curator.Domain.Stories;

public class ClaimStatement : Entity
{
    public long ClaimId { get; set; }
    public Claim Claim { get; set; } = null!;
    public long StatementId { get; set; }
    public Statement Statement { get; set; } = null!;
    public ClaimStatementRelation Relation { get; set; }
    public string Model { get; set; } = null!;
    public string PromptVersion { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}
