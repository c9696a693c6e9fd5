/*
 * Searches a cached catalogue of CoinGecko coins and returns one pair per quote currency for each
 * match. SearchAsync normalises the query, loads the catalogue through CoinsAsync, scores each
 * coin with Score, and orders matches by score, then market-cap rank, then name. CoinsAsync fills
 * the memory cache for a day from two reads through ReadAsync: the coin list, which must succeed,
 * and the top-250 ranking, whose failure leaves coins without a rank. ReadAsync turns rate
 * limiting into a 503 HttpException and other unsuccessful statuses into a 502.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.Extensions.Caching.Memory;

namespace Curator.Server.Market;

/// <summary>
/// The <c>CoinGecko</c> catalogue, built into the API: the full list of coins
/// (<c>/coins/list</c>) for search, and the market caps (<c>/coins/markets</c>) to rank
/// the results by importance. Refreshed daily.
/// </summary>
public class CoinGeckoCatalog(
    IHttpClientFactory _httpClientFactory,
    IMemoryCache _cache)
{
    /// <summary>
    /// Each matched coin yields one DTO per entry here, in this order, so 10 matched coins produce
    /// 20 pairs.
    /// </summary>
    public static readonly string[] Currencies = ["eur", "usd"];
    public const string ListUrl = "https://api.coingecko.com/api/v3/coins/list";

    /// <summary>
    /// Only the first page of 250 is read, so coins outside it never get a rank.
    /// </summary>
    public const string MarketsUrl =
        "https://api.coingecko.com/api/v3/coins/markets?vs_currency=usd&order=market_cap_desc&per_page=250&page=1";
    private const string CacheKey = "Curator:CoinGeckoCatalog";
    private static readonly TimeSpan _lifetime = TimeSpan.FromDays(1);

    public async Task<List<CoinGeckoPairDto>> SearchAsync(
        string query, int limit, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace-only query returns an empty list without touching the cache
        // or the network.
        string q = query?.Trim().ToLowerInvariant() ?? "";
        if (q.Length == 0) return [];

        List<Coin> coins = await CoinsAsync(cancellationToken);

        // Unranked coins sort after ranked ones through int.MaxValue, and the limit is clamped to
        // coins before expansion, so 0 becomes 1 coin and 500 becomes 50 coins, or 100 pairs.
        return [.. coins
            .Select(coin => (coin, score: Score(coin, q)))
            .Where(match => match.score > 0)
            .OrderByDescending(match => match.score)
            .ThenBy(match => match.coin.Rank ?? int.MaxValue)
            .ThenBy(match => match.coin.Name, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(limit, 1, 50))
            .SelectMany(match => Currencies.Select(currency => new CoinGeckoPairDto
            {
                ProviderSymbol = $"{match.coin.Id}:{currency}",
                CoinId = match.coin.Id,
                Symbol = match.coin.Symbol.ToUpperInvariant(),
                Name = match.coin.Name,
                Currency = currency.ToUpperInvariant(),
                MarketCapRank = match.coin.Rank,
            }))];
    }

    /// <summary>
    /// Expects text already trimmed and lower-cased; Id is compared as stored, without lowering. A
    /// symbol that only contains the text scores 0, while a name or id that contains it scores 1;
    /// for example "et" scores 3 against symbol "ETH", and "eth" scores 4.
    /// </summary>
    private static int Score(Coin coin, string text)
    {
        string symbol = coin.Symbol.ToLowerInvariant(), name = coin.Name.ToLowerInvariant();
        if (symbol == text || coin.Id == text || name == text) return 4;
        if (symbol.StartsWith(text, StringComparison.Ordinal)) return 3;
        if (name.StartsWith(text, StringComparison.Ordinal) || coin.Id.StartsWith(text, StringComparison.Ordinal))
            return 2;
        if (name.Contains(text, StringComparison.Ordinal) || coin.Id.Contains(text, StringComparison.Ordinal))
            return 1;
        return 0;
    }

    private async Task<List<Coin>> CoinsAsync(CancellationToken cancellationToken)
    {
        // A hit returns the list instance stored by an earlier call.
        if (_cache.TryGetValue(CacheKey, out List<Coin>? cached)) return cached!;

        using HttpClient client = _httpClientFactory.CreateClient("fetch");

        using JsonDocument coinsDocument = await ReadAsync(client, ListUrl, cancellationToken);

        // Rankings are fetched apart because they are independent: if the top 250 is
        // unavailable, search simply goes without the ranking.
        Dictionary<string, int> ranks = new(StringComparer.Ordinal);
        // Only these three exception types are swallowed; cancellation and any other error still
        // propagate.
        try
        {
            using JsonDocument rankings = await ReadAsync(client, MarketsUrl, cancellationToken);
            // Entries without an id, or whose market_cap_rank is not a number, such as null, are
            // skipped; a repeated id keeps the last rank read.
            foreach (JsonElement coin in rankings.RootElement.EnumerateArray())
                if (coin.TryGetProperty("id", out JsonElement id) &&
                    coin.TryGetProperty("market_cap_rank", out JsonElement rank) &&
                    rank.ValueKind == JsonValueKind.Number)
                    ranks[id.GetString()!] = rank.GetInt32();
        }
        catch (Exception exception) when (
            exception is HttpException or HttpRequestException or JsonException)
        {
        }

        // Coins whose id or symbol is null or empty are dropped, and a null name falls back to the
        // id.
        List<Coin> coins = [.. coinsDocument.RootElement.EnumerateArray()
            .Select(coin => (
                id: coin.GetProperty("id").GetString(),
                symbol: coin.GetProperty("symbol").GetString(),
                name: coin.GetProperty("name").GetString()))
            .Where(coin => !string.IsNullOrEmpty(coin.id) && !string.IsNullOrEmpty(coin.symbol))
            .Select(coin => new Coin(coin.id!, coin.symbol!, coin.name ?? coin.id!,
                ranks.TryGetValue(coin.id!, out int rank) ? rank : null))];

        // The list is cached for a day even when the ranking read failed, so results stay unranked
        // until the entry expires.
        _cache.Set(CacheKey, coins, _lifetime);
        return coins;
    }

    private static async Task<JsonDocument> ReadAsync(
        HttpClient client, string url, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await client.GetAsync(url, cancellationToken);
        // The 429 check comes first because IsSuccessStatusCode alone would report it as a generic
        // 502.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new HttpException(503, "CoinGecko limits requests: try again in a minute.");
        if (!response.IsSuccessStatusCode)
            throw new HttpException(502, $"CoinGecko {(int)response.StatusCode}.");
        // The caller owns and must dispose the returned document.
        return await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
    }

    private sealed record Coin(string Id, string Symbol, string Name, int? Rank);
}
