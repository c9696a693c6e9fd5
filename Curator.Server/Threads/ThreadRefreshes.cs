using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Curator.Data;
using Curator.Domain.Threads;
using Curator.Server.Settings;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Threads;

/// <summary>
/// The debounced re-summarisation scheduler. Every append schedules a refresh for now + delay; a thread
/// already scheduled later than now is left alone, and each refresh re-reads the whole thread, so a
/// burst of appended links is summarised without losing any of them.
/// </summary>
public class ThreadRefreshes(CuratorDbContext _db, IBackgroundJobClient _jobs, ISettings _settings)
{
	/// <summary>Schedules a thread's re-summarisation to its debounce slot (now, for the first refresh after population).</summary>
	/// <param name="threadId">The thread.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <param name="now">Run it immediately instead of after the debounce, as the first refresh after population does.</param>
	public async Task ScheduleAsync(long threadId, CancellationToken cancellationToken, bool now = false)
	{
		var at = DateTime.UtcNow;
		var delay = now ? TimeSpan.Zero : _settings.Get<TimeSpan>("summary.debounce");

		// Only fires on a thread that's open AND (for a debounced refresh) not already scheduled
		// later than now - a burst of links landing in one pass schedules once, and each refresh
		// re-reads the whole thread so nothing earlier is lost. An immediate refresh always fires.
		var scheduled = await _db.Threads.Where(thread => thread.Id == threadId && thread.Status == ThreadStatus.Open && (now || thread.RefreshScheduledFor == null || thread.RefreshScheduledFor < at))
			.ExecuteUpdateAsync(setters => setters
				.SetProperty(thread => thread.RefreshScheduledFor, at.Add(delay)),
				cancellationToken);

		if (scheduled == 0)
			return;

		if (now)
			_jobs.Enqueue<RefreshThreadJob>(job => job.ExecuteAsync(threadId, CancellationToken.None));
		else
			_jobs.Schedule<RefreshThreadJob>(job => job.ExecuteAsync(threadId, CancellationToken.None), delay);
	}
}
