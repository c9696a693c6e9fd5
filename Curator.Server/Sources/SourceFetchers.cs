using System.Text.Json;

using Curator.Domain.Sources;
using Curator.Server.Fetching;
using Curator.Server.Market;

namespace Curator.Server.Sources;

/// <summary>
/// The fetchers a source can name, by kind: news sources are read by "rss", market sources by the
/// market providers.
/// </summary>
public static class SourceFetchers
{
  private static readonly string[] _market = [CoinGeckoProvider.Name, YfapiProvider.Name, BinanceProvider.Name, EodhdProvider.Name];

  /// <summary>
  /// Null when the fetcher suits the kind and the config is valid for it; otherwise the problem,
  /// naming the config field at fault.
  /// </summary>
  public static string? Validate(SourceKind kind, string fetcher, JsonElement config) => kind switch
  {
    SourceKind.News when fetcher == "rss" => RssSourceConfig.Validate(config, out _),
    SourceKind.Market when _market.Contains(fetcher) => MarketSourceConfig.Validate(config),
    SourceKind.News => $"Unknown fetcher '{fetcher}' for news sources: use 'rss'.",
    SourceKind.Market => $"Unknown fetcher '{fetcher}' for market sources: use one of {string.Join(", ", _market)}.",
    _ => $"Unknown source kind '{kind}'.",
  };
}
