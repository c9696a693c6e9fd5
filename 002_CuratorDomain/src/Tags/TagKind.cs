namespace Curator.Domain.Tags;

/// <summary>
/// The taxonomy of a tag.
/// </summary>
public enum TagKind
{
    /// <summary>
    /// Kinds of tag; a name's Key is unique within its kind.
    /// </summary>
    Person,
    Place,
    Organization,
    Topic
}
