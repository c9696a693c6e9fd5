// Stands in for the market data providers Curator's "fetch" client calls:
//   CoinGecko   https://api.coingecko.com -> /coingecko  (coins/{id}/market_chart/range, coins/list, coins/markets)
//   YH Finance  https://yfapi.net         -> /yfapi      (v8/finance/chart/{symbol}, needs an x-api-key header)
//   Binance     https://api.binance.com   -> /binance    (api/v3/klines)
//   EODHD       https://eodhd.com         -> /eodhd      (api/eod/{TICKER.EXCHANGE}, needs api_token)
// Prices are computed from the symbol and the time: a level seeded by a hash of the symbol with
// smooth waves over weeks, days and hours. Bars only for the dates asked, never for today (UTC)
// or later; stock exchanges skip weekends. A symbol (or coin id) containing "UNKNOWN" or "XXX",
// in any case, is unknown and answered with the provider's own error; an EODHD api_token that is
// empty or contains "invalid" is refused.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Curator.StandIns;

public static class Market
{
    /// <summary>The coins coins/list and coins/markets know: id, symbol, name.</summary>
    static readonly (string Id, string Symbol, string Name)[] Coins =
    [
        ("bitcoin", "btc", "Bitcoin"), ("ethereum", "eth", "Ethereum"), ("solana", "sol", "Solana"),
        ("cardano", "ada", "Cardano"), ("ripple", "xrp", "XRP"), ("dogecoin", "doge", "Dogecoin"),
        ("polkadot", "dot", "Polkadot"), ("litecoin", "ltc", "Litecoin"), ("chainlink", "link", "Chainlink"),
        ("tron", "trx", "TRON"), ("stellar", "xlm", "Stellar"), ("qtum", "qtum", "Qtum"),
    ];

    /// <summary>Quote currencies CoinGecko's vs_currency accepts here, in units per US dollar.</summary>
    static readonly Dictionary<string, double> Currencies = new()
    {
        ["usd"] = 1, ["eur"] = 0.92, ["gbp"] = 0.79, ["chf"] = 0.88, ["jpy"] = 150, ["cad"] = 1.36,
        ["aud"] = 1.52, ["cny"] = 7.2, ["inr"] = 83, ["pln"] = 4.0, ["czk"] = 23,
    };

    static DateTimeOffset TodayStart => new(DateTime.UtcNow.Date, TimeSpan.Zero);

    public static void Map(WebApplication app)
    {
        var coingecko = app.MapGroup("/coingecko/api/v3/coins");
        // With include_platform=true, platforms is always an empty object in this stub, while
        // CoinGecko fills it with each coin's contract addresses where the coin has them.
        coingecko.MapGet("/list", (HttpRequest request) => Results.Json(Coins.Select(coin =>
            request.Query["include_platform"] == "true"
                ? (object)new { id = coin.Id, symbol = coin.Symbol, name = coin.Name, platforms = new { } }
                : new { id = coin.Id, symbol = coin.Symbol, name = coin.Name })));
        coingecko.MapGet("/markets", CoinMarkets);
        coingecko.MapGet("/{id}/market_chart/range", MarketChartRange);
        app.MapGet("/yfapi/v8/finance/chart/{symbol}", YahooChart);
        app.MapGet("/binance/api/v3/klines", Klines);
        app.MapGet("/eodhd/api/eod/{ticker}", Eod);
    }

    static bool Unknown(string symbol) =>
        symbol.Contains("UNKNOWN", StringComparison.OrdinalIgnoreCase) || symbol.Contains("XXX", StringComparison.OrdinalIgnoreCase);

    // ---- the price model ----

    /// <summary>The price of a symbol at a moment: a level between 0.3 and 3000 from the symbol's
    /// hash, moved by waves of 45 days, 7.3 days, a day and a few hours.</summary>
    public static double Price(string symbol, DateTimeOffset at)
    {
        var days = at.ToUnixTimeMilliseconds() / 86_400_000.0;
        double Wave(double period, int salt) => Math.Sin(2 * Math.PI * (days / period + Text.Unit(symbol, salt)));
        var level = Math.Pow(10, Text.Unit(symbol, 1) * 4 - 0.5);
        return level * (1 + 0.15 * Wave(45, 2) + 0.05 * Wave(7.3, 3) + 0.01 * Wave(1, 4) + 0.004 * Wave(0.19, 5));
    }

