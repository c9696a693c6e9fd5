using System.Text;
using System.Text.Json;
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Curator.Server.Tags;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Curator.Server.Enrichment
{

public class ClaimBuilder
{
    private CuratorDbContext db;
    private IOpenRouterClient openRouter;
    private ISettings settings;
    private TagStore tags;
    private ILogger<ClaimBuilder> logger;

    public const int MaxStatements = 25;

    public ClaimBuilder(CuratorDbContext _db, IOpenRouterClient _openRouter, ISettings _settings, TagStore _tags, ILogger<ClaimBuilder> _logger)
    {
        db = _db;
        openRouter = _openRouter;
        settings = _settings;
        tags = _tags;
        logger = _logger;
    }

    // ---- step 1: statements ----

    /// <summary>Step 1 of a version pass: extracts a version's statements and tags, stores the
    /// tags when the version is not tagged yet, embeds the statements and stores them.
    /// Statements already stored for the version are kept: a retry must not double them.
    /// Sets the version to Extracted.</summary>
    public async Task ExtractAsync(ItemVersion version, CancellationToken cancellationToken)
    {

        // If any statements exist for the version, extraction, tagging and embedding are all
        // skipped. Only the status is updated.
        bool hasStatements = await db.Statements.AnyAsync(statement => statement.ItemVersionId == version.Id, cancellationToken);
        if (!hasStatements)
        {
            string language = settings.Get<string>("content.language");

            StringBuilder user = new StringBuilder();
            user.AppendLine($"Language of the statements: {language}");
            List<string> topics = await tags.TopicVocabularyAsync(cancellationToken);
            TagStore.AppendVocabulary(user, topics);
            user.AppendLine();
            TagStore.AppendArticle(user, version);

            LlmResult<ExtractionAnswer> result = await openRouter.CompleteAsync<ExtractionAnswer>(new LlmRequest(
                "extraction",
                LlmModels.For(settings, "llm.model.extraction"), Prompts.Extraction, user.ToString()), cancellationToken);

            // Tags
            List<long> tagIds = await tags.ResolveAsync(result.Value.Entities, result.Value.Topics, cancellationToken);
            // Tags are resolved on every extraction but stored only once per version.
            if (!version.TaggedAt.HasValue)
                tags.Store(version, tagIds, result.Model, Prompts.Extraction.Id);

            // Null or blank statements are dropped and duplicates removed before the cut to
            // MaxStatements. Ordinals are then 0 up to at most 24 with no gaps.
            List<string> texts = (result.Value.Statements ?? new List<string>())
                .Select(text => text?.Trim()!).Where(text => !string.IsNullOrEmpty(text))
                .Distinct().Take(MaxStatements).ToList();

            string model = settings.Get<string>("embedding.model");
            // The loop below reads embeddings[index] for every text, so the result must hold one
            // vector per text, in the same order.
            IReadOnlyList<float[]> embeddings = await openRouter.EmbedAsync(model, texts, cancellationToken);
            DateTime now = DateTime.UtcNow;
            for (int index = 0; index < texts.Count; index++)
            {
                // Vectors are normalised before storage, so Dimensions records the normalised
                // vector's length.
                float[] vector = Vectors.Normalize(embeddings[index]);
                db.Statements.Add(new Statement
                {
                    ItemVersionId = version.Id,
                    Ordinal = index,
                    Text = texts[index],
                    Model = result.Model,
                    PromptVersion = Prompts.Extraction.Id,
                    CreatedAt = now,
                    Embedding = Vectors.ToBytes(vector),
                    EmbeddingModel = model,
                    Dimensions = vector.Length,
                });
            }
        }

        // The status is set even when statements already existed, so a retry still moves the
        // version forward.
        version.Status = ItemVersionStatus.Extracted;
        await db.SaveChangesAsync(cancellationToken);
    }

    // ---- step 2: consolidation ----

    /// <summary>Step 2 of a version pass: consolidates the version's pending statements (not yet
    /// linked to a claim), in ordinal order, into the story's claims. Statements of superseded
    /// versions of the item are marked superseded, claim statuses are refreshed and the story's
    /// claims revision is raised when anything changed. Sets the version to Enriched and
    /// returns the story's id.</summary>
    public async Task<long> ConsolidateAsync(ItemVersion version, CancellationToken cancellationToken)
    {
        // Consolidation plans against the story's claims and then writes them: versions
        // consolidated at the same time by two workers would not see each other's new claims,
        // so they take turns, with the plan and apply of RebuildStoryClaimsJob too.
        await ConsolidationLock.WaitAsync(cancellationToken);
        try
        {
            return await ConsolidateOneAsync(version, cancellationToken);
        }
        finally
        {
            ConsolidationLock.Release();
        }
    }

    public static readonly SemaphoreSlim ConsolidationLock = new(1, 1);

    private async Task<long> ConsolidateOneAsync(ItemVersion version, CancellationToken cancellationToken)
    {
        // SingleAsync throws unless the item belongs to exactly one story.
        long storyId = await db.StoryItems
            .Where(storyItem => storyItem.ItemId == version.ItemId)
            .Select(storyItem => storyItem.StoryId).SingleAsync(cancellationToken);
        // Pending means the statement is not linked to any claim yet. A redone pass after a
        // rollback picks up exactly the statements that were not committed.
        List<Statement> statements = await db.Statements
            .Where(statement => statement.ItemVersionId == version.Id && !db.ClaimStatements.Any(link => link.StatementId == statement.Id))
            .OrderBy(statement => statement.Ordinal).ToListAsync(cancellationToken);
        ConsolidationPlan plan = await PlanAsync(storyId, statements, cancellationToken);

        // All writes of the pass commit together: a failure mid-way leaves the statements
        // pending to be redone, never half a pass's links.
        await using IDbContextTransaction transaction =
            await db.Database.BeginTransactionAsync(cancellationToken);

        bool applied = await ApplyAsync(storyId, plan, cancellationToken);

        // Marks statements of this item's superseded versions, not only this version's. It runs
        // before RefreshStatusAsync so that claims that lose their last live statement become
        // NoLongerSupported in this same pass.
        int superseded = await db.Statements
            .Where(statement => !statement.Superseded && statement.ItemVersion.ItemId == version.ItemId && statement.ItemVersion.Superseded)
            .ExecuteUpdateAsync(setters => setters.SetProperty(statement => statement.Superseded, true), cancellationToken);
        bool refreshed = await RefreshStatusAsync(storyId, cancellationToken);

        // The revision is raised once per pass, whatever changed: new links or claims, status
        // changes, or statements newly marked superseded. A pass with nothing pending and nothing
        // to retire leaves it unchanged.
        if (applied || refreshed || superseded > 0)
            await db.Stories
                .Where(story => story.Id == storyId)
                .ExecuteUpdateAsync(setters => setters.SetProperty(story => story.ClaimsRevision, story => story.ClaimsRevision + 1), cancellationToken);

        version.Status = ItemVersionStatus.Enriched;
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return storyId;
    }

    /// <summary>Asks the model how the statements relate to the story's current claims, without
    /// touching the catalog. Each statement gets the most similar claims above the threshold as
    /// candidates; the candidates are numbered per session (1, 2, …) and the decisions map back
    /// onto the statements. A statement without a valid decision becomes "new".</summary>
    public async Task<ConsolidationPlan> PlanAsync(long storyId, IReadOnlyList<Statement> statements, CancellationToken cancellationToken)
    {
        // With no pending statements, the plan is empty and no model is asked. ApplyAsync then
        // writes nothing.
        if (statements.Count == 0)
            return new ConsolidationPlan(new List<(Statement, string, long?)>(), null);

        string model = settings.Get<string>("embedding.model");
        double threshold = settings.Get<double>("claims.consolidationThreshold");
        int topK = settings.Get<int>("claims.consolidationTopK");

        // Only claims embedded with the current embedding model are loaded. Claims from another
        // model are never offered as candidates.
        List<(long Id, string Text, float[] Vector)> claims = (await db.Claims.AsNoTracking()
            .Where(claim => claim.StoryId == storyId && claim.EmbeddingModel == model)
            .Select(claim => new { claim.Id, claim.Text, claim.Embedding }).ToListAsync(cancellationToken))
            .Select(claim => (claim.Id, claim.Text, Vectors.FromBytes(claim.Embedding))).ToList();

        List<List<(long Id, string Text)>> candidates = statements.Select(statement =>
        {
            // A statement embedded with another model gets no candidates. Claims were also
            // filtered to the current model, so only vectors from the same model are compared.
            float[]? vector = statement.EmbeddingModel == model ? Vectors.FromBytes(statement.Embedding) : null;
            return vector == null ? new List<(long, string)>() : claims
                .Select(claim => (claim.Id, claim.Text, Score: Vectors.Cosine(vector, claim.Vector)))
                .Where(claim => claim.Score >= threshold).OrderByDescending(claim => claim.Score).Take(topK)
                .Select(claim => (claim.Id, claim.Text)).ToList();
        }).ToList();
        // When no statement has a candidate above the threshold, the model is not asked. Every
        // statement becomes "new" and the plan's model is null.
        if (candidates.All(list => list.Count == 0))
            return new ConsolidationPlan(statements.Select(statement => (statement, "new", (long?)null)).ToList(), null);

        // Session-scoped numbers for the distinct candidates.
        Dictionary<long, int> numbers = candidates.SelectMany(list => list).Select(claim => claim.Id).Distinct()
            .Select((id, index) => (Id: id, Number: index + 1)).ToDictionary(pair => pair.Id, pair => pair.Number);
        Dictionary<int, long> claimsByNumber = numbers.ToDictionary(pair => pair.Value, pair => pair.Key);

        StringBuilder user = new StringBuilder();
        for (int index = 0; index < statements.Count; index++)
        {
            user.AppendLine($"Statement {index + 1}: {statements[index].Text}");
            // A statement without candidates is still listed, so the statement numbers stay equal
            // to index + 1 for the mapping back.
            if (candidates[index].Count == 0)
                user.AppendLine("  Candidates: none (answer \"new\")");
            foreach ((long id, string text) in candidates[index])
                user.AppendLine($"  Claim {numbers[id]}: {text}");
            user.AppendLine();
        }

        LlmResult<ConsolidationAnswer> result = await openRouter.CompleteAsync<ConsolidationAnswer>(new LlmRequest(
            "consolidation", LlmModels.For(settings, "llm.model.consolidation"),
            Prompts.Consolidation, user.ToString()), cancellationToken);
        // Decisions are keyed by statement number. For a duplicated number only the first decision
        // counts, and a null list counts as no decisions, so every statement becomes "new".
        Dictionary<int, ConsolidationDecision> decisions = (result.Value.Decisions ?? new List<ConsolidationDecision>())
            .GroupBy(decision => decision.Statement).ToDictionary(group => group.Key, group => group.First());
        List<(Statement, string, long?)> planDecisions = new List<(Statement, string, long?)>();
        for (int index = 0; index < statements.Count; index++)
        {
            string action = "new";
            long? claim = null;
            if (decisions.TryGetValue(index + 1, out ConsolidationDecision? decision)
                && decision.Action is "supports" or "contradicts"
                && decision.Claim is int number)
            {
                // The number must map to a known claim and also be one of this statement's own
                // candidates. A reply that points a statement at another statement's candidate, or
                // at an unknown number, falls back to "new".
                if (claimsByNumber.TryGetValue(number, out long id) && candidates[index].Any(c => c.Id == id))
                {
                    action = decision.Action;
                    claim = id;
                }
            }
            planDecisions.Add((statements[index], action, claim));
        }
        return new ConsolidationPlan(planDecisions, result.Model);
    }

    /// <summary>Writes a plan: a "supports" statement links to the chosen claim; every other
    /// statement becomes a new claim (its embedding is taken from the statement's) that it
    /// supports, and a "contradicts" statement's new claim is related to the chosen claim as
    /// contradicting it. Returns whether anything was written.</summary>
    public async Task<bool> ApplyAsync(long storyId, ConsolidationPlan plan, CancellationToken cancellationToken)
    {
        if (plan.Decisions.Count == 0)
            return false;

        DateTime now = DateTime.UtcNow;
        // Without a model the plan was made without asking one, so there is no prompt version to
        // record. Model and PromptVersion stay null on the links.
        string? promptVersion = plan.Model != null ? Prompts.Consolidation.Id : null;
        List<(Claim Created, string Action, long? Target)> createdClaims = new List<(Claim, string, long?)>();
        foreach ((Statement statement, string action, long? target) in plan.Decisions)
        {
            // Only "supports" with a target links to an existing claim. "new" and "contradicts"
            // both create a claim from the statement.
            if (action == "supports" && target is long id)
            {
                db.ClaimStatements.Add(new ClaimStatement
                {
                    ClaimId = id,
                    StatementId = statement.Id,
                    Relation = ClaimStatementRelation.Supports,
                    Model = plan.Model,
                    PromptVersion = promptVersion,
                    CreatedAt = now,
                });
                continue;
            }
            // The new claim reuses the statement's text and embedding bytes, so later passes can
            // compare against it under the same model.
            Claim claim = new Claim
            {
                StoryId = storyId,
                Text = statement.Text,
                CreatedFromStatementId = statement.Id,
                CreatedAt = now,
                Status = ClaimStatus.Supported,
                Embedding = statement.Embedding,
                EmbeddingModel = statement.EmbeddingModel,
                Dimensions = statement.Dimensions,
            };
            claim.Statements.Add(new ClaimStatement
            {
                StatementId = statement.Id,
                Relation = ClaimStatementRelation.Supports,
                Model = plan.Model,
                PromptVersion = promptVersion,
                CreatedAt = now,
            });
            db.Claims.Add(claim);
            createdClaims.Add((claim, action, target));
        }
        // The catalog entries must exist — history and relations reference them.
        await db.SaveChangesAsync(cancellationToken);
        foreach ((Claim claim, string action, long? target) in createdClaims)
        {
            db.ClaimHistory.Add(new ClaimHistory
            {
                ClaimId = claim.Id,
                At = now,
                Action = "created",
                Details = JsonSerializer.Serialize(new { createdFromStatementId = claim.CreatedFromStatementId, consolidationModel = plan.Model }),
            });
            if (action == "contradicts" && target is long other)
                db.ClaimRelations.Add(new ClaimRelation
                {
                    ClaimId = claim.Id,
                    OtherClaimId = other,
                    Kind = ClaimRelationKind.Contradicts,
                    Model = plan.Model,
                    PromptVersion = promptVersion,
                    CreatedAt = now,
                });
        }
        await db.SaveChangesAsync(cancellationToken);
        logger.LogDebug("Story {Story}: {Links} statements consolidated, {Created} new claims.",
            storyId, plan.Decisions.Count, createdClaims.Count);
        return true;
    }

    /// <summary>Re-checks every claim of the story against its linked statements and fixes its
    /// status: a claim is Supported while at least one linked statement is not superseded,
    /// otherwise NoLongerSupported; each change is recorded in the claim's history.
    /// Returns whether statuses were changed.</summary>
    public async Task<bool> RefreshStatusAsync(long storyId, CancellationToken cancellationToken)
    {
        var claims = await db.Claims.Where(claim => claim.StoryId == storyId)
            .Select(claim => new { Claim = claim,
                Supported = claim.Statements.Any(link => !link.Statement.Superseded) }).ToListAsync(cancellationToken);

        DateTime now = DateTime.UtcNow;
        bool changed = false;
        foreach (var entry in claims)
        {
            Claim claim = entry.Claim;
            // A claim with no linked statements counts as unsupported and becomes NoLongerSupported.
            ClaimStatus status = entry.Supported ? ClaimStatus.Supported : ClaimStatus.NoLongerSupported;
            // History is written only on a real change, so repeated passes add no entries.
            if (claim.Status == status)
                continue;
            claim.Status = status;
            db.ClaimHistory.Add(new ClaimHistory
            {
                ClaimId = claim.Id,
                At = now,
                Action = status == ClaimStatus.Supported ? "supported" : "no-longer-supported",
            });
            changed = true;
        }
        // Nothing is saved when no status changed. The caller counts a false result as no change
        // for the revision.
        if (changed)
            await db.SaveChangesAsync(cancellationToken);
        return changed;
    }

    /// <summary>A consolidation plan: per statement the action and the chosen claim, and the
    /// model that decided it (null when no model was asked).</summary>
    public sealed record ConsolidationPlan(
        List<(Statement Statement, string Action, long? Claim)> Decisions,
        string? Model);
}
}
