/*
 * Records a relation of one kind between a claim and another claim, with the model and prompt
 * version that produced it.
 */
namespace Curator.Domain.Stories;

public class ClaimRelation : Entity
{
    public long ClaimId { get; set; }
    public long OtherClaimId { get; set; }
    public ClaimRelationKind Kind { get; set; }
    public string Model { get; set; } = null!;
    public string PromptVersion { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}