    /// <summary>Units traded over the day.</summary>
    static double Volume(string symbol, DateOnly day) =>
        Math.Round(100_000 * (1 + 9 * Text.Unit(symbol, 6)) * (1 + 0.5 * Math.Sin(2 * Math.PI * (day.DayNumber / 11.0 + Text.Unit(symbol, 7)))));

    /// <summary>Open, high, low, close between two moments (high and low over 15-minute samples).</summary>
    static (double Open, double High, double Low, double Close) Bar(string symbol, DateTimeOffset open, DateTimeOffset close)
    {
        var samples = new List<double>();
        for (var at = open; at < close; at = at.AddMinutes(15)) samples.Add(Price(symbol, at));
        samples.Add(Price(symbol, close));
        return (samples[0], samples.Max(), samples.Min(), samples[^1]);
    }

    static double Round(double price) => Math.Round(price, price >= 1 ? 4 : 8);

    static IEnumerable<DateOnly> Days(DateOnly from, DateOnly to, bool weekends)
    {
        var yesterday = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1);
        for (var day = from; day <= to && day <= yesterday; day = day.AddDays(1))
            if (weekends || day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                yield return day;
    }

    static DateTimeOffset At(DateOnly day, double hour, int gmtOffsetSeconds) =>
        new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddHours(hour).AddSeconds(-gmtOffsetSeconds);

    // ---- CoinGecko ----

    static IResult MarketChartRange(string id, HttpRequest request)
    {
        if (Unknown(id)) return Results.Json(new { error = "coin not found" }, statusCode: 404);
        var currency = request.Query["vs_currency"].ToString().ToLowerInvariant();
        if (!Currencies.TryGetValue(currency, out var rate)) return Results.Json(new { error = "invalid vs_currency" }, statusCode: 400);
        if (!long.TryParse(request.Query["from"], out var fromSeconds) || !long.TryParse(request.Query["to"], out var toSeconds))
            return Results.Json(new { error = "from and to must be UNIX timestamps" }, statusCode: 400);

        var from = DateTimeOffset.FromUnixTimeSeconds(fromSeconds);
        var to = DateTimeOffset.FromUnixTimeSeconds(Math.Min(toSeconds, TodayStart.ToUnixTimeSeconds() - 1));
        // Like CoinGecko: hourly samples for a range up to 90 days, daily ones beyond.
        var step = TimeSpan.FromSeconds(toSeconds - fromSeconds) <= TimeSpan.FromDays(90) ? TimeSpan.FromHours(1) : TimeSpan.FromDays(1);
        var first = DateTimeOffset.FromUnixTimeSeconds((fromSeconds + (long)step.TotalSeconds - 1) / (long)step.TotalSeconds * (long)step.TotalSeconds);
        var supply = Supply(id);
        var prices = new JsonArray();
        var caps = new JsonArray();
        var volumes = new JsonArray();
        for (var at = first; at <= to && at >= from; at += step)
        {
            var price = Round(Price(id, at) * rate);
            var ms = at.ToUnixTimeMilliseconds();
            prices.Add(new JsonArray(ms, price));
            caps.Add(new JsonArray(ms, Math.Round(price * supply)));
            volumes.Add(new JsonArray(ms, Math.Round(Volume(id, DateOnly.FromDateTime(at.UtcDateTime)) * price)));
        }
        return Results.Text(new JsonObject { ["prices"] = prices, ["market_caps"] = caps, ["total_volumes"] = volumes }.ToJsonString(), "application/json");
    }

    static double Supply(string id) => Math.Round(1_000_000 * Math.Pow(10, 3 * Text.Unit(id, 8)));

