/*
 * Periodically enqueues an enrichment job for item versions that are not superseded, enriched or
 * failed, and that were never enqueued or were last enqueued before a configurable age. It stamps
 * each one with the enqueue time, which keeps later runs from picking it again until that age has
 * passed.
 */
using Curator.Data;
using Curator.Domain.Items;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Curator.Server.Jobs;

/// <summary>
/// Safety net: re-enqueues unfinished item_versions whose last enqueue
/// is older than Jobs:SweepRequeueAfter. Safe because EnrichItemJob is idempotent.
/// </summary>
public class SweepPendingJob(CuratorDbContext db, IBackgroundJobClient jobs, IConfiguration configuration, ILogger<SweepPendingJob> logger)
{
    public const string RecurringJobId = "sweep-pending";
    public const string Cron = "*/5 * * * *";
    private const int BatchSize = 500;

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // With the default of 15 minutes, a run at 12:00 picks only versions last enqueued before
        // 11:45, or never enqueued.
        var threshold = now - configuration.GetValue("Jobs:SweepRequeueAfter", TimeSpan.FromMinutes(15));

        // At most 500 per run, lowest Id first. Stamped versions drop out of the next run, so it
        // reaches the following ones.
        var versions = await db.ItemVersions
            .Where(version => !version.Superseded
                && version.Status != ItemVersionStatus.Enriched
                && version.Status != ItemVersionStatus.Failed
                && (version.LastEnqueuedAt == null || version.LastEnqueuedAt < threshold))
            .OrderBy(version => version.Id)
            .Take(BatchSize)
            .ToListAsync(cancellationToken);

        if (versions.Count == 0)
        {
            return;
        }

        foreach (var version in versions)
        {
            jobs.Enqueue<EnrichItemJob>(job => job.ExecuteAsync(version.Id, CancellationToken.None));
            version.LastEnqueuedAt = now;
        }

        // The stamps are saved only after every enqueue. If saving fails, the jobs are still
        // queued and the same versions qualify again on the next run.
        await db.SaveChangesAsync(cancellationToken);
        logger.LogInformation("SweepPending re-enqueued {Count} item versions.", versions.Count);
    }
}
