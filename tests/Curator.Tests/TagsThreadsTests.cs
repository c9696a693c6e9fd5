/*
 * Builds one set of tags, per-user threads and enriched items on the shared server, then drives
 * the tag, item-tag, mute and thread endpoints against it. Setup runs lazily and is cached in a
 * static task, so every test in the class awaits the same material. Several tests change that
 * material in place: they merge the Marrowind Trust, edit zp's tags, close and delete the reader's
 * thread, and age the idle one. Checks run over HTTP through per-user clients, and direct database
 * access is used where a state has to be forced or a story looked up. DbAsync, Item, Version,
 * WaitEnrichedAsync and Api come from EnrichmentTests.
 */
using System.Net;
using System.Net.Http.Json;
using Curator.Domain.Tags;
using Curator.Server.Controllers;
using Curator.Server.Tags;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using static Curator.Tests.EnrichmentTests;

namespace Curator.Tests;

/// <summary>
/// Tags, item tag edits, muted tags and threads over one set of enriched items (invented places:
/// Zorvania, Brevik Harbour, Ostmere...), ingested once for the class. Four threads exist before the
/// items arrive, so their members come from the items as they are enriched.
/// </summary>
[Collection("server")]
public class TagsThreadsTests(CuratorHost host) {
    /// <summary>
    /// Tag ids are keyed by tag name. Item public ids are keyed by the short item key, such as
    /// "zk". Each thread id is the one returned to the user who created it.
    /// </summary>
    private sealed record Material(Dictionary<string, Guid> Tags, Dictionary<string, Guid> Items, Guid ReaderThread, Guid MergerThread, Guid FounderThread, Guid IdleThread);

    /// <summary>
    /// Static because xUnit creates a new class instance for each test, and the setup must survive
    /// between them.
    /// </summary>
    private static Task<Material>? _material;

    /// <summary>
    /// A matching item must carry Zorvania and match the parenthesised group, and it must not carry
    /// Ulmstad Rovers. The threads test expects zk and zd to match, and zr and zp not to.
    /// </summary>
    private const string Rule = "+Zorvania +(Kelp aquaculture, Brevik Harbour) -Ulmstad Rovers";

    /// <summary>
    /// The first caller starts the setup and stores the task, and later callers await that same
    /// task, including its exception if it faulted.
    /// </summary>
    private Task<Material> MaterialAsync() => _material ??= CreateMaterialAsync();

