using System.Text;
using System.Text.Json;

using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Curator.Server.Llm;
using Curator.Server.Settings;

using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Enrichment;

/// <summary>
/// Embeds an article version and files it into a story: the nearest story above
/// <c>clustering.autoMergeThreshold</c> takes it directly, candidates above
/// <c>clustering.adjudicationThreshold</c> go to the adjudicator, otherwise a new story starts.
/// </summary>
public class StoryClusterer(
    CuratorDbContext _db, IOpenRouterClient _openRouter, ISettings _settings, ILogger<StoryClusterer> _logger)
{
    /// <summary>
    /// How many centroid candidates go to the adjudicator.
    /// </summary>
    public const int CandidateCount = 5;

    /// <summary>
    /// How many characters of the lead or body go into the embedding.
    /// </summary>
    const int EmbeddingBodyChars = 2000;

    /// <summary>
    /// The text sent to the embedding model: the title and the lead, or else the start of the body.
    /// </summary>
    public static string EmbeddingText(ItemVersion version) {
        StringBuilder builder = new(version.Title);
        // The lead is preferred; the body is used only when the lead is null, not when it is an
        // empty string.
        string? lead = version.Lead ?? version.Body;
        if (!String.IsNullOrEmpty(lead))
            builder.Append("\n\n").Append(lead.Length > EmbeddingBodyChars ? lead[..EmbeddingBodyChars] : lead);
        return builder.ToString();
    }

    /// <summary>
    /// The time the article refers to: PublishedAt, unless it is more than 10 minutes in the future or
    /// more than 30 days older than IngestedAt; IngestedAt otherwise.
    /// </summary>
    public static DateTime EffectiveTime(ItemVersion version) =>
        version.PublishedAt is {} published && published <= version.IngestedAt + _futureTolerance && published >= version.IngestedAt - _maxPublicationAge
            ? published : version.IngestedAt;

    readonly static TimeSpan _futureTolerance = TimeSpan.FromMinutes(10);

    readonly static TimeSpan _maxPublicationAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Stores the version's embedding unless one exists for the current model, and moves the version on to clustering.
    /// </summary>
    public async Task EmbedAsync(ItemVersion version, CancellationToken cancellationToken) {
        string model = EmbeddingModel;

        bool embedded = await _db.ItemEmbeddings
            .AnyAsync(embedding => embedding.ItemVersionId == version.Id && embedding.Model == model, cancellationToken);

        // Skipping an existing embedding keeps reruns from calling the embedding service again or
        // storing a duplicate row for the same version and model.
        if (!embedded) {
            // Vectors are normalized before storage so that sums of them act as centroids in which
            // each article weighs the same.
            float[] vector = Vectors.Normalize(
                (await _openRouter.EmbedAsync(model, [EmbeddingText(version)], cancellationToken))[0]);

            _db.ItemEmbeddings.Add(new ItemEmbedding {
                ItemVersionId = version.Id,
                Model = model,
                Dimensions = vector.Length,
                Vector = Vectors.ToBytes(vector),
            });
        }

        version.Status = ItemVersionStatus.Embedded;
        await _db.SaveChangesAsync(cancellationToken);
    }

    public string EmbeddingModel => _settings.Get<string>("embedding.model")!;

    /// <summary>
    /// Files the article into the nearest story, or starts a new one, and stores the StoryItem.
    /// </summary>
    public async Task AttachAsync(ItemVersion version, CancellationToken cancellationToken) {
        // Attaching reads the candidate stories and then writes one: versions attached at the same
        // time by two workers would not see each other's new story, so they take turns.
        await _attachLock.WaitAsync(cancellationToken);
        try {
            await AttachOneAsync(version, cancellationToken);
        } finally {
            _attachLock.Release();
        }
    }

    private static readonly SemaphoreSlim _attachLock = new(1, 1);

    private async Task AttachOneAsync(ItemVersion version, CancellationToken cancellationToken) {
        DateTime when = EffectiveTime(version), now = DateTime.UtcNow;

        // The article is already in a story: only the story's last activity moves.
        StoryItem? existing = await _db.StoryItems
            .Include(storyItem => storyItem.Story)
            .SingleOrDefaultAsync(storyItem => storyItem.ItemId == version.ItemId, cancellationToken);
        // An item already attached stays in its story even if a later version would match
        // elsewhere; only LastActivityAt moves, and only forward.
        if (existing is not null) {
            if (when > existing.Story.LastActivityAt)
                existing.Story.LastActivityAt = when;

            version.Status = ItemVersionStatus.Attached;
            await _db.SaveChangesAsync(cancellationToken);
            return;
        }

        string model = EmbeddingModel;

        ItemEmbedding? embedding = await _db.ItemEmbeddings.AsNoTracking()
            .SingleOrDefaultAsync(e => e.ItemVersionId == version.Id && e.Model == model, cancellationToken);

        // The embedding model setting can change between EmbedAsync and AttachAsync; returning the
        // version to Pending makes it get an embedding for the current model first.
        if (embedding is null) {
            // Without an embedding for the current model the version goes back to embedding.
            version.Status = ItemVersionStatus.Pending;
            await _db.SaveChangesAsync(cancellationToken);
            return;
        }

        float[] vector = Vectors.FromBytes(embedding.Vector);
        // Only stories active within story.lifetime before the article's own effective time are
        // candidates, so a backdated article is matched against stories of its period, not of the
        // present.
        DateTime from = when - _settings.Get<TimeSpan>("story.lifetime");

        var candidates = await _db.Stories.AsNoTracking()
            .Where(story => story.Status == StoryStatus.Active && story.VectorModel == model
                && story.LastActivityAt >= from)
            .Select(story => new { story.Id, story.Title, story.VectorSum })
            .ToListAsync(cancellationToken);

        // Similarity is computed in memory, not in SQL.
        var scored = candidates
            .Select(story => new { story.Id, story.Title, Similarity = Vectors.Cosine(vector, Vectors.FromBytes(story.VectorSum!)) })
            .OrderByDescending(candidate => candidate.Similarity)
            .Take(CandidateCount)
            .ToList();

        double autoMerge = _settings.Get<double>("clustering.autoMergeThreshold");
        double grayFloor = _settings.Get<double>("clustering.adjudicationThreshold");

        long? storyId = null;
        double? similarity = null;
        AttachMethod method = AttachMethod.New;
        LlmResult<AdjudicationAnswer>? adjudication = null;

        // The top candidate alone decides an automatic join; when it falls below autoMerge, every
        // candidate at or above grayFloor (up to CandidateCount, best first) goes to the
        // adjudicator instead.
        if (scored.Count > 0 && scored[0].Similarity >= autoMerge) {
            storyId = scored[0].Id;
            similarity = scored[0].Similarity;
            method = AttachMethod.Similarity;
        } else {
            var gray = scored.Where(candidate => candidate.Similarity >= grayFloor).ToList();
            if (gray.Count > 0) {
                adjudication = await AdjudicateAsync(version, gray.Select(c => (c.Id, c.Title)).ToList(), cancellationToken);

                // The model answers with a 1-based position in the candidate list; null, zero or
                // an out-of-range number all fall through to a new story, so a bad answer can
                // never pick an arbitrary story.
                if (adjudication.Value.Story is int index && index >= 1 && index <= gray.Count) {
                    storyId = gray[index - 1].Id;
                    similarity = gray[index - 1].Similarity;
                    method = AttachMethod.Adjudicated;
                } else {
                    // Even when a new story is started, the best gray similarity is recorded on
                    // the StoryItem for later inspection.
                    similarity = gray[0].Similarity;
                }
            }
        }

        Story story;

        if (storyId is null) {
            story = new Story {
                Title = Truncate(version.Title, Story.TitleMaxLength),
                CreatedAt = now,
                LastActivityAt = when,
                Status = StoryStatus.Active,
                VectorSum = Vectors.ToBytes(vector),
                VectorModel = model,
                ItemCount = 1,
            };
            _db.Stories.Add(story);
        } else {
            long id = storyId.Value;
            story = await _db.Stories.SingleAsync(s => s.Id == id, cancellationToken);

            // The centroid is a sum of vectors: the newly filed article is added to it.
            story.VectorSum = Vectors.ToBytes(Vectors.Add(Vectors.FromBytes(story.VectorSum!), vector));
            story.ItemCount++;

            if (when > story.LastActivityAt)
                story.LastActivityAt = when;
        }

        _db.StoryItems.Add(new StoryItem {
            Story = story,
            ItemId = version.ItemId,
            AttachedAt = now,
            EffectiveAt = when,
            Method = method,
            Similarity = similarity,
            Model = adjudication?.Model,
            PromptVersion = adjudication is null ? null : Prompts.Adjudication.Id,
            Reason = adjudication?.Value.Reason is { } reason ? Truncate(reason, 2000) : null,
        });

        version.Status = ItemVersionStatus.Attached;
        await _db.SaveChangesAsync(cancellationToken);

        // Only a newly created story gets a "created" history entry; it is written after the first
        // save because story.Id is assigned by the database only then.
        if (method == AttachMethod.New) {
            _db.StoryHistory.Add(new StoryHistory {
                StoryId = story.Id,
                At = now,
                Action = "created",
                Actor = "system",
                Details = JsonSerializer.Serialize(new { version = version.PublicId, similarity, model = adjudication?.Model }),
            });

            await _db.SaveChangesAsync(cancellationToken);
        }

        _logger.LogDebug("Item version {Version} attached to story {Story} ({Method}, similarity {Similarity}).",
            version.PublicId, story.PublicId, method, similarity);
    }

    async Task<LlmResult<AdjudicationAnswer>> AdjudicateAsync(
        ItemVersion version, List<(long Id, string Title)> candidates, CancellationToken cancellationToken) {
        // Each candidate's latest titles, so the adjudicator sees what the story is about.
        List<long> ids = candidates.Select(candidate => candidate.Id).ToList();
        var recent = await _db.StoryItems.AsNoTracking()
            .Where(storyItem => ids.Contains(storyItem.StoryId))
            .Select(storyItem => new {
                storyItem.StoryId,
                storyItem.EffectiveAt,
                Title = _db.ItemVersions
                    .Where(v => v.ItemId == storyItem.ItemId && !v.Superseded)
                    .Select(v => v.Title)
                    .FirstOrDefault(),
            })
            .ToListAsync(cancellationToken);

        // For each candidate the three most recent items by EffectiveAt are shown; a story with no
        // rows found just gets no sub-lines.
        var titles = recent
            .GroupBy(row => row.StoryId)
            .ToDictionary(group => group.Key,
                group => group.OrderByDescending(row => row.EffectiveAt).Take(3).Select(row => row.Title).ToList());

        StringBuilder builder = new();
        builder.AppendLine("Article:");
        builder.AppendLine($"Title: {version.Title}");
        if (!String.IsNullOrEmpty(version.Lead))
            builder.AppendLine($"Lead: {Truncate(version.Lead, 1000)}");
        builder.AppendLine();
        builder.AppendLine("Candidate stories:");
        for (int index = 0; index < candidates.Count; index++) {
            builder.AppendLine($"{index + 1}. {candidates[index].Title}");
            foreach (string? title in titles.GetValueOrDefault(candidates[index].Id) ?? new List<string?>())
                builder.AppendLine($"   - {title}");
        }

        builder.AppendLine();
        builder.AppendLine("Answer with the number of the story reporting the same event, or null.");

        return await _openRouter.CompleteAsync<AdjudicationAnswer>(
            new LlmRequest("adjudication", LlmModels.For(_settings, "llm.model.adjudication"), Prompts.Adjudication, builder.ToString()),
            cancellationToken);
    }

    static string Truncate(string value, int length) =>
        value.Length > length ? value[..length] : value;
}
