using Curator.Domain.Market;

namespace Curator.Server.Market;

/// <summary>One day's prices of an instrument.</summary>
public record MarketBar(DateOnly Date, decimal Open, decimal High, decimal Low, decimal Close, decimal? Volume);

/// <summary>What a provider's fetch gave: the bars, or why there are none.</summary>
public class MarketFetchResult(IReadOnlyList<MarketBar> bars)
{
    public IReadOnlyList<MarketBar> Bars { get; } = bars;
    public MarketFailureReason? Failure { get; private init; }
    public string? Error { get; private init; }
    /// <summary>How long the provider asked to wait before the next call, when it said.</summary>
    public TimeSpan? RetryAfter { get; private init; }

    public static MarketFetchResult Failed(MarketFailureReason reason, string error, TimeSpan? retryAfter = null) =>
        new([]) { Failure = reason, Error = error, RetryAfter = retryAfter };
}

/// <summary>The registered providers, found by their fetcher name.</summary>
public class MarketProviders(IEnumerable<IMarketProvider> providers)
{
    public IMarketProvider? Find(string fetcher) =>
        providers.FirstOrDefault(provider => string.Equals(provider.Fetcher, fetcher, StringComparison.OrdinalIgnoreCase));
}

public static class ProviderHttp
{
    /// <summary>The response's Retry-After as a delay (seconds or a date), or null.</summary>
    public static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta) return delta;
        if (header?.Date is { } date) return date - DateTimeOffset.UtcNow;
        return null;
    }
}
