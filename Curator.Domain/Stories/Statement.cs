/*
 * Holds one text statement taken from an item version, with its position, the model and prompt
 * version that produced it, and its creation time; it also carries an optional embedding with
 * model and dimensions, and a flag marking it as superseded.
 */
using Curator.Domain.Items;

namespace Curator.Domain.Stories;

public class Statement : Entity
{
    public long ItemVersionId { get; set; }
    public ItemVersion ItemVersion { get; set; } = null!;
    public int Ordinal { get; set; }
    public string Text { get; set; } = null!;
    public string Model { get; set; } = null!;
    public string PromptVersion { get; set; } = null!;
    public DateTime CreatedAt { get; set; }

    public byte[]? Embedding { get; set; }
    public string? EmbeddingModel { get; set; }
    public int Dimensions { get; set; }
    public bool Superseded { get; set; }
}