    static IResult CoinMarkets(HttpRequest request)
    {
        var currency = request.Query["vs_currency"].ToString().ToLowerInvariant();
        if (!Currencies.TryGetValue(currency, out var rate)) return Results.Json(new { error = "invalid vs_currency" }, statusCode: 400);
        var perPage = int.TryParse(request.Query["per_page"], out var size) ? Math.Clamp(size, 1, 250) : 100;
        var page = int.TryParse(request.Query["page"], out var number) ? Math.Max(number, 1) : 1;
        var ids = request.Query["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var now = DateTimeOffset.UtcNow;
        // Each row carries only part of CoinGecko's coins/markets fields; image and ath, for
        // example, are absent. market_cap_rank ranks a coin only among the entries of Coins, not
        // the whole market. The rank is set before the ids filter and the order switch, so it
        // survives both.
        var rows = Coins.Select(coin =>
        {
            var price = Price(coin.Id, now) * rate;
            var dayAgo = Price(coin.Id, now.AddDays(-1)) * rate;
            var (_, high, low, _) = Bar(coin.Id, now.AddDays(-1), now);
            return new
            {
                id = coin.Id,
                symbol = coin.Symbol,
                name = coin.Name,
                current_price = Round(price),
                market_cap = Math.Round(price * Supply(coin.Id)),
                market_cap_rank = 0,
                total_volume = Math.Round(Volume(coin.Id, DateOnly.FromDateTime(now.UtcDateTime)) * price),
                high_24h = Round(high * rate),
                low_24h = Round(low * rate),
                price_change_24h = Round(price - dayAgo),
                price_change_percentage_24h = Math.Round((price - dayAgo) / dayAgo * 100, 5),
                circulating_supply = Supply(coin.Id),
                last_updated = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            };
        }).OrderByDescending(row => row.market_cap).Select((row, index) => row with { market_cap_rank = index + 1 });
        if (ids.Length > 0) rows = rows.Where(row => ids.Contains(row.id));
        rows = request.Query["order"].ToString() switch
        {
            "market_cap_asc" => rows.OrderBy(row => row.market_cap),
            "volume_desc" => rows.OrderByDescending(row => row.total_volume),
            "volume_asc" => rows.OrderBy(row => row.total_volume),
            "id_asc" => rows.OrderBy(row => row.id, StringComparer.Ordinal),
            "id_desc" => rows.OrderByDescending(row => row.id, StringComparer.Ordinal),
            _ => rows,
        };
        return Results.Json(rows.Skip((page - 1) * perPage).Take(perPage));
    }

    // ---- YH Finance ----

    /// <summary>Exchange of a Yahoo-style symbol suffix: UTC offset, currency, session hours (local).</summary>
    static (int Offset, string Currency, string Exchange, string Zone, double Open, double Close) Exchange(string symbol) =>
        (symbol.Contains('.') ? symbol[(symbol.LastIndexOf('.') + 1)..].ToUpperInvariant() : "") switch
        {
            "" => (-18000, "USD", "NMS", "America/New_York", 9.5, 16),
            "L" => (0, "GBp", "LSE", "Europe/London", 8, 16.5),
            "PA" or "AS" or "BR" or "MI" or "MC" or "DE" or "F" => (3600, "EUR", "EUR", "Europe/Paris", 9, 17.5),
            "SW" => (3600, "CHF", "EBS", "Europe/Zurich", 9, 17.5),
            "T" => (32400, "JPY", "JPX", "Asia/Tokyo", 9, 15),
            _ => (0, "USD", "OTH", "UTC", 9, 17),
        };

    static IResult YahooChart(string symbol, HttpRequest request)
    {
        if (string.IsNullOrEmpty(request.Headers["x-api-key"].ToString()))
            return Results.Json(new { message = "Forbidden" }, statusCode: 403);
        if (Unknown(symbol))
            return Results.Json(new { chart = new { result = (object?)null, error = new { code = "Not Found", description = "No data found, symbol may be delisted" } } }, statusCode: 404);
        // Yahoo's chart endpoint also serves intraday, weekly and monthly intervals. This stub
        // refuses anything but 1d with a 422, though an absent interval is accepted as daily.
        if (request.Query["interval"] is { Count: > 0 } interval && interval != "1d")
            return Results.Json(new { chart = new { result = (object?)null, error = new { code = "Unprocessable Entity", description = $"Invalid input - interval={interval} is not supported here (1d only)" } } }, statusCode: 422);

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        DateOnly from, to = today;
        var range = request.Query["range"].ToString();
        if (long.TryParse(request.Query["period1"], out var period1) && long.TryParse(request.Query["period2"], out var period2))
        {
            from = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(period1).UtcDateTime);
            to = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(period2).UtcDateTime);
        }
        else
        {
            DateOnly? start = range switch
            {
                "1d" => today.AddDays(-1), "5d" => today.AddDays(-5), "1mo" => today.AddMonths(-1), "3mo" => today.AddMonths(-3),
                "6mo" => today.AddMonths(-6), "1y" => today.AddYears(-1), "2y" => today.AddYears(-2), "5y" => today.AddYears(-5),
                "10y" => today.AddYears(-10), "ytd" => new DateOnly(today.Year, 1, 1), "max" => new DateOnly(2000, 1, 3),
                "" => today.AddMonths(-1),
                _ => null,
            };
            if (start is null)
                return Results.Json(new { chart = new { result = (object?)null, error = new { code = "Unprocessable Entity", description = $"Invalid input - range={range}" } } }, statusCode: 422);
            from = start.Value;
        }