    /// <summary>
    /// Tags are created before threads because a rule naming an unknown tag is refused, as the
    /// "Unknown tag" case in the threads test shows.
    /// </summary>
    private async Task<Material> CreateMaterialAsync() {
        await host.EnableLlmAsync();
        using var admin = await host.AdminAsync();
        var tags = new Dictionary<string, Guid>();
        // There are seven tags of three kinds. The two Marrowind tags are kept separate so the
        // merge test can fold the Trust into the Foundation.
        foreach (var (name, kind) in new[] { ("Zorvania", TagKind.Place), ("Brevik Harbour", TagKind.Place), ("Kelp aquaculture", TagKind.Topic),
                     ("Ulmstad Rovers", TagKind.Organization), ("Ostmere", TagKind.Place), ("Marrowind Trust", TagKind.Organization),
                     ("Marrowind Foundation", TagKind.Organization) }) {
            var response = await admin.PostAsJsonAsync("/api/tags", new { name, kind }, Api);
            tags[name] = (await response.Content.ReadFromJsonAsync<TagDto>(Api))!.Id;
        }
        // Each thread has its own user, so later reads must use that user's client. The tt-merger
        // and tt-founder rules name the two Marrowind tags, which the merge makes equal.
        var readerThread = await CreateThreadAsync("tt-reader", "Zorvania coast", Rule);
        var mergerThread = await CreateThreadAsync("tt-merger", "Marrowind", "+Marrowind Trust");
        var founderThread = await CreateThreadAsync("tt-founder", "Foundation", "+Marrowind Foundation");
        // This rule catches only the Ostmere lighthouse item, and the threads test later backdates
        // it to test closing on idleness.
        var idleThread = await CreateThreadAsync("tt-idler", "Lighthouses", "+Ostmere");

        // The same body on two items lets the thread refresh find one claim backed by two stories.
        const string Exports = "The Zorvania fisheries board expects record kelp exports this year.";
        // Eight items: four from Zorvania for the reader's rule, one each for Ostmere and the two
        // Marrowind tags, and the bakery item bf, which the backfill check strips of its tags.
        var items = new (string Id, string Title, string Lead, string? Body)[] {
            ("zk", "Zorvania expands kelp farming along its rocky coast", "Fishermen in Zorvania expanded kelp farming near Brevik Harbour this spring.", Exports),
            ("zd", "Dredging crews deepen a busy shipping channel", "Dredging crews working for officials in Zorvania deepened the channel at Brevik Harbour.", Exports),
            ("zr", "Ulmstad Rovers win the coastal derby", "Fans in Zorvania cheered as Ulmstad Rovers beat their rivals at Brevik Harbour.", null),
            ("zp", "Zorvania lawmakers debate pension reform", "Lawmakers in Zorvania debated a pension reform bill on Wednesday.", null),
            ("om", "Volunteers restore the Ostmere lighthouse", "Volunteers in Ostmere restored the old lighthouse over the winter.", null),
            ("mt", "Marrowind Trust funds new school library", "A grant from the Marrowind Trust paid for a new school library in Quarrydale.", null),
            ("mf", "Marrowind Foundation opens a seed bank", "Scientists at the Marrowind Foundation opened a seed bank for rare barley.", null),
            ("bf", "Ferrowick bakers revive a rye recipe", "Bakers in Ferrowick revived a medieval rye recipe for the festival.", null),
        };
        // External ids get the "tt-" prefix here, and Substring(3) in the lookup below strips
        // exactly those three characters to recover keys such as "zk".
        var ingested = await host.IngestAsync("threads-wire", [.. items.Select(item => Item("tt-" + item.Id, item.Title, item.Lead, item.Body))]);
        // Version picks the version id at the same index as the item, so versions lines up with
        // items.
        var versions = items.Select((_, index) => Version(ingested, index)).ToArray();
        // Waiting for every version to be enriched means extracted tags exist before any test
        // reads an item's tags.
        await WaitEnrichedAsync(host, versions);
        // Maps each key to the item's public id, not the version's, because the item tag endpoints
        // take item ids.
        var ids = await DbAsync(host, db => db.ItemVersions.Where(v => versions.Contains(v.PublicId))
            .Select(v => new { v.Item.ExternalId, v.Item.PublicId })
            .ToDictionaryAsync(item => item.ExternalId.Substring(3), item => item.PublicId));
        return new Material(tags, ids, readerThread, mergerThread, founderThread, idleThread);
    }

