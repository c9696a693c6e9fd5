/*
 * Integration tests that run against the shared server host. They ingest one fixed set of items
 * once, across four sources. The program's own jobs then enrich those items into stories. The
 * tests exercise the feed, cursor paging, filters, the feed's source list, story detail,
 * per-reader switches, search and administrator curation. SetAsync caches the ingestion task so
 * every test awaits the same Set of story ids. Each test signs in its own reader subject, so
 * switches and muted tags set in one test never show up in another. The split and merge tests each
 * act on stories reserved for them (Split, M1/M2, X/Y1/Y2).
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Curator.Server.Controllers;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Curator.Tests;

/// <summary>
/// The story feed, one story, the reader's switches, search and the administrator's curation.
/// One set of items (sources b2-*) is ingested once and enriched into stories by the program's
/// own jobs; each test uses its own reader, and the curation tests their own stories.
/// </summary>
[Collection("server")]
public class StoriesTests(CuratorHost host) {
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, and the converter reads
    /// enum-typed properties such as ClaimStatus and ManualMergeOrigin from camelCase strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
    /// <summary>
    /// Gate and _set are static because xUnit builds a new instance of the class for each test, and
    /// the ingestion must run once for all of them.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The task is cached rather than its result, so callers that arrive while ingestion is still
    /// running await the same work. A faulted task stays cached too, so every later caller sees the
    /// same exception.
    /// </summary>
    private static Task<Set>? _set;

    /// <summary>The stories of the ingested items, by role.</summary>
    private sealed record Set(Guid A, Guid German, Guid[] Tied, DateTime TiedAt, Guid Split, Guid M1, Guid M2, Guid X, Guid Y1, Guid Y2);

    /// <summary>
    /// The lock only covers the check-and-assign. IngestAsync runs synchronously up to its first
    /// await inside it, then continues outside.
    /// </summary>
    private Task<Set> SetAsync() {
        lock (Gate) {
            return _set ??= IngestAsync();
        }
    }

    /// <summary>
    /// Item times are set relative to now, so the feed order among these stories is fixed: a2 at
    /// -20 minutes is newest, and the three tied items at -90 minutes are oldest. The method
    /// returns only after every item is enriched and story A has a summary for its latest claims.
    /// </summary>
    private async Task<Set> IngestAsync() {
        // Turned on before any item arrives, because the waits below depend on the items being
        // enriched.
        await host.EnableLlmAsync();
        var now = DateTime.UtcNow;
        // Ninety minutes back is older than every other b2 item (the next oldest is y2 at -80).
        // This puts the three tied stories together at the tail of the b2 stories, where the
        // cursor test looks for them.
        var tiedAt = now.AddMinutes(-90);
        using (var admin = await host.AdminAsync()) {
            // Only b2-blatt is created here with a configured language. The feed-sources test
            // expects it to report "de" and b2-wire to report none.
            await admin.PostAsJsonAsync("/api/sources", new { key = "b2-blatt", kind = "news", fetcher = "rss", enabled = true,
                config = new { url = $"{host.FilesUrl}/b2-blatt.xml", language = "de" } });
        }
        // Four first items from b2-wire: a1 starts story A, s1 the story later split, m1 the merge
        // survivor M1, and x the batch survivor X.
        await host.IngestAsync("b2-wire",
            Item("b2-a1", now.AddMinutes(-30), "Quillmarsh ferry crews strike at Zorblax harbour",
                "Ferry crews in Quillmarsh walked out at Zorblax harbour on Monday over unpaid overtime.",
                "The Zorblax harbour strike involved 400 ferry crew members according to the Quillmarsh Ferry Union.\nMayor Odile Brenvasse urged both sides to return to talks before the weekend."),
            Item("b2-s1", now.AddMinutes(-50), "Kestrel Ridge observatory spots comet Vashti-Orm",
                "Astronomers at the Kestrel Ridge observatory spotted comet Vashti-Orm on Tuesday night.",
                "The comet Vashti-Orm will be visible to the naked eye in late spring."),
            Item("b2-m1", now.AddMinutes(-60), "Tollbridge over the Harnwick estuary closes for cable repairs",
                "The Harnwick estuary tollbridge closed for cable repairs until the end of the month.",
                "Engineers found corroded suspension cables during a routine inspection of the tollbridge."),
            Item("b2-x", now.AddMinutes(-70), "Lighthouse keepers on Brindle Skerry hand over to automation",
                "The last lighthouse keepers of Brindle Skerry handed the lamp over to an automated system.",
                "Keeper Tamsin Orrell served forty years on the rock before the handover."));
        // From b2-herald: m2 becomes M2, the story absorbed into M1, and y1 becomes Y1, one of the
        // stories folded into X.
        await host.IngestAsync("b2-herald",
            Item("b2-m2", now.AddMinutes(-65), "Chess prodigy Wren Ashdale wins Oskarvik junior open",
                "Twelve year old Wren Ashdale won the Oskarvik junior open chess tournament undefeated.",
                "Ashdale beat the top seed in a sharp final round game lasting five hours."),
            Item("b2-y1", now.AddMinutes(-75), "Bakery cooperative in Tullow Rise adopts four day week",
                "A bakery cooperative in Tullow Rise moved its bakers to a four day week.",
                "Members voted to keep the sourdough ovens running with staggered shifts."));
        // Three items share tiedAt exactly so their stories tie on activity time. y2 becomes Y2,
        // so X, Y1 and Y2 come from three different sources.
        await host.IngestAsync("b2-post",
            Item("b2-t1", tiedAt, "Glassworks in Pendrith unveil cobalt lantern series",
                "The Pendrith glassworks unveiled a cobalt lantern series for the winter market.",
                "Each lantern is blown by hand from recycled cobalt glass."),
            Item("b2-t2", tiedAt, "Orchard growers in Maltby Fen report record quince harvest",
                "Quince growers across Maltby Fen picked a record harvest this autumn.",
                "Growers credit the mild spring and new frost netting for the quince yield."),
            Item("b2-t3", tiedAt, "Volunteer divers map sunken tramcar off Carrowmere pier",
                "Volunteer divers mapped a sunken tramcar lying off Carrowmere pier.",
                "The tramcar sank during a storm while being ferried to a museum."),
            Item("b2-y2", now.AddMinutes(-80), "Falconry school near Scarrow Heath rescues injured owl chicks",
                "A falconry school near Scarrow Heath rescued three injured barn owl chicks.",
                "The owl chicks will be released once they can hunt on their own."));
        // The single German item, passed language "de". Its story has one item and one source,
        // which the filter tests contrast with A.
        await host.IngestAsync("b2-blatt",
            Item("b2-d", now.AddMinutes(-40), "Brauerei in Velmstedt schließt nach Hochwasser am Lurbach",
                "Die Brauerei in Velmstedt bleibt nach dem Hochwasser am Lurbach vorerst geschlossen.",
                "Rund 120 Beschäftigte der Brauerei Velmstedt sind von der Schließung betroffen.", "de"));

        // The second items of two stories go in once the first ones have their story, so they join it.
        await CuratorHost.WaitForAsync(async () => await StoryOfAsync("b2-a1") is not null && await StoryOfAsync("b2-s1") is not null, 120);
        // a2 repeats a1's strike report but gives 900 crew members where a1 gave 400; the detail
        // test expects that pair as claims contradicting each other. s2 comes through b2-herald,
        // so the Split story holds one b2-wire item and one b2-herald item, and the split test
        // moves the herald one.
        await host.IngestAsync("b2-herald",
            Item("b2-a2", now.AddMinutes(-20), "Zorblax harbour ferry crews strike in Quillmarsh",
                "Quillmarsh ferry crews stopped work at Zorblax harbour over unpaid overtime.",
                "The Zorblax harbour strike involved 900 ferry crew members according to the Quillmarsh Ferry Union.\nHarbour master Ilse Varnock said sailings would resume once talks conclude."),
            Item("b2-s2", now.AddMinutes(-45), "Comet Vashti-Orm spotted by Kestrel Ridge observatory",
                "The Kestrel Ridge observatory spotted comet Vashti-Orm on Tuesday night, astronomers said.",
                "Amateur stargazers in Pellow Cove photographed the comet Vashti-Orm within hours."));

        // Every item enriched, and story A summarized at its latest claims.
        await CuratorHost.WaitForAsync(() => DbAsync(async db =>
            await db.ItemVersions.CountAsync(v => v.Item.ExternalId.StartsWith("b2-") && v.Status == ItemVersionStatus.Enriched) == 13
            && await db.StoryItems.AnyAsync(si => si.Item.ExternalId == "b2-a2" && si.Story.Summary != null
                && si.Story.SummaryRevision == si.Story.ClaimsRevision)), 120);
        // The null-forgiving .Value throws if an item has no story. The wait above has already
        // seen 13 enriched versions: 4 from wire, 2 from herald, 4 from post, 1 from blatt and 2
        // more from herald.
        async Task<Guid> Of(string externalId) => (await StoryOfAsync(externalId))!.Value;
        // Positional order matters: Split is s1's story, M1/M2 come from m1/m2, and X, Y1, Y2 from
        // x, y1, y2.
        return new Set(await Of("b2-a1"), await Of("b2-d"), [await Of("b2-t1"), await Of("b2-t2"), await Of("b2-t3")], tiedAt,
            await Of("b2-s1"), await Of("b2-m1"), await Of("b2-m2"), await Of("b2-x"), await Of("b2-y1"), await Of("b2-y2"));
    }

    /// <summary>
    /// Builds the anonymous JSON body for one item. The url is derived from the id, and the "o"
    /// format writes the UTC time in round-trip ISO 8601. Language defaults to "en".
    /// </summary>
    private static object Item(string id, DateTime at, string title, string lead, string body, string language = "en") =>
        new { externalId = id, url = $"http://localhost/b2/{id}", title, lead, body, language, publishedAt = at.ToString("o") };

    /// <summary>
    /// Each call opens a fresh scope and so a fresh DbContext, so repeated polls read current rows
    /// rather than entities tracked by an earlier query. The scope is disposed only after the
    /// awaited query completes.
    /// </summary>
    private async Task<T> DbAsync<T>(Func<CuratorDbContext, Task<T>> query) {
        using var scope = host.Factory.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<CuratorDbContext>());
    }

    /// <summary>
    /// Yields null until the item is linked to a story. SingleOrDefaultAsync throws if the item is
    /// linked to more than one story.
    /// </summary>
    private Task<Guid?> StoryOfAsync(string externalId) => DbAsync(db => db.StoryItems
        .Where(si => si.Item.ExternalId == externalId).Select(si => (Guid?)si.Story.PublicId).SingleOrDefaultAsync());

    /// <summary>The whole feed for a query, page after page through the cursor.</summary>
    private static async Task<List<StorySummaryDto>> FeedAsync(HttpClient client, string query = "") {
        // Collects every page at limit=100, appending the caller's query after the "&", until the
        // server returns no NextCursor.
        var all = new List<StorySummaryDto>();
        string? cursor = null;
        do {
            // The cursor is escaped because base64 can contain '+', '/' and '=', which would
            // otherwise be altered in a query string.
            var page = (await client.GetFromJsonAsync<StoryPage>($"/api/stories?limit=100&{query}"
                + (cursor is null ? "" : $"&cursor={Uri.EscapeDataString(cursor)}"), Json))!;
            all.AddRange(page.Items);
            cursor = page.NextCursor;
        } while (cursor is not null);
        return all;
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so a 404 here fails the test instead of
    /// returning null.
    /// </summary>
    private static async Task<StoryDetailDto> DetailAsync(HttpClient client, Guid id) =>
        (await client.GetFromJsonAsync<StoryDetailDto>($"/api/stories/{id}", Json))!;

    /// <summary>
    /// Every PUT sends all three flags, so any flag left at its default is switched off. Calling
    /// with no flags turns everything off, which the switch test uses to remove the reader's row.
    /// </summary>
    private static Task<HttpResponseMessage> SwitchAsync(HttpClient client, Guid id, bool followed = false, bool saved = false, bool hidden = false) =>
        client.PutAsJsonAsync($"/api/me/stories/{id}", new { followed, saved, hidden });

    /// <summary>
    /// Finds the reader's row by public story id and user subject through two subqueries, since
    /// UserStory holds only internal ids.
    /// </summary>
    private static IQueryable<UserStory> Mine(CuratorDbContext db, Guid story, string subject) => db.UserStories.Where(us =>
        db.Stories.Any(s => s.Id == us.StoryId && s.PublicId == story) && db.Users.Any(u => u.Id == us.UserId && u.Subject == subject));

    /// <summary>
    /// Checks both the status and that the response body contains the given problem text, then
    /// disposes the response.
    /// </summary>
    private static async Task RefusedAsync(Task<HttpResponseMessage> request, HttpStatusCode status, string problem) {
        using var response = await request;
        Assert.Equal(status, response.StatusCode);
        Assert.Contains(problem, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Polls until all given stories have RebuildPending cleared. The count equals the array length
    /// only when every distinct id matches.
    /// </summary>
    private Task WaitForRebuildAsync(params Guid[] stories) => CuratorHost.WaitForAsync(() => DbAsync(
        async db => await db.Stories.CountAsync(story => stories.Contains(story.PublicId) && !story.RebuildPending) == stories.Length), 60);

    // ---- the jobs ----

    [Fact]
    public async Task FeedListsStoriesNewestFirstWithExcerptCountsAndSharedTags() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-feed");
        var feed = await FeedAsync(reader);
        // OrderByDescending is stable, so stories that tie keep the server's order. The check
        // therefore only proves that activity times never increase down the feed.
        Assert.Equal(feed.OrderByDescending(story => story.LastActivityAt).Select(story => story.Id), feed.Select(story => story.Id));

        var a = feed.Single(story => story.Id == set.A);
        // A summary longer than 300 characters guarantees the feed had to cut the excerpt.
        var summary = (await DetailAsync(reader, set.A)).Summary!;
        Assert.True(summary.Length > 300);
        // Cut at the last word boundary within 300 characters.
        Assert.EndsWith("…", a.Excerpt);
        // The excerpt is at most 300 characters of summary plus "…", so at most 301. Excerpt[..^1]
        // drops the ellipsis, and summary[Excerpt.Length - 1] is the character right after the cut
        // text. For example, a 297-character cut gives a 298-character excerpt, and summary[297]
        // must be a space.
        Assert.True(a.Excerpt!.Length <= 301 && summary.StartsWith(a.Excerpt[..^1]) && summary[a.Excerpt.Length - 1] == ' ');
        // A holds a1 and a2, one from b2-wire and one from b2-herald.
        Assert.Equal((2, 2, true), (a.ItemCount, a.SourceCount, a.HasSummary));
        // A reader that has set no switches sees every flag off, and an unhidden story is never
        // marked resurfaced.
        Assert.Equal((false, false, false, false), (a.Followed, a.Saved, a.Hidden, a.Resurfaced));
        // Places first, then by how many items carry the tag, then by name; four at most.
        Assert.Equal(["Zorblax", "Quillmarsh", "Quillmarsh Ferry Union", "Ilse Varnock"], a.Tags.Select(tag => tag.Name));
        // The German story has only the single b2-blatt item.
        Assert.Equal(1, feed.Single(story => story.Id == set.German).SourceCount);
    }

    [Fact]
    public async Task CursorPagesThroughStoriesSharingATimestampAndLimitIsClampedAndBadCursorsRefused() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-cursor");
        // Pages of two cut through the three stories that share one activity time.
        var seen = new List<Guid>();
        string? cursor = null;
        do {
            var page = (await reader.GetFromJsonAsync<StoryPage>("/api/stories?limit=2" + (cursor is null ? "" : $"&cursor={Uri.EscapeDataString(cursor)}"), Json))!;
            seen.AddRange(page.Items.Select(story => story.Id));
            // Paging stops once a page ends before tiedAt, so the loop does not walk every older
            // story in the shared database. With pages of two, a page boundary falls inside the
            // three tied stories, so the cursor must order the tie without skipping or repeating a
            // story.
            cursor = page.Items.Count > 0 && page.Items[^1].LastActivityAt >= set.TiedAt ? page.NextCursor : null;
        } while (cursor is not null);
        // Sorting both sides compares them as sets. A repeated story would lengthen the seen side,
        // and a skipped one would shorten it.
        Assert.Equal(set.Tied.Order(), seen.Where(set.Tied.Contains).Order());

        // limit=0 still returns one story, so the limit is raised to at least one.
        Assert.Single((await reader.GetFromJsonAsync<StoryPage>("/api/stories?limit=0", Json))!.Items);
        // One value that is not valid base64, and two that decode to text the server still
        // refuses; all three must answer 400 with "Invalid cursor".
        foreach (var bad in new[] { "not-base64!", Convert.ToBase64String(Encoding.UTF8.GetBytes("123")), Convert.ToBase64String(Encoding.UTF8.GetBytes("x:1")) }) {
            await RefusedAsync(reader.GetAsync($"/api/stories?cursor={Uri.EscapeDataString(bad)}"), HttpStatusCode.BadRequest, "Invalid cursor");
        }
    }

    [Fact]
    public async Task FeedFiltersBySourcesItemsLanguagesMutedTagsAndTheReadersSwitches() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-filters");
        // Collects the ids of the whole filtered feed into a set for membership checks.
        async Task<HashSet<Guid>> Ids(string query) => [.. (await FeedAsync(reader, query)).Select(story => story.Id)];

        // minSources and minItems both keep A, which has 2 of each, and drop the German story,
        // which has 1 of each.
        var ids = await Ids("minSources=2");
        Assert.True(ids.Contains(set.A) && !ids.Contains(set.German));
        ids = await Ids("minItems=2");
        Assert.True(ids.Contains(set.A) && !ids.Contains(set.German));
        // A story stays while one of its items passes.
        Assert.Contains(set.A, await Ids("excludeSources=b2-wire"));
        // With both of A's sources excluded, no item is left to pass, so A drops out.
        Assert.DoesNotContain(set.A, await Ids("excludeSources=b2-wire&excludeSources=b2-herald"));
        // Uppercase "DE" still matches the item stored as "de".
        ids = await Ids("languages=DE");
        Assert.True(ids.Contains(set.German) && !ids.Contains(set.A));

        // The tag id is taken from A's items. Muting it hides A from this reader for the rest of
        // the test, while the German story, which lacks the tag, stays.
        var zorblax = (await DetailAsync(reader, set.A)).Items.SelectMany(item => item.Tags).First(tag => tag.Name == "Zorblax");
        (await reader.PutAsync($"/api/me/muted-tags/{zorblax.Id}", null)).EnsureSuccessStatusCode();
        ids = await Ids("");
        Assert.True(!ids.Contains(set.A) && ids.Contains(set.German));

        // Filtering the results down to the tied stories ignores stories that other tests create
        // or switch.
        await SwitchAsync(reader, set.Tied[0], followed: true);
        await SwitchAsync(reader, set.Tied[1], saved: true);
        Assert.Equal([set.Tied[0]], (await Ids("followed=true")).Where(set.Tied.Contains));
        Assert.Equal([set.Tied[1]], (await Ids("saved=true")).Where(set.Tied.Contains));

        // Hidden: out of the feed, back with hidden=true, or when saved.
        await SwitchAsync(reader, set.Tied[2], hidden: true);
        // Hidden removes the story from the default feed. With hidden=true it returns flagged
        // Hidden, but not Resurfaced, since its source count has not changed since it was hidden.
        Assert.DoesNotContain(set.Tied[2], await Ids(""));
        var hidden = (await FeedAsync(reader, "hidden=true")).Single(story => story.Id == set.Tied[2]);
        Assert.Equal((true, false), (hidden.Hidden, hidden.Resurfaced));
        // Saving brings a hidden story back into the default feed even though Hidden stays on.
        await SwitchAsync(reader, set.Tied[2], saved: true, hidden: true);
        Assert.Contains(set.Tied[2], await Ids(""));
    }

    [Fact]
    public async Task FeedSourcesNameTheirOutletFromThePresetsAndTheirLanguage() {
        // Awaited so that b2-blatt and the other b2 sources exist before the source list is read.
        await SetAsync();
        using var admin = await host.AdminAsync();
        // The key "npr-news" matches a preset. The test expects the outlet and name to come from
        // that preset, even though the source is disabled and its own config gives only a url and
        // a language.
        await admin.PostAsJsonAsync("/api/sources", new { key = "npr-news", kind = "news", fetcher = "rss", enabled = false,
            config = new { url = $"{host.FilesUrl}/npr.xml", language = "en" } });
        (await admin.PostAsJsonAsync("/api/sources", new { key = "b2-quotes", kind = "market", fetcher = "coingecko", enabled = false,
            config = new { } })).EnsureSuccessStatusCode();
        using var reader = await host.UserAsync("b2-sources");
        var sources = (await reader.GetFromJsonAsync<List<FeedSourceDto>>("/api/stories/sources", Json))!;
        var npr = sources.Single(source => source.Key == "npr-news");
        Assert.Equal(("NPR", "News", "en"), (npr.Outlet, npr.Name, npr.Language));
        var blatt = sources.Single(source => source.Key == "b2-blatt");
        // With no preset, the outlet falls back to the key and the name stays null.
        Assert.Equal(("b2-blatt", null, "de", true), (blatt.Outlet, blatt.Name, blatt.Language, blatt.Enabled));
        Assert.Contains(sources, source => source.Key == "b2-wire" && source.Language == null);
        // The market-kind source is not listed among the feed's sources.
        Assert.DoesNotContain(sources, source => source.Key == "b2-quotes");
    }

    [Fact]
    public async Task StoryShowsSummaryItemsClaimsWithSupportAndContradictions() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-detail");
        // Saving first lets the detail report this reader's switches.
        await SwitchAsync(reader, set.A, saved: true);
        var story = await DetailAsync(reader, set.A);
        // The summary is marked current because the ingestion wait required SummaryRevision to
        // equal ClaimsRevision.
        Assert.Equal(("standin/chat", Prompts.Summary.Id, true), (story.SummaryModel, story.SummaryPromptVersion, story.SummaryCurrent));
        Assert.Equal((false, true, false, null), (story.Followed, story.Saved, story.Hidden, story.MergedInto));

        // Items are newest first: a2 from b2-herald (-20 minutes) comes before a1 from b2-wire
        // (-30).
        Assert.Equal(["b2-herald", "b2-wire"], story.Items.Select(item => item.Source));
        var (second, first) = (story.Items[0], story.Items[1]);
        // The first item started the story, so it has no similarity. The second joined it by a
        // similarity of at least 0.8.
        Assert.Equal(("New", null), (first.Method, first.Similarity));
        Assert.True(second.Method == "Similarity" && second.Similarity >= 0.8);
        Assert.Contains(first.Tags, tag => tag.Name == "Odile Brenvasse");

        // Both leads state the same fact, so this claim has one support entry per source.
        var shared = story.Claims.Single(claim => claim.Text.StartsWith("Ferry crews in Quillmarsh"));
        Assert.Equal((2, 2), (shared.SourceCount, shared.Support.Count));
        var few = story.Claims.Single(claim => claim.Text.Contains("400"));
        var many = story.Claims.Single(claim => claim.Text.Contains("900"));
        // The 400 and 900 claims each list the other, so the contradiction is recorded in both
        // directions.
        Assert.Equal([many.Id], few.Contradicts);
        Assert.Equal([few.Id], many.Contradicts);
        // Only a1 stated 400, so its single support comes from b2-wire.
        Assert.Equal("b2-wire", few.Support.Single().Source);

        // An id that matches no story answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync($"/api/stories/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task MySwitchesAreStampedPerSwitchAndAnAllOffRowIsRemoved() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-switches");
        // The PUT answers with the reader's updated switches and their times.
        var followed = (await (await SwitchAsync(reader, set.A, followed: true)).Content.ReadFromJsonAsync<UserStoryDto>(Json))!;
        Assert.True(followed.Followed && followed.FollowedAt is not null && followed.SavedAt is null && followed.HiddenAt is null);
        // Keeping a switch on keeps its time; hiding records the story's source count.
        var both = (await (await SwitchAsync(reader, set.A, followed: true, hidden: true)).Content.ReadFromJsonAsync<UserStoryDto>(Json))!;
        Assert.True(both.FollowedAt == followed.FollowedAt && both.Hidden && both.HiddenAt is not null);
        Assert.Equal(followed.FollowedAt, (await reader.GetFromJsonAsync<UserStoryDto>($"/api/me/stories/{set.A}", Json))!.FollowedAt);
        // HiddenSourceCount stores A's source count at the moment of hiding, which is 2; the
        // resurfacing check compares against it later.
        Assert.Equal(2, await DbAsync(db => Mine(db, set.A, "b2-switches").Select(us => us.HiddenSourceCount).SingleAsync()));

        // Turning every switch off returns a DTO with all flags and times cleared, and deletes the
        // row.
        var off = (await (await SwitchAsync(reader, set.A)).Content.ReadFromJsonAsync<UserStoryDto>(Json))!;
        Assert.False(off.Followed || off.Hidden || off.FollowedAt is not null);
        Assert.False(await DbAsync(db => Mine(db, set.A, "b2-switches").AnyAsync()));

        await SwitchAsync(reader, set.A, saved: true);
        Assert.Equal(HttpStatusCode.NoContent, (await reader.DeleteAsync($"/api/me/stories/{set.A}")).StatusCode);
        // After DELETE, the GET still answers for a known story, with every switch off, rather
        // than 404.
        Assert.False((await reader.GetFromJsonAsync<UserStoryDto>($"/api/me/stories/{set.A}", Json))!.Saved);
        var unknown = Guid.NewGuid();
        // GET, PUT and DELETE on an unknown story all answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync($"/api/me/stories/{unknown}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await SwitchAsync(reader, unknown, followed: true)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await reader.DeleteAsync($"/api/me/stories/{unknown}")).StatusCode);
    }

    [Fact]
    public async Task SearchFusesKeywordAndSemanticRanksAndAnswersKeywordOnlyWithoutEmbeddings() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-search");
        // The spaces around the query are trimmed before searching.
        var result = (await reader.GetFromJsonAsync<SearchResultDto>("/api/search?q=" + Uri.EscapeDataString("  Zorblax harbour strike "), Json))!;
        Assert.True(result.Semantic);
        // Found first by both sides: one vote of 1/61 from each list.
        var top = result.Items[0];
        Assert.Equal((set.A, true, true), (top.Id, top.Keyword, top.Semantic));
        // Two votes of 1/61 each give 2/61, about 0.032787, compared to six decimal places.
        Assert.Equal(2.0 / 61, top.Score, 6);
        // Only A contains the query words, so every later hit comes from the semantic side alone.
        Assert.All(result.Items.Skip(1), hit => Assert.False(hit.Keyword));

        // Both an empty query and one of two spaces are empty after trimming and refused.
        foreach (var q in new[] { "", "%20%20" }) {
            Assert.Equal(HttpStatusCode.BadRequest, (await reader.GetAsync($"/api/search?q={q}")).StatusCode);
        }
        await RefusedAsync(reader.GetAsync($"/api/search?q={new string('q', 501)}"), HttpStatusCode.BadRequest, "1-500 characters");
        // 500 characters plus a space on each side, 502 raw, is accepted, so the 1-500 limit is
        // measured after trimming.
        Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync($"/api/search?q=%20{new string('q', 500)}%20")).StatusCode);

        // With no OpenRouter key the keyword side answers alone.
        using var scope = host.Factory.Services.CreateScope();
        // Built directly, outside HTTP, so a client that reports no key can replace the registered
        // one while the real context and settings are kept.
        var controller = new SearchController(scope.ServiceProvider.GetRequiredService<CuratorDbContext>(), new NoKeyOpenRouter(),
            scope.ServiceProvider.GetRequiredService<ISettings>(), NullLogger<SearchController>.Instance);
        // Value is read because the action's result carries the DTO itself. Only A matches
        // "Zorblax", and it is marked keyword-only.
        var keyword = (await controller.Get("Zorblax", default)).Value!;
        Assert.False(keyword.Semantic);
        Assert.Equal((set.A, true, false), (keyword.Items.Single().Id, keyword.Items.Single().Keyword, keyword.Items.Single().Semantic));
    }

    /// <summary>
    /// IsConfigured is false, and every other member throws, so the test fails if search calls the
    /// client anyway.
    /// </summary>
    private sealed class NoKeyOpenRouter : IOpenRouterClient {
        public bool IsConfigured => false;
        public Task<IReadOnlyList<float[]>> EmbedAsync(string model, IReadOnlyList<string> inputs, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<LlmResult<T>> CompleteAsync<T>(LlmRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<IReadOnlyList<OpenRouterModel>> GetModelsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> GetEmbeddingModelsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    // ---- curation ----

    [Fact]
    public async Task SplitMovesItemsIntoANewStoryAndRebuildsBothStoriesClaims() {
        var set = await SetAsync();
        using var admin = await host.AdminAsync();
        // The story is read before the split to find the item to move and to build the refusal
        // cases.
        var before = await DetailAsync(admin, set.Split);
        var moving = before.Items.Single(item => item.Source == "b2-herald").Id;

        using var user = await host.UserAsync("b2-split");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync($"/api/stories/{set.Split}/split", new { items = new[] { moving } })).StatusCode);
        await RefusedAsync(admin.PostAsJsonAsync($"/api/stories/{Guid.NewGuid()}/split", new { items = new[] { moving } }), HttpStatusCode.NotFound, "Story not found");
        // Refusals: an id outside the story and an empty list both answer "must belong", and
        // moving every item answers "must stay" because at least one item has to remain.
        foreach (var (items, problem) in new[] { ([moving, Guid.NewGuid()], "must belong"), (before.Items.Select(item => item.Id).ToArray(), "must stay"), (Array.Empty<Guid>(), "must belong") }) {
            await RefusedAsync(admin.PostAsJsonAsync($"/api/stories/{set.Split}/split", new { items }), HttpStatusCode.BadRequest, problem);
        }

        // The response describes the newly created story, which holds just the moved item.
        var response = await admin.PostAsJsonAsync($"/api/stories/{set.Split}/split", new { items = new[] { moving } });
        var created = (await response.Content.ReadFromJsonAsync<StorySummaryDto>(Json))!;
        Assert.Equal(1, created.ItemCount);
        // Both stories are rebuilt in the background, so their claims are read only after
        // RebuildPending clears on each.
        await WaitForRebuildAsync(set.Split, created.Id);

        var split = await DetailAsync(admin, created.Id);
        // Items moved by a split are recorded with the method "Manual".
        Assert.Equal((moving, "Manual"), (split.Items.Single().Id, split.Items.Single().Method));
        Assert.NotEmpty(split.Claims);
        // Every claim in the new story is supported, and only by the moved item.
        Assert.All(split.Claims, claim => Assert.True(claim.Status == ClaimStatus.Supported && claim.Support.All(support => support.ItemId == moving)));
        // The old story keeps its other item; claims only the moved item stated are no longer supported.
        var old = await DetailAsync(admin, set.Split);
        Assert.Equal("b2-wire", old.Items.Single().Source);
        Assert.All(old.Claims, claim => Assert.DoesNotContain(claim.Support, support => support.ItemId == moving));
        Assert.Contains(old.Claims, claim => claim.Status == ClaimStatus.NoLongerSupported);
        Assert.Contains(old.Claims, claim => claim.Status == ClaimStatus.Supported);
    }

    [Fact]
    public async Task MergeAbsorbsAStoryCarriesReadersAlongAndIsRecorded() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-merge");
        // The follow is set on the story that will be absorbed, to check that it moves to the
        // survivor.
        await SwitchAsync(reader, set.M2, followed: true);
        using var admin = await host.AdminAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync($"/api/stories/{set.M1}/merge", new { story = set.M2 })).StatusCode);
        // A story cannot be merged into itself, and an unknown absorbed story answers 404.
        await RefusedAsync(admin.PostAsJsonAsync($"/api/stories/{set.M1}/merge", new { story = set.M1 }), HttpStatusCode.BadRequest, "into itself");
        await RefusedAsync(admin.PostAsJsonAsync($"/api/stories/{set.M1}/merge", new { story = Guid.NewGuid() }), HttpStatusCode.NotFound, "Story not found");
        // Captured before the merge, to check afterwards that the survivor's claims draw on this
        // item.
        var absorbedItem = (await DetailAsync(reader, set.M2)).Items.Single().Id;

        // The note is sent with surrounding spaces; the record below shows it trimmed to "Same
        // desk".
        var merged = await admin.PostAsJsonAsync($"/api/stories/{set.M1}/merge", new { story = set.M2, note = "  Same desk  " });
        Assert.Equal(HttpStatusCode.NoContent, merged.StatusCode);
        // Repeating the merge is refused because M2 is already absorbed.
        await RefusedAsync(admin.PostAsJsonAsync($"/api/stories/{set.M1}/merge", new { story = set.M2 }), HttpStatusCode.BadRequest, "merged into another");

        // The absorbed story answers with its survivor; the reader's follow moved along.
        Assert.Equal(set.M1, (await DetailAsync(reader, set.M2)).MergedInto);
        // Switches can no longer be read on the absorbed story.
        await RefusedAsync(reader.GetAsync($"/api/me/stories/{set.M2}"), HttpStatusCode.NotFound, "Story not found");
        Assert.True((await reader.GetFromJsonAsync<UserStoryDto>($"/api/me/stories/{set.M1}", Json))!.Followed);
        Assert.DoesNotContain(await FeedAsync(reader), story => story.Id == set.M2);

        await WaitForRebuildAsync(set.M1);
        var survivor = await DetailAsync(reader, set.M1);
        // After the rebuild the survivor holds m1 and m2.
        Assert.Equal(2, survivor.Items.Count);
        Assert.Contains(survivor.Claims, claim => claim.Status == ClaimStatus.Supported && claim.Support.Any(support => support.ItemId == absorbedItem));

        var record = (await admin.GetFromJsonAsync<List<ManualMergeDto>>("/api/curation/merges", Json))!.Single(merge => merge.SurvivorId == set.M1);
        // One item on each side at merge time, with the actor recorded as "admin-1" and the origin
        // Story, since this merge was made from a story's own endpoint.
        Assert.Equal((ManualMergeOrigin.Story, "Same desk", "admin-1", 1, 1, "standin/embed"),
            (record.Origin, record.Note, record.Actor, record.SurvivorItemCount, record.AbsorbedItemCount, record.EmbeddingModel));
        Assert.NotNull(record.CentroidSimilarity);
        // The survivor appears among the candidates with both items; the absorbed story does not
        // appear.
        var candidates = (await admin.GetFromJsonAsync<List<MergeCandidateDto>>("/api/curation/candidates", Json))!;
        Assert.Contains(candidates, candidate => candidate.Id == set.M1 && candidate.ItemCount == 2);
        Assert.DoesNotContain(candidates, candidate => candidate.Id == set.M2);
    }

    [Fact]
    public async Task MergingSeveralStoriesIsOneBatchAndResurfacesAHiddenSurvivor() {
        var set = await SetAsync();
        using var reader = await host.UserAsync("b2-quick");
        // Hidden at one source: back in the feed at three.
        await SwitchAsync(reader, set.X, hidden: true);
        Assert.DoesNotContain(await FeedAsync(reader), story => story.Id == set.X);

        using var admin = await host.AdminAsync();
        // Refusals: a list repeating one story answers "at least two", so duplicates count once; a
        // survivor not in the list answers "must be one of"; an unknown story answers 404.
        var refused = new (object Body, HttpStatusCode Status, string Problem)[] {
            (new { stories = new[] { set.X, set.X } }, HttpStatusCode.BadRequest, "at least two"),
            (new { stories = new[] { set.X, set.Y1 }, survivor = set.Y2 }, HttpStatusCode.BadRequest, "must be one of"),
            (new { stories = new[] { set.X, Guid.NewGuid() } }, HttpStatusCode.NotFound, "Story not found"),
        };
        foreach (var (body, status, problem) in refused) {
            await RefusedAsync(admin.PostAsJsonAsync("/api/curation/merges", body), status, problem);
        }
        // Three stories are merged at once into X, which is named as the survivor.
        var response = await admin.PostAsJsonAsync("/api/curation/merges", new { stories = new[] { set.Y1, set.X, set.Y2 }, survivor = set.X, note = "Coast" });
        var survivor = (await response.Content.ReadFromJsonAsync<MergeCandidateDto>(Json))!;
        // X now holds x, y1 and y2.
        Assert.Equal((set.X, 3), (survivor.Id, survivor.ItemCount));
        // Y1 was absorbed by the batch, so merging it again is refused.
        await RefusedAsync(admin.PostAsJsonAsync("/api/curation/merges", new { stories = new[] { set.X, set.Y1 } }), HttpStatusCode.BadRequest, "already merged");

        var records = (await admin.GetFromJsonAsync<List<ManualMergeDto>>("/api/curation/merges", Json))!.Where(merge => merge.SurvivorId == set.X).ToList();
        // One record per absorbed story (Y1 and Y2), both sharing a batch id and the Quick origin.
        Assert.Equal(2, records.Count);
        Assert.True(records.All(merge => merge.Origin == ManualMergeOrigin.Quick && merge.Note == "Coast") && records[0].BatchId == records[1].BatchId);

        var back = (await FeedAsync(reader)).Single(story => story.Id == set.X);
        // X was hidden at 1 source and now has 3 (b2-wire, b2-herald, b2-post). It returns to the
        // feed still marked Hidden and now Resurfaced.
        Assert.Equal((3, true, true), (back.SourceCount, back.Hidden, back.Resurfaced));
        await WaitForRebuildAsync(set.X);
        // After the rebuild, the claims draw support from all three sources.
        Assert.Equal(3, (await DetailAsync(reader, set.X)).Claims.SelectMany(claim => claim.Support).Select(support => support.Source).Distinct().Count());
    }
}
