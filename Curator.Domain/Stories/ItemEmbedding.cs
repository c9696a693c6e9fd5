/*
 * Stores one embedding vector for an item version as raw bytes, with the model name and the
 * dimension count.
 */
using Curator.Domain.Items;

namespace Curator.Domain.Stories;

public class ItemEmbedding : Entity
{
    public long ItemVersionId { get; set; }
    public ItemVersion ItemVersion { get; set; } = null!;
    public string Model { get; set; } = null!;
    public int Dimensions { get; set; }
    public byte[] Vector { get; set; } = null!;
}
