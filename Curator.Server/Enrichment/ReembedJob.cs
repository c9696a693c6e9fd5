/*
 * Moves stored embeddings onto the configured embedding model in batches, then recomputes the
 * vectors of active stories. Item versions get a new embedding row added beside their existing
 * ones. Statements and claims have their embedding fields overwritten in place. Each loop
 * re-queries the rows not yet on the model, so a saved batch drops out of the filter and the loop
 * ends on an empty query. CountOutdatedAsync applies the same filters to report how much work is
 * still pending.
 */
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Enrichment;

/// <summary>
/// Re-embeds every row written under another model: items, statements, claims,
/// then recomputes the story vectors. The model name is the switch; everything
/// filters on it.
/// </summary>
[DisableConcurrentExecution(timeoutInSeconds: 3600)]
public class ReembedJob(
    CuratorDbContext _db,
    IOpenRouterClient _openRouter,
    ISettings _settings,
    Curation _curation,
    ILogger<ReembedJob> _logger)
{
    /// <summary>
    /// Rows fetched and sent to one embedding call. Each batch is saved before the next query runs.
    /// </summary>
    public const int BatchSize = 64;

    /// <summary>
    /// How much of a model switch is still pending: one per row that has
    /// not yet been embedded with the current model, across all three
    /// tables. Zero when nothing has moved or the move is done.
    /// </summary>
    public static async Task<int> CountOutdatedAsync(CuratorDbContext db, string model, CancellationToken cancellationToken)
    {
        // Counts only current versions that already have some embedding. Versions that were never
        // embedded are left out, so this measures a model switch rather than new work.
        var items = await db.ItemVersions
            .Where(version => !version.Superseded
                && db.ItemEmbeddings.Any(embedding => embedding.ItemVersionId == version.Id)
                && !db.ItemEmbeddings.Any(embedding => embedding.ItemVersionId == version.Id && embedding.Model == model))
            .CountAsync(cancellationToken);
        var statements = await db.Statements
            .Where(statement => statement.EmbeddingModel != model)
            .CountAsync(cancellationToken);
        var claims = await db.Claims
            .Where(claim => claim.EmbeddingModel != model)
            .CountAsync(cancellationToken);
        // For example, 10 item versions, 3 statements and 0 claims give 13.
        return items + statements + claims;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Without a key the job returns before touching any row.
        if (!_openRouter.IsConfigured)
        {
            _logger.LogWarning("Reembed skipped: OpenRouter key not set.");
            return;
        }
        var model = _settings.Get<string>("embedding.model");
        // Running total across the three tables. It is used only in the final log line.
        var done = 0;
        while (true)
        {
            // AsNoTracking is enough here because versions are only read. Ordering by Id keeps the
            // batches deterministic.
            var versions = await _db.ItemVersions.AsNoTracking()
                .Where(version => !version.Superseded
                    && _db.ItemEmbeddings.Any(embedding => embedding.ItemVersionId == version.Id)
                    && !_db.ItemEmbeddings.Any(embedding => embedding.ItemVersionId == version.Id && embedding.Model == model))
                .OrderBy(version => version.Id)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);
            // Each saved batch adds embeddings under this model, which removes those versions from
            // the next query.
            if (versions.Count == 0)
                break;
            // Vectors are matched back to versions by index, so the result is expected in input
            // order with one vector per text.
            var vectors = await _openRouter.EmbedAsync(model, versions.Select(StoryClusterer.EmbeddingText).ToList(), cancellationToken);
            for (var index = 0; index < versions.Count; index++)
            {
                // Vectors are normalized before storing. Dimensions is taken from the returned
                // vector, so a model of any width is recorded as it comes.
                var vector = Vectors.Normalize(vectors[index]);
                _db.ItemEmbeddings.Add(new ItemEmbedding
                {
                    ItemVersionId = versions[index].Id,
                    Model = model,
                    Dimensions = vector.Length,
                    Vector = Vectors.ToBytes(vector)
                });
            }
            await _db.SaveChangesAsync(cancellationToken);
            done += versions.Count;
        }
        while (true)
        {
            // These rows are tracked because they are updated in place, and SaveChangesAsync
            // writes the changed fields.
            var statements = await _db.Statements
                .Where(statement => statement.EmbeddingModel != model)
                .OrderBy(statement => statement.Id)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);
            if (statements.Count == 0)
                break;
            var vectors = await _openRouter.EmbedAsync(model, statements.Select(statement => statement.Text).ToList(), cancellationToken);
            for (var index = 0; index < statements.Count; index++)
            {
                var vector = Vectors.Normalize(vectors[index]);
                statements[index].Embedding = Vectors.ToBytes(vector);
                // Setting EmbeddingModel is what takes the row out of the next query. Without it
                // the loop would fetch the same batch again.
                statements[index].EmbeddingModel = model;
                statements[index].Dimensions = vector.Length;
            }
            await _db.SaveChangesAsync(cancellationToken);
            done += statements.Count;
        }
        while (true)
        {
            // Claims follow the statement pattern exactly. The model field on each row both stores
            // the new model and ends the loop.
            var claims = await _db.Claims
                .Where(claim => claim.EmbeddingModel != model)
                .OrderBy(claim => claim.Id)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);
            if (claims.Count == 0)
                break;
            var vectors = await _openRouter.EmbedAsync(model, claims.Select(claim => claim.Text).ToList(), cancellationToken);
            for (var index = 0; index < claims.Count; index++)
            {
                var vector = Vectors.Normalize(vectors[index]);
                claims[index].Embedding = Vectors.ToBytes(vector);
                claims[index].EmbeddingModel = model;
                claims[index].Dimensions = vector.Length;
            }
            await _db.SaveChangesAsync(cancellationToken);
            done += claims.Count;
        }
        // Story vectors are built from other vectors, so once those are
        // re-embedded the stories still on another model are recomputed.
        var stories = await _db.Stories
            .Where(story => story.Status == StoryStatus.Active
                && (story.VectorModel == null || story.VectorModel != model))
            .ToListAsync(cancellationToken);
        // The story list is fully loaded first, so any changes made by RecomputeAsync do not alter
        // which stories are visited.
        foreach (var story in stories)
            await _curation.RecomputeAsync(story, cancellationToken);
        // Rows counts item versions, statements and claims together. Story recomputations are
        // reported separately.
        _logger.LogInformation("Reembed to {Model}: {Rows} rows re-embedded, {Stories} story vectors recomputed.", model, done, stories.Count);
    }
}
