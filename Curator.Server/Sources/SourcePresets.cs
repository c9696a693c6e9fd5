using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Curator.Domain.Sources;

namespace Curator.Server.Sources;

/// <summary>One preconfigured source from the catalog.</summary>
public sealed record SourcePreset(
  string Key,
  string Outlet,
  string Name,
  SourceKind Kind,
  string Fetcher,
  JsonObject Config,
  string Notes);

/// <summary>
/// Reader for the source preset catalog, which ships embedded in the assembly.
/// </summary>
public class SourcePresets
{
  /// <summary>
  /// The resource name must match the embedded file's namespace-qualified name; a missing resource
  /// fails construction instead of yielding an empty catalog.
  /// </summary>
  public SourcePresets()
  {
    using Stream? stream = typeof(SourcePresets).Assembly.GetManifestResourceStream("Curator.Server.Sources.source-presets.json");
    if (stream == null)
    {
      throw new InvalidOperationException("Embedded source-presets.json not found.");
    }
    // A JSON null document gives an empty list rather than null.
    All = JsonSerializer.Deserialize<Catalog>(stream, _json)?.Presets ?? new List<SourcePreset>();
  }
  /// <summary>All preconfigured sources, in catalog order.</summary>
  public IReadOnlyList<SourcePreset> All { get; }

  /// <summary>The preset with the given key, or null.</summary>
  public SourcePreset? Find(string key) => All.FirstOrDefault(preset => preset.Key == key);

  /// <summary>
  /// Web defaults make property names case-insensitive camelCase; enums are read as camelCase
  /// strings and integer values are also allowed.
  /// </summary>
  private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) {
    Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
  };

  private sealed record Catalog(List<SourcePreset> Presets);
}
