/*
 * Logs one timed action against a claim, with optional details.
 */
namespace Curator.Domain.Stories;

public class ClaimHistory : Entity
{
    public long ClaimId { get; set; }
    public DateTime At { get; set; }
    public string Action { get; set; } = null!;
    public string? Details { get; set; }
}
