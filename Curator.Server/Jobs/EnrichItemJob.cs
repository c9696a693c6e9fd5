using Curator.Data;
using Curator.Domain.Items;
using Curator.Server.Enrichment;
using Curator.Server.Live;
using Curator.Server.Llm;
using Curator.Server.Threads;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Jobs;

/// <summary>
/// Advances one item_version through its pipeline, one status after the other: embed → attach →
/// extract → consolidate, until the version is final. A retryable failure leaves the status where it
/// was and rethrows; after more than Jobs:RetryAttempts failures the version is marked failed and the
/// error stays readable in the portal.
/// </summary>
public class EnrichItemJob(
    CuratorDbContext db,
    IOpenRouterClient openRouter,
    StoryClusterer clusterer,
    ClaimBuilder claims,
    StorySummaries summaries,
    ThreadMembership threads,
    ILiveNotifier live,
    IConfiguration configuration,
    ILogger<EnrichItemJob> logger)
{
    public async Task ExecuteAsync(long itemVersionId, CancellationToken cancellationToken)
    {
        // Missing, superseded or final versions end the job without error, which is what makes
        // re-enqueueing by the sweep harmless.
        var version = await db.ItemVersions.SingleOrDefaultAsync(v => v.Id == itemVersionId, cancellationToken);
        if (version is null || version.Superseded || version.IsFinal)
        {
            return;
        }

        if (!openRouter.IsConfigured)
        {
            // No key (yet): nothing to do; everything is picked up again once openrouter.apiKey is set.
            logger.LogDebug("EnrichItem {Version}: OpenRouter key not set, the version stays {Status}.", version.PublicId, version.Status);
            return;
        }

        try
        {
            long? storyId = null;
            // Each step must advance Status or finish the version; a step that left Status
            // unchanged, or a status not listed in the switch, would loop forever.
            while (!version.IsFinal)
            {
                switch (version.Status)
                {
                    case ItemVersionStatus.Pending:
                        await clusterer.EmbedAsync(version, cancellationToken);
                        break;
                    case ItemVersionStatus.Embedded:
                        await clusterer.AttachAsync(version, cancellationToken);
                        break;
                    case ItemVersionStatus.Attached:
                        await claims.ExtractAsync(version, cancellationToken);
                        break;
                    case ItemVersionStatus.Extracted:
                        // Only the consolidate step yields a story id, so summaries and thread
                        // checks run only when this run reached consolidation.
                        storyId = await claims.ConsolidateAsync(version, cancellationToken);
                        break;
                }
            }

            // Clears the error left by an earlier failed attempt once the version completes;
            // Attempts is left as it is.
            if (version.LastError is not null)
            {
                version.LastError = null;
                await db.SaveChangesAsync(cancellationToken);
            }

            if (storyId is { } claimedStory)
            {
                await summaries.ScheduleAsync(claimedStory, cancellationToken);
                await threads.EvaluateItemsAsync([version.ItemId], cancellationToken);
            }

            live.Publish(LiveTopics.Stats, LiveTopics.Stories);
        }
        catch (OpenRouterNotConfiguredException)
        {
            // Key removed mid-flight: stop quietly, the status waits for the key like the no-key case.
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Discards tracked changes from the failed step so they are not saved; the update
            // below goes straight to the database.
            db.ChangeTracker.Clear();
            var error = ex.GetType().Name + ": " + ex.Message;
            if (error.Length > ItemVersion.LastErrorMaxLength)
            {
                error = error[..ItemVersion.LastErrorMaxLength];
            }

            // Attempts is read from the tracked entity loaded at the start, so it counts this
            // run's failure on top of what was stored.
            var attempts = version.Attempts + 1;
            // With the default 3, the fourth failure marks the version failed; the first three
            // rethrow for Hangfire to retry.
            var failed = attempts > configuration.GetValue("Jobs:RetryAttempts", 3);
            // Runs with CancellationToken.None so the error is recorded even while the job is
            // being stopped; without failure the status keeps its database value.
            await db.ItemVersions.Where(v => v.Id == itemVersionId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(v => v.Attempts, attempts)
                    .SetProperty(v => v.LastError, error)
                    .SetProperty(v => v.Status, v => failed ? ItemVersionStatus.Failed : v.Status),
                    CancellationToken.None);
            if (failed)
            {
                live.Publish(LiveTopics.Stats);
                logger.LogError(ex, "EnrichItem {Version} failed after {Attempts} attempts.", version.PublicId, attempts);
            }
            else
            {
                throw; // Retry.
            }
        }
    }
}
