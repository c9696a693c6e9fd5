namespace Curator.Domain.Tags;

/// <summary>
/// The taxonomy of a tag; a name's Key is unique within its kind.
/// </summary>
public enum TagKind
{
    Person,
    Place,
    Organization,
    Topic
}
