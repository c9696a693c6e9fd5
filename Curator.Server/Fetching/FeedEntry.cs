namespace Curator.Server.Fetching;

/// <summary>One entry of an RSS or Atom feed; <see cref="Xml"/> is the entry's own XML.</summary>
public record FeedEntry(
    string Link,
    string? Guid,
    string Title,
    string? Summary,
    string? Content,
    DateTimeOffset? Published,
    string? Author,
    string? Language,
    string Xml);