    /// <summary>
    /// The returned id is the public id of this user's link to a thread, as the UserThreads update
    /// in the threads test shows. Two users with equal rules therefore get different ids for one
    /// shared thread.
    /// </summary>
    private async Task<Guid> CreateThreadAsync(string user, string name, string rule) {
        using var client = await host.UserAsync(user);
        var response = await client.PostAsJsonAsync("/api/me/threads", new { name, rule });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<ThreadSummaryDto>(Api))!.Id;
    }

    /// <summary>
    /// Only the owning user can read the detail; another user's client gets 404 for the same id.
    /// </summary>
    private static async Task<ThreadDetailDto> ThreadAsync(HttpClient client, Guid id) =>
        (await client.GetFromJsonAsync<ThreadDetailDto>($"/api/me/threads/{id}", Api))!;

    /// <summary>
    /// Keeps the server's order, so list equality on the result also checks ordering, with
    /// extracted tags before added ones.
    /// </summary>
    private static async Task<List<string>> ItemTagsAsync(HttpClient admin, Guid item) =>
        [.. (await admin.GetFromJsonAsync<TagRefDto[]>($"/api/items/{item}/tags", Api))!.Select(tag => tag.Name)];

    /// <summary>
    /// SingleAsync requires the item to sit in exactly one story and throws otherwise.
    /// </summary>
    private async Task<Guid> StoryOfItemAsync(Guid item) => await DbAsync(host, db => db.StoryItems
        .Where(storyItem => storyItem.Item.PublicId == item).Select(storyItem => storyItem.Story.PublicId).SingleAsync());

    /// <summary>
    /// Follows NextCursor until it is null and collects every story id in the caller's feed. The
    /// first request sends an empty cursor.
    /// </summary>
    private static async Task<List<Guid>> FeedAsync(HttpClient client) {
        var ids = new List<Guid>();
        string? cursor = null;
        do {
            var page = (await client.GetFromJsonAsync<StoryPage>($"/api/stories?limit=100&cursor={Uri.EscapeDataString(cursor ?? "")}", Api))!;
            ids.AddRange(page.Items.Select(story => story.Id));
            cursor = page.NextCursor;
        } while (cursor is not null);
        return ids;
    }

    [Fact]
    public async Task TagsAreCreatedListedRenamedMergedAndBackfilled() {
        var material = await MaterialAsync();
        using var admin = await host.AdminAsync();

        // Create, refuse a name another tag holds or an invalid one, find by alias, rename.
        var created = await admin.PostAsJsonAsync("/api/tags", new { name = "Quillon Society", kind = "organization", aliases = new[] { "Quillon Soc" } });
        // The aliases hold the tag's own name as well as the given alias.
        var quillon = (await created.Content.ReadFromJsonAsync<TagDto>(Api))!;
        Assert.Equal(["Quillon Soc", "Quillon Society"], quillon.Aliases.Order());
        // "quillon soc" differs from an existing alias only in case, and "Quillon!" has a
        // disallowed character; both get 400.
        foreach (var name in new[] { "quillon soc", "Quillon!" })
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/tags", new { name })).StatusCode);
        // The search matches an alias regardless of case.
        Assert.Equal([quillon.Id], (await admin.GetFromJsonAsync<TagDto[]>("/api/tags?q=QUILLON%20SOC", Api))!.Select(tag => tag.Id));
        var renamed = (await (await admin.PutAsJsonAsync($"/api/tags/{quillon.Id}", new { name = "Quillon Guild", aliases = new[] { "Quillon" } }))
            .Content.ReadFromJsonAsync<TagDto>(Api))!;
        Assert.Equal("Quillon Guild", renamed.Name);
        Assert.Equal(["Quillon", "Quillon Guild"], renamed.Aliases.Order());
        // Renaming replaces the aliases: "Quillon Society" and "Quillon Soc" drop out, so
        // "society" finds nothing.
        Assert.Empty((await admin.GetFromJsonAsync<TagDto[]>("/api/tags?q=society", Api))!);

        // Most used first: the harbour (three items) before a fresh tag that sorts earlier by name.
        await admin.PostAsJsonAsync("/api/tags", new { name = "Brevik Ferry", kind = "place" });
        var brevik = (await admin.GetFromJsonAsync<TagDto[]>("/api/tags?q=brevik", Api))!;
        Assert.Equal([("Brevik Harbour", 3), ("Brevik Ferry", 0)], brevik.Select(tag => (tag.Name, tag.ItemCount)));

        // A merge moves the links, the edits, the mutes and the thread rules to the survivor; a thread
        // whose rule now equals another's joins it, which is repopulated with the survivor's items.
        var (trust, foundation) = (material.Tags["Marrowind Trust"], material.Tags["Marrowind Foundation"]);
        using var merger = await host.UserAsync("tt-merger");
        using var founder = await host.UserAsync("tt-founder");
        // Both Marrowind threads must already hold their single story. That way, the count after
        // the merge shows the survivor's thread being repopulated.
        await CuratorHost.WaitForAsync(async () => (await ThreadAsync(merger, material.MergerThread)).Stories.Count == 1
            && (await ThreadAsync(founder, material.FounderThread)).Stories.Count == 1);
        // This manual edit and the mute on the next line are made on the Trust so the merge can be
        // seen to move them.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsync($"/api/items/{material.Items["om"]}/tags/{trust}", null)).StatusCode);
        await merger.PutAsync($"/api/me/muted-tags/{trust}", null);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync($"/api/tags/{trust}/merge", new { into = foundation })).StatusCode);

        // Backfill: a current version that lost its tagging is tagged again.
        await DbAsync(host, async db => {
            var version = await db.ItemVersions.SingleAsync(v => v.Item.PublicId == material.Items["bf"] && !v.Superseded);
            await db.ItemTags.Where(tag => tag.ItemVersionId == version.Id).ExecuteDeleteAsync();
            return await db.ItemVersions.Where(v => v.Id == version.Id).ExecuteUpdateAsync(set => set.SetProperty(v => v.TaggedAt, (DateTime?)null));
        });
        Assert.Empty(await ItemTagsAsync(admin, material.Items["bf"]));
        var backfill = await admin.PostAsync("/api/tags/backfill", null);
        Assert.Equal(HttpStatusCode.Accepted, backfill.StatusCode);
        // At least the bf version must be pending; the check does not fix the total.
        Assert.True((await backfill.Content.ReadFromJsonAsync<JobStartedDto>(Api))!.Pending >= 1);

        // The Trust is no longer listed as its own tag; it survives only as an alias of the
        // Foundation.
        var marrowind = Assert.Single((await admin.GetFromJsonAsync<TagDto[]>("/api/tags?q=marrowind", Api))!);
        Assert.Equal((foundation, 2), (marrowind.Id, marrowind.ItemCount));
        Assert.Contains("Marrowind Trust", marrowind.Aliases);
        Assert.Contains("Marrowind Foundation", await ItemTagsAsync(admin, material.Items["om"]));
        Assert.Equal([foundation], (await merger.GetFromJsonAsync<TagRefDto[]>("/api/me/muted-tags", Api))!.Select(tag => tag.Id));
        var joined = await ThreadAsync(merger, material.MergerThread);
        // The merger's rule now names the survivor, and its LiveTopic equals the founder's, which
        // shows both links point at one thread.
        Assert.Equal(("+Marrowind Foundation", (await ThreadAsync(founder, material.FounderThread)).LiveTopic), (joined.Rule, joined.LiveTopic));
        // The Foundation now covers mt, mf and om, since om's edit moved with the merge. The
        // founder's thread is expected to reach three stories.
        await CuratorHost.WaitForAsync(async () => (await ThreadAsync(founder, material.FounderThread)).Stories.Count == 3);
        // Re-tagging bf runs in the background, so the check waits for Ferrowick, a tag that only
        // extraction can supply.
        await CuratorHost.WaitForAsync(async () => (await ItemTagsAsync(admin, material.Items["bf"])).Contains("Ferrowick"));

        // A merged tag takes no second merge; muting it mutes the survivor.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/tags/{trust}/merge", new { into = foundation })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"/api/tags/{Guid.NewGuid()}/merge", new { into = foundation })).StatusCode);
        using var muter = await host.UserAsync("tt-muter-merged");
        Assert.Equal(foundation, (await (await muter.PutAsync($"/api/me/muted-tags/{trust}", null)).Content.ReadFromJsonAsync<TagRefDto>(Api))!.Id);
    }

    [Fact]
    public async Task ItemTagEditsMoveThreadMembersAndMutedTagsLeaveStoriesOutOfTheFeed() {
        var material = await MaterialAsync();
        using var admin = await host.AdminAsync();
        var (pension, lighthouse) = (material.Items["zp"], material.Items["om"]);
        var kelp = material.Tags["Kelp aquaculture"];

        // Effective tags are the extracted ones with the edits over them; each edit re-evaluates the threads.
        var thread = await CreateThreadAsync("tt-editor", "Zorvanian kelp", "+Zorvania +Kelp aquaculture");
        using var editor = await host.UserAsync("tt-editor");
        // zp starts with only its extracted Zorvania tag, so the new kelp thread does not hold it.
        Assert.Equal(["Zorvania"], await ItemTagsAsync(admin, pension));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsync($"/api/items/{pension}/tags/{kelp}", null)).StatusCode);
        Assert.Equal(["Zorvania", "Kelp aquaculture"], await ItemTagsAsync(admin, pension));
        Assert.Contains((await ThreadAsync(editor, thread)).Stories, story => story.Items.Any(item => item.Id == pension));
        // Removing an extracted tag is itself an edit: the effective list drops Zorvania, and the
        // thread loses zp. This change persists on the shared material.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/items/{pension}/tags/{material.Tags["Zorvania"]}")).StatusCode);
        Assert.Equal(["Kelp aquaculture"], await ItemTagsAsync(admin, pension));
        Assert.DoesNotContain((await ThreadAsync(editor, thread)).Stories, story => story.Items.Any(item => item.Id == pension));
        // An unknown item and an unknown tag both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync($"/api/items/{Guid.NewGuid()}/tags/{kelp}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync($"/api/items/{pension}/tags/{Guid.NewGuid()}", null)).StatusCode);
        // Item tags need admin rights, so a plain user gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.GetAsync($"/api/items/{pension}/tags")).StatusCode);

        // A muted tag leaves out the story whose only item carries it, until it is unmuted.
        using var muter = await host.UserAsync("tt-muter");
        var story = await StoryOfItemAsync(lighthouse);
        var ostmere = material.Tags["Ostmere"];
        // The story is in the muter's feed before the mute, so its absence afterwards comes from
        // the mute.
        Assert.Contains(story, await FeedAsync(muter));
        Assert.Equal("Ostmere", (await (await muter.PutAsync($"/api/me/muted-tags/{ostmere}", null)).Content.ReadFromJsonAsync<TagRefDto>(Api))!.Name);
        Assert.Equal([ostmere], (await muter.GetFromJsonAsync<TagRefDto[]>("/api/me/muted-tags", Api))!.Select(tag => tag.Id));
        Assert.DoesNotContain(story, await FeedAsync(muter));
        // Mutes are per user, so the editor still sees the story.
        Assert.Contains(story, await FeedAsync(editor));
        Assert.Equal(HttpStatusCode.NoContent, (await muter.DeleteAsync($"/api/me/muted-tags/{ostmere}")).StatusCode);
        Assert.Contains(story, await FeedAsync(muter));

        // At most 500 mutes: the 501st is refused, a repeated one still answers.
        using var capped = await host.UserAsync("tt-capped");
        // A first request is made before the lookup below, which needs exactly one user row with
        // this subject.
        await capped.GetAsync("/api/me/muted-tags");
        await DbAsync(host, async db => {
            var userId = await db.Users.Where(user => user.Subject == "tt-capped").Select(user => user.Id).SingleAsync();
            // Writing 500 filler tags directly brings the user to the cap without 500 requests.
            // The first SaveChanges assigns the ids that the mute rows need.
            var fillers = Enumerable.Range(0, 500).Select(index => new Tag { Name = $"Mutecap {index:000}", Kind = TagKind.Person, Status = TagStatus.Active, CreatedAt = DateTime.UtcNow }).ToList();
            db.Tags.AddRange(fillers);
            await db.SaveChangesAsync();
            db.UserMutedTags.AddRange(fillers.Select(tag => new UserMutedTag { UserId = userId, TagId = tag.Id, CreatedAt = DateTime.UtcNow }));
            return await db.SaveChangesAsync();
        });
        // The finally block removes the fillers even when an assertion fails, so they do not stay
        // in other tests' tag searches.
        try {
            var refused = await capped.PutAsync($"/api/me/muted-tags/{ostmere}", null);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            // The refusal message names the limit.
            Assert.Contains("500", await refused.Content.ReadAsStringAsync());
            var again = (await capped.GetFromJsonAsync<TagRefDto[]>("/api/me/muted-tags", Api))![0].Id;
            // Muting a tag already muted adds nothing, so it gets 200 even at the cap.
            Assert.Equal(HttpStatusCode.OK, (await capped.PutAsync($"/api/me/muted-tags/{again}", null)).StatusCode);
        } finally {
            await DbAsync(host, async db => {
                // Mute rows are deleted before the tags they point at.
                await db.UserMutedTags.Where(muted => muted.Tag.Name.StartsWith("Mutecap ")).ExecuteDeleteAsync();
                return await db.Tags.Where(tag => tag.Name.StartsWith("Mutecap ")).ExecuteDeleteAsync();
            });
        }
    }

    [Fact]
    public async Task ASpellingQueuedAsAnAliasOfAnExistingTagTakesInALaterCandidateSpelledThatWay() {
        using var admin = await host.AdminAsync();
        await admin.PostAsJsonAsync("/api/tags", new { name = "Velda Orrin", kind = "person" }, Api);
        using var scope = host.Factory.Services.CreateScope();
        // Calls TagStore directly with two candidates in one call: one spelled "Velda Orrin" and
        // one spelled "Orrin".
        var ids = await scope.ServiceProvider.GetRequiredService<TagStore>().ResolveAsync(
            [new("Orrin", "person", "Velda Orrin", null!), new("Orrin", "person", "Orrin", null!)], [], default);

        // Both candidates resolve to one id, and no separate Orrin tag appears in the search.
        Assert.Single(ids);
        var tag = Assert.Single((await admin.GetFromJsonAsync<TagDto[]>("/api/tags?q=orrin", Api))!);
        Assert.Equal(["Orrin", "Velda Orrin"], tag.Aliases.Order());
    }

    [Fact]
    public async Task ThreadsFollowTheirRuleAreSharedClosedChangedAndRefreshed() {
        var material = await MaterialAsync();
        using var reader = await host.UserAsync("tt-reader");
        using var second = await host.UserAsync("tt-second");
        var (kelpFarm, dredging) = (material.Items["zk"], material.Items["zd"]);

        // Each bad rule gets 400 and a message naming its problem: an unknown tag, exclusions
        // only, an unclosed group, or a tag both included and excluded.
        foreach (var (rule, problem) in new[] { ("+Zorvania +Atlantis", "Unknown tag 'Atlantis'"), ("-Zorvania", "needs at least one term"), ("+Zorvania +(Kelp aquaculture -Zorvania", "Missing ')'"), ("+(Zorvania, Ostmere) -Zorvania", "both") }) {
            var refused = await reader.PostAsJsonAsync("/api/me/threads", new { name = "x", rule });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains(problem, await refused.Content.ReadAsStringAsync());
        }

        // The items that arrived after the thread joined it as they were enriched: the kelp farm and
        // the dredging (both at the harbour), not the derby (excluded) nor the pension debate. The
        // refresh links their claims, the shared statement of two stories as one claim, and summarizes.
        await CuratorHost.WaitForAsync(async () => (await ThreadAsync(reader, material.ReaderThread)) is { SummaryCurrent: true, Claims.Count: > 0 } detail
            && detail.Claims.Any(claim => claim.StoryCount == 2));
        // The test compares sorted item ids across all stories, so neither story grouping nor
        // order affects the check.
        var detail = await ThreadAsync(reader, material.ReaderThread);
        Assert.Equal(new[] { dredging, kelpFarm }.Order(), detail.Stories.SelectMany(story => story.Items).Select(item => item.Id).Order());
        // The body shared by zk and zd yields one claim backed by both stories.
        var exports = Assert.Single(detail.Claims, claim => claim.Text.StartsWith("The Zorvania fisheries board"));
        Assert.Equal((2, 2), (exports.StoryCount, exports.Support.Count));
        Assert.Equal("standin/chat", detail.SummaryModel);
        Assert.False(string.IsNullOrEmpty(detail.Summary));
        var listed = Assert.Single((await reader.GetFromJsonAsync<ThreadSummaryDto[]>("/api/me/threads", Api))!, thread => thread.Id == material.ReaderThread);
        Assert.Equal((2, 2, "Zorvania coast"), (listed.ItemCount, listed.StoryCount, listed.Name));
        // The listed rule is in normalized form, with group members sorted and joined by a bare
        // comma. For example, "(Kelp aquaculture, Brevik Harbour)" becomes "(Brevik Harbour,Kelp
        // aquaculture)".
        Assert.Contains("+(Brevik Harbour,Kelp aquaculture)", listed.Rule);

        // The proposal for a story, and the caller's threads holding it.
        var story = await StoryOfItemAsync(kelpFarm);
        var proposal = (await reader.GetFromJsonAsync<ThreadProposalDto>($"/api/me/threads/proposal?story={story}", Api))!;
        Assert.Contains("Zorvania", proposal.Name); // the story's title, the headline or the summary's
        // The rule is split before each + or - sign and the terms are sorted, because the proposal
        // does not fix their order.
        Assert.Equal(["+Kelp aquaculture", "+Zorvania"], System.Text.RegularExpressions.Regex.Split(proposal.Rule, @" (?=[+-])").Order());
        Assert.Equal([material.ReaderThread], (await reader.GetFromJsonAsync<ThreadRefDto[]>($"/api/me/threads/by-story/{story}", Api))!.Select(thread => thread.Id));

        // The same rule, written otherwise, opens no second thread; closing a shared thread closes it
        // for the caller only.
        var shared = await CreateThreadAsync("tt-second", "", "+(Brevik Harbour, Kelp aquaculture) +Zorvania -Ulmstad Rovers");
        Assert.Equal(detail.LiveTopic, (await ThreadAsync(second, shared)).LiveTopic);
        // Closing keeps the thread's item count of two.
        var closed = (await (await reader.PostAsync($"/api/me/threads/{material.ReaderThread}/close", null)).Content.ReadFromJsonAsync<ThreadSummaryDto>(Api))!;
        Assert.Equal((Curator.Domain.Threads.ThreadStatus.Closed, 2), (closed.Status, closed.ItemCount));
        Assert.Equal(Curator.Domain.Threads.ThreadStatus.Open, (await ThreadAsync(second, shared)).Status);

        // A thread silent past thread.idleClosure is closed by the daily job.
        using var idler = await host.UserAsync("tt-idler");
        await CuratorHost.WaitForAsync(async () => (await ThreadAsync(idler, material.IdleThread)).Stories.Count == 1);
        // Backdates LastMemberAt by 60 days on the thread behind the idler's link, so the job
        // treats it as idle.
        await DbAsync(host, db => db.Threads.Where(thread => db.UserThreads.Any(link => link.PublicId == material.IdleThread && link.ThreadId == thread.Id))
            .ExecuteUpdateAsync(set => set.SetProperty(thread => thread.LastMemberAt, DateTime.UtcNow.AddDays(-60))));
        using var admin = await host.AdminAsync();
        // The trigger only queues the job and answers 202, so its effect is awaited further down
        // along with the rule change.
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("/api/background-jobs/recurring/close-idle-threads/trigger", null)).StatusCode);

        // A new rule opens a thread populated from the items already there.
        var changed = (await (await second.PutAsJsonAsync($"/api/me/threads/{shared}", new { name = "Kelp watch", rule = "+Kelp aquaculture -Ulmstad Rovers" }))
            .Content.ReadFromJsonAsync<ThreadSummaryDto>(Api))!;
        Assert.Equal(("Kelp watch", "+Kelp aquaculture -Ulmstad Rovers"), (changed.Name, changed.Rule));
        // The new rule moves this user's link to a different thread, so its LiveTopic differs from
        // the shared one.
        Assert.NotEqual(detail.LiveTopic, changed.LiveTopic);
        // The count is a lower bound because the item tag edit test may already have added Kelp
        // aquaculture to zp.
        await CuratorHost.WaitForAsync(async () => (await ThreadAsync(second, shared)).Stories.Count >= 2
            && (await ThreadAsync(idler, material.IdleThread)).Status == Curator.Domain.Threads.ThreadStatus.Closed);
        // The new thread is open even though the reader closed their link to the old shared
        // thread.
        Assert.Equal(Curator.Domain.Threads.ThreadStatus.Open, (await ThreadAsync(second, shared)).Status);

        // Deleting is per caller; another user's thread reads as not found.
        Assert.Equal(HttpStatusCode.NotFound, (await second.GetAsync($"/api/me/threads/{material.ReaderThread}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await reader.DeleteAsync($"/api/me/threads/{material.ReaderThread}")).StatusCode);
        // After the delete, the reader's own link also reads as not found.
        Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync($"/api/me/threads/{material.ReaderThread}")).StatusCode);
    }
}
