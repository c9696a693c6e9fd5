using System.Text.Json;

namespace Curator.Server.Ingestion;

/// <summary>The private ingestion contract. Unknown fields are allowed and ignored.</summary>
public class IngestRequest
{
    /// <summary>Names an enabled news source; an unknown name is refused.</summary>
    public string? Source { get; set; }

    /// <summary>
    /// All fields are nullable so that incomplete items can be answered one by one with a rejected
    /// result instead of failing the whole request.
    /// </summary>
    public List<IngestItem>? Items { get; set; }
}

public class IngestItem
{
    public string? ExternalId { get; set; }
    public string? Url { get; set; }
    public string? Title { get; set; }
    public string? Lead { get; set; }
    public string? Body { get; set; }

    /// <summary>ISO-8601; the collector's fetch time when omitted.</summary>
    public string? PublishedAt { get; set; }

    /// <summary>Two-letter code; detected from the text when omitted.</summary>
    public string? Language { get; set; }

    public string? Author { get; set; }

    /// <summary>The full feed entry; the server extracts metadata_json from it.</summary>
    public JsonElement? Raw { get; set; }
}

public class IngestResponse
{
    public List<IngestResult> Results { get; set; } = [];
}

public class IngestResult
{
    public string? ExternalId { get; set; }
    public IngestOutcome Outcome { get; set; }

    /// <summary>Set for the "rejected" outcome.</summary>
    public string? Reason { get; set; }

    /// <summary>Set for created, versioned and unchanged: the item_version the collector can reference later.</summary>
    public Guid? ItemVersionId { get; set; }
}

/// <summary>Limits applied before anything reaches the LLM (OWASP A04).</summary>
public class IngestionOptions
{
    public const string SectionName = "Ingestion";

    public int MaxItemsPerRequest { get; set; } = 200;

    /// <summary>Enforced per request under /api/items by a middleware in Program.</summary>
    public long MaxRequestBytes { get; set; } = 10_485_760;

    /// <summary>
    /// Lengths are counted in characters of the parsed strings, separately from the byte limit on
    /// the whole request.
    /// </summary>
    public int MaxTitleLength { get; set; } = 1_000;
    public int MaxLeadLength { get; set; } = 10_000;
    public int MaxBodyLength { get; set; } = 200_000;
    /// <summary>
    /// Limits the serialized length of the raw feed entry, which is kept apart from Body.
    /// </summary>
    public int MaxRawLength { get; set; } = 100_000;
}
