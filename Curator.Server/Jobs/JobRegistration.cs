/*
 * Registers the server's four recurring Hangfire jobs. Each job class supplies its own recurring
 * id and cron expression.
 */
using Curator.Server.Fetching;
using Curator.Server.Market;
using Curator.Server.Threads;
using Hangfire;

namespace Curator.Server.Jobs;

/// <summary>The recurring jobs of the server: scheduling, the safety sweep, the market feed poll, and local maintenance.</summary>
public static class JobRegistration
{
    /// <summary>
    /// AddOrUpdate keys each entry by its recurring id. Calling this at every start therefore
    /// replaces the stored schedule of each job instead of adding another copy.
    /// </summary>
    public static void RegisterRecurringJobs(IRecurringJobManager recurringJobs)
    {
        recurringJobs.AddOrUpdate<PollSourcesJob>(
            PollSourcesJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), PollSourcesJob.Cron);
        recurringJobs.AddOrUpdate<PlanMarketFetchJob>(
            PlanMarketFetchJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), PlanMarketFetchJob.Cron);
        recurringJobs.AddOrUpdate<SweepPendingJob>(
            SweepPendingJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), SweepPendingJob.Cron);
        recurringJobs.AddOrUpdate<CloseIdleThreadsJob>(
            CloseIdleThreadsJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), CloseIdleThreadsJob.Cron);
    }
}
