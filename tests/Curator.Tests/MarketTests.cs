/*
 * Exercises the market side of the server in three ways: over the HTTP API as administrator and as
 * user, by running PlanMarketFetchJob or ExecuteMarketTaskJob directly inside a service scope of
 * host.Factory, and by calling MarketRouter.Plan and CoinGeckoCatalog with no server at all.
 * CreateSourceAsync and CreateInstrumentAsync make the rows each test needs and return their
 * public ids, which direct database queries turn into internal ids. RunTaskAsync inserts an
 * already assigned MarketTask and runs the executor with a provider whose HTTP answers come from
 * StubHttp, so each test picks the failure it wants. Settings written through /api/settings stay
 * in the shared host for later tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Domain.Market;
using Curator.Server.Live;
using Curator.Server.Market;
using Curator.Server.Settings;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Curator.Tests;

/// <summary>
/// Instruments, following, the market planner and executor through the four providers' stand-ins,
/// quotes, routing and the CoinGecko pair search. Every test makes its own sources and instruments
/// (unique keys and symbols); the stand-ins answer symbols containing XXX as unknown.
/// </summary>
[Collection("server")]
public class MarketTests(CuratorHost host) {
    /// <summary>
    /// Read once when the class is first used, so every window below is measured from the same UTC
    /// day.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    [Fact]
    public async Task AdministratorsCurateInstrumentsAndTheirSourceMappings() {
        using var admin = await host.AdminAsync();
        using var user = await host.UserAsync("market-user-1");
        // The eight-character suffix from Unique keeps these symbols and keys apart from other
        // tests and from reruns against the same host.
        var tag = Unique();
        // The source is enabled and of kind market; the mapping routes below take its public id.
        var source = await CreateSourceAsync(admin, "binance", new { perMinute = 600, maxRangeDays = 1000 });

        // The symbol and currency are padded and in lower case; the two assertions below show the
        // server trims both and upper-cases both.
        var created = await CreateInstrumentAsync(admin, $" cur{tag}-eur ", "crypto", enabled: true, currency: " eur ");
        Assert.Equal($"CUR{tag}-EUR", created.GetProperty("symbol").GetString());
        Assert.Equal("EUR", created.GetProperty("currency").GetString());
        var id = created.GetProperty("id").GetString();
        // Disabled from the start; it serves only to check who can see it.
        var hidden = (await CreateInstrumentAsync(admin, $"HID{tag}", "stock", enabled: false)).GetProperty("id").GetString();

        // The symbol sent differs from the stored one only in case and padding, so the update is
        // accepted even though symbols can't change; the currency moves to USDT.
        var updated = await admin.PutAsJsonAsync($"/api/instruments/{id}", new { symbol = $"cur{tag}-eur", name = "Renamed", kind = "crypto", currency = "USDT" });
        Assert.Equal("Renamed", (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("name").GetString());

        // The provider symbol is padded; the administrator detail below shows it stored trimmed,
        // with priority 7.
        var mapping = await admin.PutAsJsonAsync($"/api/instruments/{id}/sources/{source}", new { providerSymbol = " BTCEUR ", priority = 7 });
        Assert.Equal(HttpStatusCode.OK, mapping.StatusCode);

        // Users see the enabled catalog, even when asking for all; administrators see all and the mappings.
        var userList = await user.GetFromJsonAsync<JsonElement[]>("/api/instruments?all=true");
        // The all=true flag has no effect for users: the enabled instrument is listed and the
        // disabled one is not.
        Assert.Contains(userList!, row => row.GetProperty("id").GetString() == id);
        Assert.DoesNotContain(userList!, row => row.GetProperty("id").GetString() == hidden);
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement[]>("/api/instruments?all=true"))!, row => row.GetProperty("id").GetString() == hidden);
        // A user asking for a disabled instrument gets 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"/api/instruments/{hidden}")).StatusCode);
        // Users get the instrument with an empty sources array, even though one mapping exists.
        Assert.Equal(0, (await user.GetFromJsonAsync<JsonElement>($"/api/instruments/{id}")).GetProperty("sources").GetArrayLength());
        var detail = await admin.GetFromJsonAsync<JsonElement>($"/api/instruments/{id}");
        // Single also proves that the PUT created exactly one mapping.
        var mapped = Assert.Single(detail.GetProperty("sources").EnumerateArray());
        Assert.Equal(("BTCEUR", 7), (mapped.GetProperty("providerSymbol").GetString(), mapped.GetProperty("priority").GetInt32()));

        // Deleting a mapping answers 204 with no body; the reread confirms it is gone.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/instruments/{id}/sources/{source}")).StatusCode);
        Assert.Equal(0, (await admin.GetFromJsonAsync<JsonElement>($"/api/instruments/{id}")).GetProperty("sources").GetArrayLength());
    }

    [Fact]
    public async Task InstrumentRulesRejectBadOrDuplicateInput() {
        using var admin = await host.AdminAsync();
        using var user = await host.UserAsync("market-user-2");
        var tag = Unique();
        // An enabled stock that the rule checks below collide with and try to update.
        var id = (await CreateInstrumentAsync(admin, $"RUL{tag}", "stock", enabled: true)).GetProperty("id").GetString();

        // The symbol is unique after normalising, can't change, and the catalog fields are checked.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/instruments", new { symbol = $" rul{tag} ", name = "Again", kind = "stock", currency = "USD" })).StatusCode);
        // In order, starting with the line above: a duplicate that matches only after trimming and
        // upper-casing, a symbol with an inner space, a blank name, a missing currency, a symbol
        // change on update, and a non-administrator, which is the only case that gets 403 instead
        // of 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/instruments", new { symbol = "HAS SPACE", name = "x", kind = "stock", currency = "USD" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/instruments", new { symbol = $"NEW{tag}", name = " ", kind = "stock", currency = "USD" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/instruments", new { symbol = $"NEW{tag}", name = "x", kind = "stock" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/instruments/{id}", new { symbol = $"OTHER{tag}", name = "x", kind = "stock", currency = "USD" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/api/instruments", new { symbol = $"USR{tag}", name = "x", kind = "stock", currency = "USD" })).StatusCode);

        // Only market sources can be mapped.
        var news = await admin.PostAsJsonAsync("/api/sources", new { key = $"news-{tag}", kind = "news", fetcher = "rss", config = new { url = "http://127.0.0.1/none.xml" } });
        // A news source with an rss fetcher, created only so that it can be refused as a mapping
        // target.
        var newsId = (await news.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/instruments/{id}/sources/{newsId}", new { providerSymbol = "X", priority = 1 })).StatusCode);

        // A disabled instrument can't be followed.
        await admin.PutAsJsonAsync($"/api/instruments/{id}", new { name = "x", kind = "stock", currency = "USD", enabled = false });
        // The PUT above leaves out the symbol and disables the instrument; following it then
        // answers 404 rather than 400.
        Assert.Equal(HttpStatusCode.NotFound, (await user.PutAsync($"/api/me/instruments/{id}", null)).StatusCode);
    }

    [Fact]
    public async Task UsersFollowAndUnfollowInstruments() {
        using var admin = await host.AdminAsync();
        using var user = await host.UserAsync("market-follower");
        // Uses the same user name as the HTTP client above, so the connection belongs to the
        // follower.
        var (live, topics) = await host.ConnectLiveAsync("market-follower", "user");
        await using var _ = live;
        var id = (await CreateInstrumentAsync(admin, $"FOL{Unique()}", "etf", enabled: true)).GetProperty("id").GetString();
        // Past the flush of the instrument's creation, so the topic below comes from the follow.
        await CuratorHost.WaitForAsync(() => Task.FromResult(topics.Contains(LiveTopics.Instruments)), 20);
        // Without this, the topic from the creation would already satisfy the second wait.
        topics.Clear();

        // Following is a PUT with no body on the user's own list, and it answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await user.PutAsync($"/api/me/instruments/{id}", null)).StatusCode);
        // The /api/me/instruments route lists the followed instruments as public id strings.
        Assert.Contains(id, (await user.GetFromJsonAsync<string[]>("/api/me/instruments"))!);
        // Each catalog row carries a followed flag for the user who asks.
        Assert.True((await user.GetFromJsonAsync<JsonElement[]>("/api/instruments"))!.Single(row => row.GetProperty("id").GetString() == id).GetProperty("followed").GetBoolean());
        // The topic seen here was published by the follow, because the set was cleared after the
        // creation.
        await CuratorHost.WaitForAsync(() => Task.FromResult(topics.Contains(LiveTopics.Instruments)), 20);

        // Unfollowing also answers 204 and removes the id from the user's list.
        Assert.Equal(HttpStatusCode.NoContent, (await user.DeleteAsync($"/api/me/instruments/{id}")).StatusCode);
        Assert.DoesNotContain(id, (await user.GetFromJsonAsync<string[]>("/api/me/instruments"))!);
    }

    [Fact]
    public async Task PlannerBackfillsThroughEveryProviderAndASecondRunPlansNothing() {
        using var admin = await host.AdminAsync();
        using var user = await host.UserAsync("market-user-3");
        (await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, object> {
            ["market.backfillDays"] = 5, ["market.eodhd.apiKey"] = "test-key", ["market.yfapi.apiKey"] = "test-key",
        })).EnsureSuccessStatusCode();
        // Through the settings written above, five backfill days make the window run from five
        // days ago through yesterday; both API keys are stored because the eodhd and yfapi configs
        // below name those settings.
        var tag = Unique();
        // One row per provider: the fetcher name, its rate and range config, the provider symbol
        // in that provider's own form, and the instrument kind, which decides the expected bar
        // count.
        var cases = new (string Fetcher, object Config, string Symbol, string Kind)[] {
            ("coingecko", new { perMinute = 5, maxRangeDays = 89, maxHistoryDays = 365 }, "bitcoin:eur", "crypto"),
            ("binance", new { perMinute = 600, maxRangeDays = 1000 }, "BTCEUR", "crypto"),
            ("eodhd", new { perDay = 20, maxRangeDays = 365, apiKeySetting = "market.eodhd.apiKey" }, "AAPL.US", "stock"),
            ("yfapi", new { perMinute = 10, perDay = 100, maxRangeDays = 3650, apiKeySetting = "market.yfapi.apiKey" }, "MSFT", "stock"),
        };
        var instruments = new List<(string Id, string Source, string Kind)>();
        // Each provider gets its own source, instrument and priority-1 mapping, so exactly one
        // source serves each instrument; the tuple keeps the pair for the checks that follow.
        foreach (var (fetcher, config, symbol, kind) in cases) {
            var source = await CreateSourceAsync(admin, fetcher, config);
            // The symbol is the upper-cased fetcher name plus the tag, so it is unique per
            // provider and per run.
            var id = (await CreateInstrumentAsync(admin, $"{fetcher.ToUpperInvariant()}{tag}", kind, enabled: true)).GetProperty("id").GetString()!;
            (await admin.PutAsJsonAsync($"/api/instruments/{id}/sources/{source}", new { providerSymbol = symbol, priority = 1 })).EnsureSuccessStatusCode();
            instruments.Add((id, source, kind));
        }
        // Connected after the setup and before the trigger, so it is already listening when the
        // fetch publishes quote topics.
        var (live, topics) = await host.ConnectLiveAsync("market-user-3", "user");
        await using var _ = live;

        // The trigger answers 202 and the job runs in the background, which is why a polling wait
        // follows.
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("/api/background-jobs/recurring/plan-market-fetch/trigger", null)).StatusCode);

        // Done when routing no longer lists them as behind.
        await CuratorHost.WaitForAsync(async () => {
            // Polls the behind list in routing until none of this test's instruments remains in
            // it; the limit of 120 leaves room for four providers.
            var routing = await admin.GetFromJsonAsync<JsonElement>("/api/market/routing");
            return !routing.GetProperty("behind").EnumerateArray().Any(row => instruments.Any(i => i.Id == row.GetProperty("id").GetString()));
        }, 120);
        foreach (var (id, _, kind) in instruments) {
            // Asks for ten days back, twice the backfill, so any bar outside the five-day window
            // would be returned and caught.
            var bars = await user.GetFromJsonAsync<JsonElement[]>($"/api/quotes?instrument={id}&from={Today.AddDays(-10):yyyy-MM-dd}");
            // For stocks, any five consecutive days hold at least three weekdays, hence a lower
            // bound rather than an exact count; crypto has a bar every day, so exactly five.
            var dates = bars!.Select(bar => DateOnly.Parse(bar.GetProperty("date").GetString()!)).ToList();
            // From the backfill window through yesterday: every day for crypto, the weekdays for stocks.
            Assert.True(kind == "crypto" ? dates.Count == 5 : dates.Count >= 3, $"{id}: {dates.Count} bars");
            // Nothing is older than five days ago and nothing is from today: the backfill stops at
            // yesterday.
            Assert.True(dates.Min() >= Today.AddDays(-5) && dates.Max() <= Today.AddDays(-1));
            // dates[^1] is taken as the newest bar, so this relies on quotes coming back in date
            // order; lastBar must match it.
            Assert.Equal(dates[^1], DateOnly.Parse((await user.GetFromJsonAsync<JsonElement>($"/api/instruments/{id}")).GetProperty("lastBar").GetString()!));
        }
        // Each instrument's quote topic is keyed by its Guid, and all four must reach the live
        // client.
        await CuratorHost.WaitForAsync(() => Task.FromResult(instruments.All(i => topics.Contains(LiveTopics.Quotes(Guid.Parse(i.Id))))), 20);

        // Nothing is missing any more: a second run plans no task for them.
        using (var scope = host.Factory.Services.CreateScope()) {
            // Runs directly in its own scope rather than through Hangfire, so the run has finished
            // when the await returns; GetServiceOrCreateInstance builds the job from the
            // container's services if the job itself isn't registered.
            await ActivatorUtilities.GetServiceOrCreateInstance<PlanMarketFetchJob>(scope.ServiceProvider).ExecuteAsync(CancellationToken.None);
        }
        // The sources list from routing is narrowed to the four sources this test created.
        var sources = (await admin.GetFromJsonAsync<JsonElement>("/api/market/routing")).GetProperty("sources").EnumerateArray()
            .Where(row => instruments.Any(i => i.Source == row.GetProperty("id").GetString())).ToList();
        Assert.Equal(4, sources.Count);
        // Each source shows one task from the first run and no failures; a task added by the
        // second run would make the first number 2.
        Assert.All(sources, row => Assert.Equal((1, 0), (row.GetProperty("tasksLastDay").GetInt32(), row.GetProperty("failedLastDay").GetInt32())));
    }

    [Fact]
    public async Task AnUnknownSymbolFlagsItsMappingWhichRoutingReportsAndPlanningSkips() {
        using var admin = await host.AdminAsync();
        // A day budget of 50, which the window check below reads back with one request used.
        var source = await CreateSourceAsync(admin, "binance", new { perDay = 50, maxRangeDays = 1000 });
        var id = (await CreateInstrumentAsync(admin, $"UNK{Unique()}", "crypto", enabled: true)).GetProperty("id").GetString();
        (await admin.PutAsJsonAsync($"/api/instruments/{id}/sources/{source}", new { providerSymbol = "XXXEUR", priority = 1 })).EnsureSuccessStatusCode();

        // Planning issues a task for the mapped source; the XXX symbol gets the unknown answer,
        // and that flags the mapping.
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("/api/background-jobs/recurring/plan-market-fetch/trigger", null)).StatusCode);
        // Declared outside the lambda so that the last value read while polling is kept for the
        // assertion after the wait.
        JsonElement mapping = default;
        await CuratorHost.WaitForAsync(async () => {
            // Index 0 is the only mapping this instrument has.
            mapping = (await admin.GetFromJsonAsync<JsonElement>($"/api/instruments/{id}")).GetProperty("sources")[0];
            return mapping.GetProperty("flaggedAt").ValueKind != JsonValueKind.Null;
        }, 120);
        // The reason names the provider symbol that was refused.
        Assert.Contains("XXXEUR", mapping.GetProperty("flagReason").GetString());

        using (var scope = host.Factory.Services.CreateScope()) {
            // A second synchronous run; it skips the flagged mapping, so the counts below still
            // show only the first run's task.
            await ActivatorUtilities.GetServiceOrCreateInstance<PlanMarketFetchJob>(scope.ServiceProvider).ExecuteAsync(CancellationToken.None);
        }
        var routing = await admin.GetFromJsonAsync<JsonElement>("/api/market/routing");
        var row = routing.GetProperty("sources").EnumerateArray().Single(row => row.GetProperty("id").GetString() == source);
        // (1, 1) means the one task from the first run, and that task failed.
        Assert.Equal((1, 1), (row.GetProperty("tasksLastDay").GetInt32(), row.GetProperty("failedLastDay").GetInt32()));
        // The first budget window is the day window: the limit of 50 comes from the config, and
        // the one failed task used one unit.
        Assert.Equal(("day", 50, 1), (row.GetProperty("windows")[0].GetProperty("window").GetString(), row.GetProperty("windows")[0].GetProperty("limit").GetInt32(), row.GetProperty("windows")[0].GetProperty("used").GetInt32()));
        var behind = routing.GetProperty("behind").EnumerateArray().Single(row => row.GetProperty("id").GetString() == id);
        // The instrument has no bars, so it stays behind, and routing counts its one flagged
        // mapping.
        Assert.Equal(1, behind.GetProperty("flaggedMappings").GetInt32());

        // Clearing the flag puts the mapping back in play.
        var cleared = await admin.PutAsJsonAsync($"/api/instruments/{id}/sources/{source}", new { providerSymbol = "XXXEUR", priority = 1, clearFlag = true });
        // clearFlag in the PUT body resets flaggedAt, which the response shows as null; the same
        // symbol and priority are sent again with it.
        Assert.Equal(JsonValueKind.Null, (await cleared.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("flaggedAt").ValueKind);
    }

    [Fact]
    public async Task ThrottlingAndASpentQuotaCoolTheSourceDownAndAProviderWithoutKeyIsSkipped() {
        using var admin = await host.AdminAsync();
        (await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, object> { ["market.eodhd.apiKey"] = "test-key" })).EnsureSuccessStatusCode();
        // Shared by every handler that Answer builds; it counts the requests that reach the HTTP
        // layer.
        var calls = 0;
        // Builds a client factory that answers every request with the given status and body, and
        // adds Retry-After in seconds when one is given.
        StubHttp Answer(HttpStatusCode status, string body = "", int? retryAfter = null) => new(_ => {
            calls++;
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            if (retryAfter is { } seconds) response.Headers.Add("Retry-After", seconds.ToString());
            return response;
        });

        // Binance throttles: cooldown for the Retry-After.
        var throttled = await RunTaskAsync(admin, "binance", new { perMinute = 600 }, new BinanceProvider(Answer(HttpStatusCode.TooManyRequests, retryAfter: 300)));
        // A 429 from the provider is recorded on the task as a rate-limit failure.
        Assert.Equal(MarketFailureReason.RateLimited, throttled.Task.FailureReason);
        // The cooldown is set during the run to 300 seconds after that moment, and this check runs
        // later; the lower bound of 240 holds as long as no more than 60 seconds pass between the
        // run and the check, and the upper bound always holds.
        Assert.InRange(throttled.CooldownUntil!.Value, DateTime.UtcNow.AddSeconds(240), DateTime.UtcNow.AddSeconds(300));

        // EODHD's day is spent: cooldown until the day window resets.
        var spent = await RunTaskAsync(admin, "eodhd", new { perDay = 20, apiKeySetting = "market.eodhd.apiKey" }, new EodhdProvider(Answer(HttpStatusCode.PaymentRequired)));
        // A 402 from the provider is recorded as a spent quota, not as a rate limit.
        Assert.Equal(MarketFailureReason.QuotaExhausted, spent.Task.FailureReason);
        // The cooldown ends at the next UTC midnight, when the day window resets.
        Assert.Equal(DateTime.UtcNow.Date.AddDays(1), spent.CooldownUntil);

        // YH Finance without a key is not called; the task fails, the source isn't paused for it.
        calls = 0;
        // calls was reset just above, so only this run is counted; this config names no
        // apiKeySetting, unlike the planner test's yfapi source.
        var keyless = await RunTaskAsync(admin, "yfapi", new { perDay = 100 }, new YfapiProvider(Answer(HttpStatusCode.OK, "{}")));
        // Zero calls: the provider gave up before sending any request.
        Assert.Equal(0, calls);
        Assert.Equal((MarketTaskStatus.Failed, MarketFailureReason.Error), (keyless.Task.Status, keyless.Task.FailureReason));
        Assert.Contains("No API key", keyless.Task.Error);
        // A missing key is a task error, not a source condition, so no cooldown is written.
        Assert.Null(keyless.CooldownUntil);
    }

    [Fact]
    public void PlannerChunksWithinHistoryQuotaAndSkipsCoolingDownSources() {
        // A fixed today and now make the planned ranges independent of the clock.
        var today = new DateOnly(2026, 6, 30);
        var now = new DateTime(2026, 6, 30, 10, 0, 0, DateTimeKind.Utc);
        // Only the cooling-down flag and the config vary; the other arguments are an empty
        // dictionary and zero for both sources.
        MarketSourceBudget Budget(long id, bool coolingDown, MarketSourceConfig config) => new(id, config, new Dictionary<string, int>(), coolingDown, 0);
        // Source 1 has a default config with no limits set but is cooling down; source 2 is
        // limited in rate, in days per request and in history depth.
        var budgets = new Dictionary<long, MarketSourceBudget> {
            [1] = Budget(1, true, new MarketSourceConfig()),
            [2] = Budget(2, false, new MarketSourceConfig { PerMinute = 3, MaxRangeDays = 50, MaxHistoryDays = 100 }),
        };
        // Instrument 10 needs about half a year up to the day before today, instrument 11 the
        // current month so far, and instrument 12 its last twenty days.
        var needs = new[] {
            new MarketNeed(10, new DateOnly(2026, 1, 1), new DateOnly(2026, 6, 29)),
            new MarketNeed(11, new DateOnly(2026, 6, 1), new DateOnly(2026, 6, 29)),
            new MarketNeed(12, new DateOnly(2026, 6, 10), new DateOnly(2026, 6, 29)),
        };
        // Instrument 10 could go to either source; instruments 11 and 12 can only use source 2.
        var candidates = new[] {
            new MarketCandidate(10, 1, "a", 9), new MarketCandidate(10, 2, "b", 1),
            new MarketCandidate(11, 2, "b", 1), new MarketCandidate(12, 2, "b", 1),
        };

        // Worked example: source 2 reaches 100 days back from today, so need 10 is cut to the 100
        // days ending the day before, which split into two 50-day tasks; need 11's 29 days fit one
        // task; three tasks use the per-minute allowance of 3, so need 12 gets none, and nothing
        // goes to the cooling source 1.
        var plan = MarketRouter.Plan(needs, candidates, budgets, MarketRouter.Priority, today, now);

        // Source 1 cools down; source 2 reaches 100 days back, 50 days a request, 3 requests a minute.
        Assert.Equal(new[] {
            new PlannedTask(10, 2, "b", new DateOnly(2026, 3, 22), new DateOnly(2026, 5, 10), 1),
            new PlannedTask(10, 2, "b", new DateOnly(2026, 5, 11), new DateOnly(2026, 6, 29), 1),
            new PlannedTask(11, 2, "b", new DateOnly(2026, 6, 1), new DateOnly(2026, 6, 29), 1),
        }, plan);
    }

    [Fact]
    public async Task QuotesComeAsDailyBarsOrMonthAndYearAggregatesAndBadDatesAre400() {
        using var admin = await host.AdminAsync();
        using var user = await host.UserAsync("market-user-4");
        // An empty config is accepted; here the source only owns the seeded bars.
        var source = await CreateSourceAsync(admin, "binance", new { });
        var id = (await CreateInstrumentAsync(admin, $"QUO{Unique()}", "index", enabled: true)).GetProperty("id").GetString()!;
        using (var scope = host.Factory.Services.CreateScope()) {
            var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();
            // Public ids are turned into the internal ids that QuoteStore takes.
            var instrumentId = await db.Instruments.Where(i => i.PublicId == Guid.Parse(id)).Select(i => i.Id).SingleAsync();
            var sourceId = await db.Sources.Where(s => s.PublicId == Guid.Parse(source)).Select(s => s.Id).SingleAsync();
            // The bars are written straight to the store: two at the end of one year, the second
            // without volume, and one early in the next, so the aggregates span a year boundary.
            await scope.ServiceProvider.GetRequiredService<QuoteStore>().UpsertAsync(instrumentId, sourceId, [
                new MarketBar(new DateOnly(2025, 12, 30), 1, 2, 0.5m, 1.5m, 10),
                new MarketBar(new DateOnly(2025, 12, 31), 1.5m, 3, 1, 2, null),
                new MarketBar(new DateOnly(2026, 1, 2), 2, 2.5m, 1.8m, 2.2m, 5),
            ], CancellationToken.None);
        }
        // Renders a bar as its seven fields joined by spaces. Numbers go through the invariant
        // 0.#### format, so 1.50 prints as 1.5; anything else goes through ToString, which is
        // empty for a JSON null, hence the double space where the volume is null.
        string Bar(JsonElement bar) => string.Join(' ', new[] { "date", "open", "high", "low", "close", "volume", "days" }.Select(name => bar.GetProperty(name) is { ValueKind: JsonValueKind.Number } number
            ? number.GetDecimal().ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : bar.GetProperty(name).ToString()));
        // Fetches this instrument's series with the given query appended and renders each row.
        async Task<string[]> Series(string query) => (await user.GetFromJsonAsync<JsonElement[]>($"/api/quotes?instrument={id}&{query}"))!.Select(Bar).ToArray();

        // Daily bars come back as they were stored, each with days 1.
        Assert.Equal(["2025-12-30 1 2 0.5 1.5 10 1", "2025-12-31 1.5 3 1 2  1", "2026-01-02 2 2.5 1.8 2.2 5 1"], await Series("from=2025-12-01&to=2026-01-31"));
        // Month rows are dated on the first of the month. For the year-end month: open 1 from the
        // first bar, high 3 and low 0.5 as the extremes, close 2 from the last bar, volume 10
        // because the second bar has none, and days 2.
        Assert.Equal(["2025-12-01 1 3 0.5 2 10 2", "2026-01-01 2 2.5 1.8 2.2 5 1"], await Series("from=2025-12-01&to=2026-01-31&interval=month"));
        // Year rows are dated on the first of the year; the earlier year holds the same two bars,
        // so its row matches the month row.
        Assert.Equal(["2025-01-01 1 3 0.5 2 10 2", "2026-01-01 2 2.5 1.8 2.2 5 1"], await Series("from=2025-01-01&to=2026-12-31&interval=year"));
        // A from value with a time and a Z suffix is accepted; here it gives just the one-day
        // range.
        Assert.Equal(["2025-12-31 1.5 3 1 2  1"], await Series("from=2025-12-31T00:00:00Z&to=2025-12-31"));

        // Each of these is refused with 400: month 13, a non-ISO format, from after to, and a
        // start too far back.
        foreach (var query in new[] { "from=2025-13-01", "from=31.12.2025", "from=2026-01-02&to=2026-01-01", "from=1950-01-01&to=2026-01-01" }) {
            Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync($"/api/quotes?instrument={id}&{query}")).StatusCode);
        }
        // An unknown instrument id answers 404, not 400.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"/api/quotes?instrument={Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task CoinGeckoPairsAreRankedCoinsInEuroAndDollarForAdministrators() {
        using var admin = await host.AdminAsync();
        using var user = await host.UserAsync("market-user-5");

        // Each matching coin comes back as two pairs, eur first and then usd.
        var pairs = await admin.GetFromJsonAsync<JsonElement[]>("/api/market/coingecko/pairs?q=bitcoin");
        Assert.Equal(["bitcoin:eur", "bitcoin:usd"], pairs!.Select(pair => pair.GetProperty("providerSymbol").GetString()!).ToArray());
        // A symbol's prefix ranks above a name's.
        var ranked = await admin.GetFromJsonAsync<JsonElement[]>("/api/market/coingecko/pairs?q=li&limit=5");
        // Distinct collapses each coin's two currency pairs into one id and keeps the ranking
        // order.
        Assert.Equal(["chainlink", "litecoin"], ranked!.Select(pair => pair.GetProperty("coinId").GetString()!).Distinct().ToArray());
        // The search is open to administrators only.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/market/coingecko/pairs?q=bit")).StatusCode);
    }

    [Fact]
    public async Task CoinGeckoPairsAnswer503WhenCoinGeckoThrottles() {
        // Built directly with a handler that answers every request with 429 and with an empty
        // cache, so no cached search can answer instead.
        var catalog = new CoinGeckoCatalog(new StubHttp(_ => new HttpResponseMessage(HttpStatusCode.TooManyRequests)), new MemoryCache(new MemoryCacheOptions()));
        var error = await Assert.ThrowsAsync<HttpException>(() => catalog.SearchAsync("bit", 10, CancellationToken.None));
        // The throttling surfaces as an HttpException with status 503.
        Assert.Equal(503, error.StatusCode);
    }

    // ---- helpers ----

    private static string Unique() => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>
    /// Creates an enabled market source keyed by the fetcher name and a lower-case unique suffix,
    /// and returns its public id string; a non-success answer throws.
    /// </summary>
    private static async Task<string> CreateSourceAsync(HttpClient admin, string fetcher, object config) {
        var response = await admin.PostAsJsonAsync("/api/sources", new { key = $"{fetcher}-{Unique().ToLowerInvariant()}", kind = "market", fetcher, config, enabled = true });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Posts the instrument with a name made from the trimmed symbol and returns the created JSON;
    /// callers read the id, symbol and currency from it.
    /// </summary>
    private static async Task<JsonElement> CreateInstrumentAsync(HttpClient admin, string symbol, string kind, bool enabled, string currency = "USD") {
        var response = await admin.PostAsJsonAsync("/api/instruments", new { symbol, name = $"Test {symbol.Trim()}", kind, currency, enabled });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Runs the executor on one task of a new source and a disabled (never planned)
    /// instrument, with the given provider; returns the settled task and the source's cooldown.</summary>
    private async Task<(MarketTask Task, DateTime? CooldownUntil)> RunTaskAsync(HttpClient admin, string fetcher, object config, IMarketProvider provider) {
        // A new source on every call, so no other test's tasks share its state row.
        var source = Guid.Parse(await CreateSourceAsync(admin, fetcher, config));
        var instrument = Guid.Parse((await CreateInstrumentAsync(admin, $"EXE{Unique()}", "stock", enabled: false)).GetProperty("id").GetString()!);
        using var scope = host.Factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        var db = services.GetRequiredService<CuratorDbContext>();
        // Inserted already Assigned with a ten-minute lease, covering the three days before today.
        var task = new MarketTask {
            InstrumentId = await db.Instruments.Where(i => i.PublicId == instrument).Select(i => i.Id).SingleAsync(),
            SourceId = await db.Sources.Where(s => s.PublicId == source).Select(s => s.Id).SingleAsync(),
            ProviderSymbol = "SYM", From = Today.AddDays(-3), To = Today.AddDays(-1), Cost = 1,
            Status = MarketTaskStatus.Assigned, IssuedAt = DateTime.UtcNow, LeaseExpiresAt = DateTime.UtcNow.AddMinutes(10),
        };
        db.MarketTasks.Add(task);
        await db.SaveChangesAsync();
        // Built by hand so that MarketProviders holds only the given provider; every other
        // dependency comes from the same scope as db.
        var job = new ExecuteMarketTaskJob(db, new MarketProviders([provider]), services.GetRequiredService<QuoteStore>(), services.GetRequiredService<ISettings>(),
            services.GetRequiredService<IBackgroundJobClient>(), services.GetRequiredService<ILiveNotifier>(), services.GetRequiredService<ILogger<ExecuteMarketTaskJob>>());
        // Runs the executor synchronously on the inserted task id.
        await job.ExecuteAsync(task.Id, CancellationToken.None);
        // SingleAsync expects the executor to have written exactly one state row for the source;
        // AsNoTracking makes both reads go to the database instead of reusing tracked entities.
        var state = await db.SourceStates.AsNoTracking().SingleAsync(s => s.SourceId == task.SourceId);
        return (await db.MarketTasks.AsNoTracking().SingleAsync(t => t.Id == task.Id), state.CooldownUntil);
    }

    /// <summary>An HTTP client factory whose clients answer every request with the given function.</summary>
    private sealed class StubHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory {
        /// <summary>
        /// With disposeHandler false, each client can be disposed without disposing the shared
        /// handler, so later CreateClient calls still work; the name is ignored.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        /// <summary>
        /// Every request is answered synchronously by the same function.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
