using Curator.Data;
using Curator.Domain.Sources;

using Hangfire;

using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Fetching;

/// <summary>
/// The scheduler of the fetching subsystem: once a minute it looks for sources whose poll
/// interval has come due and enqueues <see cref="FetchSourceJob"/> for each one.
///
/// Registering a job per source would create and maintain as many recurring jobs as there are
/// sources; a single collector keeps the recurring-job table fixed and reads the schedule from
/// the sources themselves.
/// </summary>
public class PollSourcesJob
{
    public const string RecurringJobId = "poll-sources";
    public const string Cron = "* * * * *";

    private readonly CuratorDbContext _db;
    private readonly IBackgroundJobClient _jobs;
    private readonly ILogger<PollSourcesJob> _logger;

    // A poll fires a bit earlier than the interval says, so that a source due every 900 seconds
    // is not skipped by a single second of drift between two collector runs.
    private static readonly TimeSpan _tolerance = TimeSpan.FromSeconds(30);

    public PollSourcesJob(CuratorDbContext _db, IBackgroundJobClient _jobs, ILogger<PollSourcesJob> _logger)
    {
        this._db = _db;
        this._jobs = _jobs;
        this._logger = _logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        DateTime now = DateTime.UtcNow;

        List<Source> sources = await _db.Sources
            .Where(source => source.Enabled && source.Kind == SourceKind.News && source.Fetcher == "rss")
            .ToListAsync(cancellationToken);

        // A source is due once its last poll lies at least the interval minus 30 seconds in the
        // past. With a 900-second interval, a poll at 12:00:00 makes it due from 12:14:30. A
        // source that was never polled is due at once.
        List<Source> due = sources
            .Where(source => source.LastPolledAt is null || source.LastPolledAt <= now - Interval(source) + _tolerance)
            .ToList();

        // Returns early so that no save or log entry is made when nothing is due.
        if (due.Count == 0)
        {
            return;
        }

        foreach (Source source in due)
        {
            FetchSourceJob.Enqueue(_jobs, source, now);
        }

        // Persists the LastPolledAt values set during Enqueue. If this save fails after
        // enqueueing, the same sources are enqueued again next minute.
        await _db.SaveChangesAsync(cancellationToken);
        _logger.LogDebug("PollSources enqueued {Count} sources.", due.Count);
    }

    private TimeSpan Interval(Source source)
    {
        try
        {
            return RssSourceConfig.Parse(source.Config).PollInterval;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Source {Source} has an unreadable config.", source.Key);
            // An unreadable config falls back to a 15-minute interval, so the source keeps being
            // polled and its fetch can record the parse error.
            return TimeSpan.FromMinutes(RssSourceConfig.DefaultPollMinutes);
        }
    }
}
