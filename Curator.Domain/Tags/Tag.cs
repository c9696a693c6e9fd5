using Curator.Domain.Items;

namespace Curator.Domain.Tags;

public class Tag : Entity
{
    public const int WikidataIdMaxLength = 20;

    public string Name { get; set; } = null!;

    public TagKind Kind { get; set; }

    public string? WikidataId { get; set; }

    /// <summary>
    /// Assigners only see active tags; merged ones keep their ids because claims
    /// still point at them.
    /// </summary>
    public TagStatus Status { get; set; }

    /// <summary>
    /// The tag that inherited this one's claims, when <see cref="Status"/> is
    /// <see cref="TagStatus.Merged"/>. Types dedup onto it directly - copying its aliases
    /// would split a name across two rows and let old assessments create fresh twins.
    /// </summary>
    public long? MergedIntoId { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<TagAlias> Aliases { get; set; } = [];
}

public class TagAlias : Entity
{
    public long TagId { get; set; }

    public Tag Tag { get; set; } = null!;

    /// <summary>
    /// As an assigner wrote it.
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// <see cref="TagNames.Key"/> of <see cref="Name"/>: the unique index that dedups new
    /// assessments and the key case and punctuation variants of a tag resolve through.
    /// </summary>
    public string Key { get; set; } = null!;
}

/// <summary>
/// A content tag on one item version; assessments from every model accumulate, each
/// write setting what is known about the tag and leaving the rest.
/// </summary>
public class ItemTag : Entity
{
    public long ItemVersionId { get; set; }

    public ItemVersion ItemVersion { get; set; } = null!;

    public long TagId { get; set; }

    public Tag Tag { get; set; } = null!;

    public string Model { get; set; } = null!;

    public string PromptVersion { get; set; } = null!;

    public DateTime CreatedAt { get; set; }
}
