/*
 * Records one piece of content from a source under its external id and URL, and owns the list of
 * ItemVersion snapshots taken of it.
 */
using Curator.Domain.Sources;

namespace Curator.Domain.Items;

public class Item : Entity
{
    public const int ExternalIdMaxLength = 1000;
    public const int UrlMaxLength = 2000;

    public long SourceId { get; set; }
    public Source Source { get; set; } = null!;
    public string ExternalId { get; set; } = null!;
    public string Url { get; set; } = null!;

    public List<ItemVersion> Versions { get; set; } = [];
}
