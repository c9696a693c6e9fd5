using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Curator.Domain.Sources;
using Curator.Server.Sources;
using JetBrains.Annotations;

namespace Curator.Server.Controllers;

/// <summary>
/// Bound from the request body, so the setters are assigned by the serializer rather than by code.
/// </summary>
[UsedImplicitly(ImplicitUseKindFlags.Assign)]
public class SourceRequest
{
    /// <summary>
    /// Key and Fetcher are nullable here even though SourceDto always carries them.
    /// </summary>
    public string? Key { get; set; }

    public SourceKind Kind { get; set; }

    public string? Fetcher { get; set; }

    /// Kind-specific fetcher settings.
    public JsonElement? Config { get; set; }

    public bool Enabled { get; set; }
}

/// <summary>
/// Read by the serializer when writing responses, hence the implicit-access marker.
/// </summary>
[UsedImplicitly(ImplicitUseKindFlags.Access)]
public class SourceDto
{
    public Guid Id { get; set; }
    public string Key { get; set; } = null!;
    public SourceKind Kind { get; set; }
    public string Fetcher { get; set; } = null!;
    /// The fetcher's settings as a JSON object, parsed from the row's stored text.
    public JsonElement Config { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Null when the source has never been polled.
    /// </summary>
    public DateTime? LastPolledAt { get; set; }
    /// Why the most recent poll failed, or null when the last poll succeeded.
    public string? LastPollError { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// CreatedBy and UpdatedBy can be null even though both timestamps are always set.
    /// </summary>
    public string? CreatedBy { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Config is parsed from the stored text and cloned so the element outlives the JsonDocument it
    /// came from. Stored text that isn't valid JSON makes this throw.
    /// </summary>
    public static SourceDto From(Source source) => new()
    {
        Id = source.PublicId,
        Key = source.Key,
        Kind = source.Kind,
        Fetcher = source.Fetcher,
        Config = JsonDocument.Parse(source.Config).RootElement.Clone(),
        Enabled = source.Enabled,
        LastPolledAt = source.LastPolledAt,
        LastPollError = source.LastPollError,
        CreatedAt = source.CreatedAt,
        CreatedBy = source.CreatedBy,
        UpdatedAt = source.UpdatedAt,
        UpdatedBy = source.UpdatedBy
    };
}

[UsedImplicitly(ImplicitUseKindFlags.Access)]
public class SourcePresetDto
{
    public string Key { get; set; } = null!;
    public string Outlet { get; set; } = null!;
    public string Name { get; set; } = null!;
    public SourceKind Kind { get; set; }
    public string? Fetcher { get; set; }
    /// Tunable fields with their shipped defaults.
    public JsonElement Config { get; set; }
    /// Operator-facing setup note.
    public string Notes { get; set; } = null!;
    /// The local row's public ID, or null when this deployment hasn't enabled the preset.
    public Guid? SourceId { get; set; }
    /// Whether the local row is enabled. False when there's no row.
    public bool Enabled { get; set; }
    /// True when the local row's Config differs from the shipped defaults.
    public bool Customized { get; set; }

    /// <summary>
    /// Customized compares parsed JSON trees with DeepEquals, not text, so a stored row whose
    /// property order or whitespace differs from the preset still counts as unchanged. A null
    /// source is never customized.
    /// </summary>
    public static SourcePresetDto From(SourcePreset preset, Source? source) => new()
    {
        Key = preset.Key,
        Outlet = preset.Outlet,
        Name = preset.Name,
        Kind = preset.Kind,
        Fetcher = preset.Fetcher,
        Config = JsonSerializer.SerializeToElement(preset.Config),
        Notes = preset.Notes,
        SourceId = source?.PublicId,
        Enabled = source?.Enabled == true,
        Customized = source != null && !JsonNode.DeepEquals(JsonNode.Parse(source.Config), preset.Config)
    };
}
