using System.Text.Json;
using Curator.Domain.Market;

namespace Curator.Server.Market;

/// <summary>CoinGecko's HTTP API as a <see cref="IMarketProvider"/>: no key on the free tier and daily
/// history in ranges of up to 89 days. The provider symbol is '<c>coin-id:currency</c>' — the coin id is
/// what CoinGecko knows the coin by (bitcoin, ethereum, qtum, …) and the currency is the quotation ('eur'),
/// so one source serves any coin in any currency. Each UTC day is aggregated into an OHLCV bar from the
/// samples taken within that day.</summary>
public class CoinGeckoProvider(IHttpClientFactory _httpClientFactory) : IMarketProvider
{
    public const string Name = "coingecko";
    public const string BaseUrl = "https://api.coingecko.com/api/v3/coins/";
    public const int MaxRangeDays = 89;

    /// <summary>A day counts as covered only with an anchor within this much of its edges: the first sample at
    /// most this long after open, the last at most this long before close.</summary>
    private static readonly TimeSpan _edge = TimeSpan.FromHours(1.5);

    public string Fetcher => Name;
    public bool RequiresApiKey => false;

    public async Task<MarketFetchResult> FetchAsync(
        string providerSymbol, DateOnly from, DateOnly to, string apiKey, CancellationToken cancellationToken)
    {
        // Only the first colon splits, so any further colons stay in the currency part and go out
        // in the query.
        var parts = (providerSymbol ?? "").Split(':', 2);
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return MarketFetchResult.Failed(MarketFailureReason.NotFound,
                $"CoinGecko: symbol '{providerSymbol}' must be 'coin-id:currency' (e.g. bitcoin:eur).");

        // Both ends are inclusive, so a request from the 1st to the 89th of a span is exactly the
        // limit.
        if (to.DayNumber - from.DayNumber + 1 > MaxRangeDays)
            return MarketFetchResult.Failed(MarketFailureReason.Error,
                $"CoinGecko: at most {MaxRangeDays} days per request (set maxRangeDays).");

        var rangeFrom = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        // The range runs one edge past the last day's close, so the sample just after midnight can
        // serve as that day's close; for a single day from 2024-01-01 the request spans 00:00 to
        // 01:30 on the next day.
        var rangeTo = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) + _edge;
        var url = $"{BaseUrl}{Uri.EscapeDataString(parts[0])}/market_chart/range"
            + $"?vs_currency={Uri.EscapeDataString(parts[1].ToLowerInvariant())}"
            + $"&from={rangeFrom.ToUnixTimeSeconds()}&to={rangeTo.ToUnixTimeSeconds()}";

        using var response = await _httpClientFactory.CreateClient("fetch")
            .GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        switch (response.StatusCode)
        {
            case System.Net.HttpStatusCode.TooManyRequests:
                return MarketFetchResult.Failed(MarketFailureReason.RateLimited,
                    "CoinGecko 429", ProviderHttp.RetryAfter(response));
            case System.Net.HttpStatusCode.NotFound:
                return MarketFetchResult.Failed(MarketFailureReason.NotFound,
                    $"CoinGecko: unknown coin '{parts[0]}'.");
        }
        if (!response.IsSuccessStatusCode)
            return MarketFetchResult.Failed(MarketFailureReason.Error,
                $"CoinGecko {(int)response.StatusCode}: {(body.Length <= 300 ? body : body[..300])}");

        using var json = JsonDocument.Parse(body);
        var prices = Points(json.RootElement, "prices");
        // ToDictionary throws if two volume samples share a timestamp.
        var volumes = Points(json.RootElement, "total_volumes").ToDictionary(point => point.At, point => point.Value);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var bars = new List<MarketBar>();
        // Today and any later day are skipped because a day still open cannot have its closing
        // anchor yet.
        for (var day = from; day <= to && day < today; day = day.AddDays(1))
        {
            if (Aggregate(day, prices, volumes) is { } bar) bars.Add(bar);
        }
        return new MarketFetchResult(bars);
    }

    /// <summary>Folds the samples taken within the UTC day into its bar. Open and close need an anchor near
    /// the day's start and end — a gap longer than ±<see cref="_edge"/> there means the bar would be reduced
    /// to the samples that happen to exist, and a day written like that is done, so the planner never comes
    /// back for it; no anchor, no bar, and the day stays open for the next sweep while CoinGecko catches up.</summary>
    public static MarketBar? Aggregate(
        DateOnly day,
        IReadOnlyList<(DateTimeOffset At, decimal Value)> prices,
        IReadOnlyDictionary<DateTimeOffset, decimal> volumes)
    {
        var dayStart = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var dayEnd = dayStart.AddDays(1);
        var samples = prices.Where(point => point.At >= dayStart && point.At < dayEnd).ToList();
        // The first sample must fall within the first 1.5 hours of the day, or there is no open
        // anchor and the day is left unwritten.
        if (samples.Count == 0 || samples[0].At >= dayStart + _edge) return null;
        // The close is preferably the first sample in the next day's first 1.5 hours, which also
        // joins the high/low window.
        var closing = prices.Where(point => point.At >= dayEnd && point.At < dayEnd + _edge)
            .Select(point => ((DateTimeOffset At, decimal Value)?)point).FirstOrDefault();
        // With no sample after midnight, the day's own last sample serves only if it is within 1.5
        // hours of the close.
        if (closing == null && samples[^1].At >= dayEnd - _edge) closing = samples[^1];
        if (closing is not { } last) return null;
        var window = samples.Append(last).Select(point => point.Value).ToList();
        return new MarketBar(day, samples[0].Value, window.Max(), window.Min(), last.Value,
            volumes.TryGetValue(last.At, out var volume) ? volume : null);
    }

    private static List<(DateTimeOffset At, decimal Value)> Points(JsonElement root, string name)
    {
        // A missing or non-array property yields no points, and the days then produce no bars
        // rather than failing.
        if (!root.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array) return new();
        return array.EnumerateArray()
            .Where(point => point.GetArrayLength() == 2 && point[1].ValueKind == JsonValueKind.Number)
            .Select(point => (DateTimeOffset.FromUnixTimeMilliseconds(point[0].GetInt64()),
                point[1].GetDecimal()))
            .OrderBy(point => point.Item1)
            .ToList();
    }
}
