using Hangfire;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;

namespace Curator.Server.Live;

/// <summary>Pushes the "jobs" topic whenever a Hangfire state is applied (queue counters can change), so the jobs panel refreshes without polling.</summary>
public class LiveJobsFilter(ILiveNotifier live) : IApplyStateFilter
{
    /// <summary>
    /// Fires on every state transition of every job, so a busy queue publishes often;
    /// LiveNotifier's dedup and periodic flush absorb the bursts.
    /// </summary>
    public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        => live.Publish(LiveTopics.Jobs);

    public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
    }
}
