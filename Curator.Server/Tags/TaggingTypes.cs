using System.Collections.Generic;

namespace Curator.Server.Tags;

/// <summary>
/// Shapes the tagging response deserializes into — entities
/// with their name, kind, canonical name, and optional Wikidata QID, plus
/// topics.
/// </summary>
public record ExtractedEntity(string Name, string Kind, string Canonical, string Wikidata);

/// <summary>
/// Record equality compares these lists by reference, so separate lists with equal contents differ.
/// </summary>
public record TaggingAnswer(List<ExtractedEntity> Entities, List<string> Topics);
