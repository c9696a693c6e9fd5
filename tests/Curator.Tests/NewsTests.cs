/*
 * Exercises news sources end to end over the HTTP API: creating, validating and updating them, the
 * preset catalogue, polling on request and through the poll-sources job, item ingestion with keys
 * of the el scope, the sweep-pending job and the health report. Before each test the constructor
 * writes host redirects into the shared configuration, so polls and preset enables reach the file
 * server. Background work is awaited in two ways: TriggerAsync watches the Hangfire job it
 * started, and WaitForVersionsAsync polls the database. EnrichJobs reads Hangfire's monitoring
 * lists to find the enrichment jobs queued for a version. Sources, presets and settings persist in
 * the shared host between tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Curator.Data;
using Curator.Data.Search;
using Curator.Domain.Items;
using Curator.Server.Jobs;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Curator.Tests;

/// <summary>
/// Sources, feed polling, the ingestion API and the health figures. The feeds and pages under
/// data/news name the host news.curator.test, which the server's "Hosts" redirect sends to the
/// tests' file server; so do the hosts of the two presets these tests enable.
/// </summary>
[Collection("server")]
public class NewsTests {
    /// <summary>
    /// Base of the feed URLs; its host is one of the hosts the constructor redirects.
    /// </summary>
    private const string Feeds = "https://news.curator.test";
    private readonly CuratorHost host;

    /// <summary>
    /// xUnit builds the class again for each test, so these entries are written before every test;
    /// writing the same values again leaves them unchanged.
    /// </summary>
    public NewsTests(CuratorHost host) {
        this.host = host;
        var configuration = host.Service<IConfiguration>();
        // Entries under Hosts map a host name to a base URL on the file server, one for each host
        // that the feeds and the two presets name.
        configuration["Hosts:news.curator.test"] = $"{host.FilesUrl}/news";
        configuration["Hosts:www.lemonde.fr"] = $"{host.FilesUrl}/news/lemonde";
        configuration["Hosts:www.tagesschau.de"] = $"{host.FilesUrl}/news/tagesschau";
    }

    [Fact]
    public async Task SourcesAreCreatedReadAndUpdatedByAdministrators() {
        using var admin = await host.AdminAsync();
        // The key is padded and in mixed case, and the server trims and lower-cases it; the source
        // is created disabled so that no poll runs against it.
        var created = await CreateAsync(admin, " Wire-Desk ", new { url = $"{Feeds}/none.rss", pollMinutes = 60 }, enabled: false);
        Assert.Equal("wire-desk", created.GetProperty("key").GetString());
        var id = created.GetProperty("id").GetString();

        // The config is stored as it was sent and comes back from the detail route.
        Assert.Equal(60, (await admin.GetFromJsonAsync<JsonElement>($"/api/sources/{id}")).GetProperty("config").GetProperty("pollMinutes").GetInt32());
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement[]>("/api/sources"))!, source => source.GetProperty("id").GetString() == id);

        // An update may leave out the key; the config is replaced, so pollMinutes is now 90.
        var updated = await admin.PutAsJsonAsync($"/api/sources/{id}", new { kind = "news", fetcher = "rss", config = new { url = $"{Feeds}/none.rss", pollMinutes = 90 } });
        Assert.Equal(90, (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("config").GetProperty("pollMinutes").GetInt32());
        // A key that differs from the stored one is refused, because keys can't change.
        var rekeyed = await admin.PutAsJsonAsync($"/api/sources/{id}", new { key = "wire-desk-2", kind = "news", fetcher = "rss", config = new { url = $"{Feeds}/none.rss" } });
        Assert.Equal(HttpStatusCode.BadRequest, rekeyed.StatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/sources/{Guid.NewGuid()}")).StatusCode);
        using var user = await host.UserAsync();
        // Source administration is forbidden to users who aren't administrators.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/sources")).StatusCode);
    }

    [Fact]
    public async Task SourceRequestsAreRefusedNamingTheFieldAtFault() {
        using var admin = await host.AdminAsync();
        // Created first so that the second case collides with it after trimming and lower-casing.
        await CreateAsync(admin, "wire-unique", new { url = $"{Feeds}/none.rss" }, enabled: false);
        // In order: a key starting with a dash, a duplicate key, a non-http scheme, a content
        // selector that can't be parsed, a link filter that can't be parsed, a poll interval that
        // is too short, a market fetcher on a news source, and a zero per-minute budget on a
        // market source.
        var cases = new (object Body, string Problem)[] {
            (new { key = "-wire", kind = "news", fetcher = "rss", config = new { url = $"{Feeds}/a.rss" } }, "The key must match"),
            (new { key = " WIRE-Unique ", kind = "news", fetcher = "rss", config = new { url = $"{Feeds}/a.rss" } }, "already exists"),
            (new { key = "wire-bad-url", kind = "news", fetcher = "rss", config = new { url = "ftp://news.curator.test/a.rss" } }, "config.url"),
            (new { key = "wire-bad-selector", kind = "news", fetcher = "rss", config = new { url = $"{Feeds}/a.rss", contentSelector = "div[" } }, "config.contentSelector"),
            (new { key = "wire-bad-filter", kind = "news", fetcher = "rss", config = new { url = $"{Feeds}/a.rss", linkFilter = "(" } }, "config.linkFilter"),
            (new { key = "wire-bad-minutes", kind = "news", fetcher = "rss", config = new { url = $"{Feeds}/a.rss", pollMinutes = 2 } }, "config.pollMinutes"),
            (new { key = "wire-bad-fetcher", kind = "news", fetcher = "binance", config = new { url = $"{Feeds}/a.rss" } }, "Unknown fetcher"),
            (new { key = "market-bad-budget", kind = "market", fetcher = "binance", config = new { perMinute = 0 } }, "config.perMinute"),
        };
        // Each body breaks exactly one rule, and its expected text must appear in the 400 answer.
        foreach (var (body, problem) in cases) {
            var answer = await admin.PostAsJsonAsync("/api/sources", body);
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Contains(problem, await answer.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task PresetsAreListedWithTheirLocalRowAndEnabledOrDisabled() {
        using var admin = await host.AdminAsync();
        // A row that exists before its preset is enabled keeps its own config.
        var local = await CreateAsync(admin, "tagesschau", new { url = "https://www.tagesschau.de/xml/rss2/", language = "de", pollMinutes = 60 }, enabled: false);
        // The preset list reports the local row as its source, not enabled, and customized.
        var tagesschau = await PresetAsync(admin, "tagesschau");
        Assert.Equal((local.GetProperty("id").GetString(), false, true),
            (tagesschau.GetProperty("sourceId").GetString(), tagesschau.GetProperty("enabled").GetBoolean(), tagesschau.GetProperty("customized").GetBoolean()));
        // Enabling answers with the preset entry; the existing row is enabled and keeps its own
        // config, so customized stays true.
        tagesschau = await (await admin.PostAsync("/api/sources/presets/tagesschau/enable", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((true, true), (tagesschau.GetProperty("enabled").GetBoolean(), tagesschau.GetProperty("customized").GetBoolean()));

        // A preset without a row is seeded from the catalogue.
        var lemonde = await (await admin.PostAsync("/api/sources/presets/lemonde-une/enable", null)).Content.ReadFromJsonAsync<JsonElement>();
        // With no row under that key, enabling creates one from the catalogue, so customized is
        // false.
        Assert.Equal((true, false), (lemonde.GetProperty("enabled").GetBoolean(), lemonde.GetProperty("customized").GetBoolean()));
        // The seeded source is read back to check that its config came from the catalogue.
        var seeded = await admin.GetFromJsonAsync<JsonElement>($"/api/sources/{lemonde.GetProperty("sourceId").GetString()}");
        Assert.Equal("https://www.lemonde.fr/rss/une.xml", seeded.GetProperty("config").GetProperty("url").GetString());

        // Disabling answers with enabled false for both the seeded row and the local row; both
        // presets stay disabled for later tests.
        foreach (var key in new[] { "lemonde-une", "tagesschau" }) {
            Assert.False((await (await admin.PostAsync($"/api/sources/presets/{key}/disable", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("enabled").GetBoolean());
        }
        // The list agrees with the answer from the disable call.
        Assert.False((await PresetAsync(admin, "lemonde-une")).GetProperty("enabled").GetBoolean());
        // An unknown preset key answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/sources/presets/no-such-preset/enable", null)).StatusCode);
    }

    [Fact]
    public async Task PollNowReadsTheFeedAndTakesTheBodyFromEachArticlePage() {
        using var admin = await host.AdminAsync();
        // Full text with a selector and a link filter; the assertions below show that the video
        // entry is dropped by the filter and that the harbour body comes from its page.
        var config = new { url = $"{Feeds}/wire.rss", fullText = true, contentSelector = "div.story", linkFilter = "/articles/" };
        // Created disabled, so the refusal just below can be checked first.
        var id = (await CreateAsync(admin, "wire-fulltext", config, enabled: false)).GetProperty("id").GetString();
        // Only enabled news sources can be polled.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/sources/{id}/poll", null)).StatusCode);
        // A market source is refused as well, even though it is enabled.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/sources/{await MarketSourceAsync(admin)}/poll", null)).StatusCode);

        // Stamped as just polled before it is enabled, so that poll-sources leaves it to the poll asked for here.
        using (var scope = host.Factory.Services.CreateScope()) {
            // Set straight in the database through ExecuteUpdateAsync; the key selects the row
            // created above.
            await scope.ServiceProvider.GetRequiredService<CuratorDbContext>().Sources.Where(source => source.Key == "wire-fulltext")
                .ExecuteUpdateAsync(setters => setters.SetProperty(source => source.LastPolledAt, DateTime.UtcNow));
        }
        // The update sends kind, fetcher and config again together with enabled.
        await admin.PutAsJsonAsync($"/api/sources/{id}", new { kind = "news", fetcher = "rss", enabled = true, config });
        // Taken before the poll request; the lastPolledAt check allows one second of slack before
        // this moment.
        var before = DateTime.UtcNow;
        // The poll answers 202 and the items arrive later, hence the wait for versions.
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync($"/api/sources/{id}/poll", null)).StatusCode);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>($"/api/sources/{id}")).GetProperty("lastPolledAt").GetDateTime() >= before.AddSeconds(-1));

        // Waits until this source has at least three current versions.
        var versions = await WaitForVersionsAsync("wire-fulltext", 3);
        // The video entry is left out by the link filter; the rail entry has no guid and is named by its link.
        Assert.Equal(["https://news.curator.test/articles/rail.html", "wire-budget", "wire-harbour"], versions.Keys.Order());
        // The body comes from the selected element of the article page, with its two paragraphs
        // joined by a blank line.
        Assert.Equal("Ships returned to the harbour on Tuesday morning.\n\nThe storm had closed it for three days.", versions["wire-harbour"].Body);
        // This entry's body is the feed's own text, not text taken from a page.
        Assert.Equal("The feed's own text about the budget vote.", versions["wire-budget"].Body);
        // No body is stored for this entry.
        Assert.Null(versions["https://news.curator.test/articles/rail.html"].Body);
        Assert.Equal("The harbour is open again.", versions["wire-harbour"].Lead);
        Assert.All(versions.Values, version => Assert.Equal("en", version.Language));
        Assert.Equal(new DateTime(2025, 6, 3, 15, 0, 0, DateTimeKind.Utc), versions["wire-budget"].PublishedAt);
        // The entry has no date, so PublishedAt stays null.
        Assert.Null(versions["https://news.curator.test/articles/rail.html"].PublishedAt);
    }

    [Fact]
    public async Task PollSourcesJobFetchesDueSourcesAndRecordsFailures() {
        using var admin = await host.AdminAsync();
        // All three sources are enabled by CreateAsync's default and polled every 60 minutes;
        // externalIdFrom chooses what names an entry.
        await CreateAsync(admin, "atom-by-link", new { url = $"{Feeds}/atom.xml", externalIdFrom = "link", pollMinutes = 60 });
        await CreateAsync(admin, "wire-by-guid", new { url = $"{Feeds}/wire.rss", externalIdFrom = "guid", language = "sv", pollMinutes = 60 });
        // Points at a feed the file server doesn't have, so its poll fails with 404.
        var broken = await CreateAsync(admin, "wire-missing", new { url = $"{Feeds}/missing.rss", pollMinutes = 60 });
        // Runs the job once and waits for that run to succeed, even though one source fails.
        await TriggerAsync(admin, "poll-sources");

        // Atom: the alternate link names the entry; the language comes from the entry, else from its text.
        var atom = await WaitForVersionsAsync("atom-by-link", 2);
        Assert.Equal("fr", atom[$"{Feeds}/fr/port.html"].Language);
        Assert.Equal("Les navires peuvent de nouveau accoster.", atom[$"{Feeds}/fr/port.html"].Lead);
        Assert.Equal("de", atom[$"{Feeds}/de/haushalt.html"].Language);
        // "guid" refuses the entry without one; the config's language wins over the feed's.
        var wire = await WaitForVersionsAsync("wire-by-guid", 3);
        // Without a link filter the video entry is kept here; the entry without a guid is the one
        // refused.
        Assert.Equal(["wire-budget", "wire-harbour", "wire-video"], wire.Keys.Order());
        Assert.All(wire.Values, version => Assert.Equal("sv", version.Language));

        var brokenId = broken.GetProperty("id").GetString();
        // Polls until the broken source has recorded an error string.
        await CuratorHost.WaitForAsync(async () =>
            (await admin.GetFromJsonAsync<JsonElement>($"/api/sources/{brokenId}")).GetProperty("lastPollError").ValueKind == JsonValueKind.String);
        // The error carries the HTTP status of the failed fetch.
        Assert.Contains("404", (await admin.GetFromJsonAsync<JsonElement>($"/api/sources/{brokenId}")).GetProperty("lastPollError").GetString());

        // A source polled within its interval is not due again.
        var polledAt = (await admin.GetFromJsonAsync<JsonElement>($"/api/sources/{brokenId}")).GetProperty("lastPolledAt").GetDateTime();
        // The second run comes straight after the first; with a 60-minute interval the broken
        // source isn't due, so its timestamp stays the same.
        await TriggerAsync(admin, "poll-sources");
        Assert.Equal(polledAt, (await admin.GetFromJsonAsync<JsonElement>($"/api/sources/{brokenId}")).GetProperty("lastPolledAt").GetDateTime());
    }

    [Fact]
    public async Task IngestionCreatesVersionsAndQueuesThemForEnrichment() {
        using var admin = await host.AdminAsync();
        // 1440 minutes, which is one day between polls.
        await CreateAsync(admin, "el-desk", new { url = $"{Feeds}/none.rss", pollMinutes = 1440 });
        // This client sends the key as a Bearer token; the other ingestion test sends it in
        // X-Api-Key.
        using var el = await ElClientAsync(admin, bearer: true);

        // One valid item and three items that each break a rule; a bad item is rejected on its own
        // while the batch as a whole is still accepted.
        var first = await IngestAsync(el, "el-desk",
            new { externalId = "el-1", url = "https://el.curator.test/1", title = "Zebrafinch  colony counted", body = "Volunteers counted the birds." },
            new { externalId = "el-2", url = "https://el.curator.test/2", title = " " },
            new { externalId = "el-3", url = "el.curator.test/3", title = "No scheme" },
            new { externalId = "el-4", url = "https://el.curator.test/4", title = "Bad date", publishedAt = "yesterday-ish" });
        // The results come back in the order the items were sent.
        Assert.Equal(["created", "rejected", "rejected", "rejected"], first.Select(result => result.GetProperty("outcome").GetString()));
        // The three rejection reasons, in order: a blank title, a URL without a scheme, and a
        // publishedAt that can't be parsed.
        Assert.Equal(["title is required", "url must be an absolute http(s) URL", "publishedAt is not a valid date"],
            first.Skip(1).Select(result => result.GetProperty("reason").GetString()));
        // The public id of the first version, compared with later results.
        var v1 = first[0].GetProperty("itemVersionId").GetGuid();

        // Whitespace and fields outside the content (author, language) leave the version as it is;
        // the item's url follows the latest.
        var same = await IngestAsync(el, "el-desk", new { externalId = "el-1", url = "https://el.curator.test/1b", title = "Zebrafinch colony counted ", body = "Volunteers  counted the birds.", author = "Ann", language = "de" });
        // The same public id as before, so no new version was made.
        Assert.Equal(("unchanged", v1), (same[0].GetProperty("outcome").GetString(), same[0].GetProperty("itemVersionId").GetGuid()));
        using var scope = host.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();
        // The item itself takes the latest url even though the version is unchanged.
        Assert.Equal("https://el.curator.test/1b", (await db.Items.AsNoTracking().SingleAsync(item => item.ExternalId == "el-1")).Url);

        var changed = await IngestAsync(el, "el-desk", new { externalId = "el-1", url = "https://el.curator.test/1", title = "Kingfisher colony counted", body = "Volunteers counted the birds." });
        // A change of title creates a new version.
        Assert.Equal("versioned", changed[0].GetProperty("outcome").GetString());
        var v2 = changed[0].GetProperty("itemVersionId").GetGuid();
        // Both versions, keyed by their public ids.
        var versions = await db.ItemVersions.Where(version => version.PublicId == v1 || version.PublicId == v2).ToDictionaryAsync(version => version.PublicId);
        // The older version is marked superseded and the new one is current.
        Assert.True(versions[v1].Superseded);
        Assert.False(versions[v2].Superseded);
        // The search index holds only the current version's text, so the old title's word no
        // longer matches.
        Assert.Empty(await ItemSearchIndex.SearchAsync(db, "zebrafinch", 10, CancellationToken.None));
        // Search returns internal version ids, and only v2 matches the new title.
        Assert.Equal([versions[v2].Id], await ItemSearchIndex.SearchAsync(db, "kingfisher", 10, CancellationToken.None));
        // Enrichment was queued for both versions, each one when it was created.
        await CuratorHost.WaitForAsync(() => Task.FromResult(EnrichJobs(versions[v1].Id).Count > 0 && EnrichJobs(versions[v2].Id).Count > 0), 10);
    }

    [Fact]
    public async Task IngestionRefusesBadRequestsAndKeysOfOtherScopes() {
        using var admin = await host.AdminAsync();
        // An enabled news source that the refusals below name, so the request shape alone is what
        // gets refused.
        await CreateAsync(admin, "el-open", new { url = $"{Feeds}/none.rss", pollMinutes = 1440 });
        // Disabled, so ingesting into it is refused.
        await CreateAsync(admin, "el-closed", new { url = $"{Feeds}/none.rss" }, enabled: false);
        // Makes sure the shared market source exists so that it can be refused by its key.
        await MarketSourceAsync(admin);
        using var el = await ElClientAsync(admin);
        var item = new { externalId = "x-1", url = "https://el.curator.test/x", title = "Refused" };
        // In order: a missing source, missing items, 201 items against the limit of 200, and three
        // sources that are unknown, disabled or of the market kind.
        var refused = new (object Body, string Problem)[] {
            (new { items = new[] { item } }, "are required"),
            (new { source = "el-open" }, "are required"),
            (new { source = "el-open", items = Enumerable.Repeat(item, 201).ToArray() }, "At most 200 items"),
            (new { source = "no-such-source", items = new[] { item } }, "unknown, disabled or not a news source"),
            (new { source = "el-closed", items = new[] { item } }, "unknown, disabled or not a news source"),
            (new { source = "news-tests-market", items = new[] { item } }, "unknown, disabled or not a news source"),
        };
        // Each body must be refused with 400 and contain the listed text.
        foreach (var (body, problem) in refused) {
            var answer = await el.PostAsJsonAsync("/api/items", body);
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Contains(problem, await answer.Content.ReadAsStringAsync());
        }

        using var anonymous = await host.ClientAsync();
        // With no key at all, the answer is 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/items", new { source = "el-open", items = new[] { item } })).StatusCode);
        // A key of the mcp scope is accepted as credentials but is refused for ingestion, so the
        // answer is 403 rather than 401.
        var mcp = (await (await admin.PostAsJsonAsync("/api/api-keys", new { name = "mcp for items", scope = "mcp" })).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("secret").GetString();
        anonymous.DefaultRequestHeaders.Add("X-Api-Key", mcp);
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostAsJsonAsync("/api/items", new { source = "el-open", items = new[] { item } })).StatusCode);
    }

    [Fact]
    public async Task SweepPendingRequeuesVersionsLeftBehind() {
        using var admin = await host.AdminAsync();
        // The first result's itemVersionId is the version's public id; the internal id is looked
        // up from it below.
        var ingested = await host.IngestAsync("el-sweep", new { externalId = "sweep-1", url = "https://el.curator.test/s", title = "Left behind" });
        var publicId = ingested.GetProperty("results")[0].GetProperty("itemVersionId").GetGuid();

        using var scope = host.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();
        // Where another test set openrouter.apiKey, the enrichment queued by ingestion runs first:
        // it would otherwise race the sweep to the version.
        var id = (await db.ItemVersions.SingleAsync(version => version.PublicId == publicId)).Id;
        // Checks whether the openrouter.apiKey setting is set; Single throws if the settings list
        // lacks that key.
        if ((await admin.GetFromJsonAsync<JsonElement[]>("/api/settings"))!.Single(setting => setting.GetProperty("key").GetString() == "openrouter.apiKey").GetProperty("isSet").GetBoolean()) {
            // A Scheduled state counts as settled, alongside Succeeded and Failed.
            await CuratorHost.WaitForAsync(() => Task.FromResult(EnrichJobs(id).Any(state => state is "Succeeded" or "Failed" or "Scheduled")), 30);
        }
        // A moment one day in the past.
        var longAgo = DateTime.UtcNow.AddDays(-1);
        // Forces the version back to Pending with an old enqueue time, so the sweep sees it as
        // left behind.
        await db.ItemVersions.Where(version => version.PublicId == publicId).ExecuteUpdateAsync(setters => setters
            .SetProperty(version => version.Status, ItemVersionStatus.Pending).SetProperty(version => version.LastEnqueuedAt, longAgo));
        // TriggerAsync returns once the sweep run has succeeded.
        await TriggerAsync(admin, "sweep-pending");
        var version = await db.ItemVersions.AsNoTracking().SingleAsync(version => version.PublicId == publicId);
        // Worked example: longAgo plus 23 hours is one hour before now, so this holds only if the
        // sweep stamped a fresh enqueue time.
        Assert.True(version.LastEnqueuedAt > longAgo.AddHours(23));
    }

    [Fact]
    public async Task HealthShowsWhenEachNewsSourceLastIngested() {
        using var admin = await host.AdminAsync();
        // A source that never receives an item, so its lastIngestedAt is expected to be null.
        await CreateAsync(admin, "el-health-quiet", new { url = $"{Feeds}/none.rss", pollMinutes = 1440 });
        // Makes sure a market source exists, so the check can confirm that health leaves it out.
        await MarketSourceAsync(admin);
        var before = DateTime.UtcNow;
        await host.IngestAsync("el-health", new { externalId = "health-1", url = "https://el.curator.test/h", title = "Counted" });

        // The health report is read without any credentials.
        using var anonymous = await host.ClientAsync();
        var health = await (await anonymous.GetAsync("/api/health")).Content.ReadFromJsonAsync<JsonElement>();
        var sources = health.GetProperty("sources").EnumerateArray().ToDictionary(source => source.GetProperty("key").GetString()!);
        // Allows one second of slack before the ingest.
        Assert.True(sources["el-health"].GetProperty("lastIngestedAt").GetDateTime() >= before.AddSeconds(-1));
        Assert.Equal(JsonValueKind.Null, sources["el-health-quiet"].GetProperty("lastIngestedAt").ValueKind);
        Assert.DoesNotContain("news-tests-market", sources.Keys);
    }

    /// <summary>
    /// Asserts success with the answer text as the failure message, so a refused source shows why;
    /// enabled, news and rss are the defaults.
    /// </summary>
    private static async Task<JsonElement> CreateAsync(HttpClient admin, string key, object config, bool enabled = true, string kind = "news", string fetcher = "rss") {
        var answer = await admin.PostAsJsonAsync("/api/sources", new { key, kind, fetcher, enabled, config });
        Assert.True(answer.IsSuccessStatusCode, await answer.Content.ReadAsStringAsync());
        return await answer.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>The id of the one enabled market source these tests share (no instrument maps to it).</summary>
    private static async Task<string> MarketSourceAsync(HttpClient admin) =>
        (await admin.GetFromJsonAsync<JsonElement[]>("/api/sources"))!.FirstOrDefault(source => source.GetProperty("key").GetString() == "news-tests-market") is { ValueKind: JsonValueKind.Object } existing
            ? existing.GetProperty("id").GetString()!
            : (await CreateAsync(admin, "news-tests-market", new { perMinute = 5 }, kind: "market", fetcher: "binance")).GetProperty("id").GetString()!;

    /// <summary>
    /// Single throws if the preset list doesn't have the key.
    /// </summary>
    private static async Task<JsonElement> PresetAsync(HttpClient admin, string key) =>
        (await admin.GetFromJsonAsync<JsonElement[]>("/api/sources/presets"))!.Single(preset => preset.GetProperty("key").GetString() == key);

    /// <summary>Triggers a recurring job and waits until that run has finished.</summary>
    private async Task TriggerAsync(HttpClient admin, string job) {
        // The trigger answer names the Hangfire job it enqueued.
        var started = await admin.PostAsync($"/api/background-jobs/recurring/{job}/trigger", null);
        var jobId = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString();
        var monitoring = host.Service<JobStorage>().GetMonitoringApi();
        // Waits until that job's history holds a Succeeded state; a run that fails never meets
        // this condition.
        await CuratorHost.WaitForAsync(() => Task.FromResult(monitoring.JobDetails(jobId).History.Any(state => state.StateName == "Succeeded")), 30);
    }

    /// <summary>The states of the enrichment jobs queued for a version.</summary>
    private List<string> EnrichJobs(long versionId) {
        var monitoring = host.Service<JobStorage>().GetMonitoringApi();
        // Collects jobs from five state lists, up to 10,000 from each, taking enqueued jobs from
        // the default queue only, and tags each job with its state name.
        var jobs = monitoring.EnqueuedJobs("default", 0, 10_000).Select(pair => ("Enqueued", pair.Value.Job))
            .Concat(monitoring.ProcessingJobs(0, 10_000).Select(pair => ("Processing", pair.Value.Job)))
            .Concat(monitoring.SucceededJobs(0, 10_000).Select(pair => ("Succeeded", pair.Value.Job)))
            .Concat(monitoring.ScheduledJobs(0, 10_000).Select(pair => ("Scheduled", pair.Value.Job)))
            .Concat(monitoring.FailedJobs(0, 10_000).Select(pair => ("Failed", pair.Value.Job)));
        // Keeps the EnrichItemJob jobs whose first argument equals the version's internal id;
        // Equals compares the boxed long by value.
        return jobs.Where(pair => pair.Item2?.Type == typeof(EnrichItemJob) && Equals(pair.Item2.Args[0], versionId)).Select(pair => pair.Item1).ToList();
    }

    /// <summary>
    /// Creates a new el-scoped key with a unique name on every call, so no two clients share a
    /// secret.
    /// </summary>
    private async Task<HttpClient> ElClientAsync(HttpClient admin, bool bearer = false) {
        var created = await admin.PostAsJsonAsync("/api/api-keys", new { name = $"el {Guid.NewGuid():N}", scope = "el" });
        var secret = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("secret").GetString()!;
        var client = await host.ClientAsync();
        // The same secret works as a Bearer token or in the X-Api-Key header.
        if (bearer) {
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
        } else {
            client.DefaultRequestHeaders.Add("X-Api-Key", secret);
        }
        return client;
    }

    /// <summary>
    /// Asserts 202 for the whole batch and returns the per-item results.
    /// </summary>
    private static async Task<JsonElement[]> IngestAsync(HttpClient el, string source, params object[] items) {
        var answer = await el.PostAsJsonAsync("/api/items", new { source, items });
        Assert.Equal(HttpStatusCode.Accepted, answer.StatusCode);
        return (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("results").EnumerateArray().ToArray();
    }

    /// <summary>The current versions of a source's items by external id, once there are as many as expected.</summary>
    private async Task<Dictionary<string, ItemVersion>> WaitForVersionsAsync(string source, int count) {
        // Reassigned on every poll, so the caller gets the result of the last query.
        Dictionary<string, ItemVersion> versions = [];
        await CuratorHost.WaitForAsync(async () => {
            // A new scope and context for every poll, so each query sees the current data.
            using var scope = host.Factory.Services.CreateScope();
            // Reads only versions that aren't superseded; ToDictionaryAsync would throw if one
            // external id had two current versions.
            versions = await scope.ServiceProvider.GetRequiredService<CuratorDbContext>().ItemVersions.AsNoTracking().Include(version => version.Item)
                .Where(version => version.Item.Source.Key == source && !version.Superseded)
                .ToDictionaryAsync(version => version.Item.ExternalId);
            // The count is a minimum, so extra items still end the wait.
            return versions.Count >= count;
        }, 30);
        return versions;
    }
}
