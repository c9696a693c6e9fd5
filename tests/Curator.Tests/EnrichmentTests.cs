/*
 * Posts items through the ingestion API of the shared server, then polls the database until the
 * background jobs have moved the versions to Enriched. It then checks stories, claims, tags and
 * summaries through the API and the database. Each database read opens its own scope and context,
 * so it sees what the job workers have committed. The failure test calls EnrichItemJob inline
 * instead of through Hangfire, which lets it control each attempt. The tests that change a model
 * setting put it back in a finally block, because every test in the collection shares the server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Curator.Server.Controllers;
using Curator.Server.Enrichment;
using Curator.Server.Jobs;
using Curator.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Curator.Tests;

/// <summary>
/// The enrichment pipeline against the OpenRouter stand-in: embedding, clustering, extraction,
/// consolidation, summaries, failures and retries, re-embedding (the rebuilds after a split or merge
/// are StoriesTests'). The items speak of invented places (Vardenholm, Quelmora...) so that they
/// cluster only with each other.
/// </summary>
[Collection("server")]
public class EnrichmentTests(CuratorHost host) {
    /// <summary>
    /// Web defaults plus enums as camelCase strings, so status values in the API's JSON deserialize
    /// into the enum types.
    /// </summary>
    internal static readonly JsonSerializerOptions Api = new(CuratorHost.Json) {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Reposting an id through the same source with new text gives a new version of the same item,
    /// as the revised vq-1 and br-1 do below.
    /// </summary>
    internal static object Item(string id, string title, string lead, string? body = null) => new {
        externalId = id, url = $"https://enrich.curator.test/{id}", title, lead, body, language = "en", publishedAt = DateTime.UtcNow,
    };

    /// <summary>
    /// Reads the public version id of one result of an ingestion answer; the tests index results in
    /// the order the items were posted.
    /// </summary>
    internal static Guid Version(JsonElement ingested, int index = 0) =>
        ingested.GetProperty("results")[index].GetProperty("itemVersionId").GetGuid();

    /// <summary>
    /// A fresh scope per call means a repeated poll never reads entities cached by an earlier one.
    /// </summary>
    internal static async Task<T> DbAsync<T>(CuratorHost host, Func<CuratorDbContext, Task<T>> read) {
        using var scope = host.Factory.Services.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<CuratorDbContext>());
    }

    internal static Task<ItemVersionStatus> StatusAsync(CuratorHost host, Guid version) =>
        DbAsync(host, db => db.ItemVersions.Where(v => v.PublicId == version).Select(v => v.Status).SingleAsync());

    /// <summary>
    /// The count of matching Enriched rows is compared with the array length, so the ids passed
    /// must be distinct.
    /// </summary>
    internal static Task WaitEnrichedAsync(CuratorHost host, params Guid[] versions) =>
        CuratorHost.WaitForAsync(async () => await DbAsync(host, db => db.ItemVersions
            .CountAsync(v => versions.Contains(v.PublicId) && v.Status == ItemVersionStatus.Enriched)) == versions.Length);

    /// <summary>
    /// Follows the version to its item and then to the item's story link; SingleAsync throws if the
    /// item sits in no story or in several.
    /// </summary>
    internal static Task<Guid> StoryOfAsync(CuratorHost host, Guid version) => DbAsync(host, db => db.ItemVersions
        .Where(v => v.PublicId == version)
        .SelectMany(v => db.StoryItems.Where(storyItem => storyItem.ItemId == v.ItemId).Select(storyItem => storyItem.Story.PublicId))
        .SingleAsync());

    internal static async Task<StoryDetailDto> StoryAsync(HttpClient client, Guid story) =>
        (await client.GetFromJsonAsync<StoryDetailDto>($"/api/stories/{story}", Api))!;

    [Fact]
    public async Task ItemsAreEmbeddedClusteredExtractedConsolidatedAndSummarized() {
        // Sets the key and the thresholds the ranges asserted below rely on: 0.8 for auto-merge
        // and 0.3 for adjudication.
        await host.EnableLlmAsync();
        using var admin = await host.AdminAsync();
        const string Title = "Vardenholm and Quelmora sign hydrogen pipeline treaty";
        const string Treaty = "Vardenholm and Quelmora signed a hydrogen pipeline treaty in Ostravik on Tuesday.";
        var firstWave = await host.IngestAsync("enrich-wire-a",
            Item("vq-1", Title, $"{Treaty} The pipeline will carry 40 tonnes of hydrogen daily. Minister Elsa Brannvik called the treaty historic."),
            Item("kv-1", "Kestrel Valley orchards report record cherry harvest",
                "Growers across Kestrel Valley picked a record cherry crop this summer despite late frost."));
        // Index 0 is the treaty item and index 1 the orchard item, in posting order.
        var (first, other) = (Version(firstWave, 0), Version(firstWave, 1));
        await WaitEnrichedAsync(host, first, other);

        // The same event from a second outlet with another figure; a paraphrase, near enough for the
        // adjudication prompt only; and a new version of the first item without the minister.
        var secondWave = await host.IngestAsync("enrich-wire-b",
            Item("vq-2", Title, $"{Treaty} The pipeline will carry 55 tonnes of hydrogen daily."),
            Item("vq-3", "Quelmora hydrogen treaty with Vardenholm praised", "Industry leaders in Quelmora praised the hydrogen pipeline deal with Vardenholm."));
        // The same source and id without the minister's sentence, so the first item gets a second
        // version.
        var revised = Version(await host.IngestAsync("enrich-wire-a",
            Item("vq-1", Title, $"{Treaty} The pipeline will carry 40 tonnes of hydrogen daily.")));
        var (second, third) = (Version(secondWave, 0), Version(secondWave, 1));
        await WaitEnrichedAsync(host, second, third, revised);

        var storyId = await StoryOfAsync(host, first);
        Assert.Equal(storyId, await StoryOfAsync(host, second));
        Assert.Equal(storyId, await StoryOfAsync(host, third));
        // The orchard item shares no place or subject with the treaty, so it stands in a story of
        // its own.
        Assert.NotEqual(storyId, await StoryOfAsync(host, other));

        var story = await StoryAsync(admin, storyId);
        // Items[0], with a similarity between 0.3 and 0.8, joined through the adjudication model;
        // Items[1], at 0.8 or more, joined on similarity alone, with no adjudication model; the
        // last one created the story.
        Assert.Equal(["Adjudicated", "Similarity", "New"], story.Items.Select(item => item.Method));
        Assert.InRange(story.Items[0].Similarity!.Value, 0.3, 0.8);
        Assert.InRange(story.Items[1].Similarity!.Value, 0.8, 1.0);
        Assert.Equal(("standin/chat", null), (story.Items[0].AdjudicationModel, story.Items[1].AdjudicationModel));
        // Ostravik occurs only in the treaty sentence, so the tag comes from extracting that
        // sentence.
        Assert.Contains(story.Items, item => item.Tags.Any(tag => tag.Name == "Ostravik"));
        // The treaty is backed by both outlets; the two figures contradict each other; the minister's
        // words lost their only statement with the new version.
        var treaty = Assert.Single(story.Claims, claim => claim.Text == Treaty);
        // Two sources: the identical treaty sentence from enrich-wire-a and enrich-wire-b was
        // consolidated into one claim.
        Assert.Equal((ClaimStatus.Supported, 2), (treaty.Status, treaty.SourceCount));
        var forty = Assert.Single(story.Claims, claim => claim.Text.Contains("40 tonnes"));
        var fiftyFive = Assert.Single(story.Claims, claim => claim.Text.Contains("55 tonnes"));
        // The 55-tonne claim lists only the 40-tonne claim as contradicted.
        Assert.Equal([forty.Id], fiftyFive.Contradicts);
        Assert.Equal(ClaimStatus.NoLongerSupported, Assert.Single(story.Claims, claim => claim.Text.Contains("Brannvik")).Status);
        // Support coming from the first version of vq-1 is marked superseded, even though the
        // revised version repeats the 40-tonne sentence.
        Assert.All(forty.Support.Where(support => support.ItemVersionId == first), support => Assert.True(support.Superseded));

        // Reads four facts in one scope: the adjudicator's reason for Items[0], the embedding
        // model of the first version, the revised version's tag count once it is tagged, and the
        // story's history actions.
        var (reason, embedding, tags, history) = await DbAsync(host, async db => (
            await db.StoryItems.Where(storyItem => storyItem.Item.PublicId == story.Items[0].Id).Select(storyItem => storyItem.Reason).SingleAsync(),
            await db.ItemEmbeddings.Where(e => e.ItemVersion.PublicId == first).Select(e => e.Model).SingleAsync(),
            await db.ItemTags.CountAsync(tag => tag.ItemVersion.PublicId == revised && tag.ItemVersion.TaggedAt != null),
            await db.StoryHistory.Where(entry => db.Stories.Any(s => s.Id == entry.StoryId && s.PublicId == storyId)).Select(entry => entry.Action).ToListAsync()));
        Assert.StartsWith("Story 1 reports the same event", reason);
        Assert.Equal("standin/embed", embedding);
        Assert.True(tags > 0);
        // Joining three items added no history entry beyond the creation.
        Assert.Equal(["created"], history);

        // The summary follows the supported claims: a title from the strongest, the disagreement told.
        await CuratorHost.WaitForAsync(async () => (await StoryAsync(admin, storyId)).SummaryCurrent);
        story = await StoryAsync(admin, storyId);
        // TrimEnd('.') drops the treaty sentence's final period, which is the form the title
        // takes.
        Assert.Equal(("standin/chat", Treaty.TrimEnd('.')), (story.SummaryModel, story.Title));
        Assert.NotNull(story.SummaryPromptVersion);
        Assert.Contains("Sources disagree", story.Summary);
        // The Brannvik claim is no longer supported, so the summary leaves it out.
        Assert.DoesNotContain("Brannvik", story.Summary);
    }

    [Fact]
    public async Task VersionsOfOneEventEnrichedTogetherGiveEachSharedSentenceOneClaim() {
        await host.EnableLlmAsync();
        using var admin = await host.AdminAsync();
        // Two events, each told by three outlets at the same time with one sentence in common; the
        // host's eight job workers enrich the six versions together.
        const string Dam = "Engineers in Halvard closed the Sorrel dam spillway after record rainfall on Sunday.";
        const string Tunnel = "Tessaly opened the Marrow Pass rail tunnel to freight trains on Monday.";
        string[] outlets = ["a", "b", "c"], damDetails = ["Farmers downstream moved cattle to higher pastures.",
            "The regional council promised emergency grants.", "Volunteers stacked sandbags along Orrin bridge."],
            tunnelDetails = ["Ticket sales for passengers begin in spring.", "Builders needed eleven years to bore it.",
            "Critics questioned its enormous budget."];
        // Task.WhenAll posts the three outlets at once, so the six versions are queued together;
        // each outlet has its own source key and counts as a separate source.
        var waves = await Task.WhenAll(outlets.Select((outlet, index) => host.IngestAsync($"enrich-outlet-{outlet}",
            Item($"sd-{outlet}", "Halvard closes Sorrel dam spillway", $"{Dam} {damDetails[index]}"),
            Item($"mp-{outlet}", "Marrow Pass rail tunnel opens in Tessaly", $"{Tunnel} {tunnelDetails[index]}"))));
        // Six ids: the dam version and the tunnel version of each wave.
        await WaitEnrichedAsync(host, [.. waves.SelectMany(wave => new[] { Version(wave, 0), Version(wave, 1) })]);

        // In every wave, index 0 is the dam item and index 1 the tunnel item, following posting
        // order.
        foreach (var (index, text) in new[] { (0, Dam), (1, Tunnel) }) {
            var storyId = await StoryOfAsync(host, Version(waves[0], index));
            foreach (var wave in waves) Assert.Equal(storyId, await StoryOfAsync(host, Version(wave, index)));
            var claim = Assert.Single((await StoryAsync(admin, storyId)).Claims, claim => claim.Text == text);
            // Exactly one claim with three sources: enriching at the same time must not create a
            // second claim for the shared sentence.
            Assert.Equal((ClaimStatus.Supported, 3), (claim.Status, claim.SourceCount));
        }
    }

    /// <summary>
    /// Runs the job inline in its own scope, outside Hangfire, so its exception reaches the test
    /// directly and each call is one attempt.
    /// </summary>
    private async Task RunEnrichAsync(long versionId) {
        using var scope = host.Factory.Services.CreateScope();
        await ActivatorUtilities.CreateInstance<EnrichItemJob>(scope.ServiceProvider).ExecuteAsync(versionId, CancellationToken.None);
    }

    /// <summary>
    /// Looks through the first 500 succeeded jobs in storage for an EnrichItemJob whose first
    /// argument is this version's numeric id.
    /// </summary>
    private bool Succeeded(long versionId) => host.Service<Hangfire.JobStorage>().GetMonitoringApi().SucceededJobs(0, 500)
        .Any(job => job.Value.Job?.Type == typeof(EnrichItemJob) && Convert.ToInt64(job.Value.Job.Args[0]) == versionId);

    private static async Task<HealthStatus> HealthAsync(HttpClient client) => (await client.GetFromJsonAsync<HealthStatus>("/api/health", Api))!;

    /// <summary>
    /// Ingests the item while no key is set, so its job leaves the version waiting, then runs the job
    /// four times with the setting naming a model that is gone: the first three rethrow for a retry
    /// and keep the stage reached, the fourth marks the version failed.
    /// </summary>
    private async Task<(Guid Version, long Id)> FailAtAsync(ItemVersionStatus stage, string setting, object model, object item) {
        using var admin = await host.AdminAsync();
        // Health counts before the ingest, so the rise in ItemsPending can be shown below.
        var before = await HealthAsync(admin);
        (await admin.DeleteAsync("/api/settings/openrouter.apiKey")).EnsureSuccessStatusCode();
        try {
            var version = Version(await host.IngestAsync("enrich-failing", item));
            // The numeric id, because the job and its Hangfire arguments use it rather than the
            // public Guid.
            var id = await DbAsync(host, db => db.ItemVersions.Where(v => v.PublicId == version).Select(v => v.Id).SingleAsync());
            // The job runs and leaves the version waiting, without counting an attempt.
            await CuratorHost.WaitForAsync(() => Task.FromResult(Succeeded(id)));
            Assert.Equal((ItemVersionStatus.Pending, 0), await DbAsync(host, db => db.ItemVersions.Where(v => v.Id == id)
                .Select(v => ValueTuple.Create(v.Status, v.Attempts)).SingleAsync()));
            Assert.True((await HealthAsync(admin)).ItemsPending > before.ItemsPending);

            // Written through SettingsService as given: an array for the extraction model and a
            // string for the embedding model, as the two callers pass them.
            await host.Service<SettingsService>().SetAsync(new Dictionary<string, JsonElement> {
                [setting] = JsonSerializer.SerializeToElement(model),
            }, "tests", CancellationToken.None);
            await host.EnableLlmAsync();
            // Across the three attempts the status must stay at the stage given: Attached when
            // extraction fails and Pending when embedding fails.
            for (var attempt = 1; attempt <= 3; attempt++) {
                await Assert.ThrowsAsync<HttpRequestException>(() => RunEnrichAsync(id));
                Assert.Equal(stage, await StatusAsync(host, version));
            }
            // The fourth run returns normally but marks the version Failed, which the failed-items
            // list then reports with Attempts 4.
            await RunEnrichAsync(id);
            Assert.Equal(ItemVersionStatus.Failed, await StatusAsync(host, version));
            return (version, id);
        } finally {
            // Runs even when an assertion fails: the key comes back and the model override is
            // deleted, so later tests use the default model.
            await host.EnableLlmAsync();
            await admin.DeleteAsync($"/api/settings/{setting}");
        }
    }

    [Fact]
    public async Task WithoutAKeyVersionsWaitAFailingStepEndsFailedAndARetryResumes() {
        using var admin = await host.AdminAsync();
        var before = await HealthAsync(admin);
        const string Title = "Brisvald ferry operators halt winter crossings";
        // Extraction fails after the version was attached to a story, so the stage kept is
        // Attached.
        var (version, id) = await FailAtAsync(ItemVersionStatus.Attached, "llm.model.extraction", new[] { "vendor/withdrawn-xxx" },
            Item("br-1", Title, "Ferry operators in Brisvald halted winter crossings after storms damaged the harbour."));
        var failed = Assert.Single((await admin.GetFromJsonAsync<FailedItemDto[]>("/api/jobs/failed-items", Api))!, item => item.Id == version);
        // Four attempts: the three rethrown runs plus the final one that marked the version
        // failed.
        Assert.Equal((4, "enrich-failing"), (failed.Attempts, failed.Source));
        Assert.StartsWith("HttpRequestException: OpenRouter 400", failed.LastError);
        // Exactly one more failed item than before this test began.
        Assert.Equal(before.ItemsFailed + 1, (await HealthAsync(admin)).ItemsFailed);

        // The retry resumes at the stage reached (the item is attached) and completes.
        var retried = await admin.PostAsync("/api/jobs/failed-items/retry", null);
        Assert.Equal(HttpStatusCode.Accepted, retried.StatusCode);
        // The body is the number of items queued for retry, which includes this one.
        Assert.True(await retried.Content.ReadFromJsonAsync<int>() >= 1);
        // The job may already have moved on by the time of this read, so any stage from Attached
        // onward passes, but not Pending or Failed.
        Assert.Contains(await StatusAsync(host, version), new[] { ItemVersionStatus.Attached, ItemVersionStatus.Extracted, ItemVersionStatus.Enriched });
        await WaitEnrichedAsync(host, version);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<FailedItemDto[]>("/api/jobs/failed-items", Api))!, item => item.Id == version);
        // After success the attempt count and last error are cleared, and the single embedding
        // made before the failure was not duplicated by resuming.
        Assert.Equal((0, null, 1), await DbAsync(host, db => db.ItemVersions.Where(v => v.Id == id)
            .Select(v => ValueTuple.Create(v.Attempts, v.LastError, db.ItemEmbeddings.Count(e => e.ItemVersionId == id))).SingleAsync()));

        // A new version of the attached item fails at its embedding: the retry starts it over from
        // Pending, so it gets an embedding of its own.
        var (revised, revisedId) = await FailAtAsync(ItemVersionStatus.Pending, "embedding.model", "vendor/withdrawn-xxx",
            Item("br-1", Title, "Ferry operators in Brisvald halted winter crossings after storms wrecked the harbour wall."));
        // The retry restarts the revised version from Pending, since its embedding step was the
        // one that failed.
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("/api/jobs/failed-items/retry", null)).StatusCode);
        await WaitEnrichedAsync(host, revised);
        // One embedding row for the revised version, made by the restarted run.
        Assert.Equal(1, await DbAsync(host, db => db.ItemEmbeddings.CountAsync(e => e.ItemVersionId == revisedId)));
    }

    [Fact]
    public async Task ReembeddingMovesEveryRowToTheNewModel() {
        await host.EnableLlmAsync();
        using var admin = await host.AdminAsync();
        var version = Version(await host.IngestAsync("enrich-reembed", Item("tm-1", "Tarnholt observatory spots a new comet",
            "Astronomers at the Tarnholt observatory spotted a faint comet near Jupiter.")));
        await WaitEnrichedAsync(host, version);
        var storyId = await StoryOfAsync(host, version);

        try {
            (await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, object> { ["embedding.model"] = "standin/embed-small" })).EnsureSuccessStatusCode();
            Assert.True((await HealthAsync(admin)).EmbeddingsOutdated > 0);
            // The reembed endpoint answers 202 with the id of the job it queued.
            var started = await admin.PostAsync("/api/jobs/reembed", null);
            Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
            Assert.NotNull((await started.Content.ReadFromJsonAsync<JobStartedDto>(Api))!.JobId);
            // The story vectors are recomputed last, after the outdated rows are gone.
            await CuratorHost.WaitForAsync(async () => (await HealthAsync(admin)).EmbeddingsOutdated == 0
                && await DbAsync(host, db => db.Stories.AnyAsync(s => s.PublicId == storyId && s.VectorModel == "standin/embed-small")));
            // Reads the dimensions of the version's embedding under the new model, and counts the
            // version's statements still under any other model.
            var moved = await DbAsync(host, async db => (
                await db.ItemEmbeddings.Where(e => e.ItemVersion.PublicId == version && e.Model == "standin/embed-small").Select(e => e.Dimensions).SingleAsync(),
                await db.Statements.CountAsync(statement => statement.ItemVersion.PublicId == version && statement.EmbeddingModel != "standin/embed-small")));
            // The small model gives 64 dimensions, and no statement of the version is left on the
            // old model.
            Assert.Equal((64, 0), moved);
        } finally {
            // Back to the default model for the other tests, at once.
            await admin.DeleteAsync("/api/settings/embedding.model");
            using var scope = host.Factory.Services.CreateScope();
            // Inline in a fresh scope rather than queued, so no row is still on the small model
            // when this test returns.
            await ActivatorUtilities.CreateInstance<ReembedJob>(scope.ServiceProvider).ExecuteAsync(CancellationToken.None);
        }
    }
}