        // The UTC offsets from Exchange are fixed, so summer time is never applied. Yahoo reports
        // the offset in force, such as -14400 for New York in summer, so session times and bar
        // timestamps here sit an hour off during summer.
        var exchange = Exchange(symbol);
        var timestamps = new JsonArray();
        JsonArray open = [], high = [], low = [], close = [], volume = [], adjusted = [];
        foreach (var day in Days(from, to, weekends: false))
        {
            var bar = Bar(symbol, At(day, exchange.Open, exchange.Offset), At(day, exchange.Close, exchange.Offset));
            timestamps.Add(At(day, exchange.Open, exchange.Offset).ToUnixTimeSeconds());
            open.Add(Round(bar.Open));
            high.Add(Round(bar.High));
            low.Add(Round(bar.Low));
            close.Add(Round(bar.Close));
            adjusted.Add(Round(bar.Close));
            volume.Add((long)Volume(symbol, day));
        }

        // pre, regular and post all carry the same session window in this stub. Yahoo gives
        // separate pre-market and after-hours periods around the regular one.
        var session = new JsonObject
        {
            ["timezone"] = exchange.Zone,
            ["start"] = At(today, exchange.Open, exchange.Offset).ToUnixTimeSeconds(),
            ["end"] = At(today, exchange.Close, exchange.Offset).ToUnixTimeSeconds(),
            ["gmtoffset"] = exchange.Offset,
        };
        // regularMarketPrice here is the last daily close in the range, or the model price at the
        // moment of the request when no bar falls in it. It is not a live quote as Yahoo gives
        // during trading hours.
        var result = new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["currency"] = exchange.Currency,
                ["symbol"] = symbol,
                ["exchangeName"] = exchange.Exchange,
                ["instrumentType"] = "EQUITY",
                ["gmtoffset"] = exchange.Offset,
                ["timezone"] = exchange.Zone,
                ["exchangeTimezoneName"] = exchange.Zone,
                ["regularMarketPrice"] = close.Count > 0 ? close[^1]!.DeepClone() : Round(Price(symbol, DateTimeOffset.UtcNow)),
                ["priceHint"] = 2,
                ["currentTradingPeriod"] = new JsonObject
                {
                    ["pre"] = session.DeepClone(), ["regular"] = session, ["post"] = session.DeepClone(),
                },
                ["dataGranularity"] = "1d",
                ["range"] = range,
            },
            ["timestamp"] = timestamps,
            ["indicators"] = new JsonObject
            {
                ["quote"] = new JsonArray(new JsonObject { ["open"] = open, ["high"] = high, ["low"] = low, ["close"] = close, ["volume"] = volume }),
                ["adjclose"] = new JsonArray(new JsonObject { ["adjclose"] = adjusted }),
            },
        };
        return Results.Text(new JsonObject { ["chart"] = new JsonObject { ["result"] = new JsonArray(result), ["error"] = null } }.ToJsonString(), "application/json");
    }

    // ---- Binance ----

    static readonly Dictionary<string, long> Intervals = new()
    {
        ["1m"] = 60_000, ["3m"] = 180_000, ["5m"] = 300_000, ["15m"] = 900_000, ["30m"] = 1_800_000,
        ["1h"] = 3_600_000, ["2h"] = 7_200_000, ["4h"] = 14_400_000, ["6h"] = 21_600_000, ["8h"] = 28_800_000,
        ["12h"] = 43_200_000, ["1d"] = 86_400_000, ["3d"] = 259_200_000, ["1w"] = 604_800_000,
    };

    static IResult Klines(HttpRequest request)
    {
        static IResult Error(int code, string message) => Results.Json(new { code, msg = message }, statusCode: 400);
        var symbol = request.Query["symbol"].ToString();
        if (symbol.Length == 0) return Error(-1102, "Mandatory parameter 'symbol' was not sent, was empty/null, or malformed.");
        if (symbol.Length > 20 || !symbol.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch) || ch is '-' or '_' or '.'))
            return Error(-1100, "Illegal characters found in parameter 'symbol'; legal range is '^[A-Z0-9-_.]{1,20}$'.");
        if (Unknown(symbol)) return Error(-1121, "Invalid symbol.");
        if (!Intervals.TryGetValue(request.Query["interval"].ToString(), out var length)) return Error(-1120, "Invalid interval.");
        var limit = int.TryParse(request.Query["limit"], out var asked) ? asked : 500;
        if (limit is < 1 or > 1000) return Error(-1130, "Invalid data sent for a parameter.");

        // Candles open on multiples of the interval; weekly ones on Mondays (the epoch was a Thursday).
        var offset = length == Intervals["1w"] ? 4 * 86_400_000L : 0;
        long Down(long ms) => (ms - offset) / length * length + offset;
        long Up(long ms) => Down(ms + length - 1);
        // Only closed candles that ended before today (UTC).
        var lastOpen = TodayStart.ToUnixTimeMilliseconds() - length;
        // Binance itself also returns candles from today, including the one still open, so a
        // client never sees those here. It also defaults to the latest candles when neither
        // startTime nor endTime is sent, which this stub matches by counting back limit candles
        // from lastOpen.
        if (long.TryParse(request.Query["endTime"], out var endTime)) lastOpen = Math.Min(lastOpen, endTime);
        lastOpen = Down(lastOpen);
        var firstOpen = long.TryParse(request.Query["startTime"], out var startTime) ? Up(startTime) : lastOpen - (limit - 1) * length;

        var rows = new List<object[]>();
        // The columns after close are derived from the modelled volume rather than from real
        // trades. The trade count is volume/10 + 1, and taker-buy base and quote volumes are
        // always exactly half the totals. The last field is the constant "0" that Binance also
        // sends.
        for (var openTime = firstOpen; openTime <= lastOpen && rows.Count < limit; openTime += length)
        {
            var (open, high, low, close) = Bar(symbol, DateTimeOffset.FromUnixTimeMilliseconds(openTime), DateTimeOffset.FromUnixTimeMilliseconds(openTime + length));
            var volume = Volume(symbol, DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(openTime).UtcDateTime)) * length / 86_400_000.0;
            string F(double value) => value.ToString("F8", CultureInfo.InvariantCulture);
            rows.Add([openTime, F(Round(open)), F(Round(high)), F(Round(low)), F(Round(close)), F(volume), openTime + length - 1,
                F(volume * close), (long)(volume / 10) + 1, F(volume / 2), F(volume * close / 2), "0"]);
        }
        return Results.Json(rows);
    }

    // ---- EODHD ----

    static IResult Eod(string ticker, HttpRequest request)
    {
        var token = request.Query["api_token"].ToString();
        if (token.Length == 0 || token.Contains("invalid", StringComparison.OrdinalIgnoreCase))
            return Results.Json(new { message = "Unauthenticated" }, statusCode: 401);
        if (Unknown(ticker)) return Results.Text("Ticker Not Found.", statusCode: 404);

        var yesterday = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1);
        DateOnly? Date(string name) =>
            DateOnly.TryParseExact(request.Query[name].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        if ((request.Query["from"].Count > 0 && Date("from") is null) || (request.Query["to"].Count > 0 && Date("to") is null))
            return Results.Json(new { message = "from and to must be YYYY-MM-DD" }, statusCode: 422);
        var to = Date("to") ?? yesterday;
        var from = Date("from") ?? to.AddYears(-1);

        // Crypto (.CC) trades every day; the rest on weekdays, a 09:00 to 17:30 UTC session.
        var exchange = ticker.Contains('.') ? ticker[(ticker.LastIndexOf('.') + 1)..].ToUpperInvariant() : "US";
        var crypto = exchange == "CC";
        var rows = Days(from, to, weekends: crypto).Select(day =>
        {
            var (open, high, low, close) = crypto
                ? Bar(ticker, At(day, 0, 0), At(day, 24, 0))
                : Bar(ticker, At(day, 9, 0), At(day, 17.5, 0));
            return (date: day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), open: Round(open), high: Round(high), low: Round(low),
                close: Round(close), adjusted_close: Round(close), volume: (long)Volume(ticker, day));
        }).ToList();
        if (request.Query["order"] == "d") rows.Reverse();

        if (request.Query["fmt"] == "json")
            return Results.Json(rows.Select(row => new { row.date, row.open, row.high, row.low, row.close, row.adjusted_close, row.volume }));
        var csv = new StringBuilder("Date,Open,High,Low,Close,Adjusted_close,Volume\n");
        foreach (var row in rows)
            csv.Append(string.Create(CultureInfo.InvariantCulture, $"{row.date},{row.open},{row.high},{row.low},{row.close},{row.adjusted_close},{row.volume}\n"));
        return Results.Text(csv.ToString(), "text/csv");
    }
}
