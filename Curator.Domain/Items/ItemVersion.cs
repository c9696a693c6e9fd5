/*
 * Holds one snapshot of an Item: its content hash, text fields, metadata and processing state,
 * including status, attempt count, last error and enqueue and tag times.
 */
namespace Curator.Domain.Items;

public class ItemVersion : Entity
{
    public const int ContentHashLength = 64;
    public const int LanguageMaxLength = 16;
    public const int AuthorMaxLength = 300;
    public const int LastErrorMaxLength = 2000;

    public long ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public string ContentHash { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string Lead { get; set; } = null!;
    public string Body { get; set; } = null!;
    public string Language { get; set; } = null!;
    public string? Author { get; set; }
    public string? Raw { get; set; }
    public DateTime? PublishedAt { get; set; }
    public DateTime IngestedAt { get; set; }
    public bool Truncated { get; set; }
    public ItemVersionStatus Status { get; set; }
    public bool Superseded { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastEnqueuedAt { get; set; }

    /// Set when the tagger succeeds.
    public DateTime? TaggedAt { get; set; }

    /// <summary>
    /// Pending, Embedded, Attached and Extracted all count as not final, so a status later added to
    /// the enum is treated as not final unless it is listed here.
    /// </summary>
    public bool IsFinal => Status is ItemVersionStatus.Enriched or ItemVersionStatus.Failed;
}
