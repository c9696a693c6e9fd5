using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Threads;
using Curator.Server.Llm;
using Curator.Server.Live;
using Curator.Server.Settings;
using Curator.Server.Tags;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Threads;

/// <summary>
/// Populates a thread's membership and schedules its first refresh. Enqueued at thread
/// creation.
/// </summary>
public class PopulateThreadJob
{
    private readonly ThreadMembership membership;
    private readonly ThreadRefreshes refreshes;

    /// <summary>Creates the job.</summary>
    /// <param name="_membership">Resolves the membership.</param>
    /// <param name="_refreshes">Schedules the first refresh.</param>
    public PopulateThreadJob(ThreadMembership _membership, ThreadRefreshes _refreshes)
    {
        membership = _membership;
        refreshes = _refreshes;
    }

    /// <summary>Runs the job.</summary>
    /// <param name="threadId">Internal id of the thread.</param>
    /// <param name="cancellationToken">Token aborting the job.</param>
    public async Task ExecuteAsync(long threadId, CancellationToken cancellationToken)
    {
        await membership.PopulateAsync(threadId, cancellationToken);
        // The refresh is scheduled only after membership is filled, so it starts from a populated
        // thread.
        await refreshes.ScheduleAsync(threadId, cancellationToken, true);
    }
}

/// <summary>
/// Closes open threads silent past the idle period (<c>thread.idleClosure</c>). Daily.
/// </summary>
public class CloseIdleThreadsJob
{
    /// <summary>Identifier of the daily recurring closure sweep.</summary>
    public const string RecurringJobId = "close-idle-threads";

    /// <summary>Cron of the recurring closure sweep.</summary>
    public const string Cron = "17 3 * * *";

    private readonly CuratorDbContext db;
    private readonly ISettings settings;
    private readonly ILiveNotifier live;
    private readonly ILogger<CloseIdleThreadsJob> logger;

    /// <summary>Creates the job.</summary>
    /// <param name="_db">Data context.</param>
    /// <param name="_settings">Configuration.</param>
    /// <param name="_live">Live notifier.</param>
    /// <param name="_logger">Log.</param>
    public CloseIdleThreadsJob(CuratorDbContext _db, ISettings _settings,
        ILiveNotifier _live, ILogger<CloseIdleThreadsJob> _logger)
    {
        db = _db;
        settings = _settings;
        live = _live;
        logger = _logger;
    }

    /// <summary>Runs the job.</summary>
    /// <param name="cancellationToken">Token aborting the job.</param>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        DateTime now = DateTime.UtcNow;
        // Example: with an idle period of 14 days and a run at 03:17 on the 20th, threads whose
        // last member came before 03:17 on the 6th are closed.
        DateTime before = now - settings.Get<TimeSpan>("thread.idleClosure");

        IQueryable<NewsThread> idle = db.Threads
            .Where(thread => thread.Status == ThreadStatus.Open && thread.LastMemberAt < before);
        List<Guid> publicIds = await idle.Select(thread => thread.PublicId).ToListAsync(cancellationToken);
        // The ids are read before the bulk update because afterwards the same filter would match
        // none of these threads. A thread that goes idle between the two statements is closed but
        // not notified.
        int closed = await idle.ExecuteUpdateAsync(setters => setters
            .SetProperty(thread => thread.Status, ThreadStatus.Closed)
            .SetProperty(thread => thread.ClosedAt, now)
            .SetProperty(thread => thread.RefreshScheduledFor, (DateTime?)null), cancellationToken);
        // The notice and log are skipped when nothing closed, so an idle sweep publishes nothing.
        if (closed > 0)
        {
            // Each closed thread's topic is published along with the shared "threads" topic.
            live.Publish(publicIds.Select(LiveTopics.Thread).Append("threads"));
            logger.LogInformation("{Count} idle threads closed.", closed);
        }
    }
}

/// <summary>
/// Tags the surviving active versions that have not been tagged yet. Versions whose
/// tagging fails are shelved for the run so a single broken version cannot stall the
/// batch; the next run retries them.
/// </summary>
public class BackfillTagsJob
{
    private CuratorDbContext db;
    private TagStore tags;
    private ThreadMembership membership;
    private IOpenRouterClient openRouter;
    private ILogger<BackfillTagsJob> logger;

    /// <summary>Versions fetched per round.</summary>
    private const int BatchSize = 20;

    /// <summary>Creates the job.</summary>
    /// <param name="_db">Data context.</param>
    /// <param name="_tags">Tag store.</param>
    /// <param name="_membership">Re-evaluates the threads of the newly tagged versions.</param>
    /// <param name="_openRouter">OpenRouter client.</param>
    /// <param name="_logger">Log.</param>
    public BackfillTagsJob(CuratorDbContext _db, TagStore _tags, ThreadMembership _membership,
        IOpenRouterClient _openRouter, ILogger<BackfillTagsJob> _logger)
    {
        db = _db;
        tags = _tags;
        membership = _membership;
        openRouter = _openRouter;
        logger = _logger;
    }

    /// <summary>Runs the job.</summary>
    /// <param name="cancellationToken">Token aborting the job; progress is kept.</param>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        int done = 0;
        HashSet<long> failed = [];
        while (openRouter.IsConfigured && !cancellationToken.IsCancellationRequested)
        {
            // The failed set keeps shelved versions out of every later round of the run.
            List<ItemVersion> batch = await db.ItemVersions
                .Where(version => !version.Superseded && version.TaggedAt == null
                    && version.Status == ItemVersionStatus.Enriched && !failed.Contains(version.Id))
                .OrderBy(version => version.Id)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);
            // An empty batch means nothing untagged is left outside the failed set, which ends the
            // run.
            if (batch.Count == 0)
                break;
            foreach (ItemVersion version in batch)
            {
                try
                {
                    await tags.TagVersionAsync(version, cancellationToken);
                    done++;
                }
                catch (OpenRouterNotConfiguredException)
                {
                    // An unconfigured client fails every version alike, so the run stops instead
                    // of shelving each one: the batch's threads are still evaluated below, so the
                    // versions tagged before this point reach them, and the loop's check ends it.
                    break;
                }
                catch (Exception error) when (!cancellationToken.IsCancellationRequested)
                {
                    // Clearing the tracker drops whatever the failed call left pending, so it is
                    // not saved alongside later versions.
                    db.ChangeTracker.Clear();
                    // Shelving the id keeps the next query from returning this version again,
                    // which would otherwise repeat the same batch without end.
                    failed.Add(version.Id);
                    logger.LogWarning(error, "BackfillTags: version {Version} not tagged.", version.PublicId);
                }
            }
            // This also runs for shelved versions of the batch, whose items are re-evaluated with
            // their tags unchanged.
            await membership.EvaluateItemsAsync(batch.Select(version => version.ItemId).ToList(), cancellationToken);
            // Clearing after each round keeps the tracker from growing across batches, since every
            // round loads fresh entities.
            db.ChangeTracker.Clear();
        }
        logger.LogInformation("BackfillTags: {Count} versions tagged, {Failed} failed.", done, failed.Count);
    }
}
