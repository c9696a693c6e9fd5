/*
 * Holds one claim made within a story, its support status, the statement it was created from, an
 * optional embedding with model and dimensions, and the statements linked to it through
 * ClaimStatement rows.
 */
namespace Curator.Domain.Stories;

public class Claim : Entity
{
    public long StoryId { get; set; }
    public Story Story { get; set; } = null!;
    public string Text { get; set; } = null!;
    public long CreatedFromStatementId { get; set; }
    public DateTime CreatedAt { get; set; }
    public ClaimStatus Status { get; set; }

    public byte[]? Embedding { get; set; }
    public string? EmbeddingModel { get; set; }
    public int Dimensions { get; set; }

    public List<ClaimStatement> Statements { get; set; } = [];
}
