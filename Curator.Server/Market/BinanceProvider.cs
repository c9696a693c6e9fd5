using System.Globalization;
using System.Net;
using System.Text.Json;
using Curator.Domain.Market;

namespace Curator.Server.Market;

/// <summary>Binance's public spot klines as a <see cref="IMarketProvider"/>: no key, daily candles on UTC days,
/// up to 1000 per request. The provider symbol is the Binance pair (BTCEUR, ETHUSDT, …); prices come as
/// strings.</summary>
public class BinanceProvider(IHttpClientFactory _httpClientFactory) : IMarketProvider
{
    public const string Name = "binance";
    public const string BaseUrl = "https://api.binance.com/api/v3/";
    public const int MaxRangeDays = 1000;

    /// <summary>Binance's error codes for a symbol it does not list (-1121) or cannot read (-1100).</summary>
    private static readonly int[] _badSymbolCodes = [-1121, -1100];

    public string Fetcher => Name;
    public bool RequiresApiKey => false;

    public async Task<MarketFetchResult> FetchAsync(
        string providerSymbol, DateOnly from, DateOnly to, string? apiKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(providerSymbol))
            return MarketFetchResult.Failed(MarketFailureReason.NotFound, "Binance: the symbol is empty (e.g. BTCEUR).");
        if (to.DayNumber - from.DayNumber + 1 > MaxRangeDays)
            return MarketFetchResult.Failed(MarketFailureReason.Error,
                $"Binance: at most {MaxRangeDays} days per request (set maxRangeDays).");

        var start = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        // The last millisecond of the last day, so the next day's candle is not included.
        var end = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddMilliseconds(-1);
        var url = $"{BaseUrl}klines?symbol={Uri.EscapeDataString(providerSymbol)}&interval=1d"
            + $"&startTime={start.ToUnixTimeMilliseconds()}&endTime={end.ToUnixTimeMilliseconds()}&limit={MaxRangeDays}";

        using var response = await _httpClientFactory.CreateClient("fetch").GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // 418 follows a 429 that went unheeded (an IP ban); both carry Retry-After.
        if (response.StatusCode is HttpStatusCode.TooManyRequests || (int)response.StatusCode == 418)
            return MarketFetchResult.Failed(MarketFailureReason.RateLimited,
                $"Binance {(int)response.StatusCode}", ProviderHttp.RetryAfter(response));
        if (response.StatusCode == HttpStatusCode.BadRequest && ErrorCode(body) is { } code && _badSymbolCodes.Contains(code))
            return MarketFetchResult.Failed(MarketFailureReason.NotFound, $"Binance: unknown symbol '{providerSymbol}'.");
        if (!response.IsSuccessStatusCode)
            return MarketFetchResult.Failed(MarketFailureReason.Error,
                $"Binance {(int)response.StatusCode}: {(body.Length <= 300 ? body : body[..300])}");

        using var json = JsonDocument.Parse(body);
        if (json.RootElement.ValueKind != JsonValueKind.Array)
            return MarketFetchResult.Failed(MarketFailureReason.Error, "Binance: unexpected answer (not an array).");

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var bars = new List<MarketBar>();
        // [openTime, open, high, low, close, volume, closeTime, …]; today's candle is still forming.
        foreach (var kline in json.RootElement.EnumerateArray())
        {
            if (kline.ValueKind != JsonValueKind.Array || kline.GetArrayLength() < 6 || kline[0].ValueKind != JsonValueKind.Number)
                continue;
            var day = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(kline[0].GetInt64()).UtcDateTime);
            if (day < from || day > to || day >= today) continue;
            if (Price(kline[1]) is not { } open || Price(kline[2]) is not { } high || Price(kline[3]) is not { } low ||
                Price(kline[4]) is not { } close)
                continue;
            bars.Add(new MarketBar(day, open, high, low, close, Price(kline[5])));
        }
        return new MarketFetchResult(bars);
    }

    private static decimal? Price(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
        JsonValueKind.Number when value.TryGetDecimal(out var number) => number,
        _ => null,
    };

    /// <summary>The <c>code</c> of a Binance error body <c>{"code":-1121,"msg":"Invalid symbol."}</c>, or null.</summary>
    private static int? ErrorCode(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            return json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("code", out var code) &&
                   code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var value)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
