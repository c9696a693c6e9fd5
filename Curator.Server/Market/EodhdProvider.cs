/*
 * Fetches one symbol's daily bars from EODHD through the "fetch" HTTP client and turns the answer
 * into a MarketFetchResult. The status code is checked first: 402, 404 and 429 map to their own
 * failure reasons, and any other non-success code becomes an Error. A successful body must be a
 * JSON array, which is read row by row. A row is skipped when its date is unreadable or falls
 * outside from..to, when it is today or later, or when any of open, high, low or close is missing;
 * volume may be null.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Curator.Domain.Market;

namespace Curator.Server.Market;

/// <summary>EODHD's end-of-day API as a <see cref="IMarketProvider"/>: needs a key (the secret setting named by
/// the source's <c>apiKeySetting</c>, market.eodhd.apiKey). The provider symbol is '<c>TICKER.EXCHANGE</c>'
/// (AAPL.US, MC.PA, …); rows carry the exchange-local date.</summary>
public class EodhdProvider(IHttpClientFactory _httpClientFactory) : IMarketProvider
{
    public const string Name = "eodhd";
    public const string BaseUrl = "https://eodhd.com/api/eod/";

    public string Fetcher => Name;
    public bool RequiresApiKey => true;

    public async Task<MarketFetchResult> FetchAsync(
        string providerSymbol, DateOnly from, DateOnly to, string? apiKey, CancellationToken cancellationToken)
    {
        // An empty key fails with Error before any request is sent, so the provider never calls
        // EODHD without a token.
        if (string.IsNullOrEmpty(apiKey))
            return MarketFetchResult.Failed(MarketFailureReason.Error, "EODHD API key not set.");

        // The symbol and the key are both escaped. The dates go out as yyyy-MM-dd, e.g.
        // from=2024-01-02.
        var url = $"{BaseUrl}{Uri.EscapeDataString(providerSymbol)}?api_token={Uri.EscapeDataString(apiKey)}&fmt=json"
            + $"&from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";
        using var response = await _httpClientFactory.CreateClient("fetch").GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // 402 means the day's calls are used up; 404 is per-symbol.
        switch (response.StatusCode)
        {
            case HttpStatusCode.PaymentRequired:
                return MarketFetchResult.Failed(MarketFailureReason.QuotaExhausted, "EODHD: daily API calls used up.",
                    ProviderHttp.RetryAfter(response));
            case HttpStatusCode.NotFound:
                return MarketFetchResult.Failed(MarketFailureReason.NotFound, $"EODHD: unknown ticker '{providerSymbol}'.");
            case HttpStatusCode.TooManyRequests:
                return MarketFetchResult.Failed(MarketFailureReason.RateLimited, "EODHD 429", ProviderHttp.RetryAfter(response));
        }
        // Only the first 300 characters of the body go into the message, which keeps error texts
        // short.
        if (!response.IsSuccessStatusCode)
            return MarketFetchResult.Failed(MarketFailureReason.Error,
                $"EODHD {(int)response.StatusCode}: {(body.Length <= 300 ? body : body[..300])}");

        // A success body that is not JSON makes Parse throw a JsonException out of this method
        // instead of returning a failure result.
        using var json = JsonDocument.Parse(body);
        if (json.RootElement.ValueKind != JsonValueKind.Array)
            return MarketFetchResult.Failed(MarketFailureReason.Error,
                $"EODHD: unexpected answer: {(body.Length <= 300 ? body : body[..300])}");

        // today is the UTC date, and it is compared with EODHD's exchange-local row dates.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var bars = new List<MarketBar>();
        // Rows: {date, open, high, low, close, adjusted_close, volume}; today's row is still forming.
        foreach (var row in json.RootElement.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("date", out var date) ||
                date.ValueKind != JsonValueKind.String || !DateOnly.TryParseExact(date.GetString(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                continue;
            // day >= today drops the current day's row, whose prices are still changing.
            if (day < from || day > to || day >= today) continue;
            if (Value(row, "open") is not { } open || Value(row, "high") is not { } high || Value(row, "low") is not { } low ||
                Value(row, "close") is not { } close)
                continue;
            bars.Add(new MarketBar(day, open, high, low, close, Value(row, "volume")));
        }
        return new MarketFetchResult(bars);
    }

    /// <summary>
    /// Only JSON numbers that fit a decimal count. A price sent as a string gives null, so its row
    /// is skipped.
    /// </summary>
    private static decimal? Value(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)
            ? number
            : null;
}
