/*
 * Fetches daily price bars for one symbol from the YH Finance chart API. FetchAsync requests the
 * smallest preset range reaching back to the start date and maps 404, 429 and error payloads to
 * failure reasons. On success Parse turns the first chart result into bars on exchange-local dates
 * within the requested window, dropping today's bar until the regular session has closed and
 * rounding prices by the symbol's price hint.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Curator.Domain.Market;

namespace Curator.Server.Market;

public class YfapiProvider(IHttpClientFactory _httpClientFactory) : IMarketProvider
{
    public const string Name = "yfapi";
    public const string BaseUrl = "https://yfapi.net/v8/finance/chart/";

    /// <summary>
    /// Range names with the most days each covers; RangeFor takes the first that fits, so the list
    /// must stay ascending.
    /// </summary>
    private static readonly (string query, int days)[] _ranges =
    [("5d", 5), ("1mo", 28), ("3mo", 89), ("6mo", 180), ("1y", 364), ("5y", 1823), ("10y", 3647)];

    public string Fetcher => Name;
    public bool RequiresApiKey => true;

    public static string RangeFor(DateOnly from, DateOnly today)
    {
        var days = today.DayNumber - from.DayNumber;
        // When nothing fits, the default tuple's query is null, hence "max": 30 days passes 28 and
        // picks "3mo", 4000 days gives "max", and zero or negative spans give "5d".
        return _ranges.FirstOrDefault(range => days <= range.days).query ?? "max";
    }

    public async Task<MarketFetchResult> FetchAsync(string providerSymbol, DateOnly from, DateOnly to, string? apiKey,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(apiKey))
            return MarketFetchResult.Failed(MarketFailureReason.Error, "YH Finance API key not set.");

        // Measured to today rather than to the end date, so later bars may arrive; Parse filters
        // them out.
        var range = RangeFor(from, DateOnly.FromDateTime(DateTime.UtcNow));
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{BaseUrl}{Uri.EscapeDataString(providerSymbol)}?interval=1d&range={range}");
        request.Headers.Add("X-API-KEY", apiKey);
        using var response = await _httpClientFactory.CreateClient("fetch").SendAsync(request, cancellationToken);
        // Read before the status check because the 429 case is decided by the body text.
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        // 429 with "Limit Exceeded" means the quota is spent, not a retry; 404 is per-symbol.
        switch (response.StatusCode)
        {
            case HttpStatusCode.NotFound:
                return MarketFetchResult.Failed(MarketFailureReason.NotFound, $"YH Finance API: unknown symbol '{providerSymbol}'.");
            case HttpStatusCode.TooManyRequests when payload.Contains("Limit Exceeded", StringComparison.OrdinalIgnoreCase):
                return MarketFetchResult.Failed(MarketFailureReason.QuotaExhausted, "YH Finance API: quota exhausted.");
            case HttpStatusCode.TooManyRequests:
                return MarketFetchResult.Failed(MarketFailureReason.RateLimited, "YH Finance API 429", ProviderHttp.RetryAfter(response));
        }
        if (!response.IsSuccessStatusCode)
            return MarketFetchResult.Failed(MarketFailureReason.Error,
                $"YH Finance API {(int)response.StatusCode}: {(payload.Length <= 300 ? payload : payload[..300])}");

        // A non-JSON body, or one without "chart", throws here instead of returning a failed
        // result.
        using var json = JsonDocument.Parse(payload);
        var chart = json.RootElement.GetProperty("chart");
        // Only an object counts as an error, so a JSON null error falls through.
        if (chart.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            var code = error.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : null;
            return code == "Not Found"
                ? MarketFetchResult.Failed(MarketFailureReason.NotFound, $"YH Finance API: unknown symbol '{providerSymbol}'.")
                : MarketFetchResult.Failed(MarketFailureReason.Error, $"YH Finance API: {error.GetRawText()}");
        }

        if (!chart.TryGetProperty("result", out var results) || results.ValueKind != JsonValueKind.Array ||
            results.GetArrayLength() == 0)
            return new MarketFetchResult([]);

        return new MarketFetchResult(Parse(results[0], from, to, DateTimeOffset.UtcNow));
    }

    /// Exchange-local dates, today only when the regular session closed;
    /// prices rounded by the symbol's price hint.
    public static List<MarketBar> Parse(JsonElement result, DateOnly from, DateOnly to, DateTimeOffset now)
    {
        // gmtoffset is in seconds, defaulting to UTC: at -18000, a bar stamped 03:00 UTC falls on
        // the previous exchange-local day.
        var offset = result.TryGetProperty("meta", out var meta) && meta.TryGetProperty("gmtoffset", out var gmt) &&
                     gmt.ValueKind == JsonValueKind.Number
            ? TimeSpan.FromSeconds(gmt.GetInt32())
            : TimeSpan.Zero;
        if (!result.TryGetProperty("timestamp", out var timestamps) || timestamps.ValueKind != JsonValueKind.Array ||
            !result.TryGetProperty("indicators", out var indicators) || !indicators.TryGetProperty("quote", out var quotes) ||
            quotes.ValueKind != JsonValueKind.Array || quotes.GetArrayLength() == 0)
            return [];
        var quote = quotes[0];
        // meta is an undefined default element when absent and TryGetProperty would throw on it,
        // so its kind is checked first; hint 2, the fallback, gives 4 decimals.
        var decimals = (meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("priceHint", out var hint) &&
                        hint.ValueKind == JsonValueKind.Number
            ? hint.GetInt32()
            : 2) + 2;

        var exchangeNow = now.ToOffset(offset);
        var exchangeToday = DateOnly.FromDateTime(exchangeNow.DateTime);
        // True only when the regular session ends on the exchange's current date and that end has
        // passed; until then today's bar is skipped.
        var regularEnded = meta.ValueKind == JsonValueKind.Object &&
                           meta.TryGetProperty("currentTradingPeriod", out var period) && period.ValueKind == JsonValueKind.Object &&
                           period.TryGetProperty("regular", out var regular) && regular.ValueKind == JsonValueKind.Object &&
                           regular.TryGetProperty("end", out var end) && end.ValueKind == JsonValueKind.Number &&
                           DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(end.GetInt64()).ToOffset(offset).DateTime) == exchangeToday &&
                           now.ToUnixTimeSeconds() >= end.GetInt64();

        // Keyed by date, so a later timestamp for the same day replaces an earlier one.
        var seen = new Dictionary<DateOnly, MarketBar>();
        var index = -1;
        foreach (var timestamp in timestamps.EnumerateArray())
        {
            index++;
            var exchangeDate = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(timestamp.GetInt64()).ToOffset(offset).DateTime);
            if (exchangeDate < from || exchangeDate > to || exchangeDate > exchangeToday) continue;
            if (exchangeDate == exchangeToday && !regularEnded) continue;
            // A bar missing open, high, low or close is dropped; volume may be null.
            if (Value(quote, "open", index) is not { } open || Value(quote, "high", index) is not { } high ||
                Value(quote, "low", index) is not { } low || Value(quote, "close", index) is not { } close)
                continue;
            seen[exchangeDate] = new MarketBar(exchangeDate, Math.Round(open, decimals), Math.Round(high, decimals),
                Math.Round(low, decimals), Math.Round(close, decimals), Value(quote, "volume", index));
        }

        return [.. seen.Values.OrderBy(bar => bar.Date)];
    }

    /// <summary>
    /// Null when the field is absent or not an array, the index is past its end, or the entry isn't
    /// a number fitting a decimal.
    /// </summary>
    private static decimal? Value(JsonElement quote, string name, int index) =>
        quote.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array && index < array.GetArrayLength() &&
        array[index].ValueKind == JsonValueKind.Number && array[index].TryGetDecimal(out var value)
            ? value
            : null;
}
