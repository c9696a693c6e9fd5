/*
 * Runs one queued market fetch task and records its outcome. It loads the task and its source,
 * finds a provider by the source's fetcher name, and reads an optional API key from settings.
 * Every non-cancellation exception becomes a MarketFetchResult. On success it keeps only the bars
 * inside the task's window, upserts them, and settles an assigned task. On failure it marks the
 * task failed, then sets a cooldown on the per-source SourceState or flags the instrument-source
 * link, and enqueues the planner job. The SourceState row is shared by all tasks of a source and
 * is created on first use.
 */
using Curator.Data;
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Curator.Server.Live;
using Curator.Server.Settings;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Market;

/// <summary>
/// Executes one <see cref="MarketTask"/>: fetches its window through the source's
/// <see cref="IMarketProvider"/>, upserts the bars by key (idempotent), and keeps the source's
/// <see cref="SourceState"/> and the audit trail up to date.
/// <para>
/// Never throws for a fetch failure — those are data. An unknown symbol
/// (<see cref="MarketFailureReason.NotFound"/>) flags the instrument/source pair; other
/// failures put the source into a cooldown.
/// </para>
/// </summary>
public class ExecuteMarketTaskJob
{
    private CuratorDbContext        db;
    private MarketProviders         providers;
    private QuoteStore              quotes;
    private ISettings               settings;
    private IBackgroundJobClient    jobs;
    private ILiveNotifier           live;
    private ILogger<ExecuteMarketTaskJob> logger;

    /// <summary>
    /// This many consecutive unclassified errors put the source into a cooldown. Rate-limit, quota
    /// and not-found failures neither raise nor reset the count.
    /// </summary>
    public const int ErrorsBeforeCooldown = 3;

    public ExecuteMarketTaskJob(CuratorDbContext _db, MarketProviders _providers, QuoteStore _quotes,
                                  ISettings _settings, IBackgroundJobClient _jobs, ILiveNotifier _live,
                                  ILogger<ExecuteMarketTaskJob> _logger)
    {
        db = _db; providers = _providers; quotes = _quotes; settings = _settings; jobs = _jobs; live = _live; logger = _logger;
    }

    /// <summary>No Hangfire retries — failures are handled here.</summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task ExecuteAsync(long taskId, CancellationToken cancellationToken)
    {
        // The task is loaded with tracking so the status changes below are saved.
        MarketTask? task = await db.MarketTasks.SingleOrDefaultAsync(t => t.Id == taskId, cancellationToken);

        // Already settled (completed or failed) — nothing to do.
        if (task == null || task.Status == MarketTaskStatus.Done || task.Status == MarketTaskStatus.Failed)
            return;

        // SingleAsync throws if the source row is missing. The source is only read, so it is not
        // tracked.
        Source source = await db.Sources.AsNoTracking().SingleAsync(s => s.Id == task.SourceId, cancellationToken);
        MarketSourceConfig config = MarketSourceConfig.Parse(source.Config);

        IMarketProvider? provider = providers.Find(source.Fetcher);

        MarketFetchResult result;
        if (provider == null)
        {
            result = MarketFetchResult.Failed(MarketFailureReason.Error, $"No market fetcher '{source.Fetcher}'.");
        }
        else
        {
            // The key is read only when the config names a setting and that setting is set;
            // otherwise the provider receives null.
            string? apiKey = config.ApiKeySetting != null && settings.IsSet(config.ApiKeySetting)
                ? settings.Get<string>(config.ApiKeySetting)
                : null;

            try
            {
                // A provider that needs a key is skipped, not called, while none is set.
                result = provider.RequiresApiKey && string.IsNullOrEmpty(apiKey)
                    ? MarketFetchResult.Failed(MarketFailureReason.Error,
                        $"No API key for '{source.Fetcher}': set {config.ApiKeySetting ?? "config.apiKeySetting and its secret setting"}.")
                    : await provider.FetchAsync(task.ProviderSymbol, task.From, task.To, apiKey, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets exceptions raised while cancellation is requested propagate, so
                // a cancelled run is not recorded as a failed task.
                result = MarketFetchResult.Failed(MarketFailureReason.Error, $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        DateTime now = DateTime.UtcNow;

        SourceState? state = await db.SourceStates.SingleOrDefaultAsync(s => s.SourceId == source.Id, cancellationToken);
        // A missing state row is added to the context here, so the next SaveChangesAsync inserts
        // it.
        if (state == null)
        {
            state = new SourceState { SourceId = source.Id };
            db.SourceStates.Add(state);
        }

        if (result.Failure == null)
        {
            // ---- success: upsert by key, then settle the task ----
            List<MarketBar> bars = result.Bars.Where(bar => bar.Date >= task.From && bar.Date <= task.To).ToList();
            // Bars outside the inclusive From..To range are dropped before the upsert. Only a
            // positive returned count triggers the live notification below.
            int written = await quotes.UpsertAsync(task.InstrumentId, source.Id, bars, cancellationToken);

            // Only an Assigned task is marked done. A task in any other unsettled status keeps its
            // status, although its bars were still written.
            if (task.Status == MarketTaskStatus.Assigned)
            {
                task.Status      = MarketTaskStatus.Done;
                task.CompletedAt = now;
                task.Bars        = bars.Count;
            }

            // Success clears the error streak, so the exponential cooldown restarts from 15
            // minutes after the next run of failures.
            state.ConsecutiveErrors = 0;
            state.LastError         = null;
            await db.SaveChangesAsync(cancellationToken);

            if (written > 0)
            {
                // The live topic is keyed by the instrument's PublicId, not by its internal id.
                Guid instrumentId = await db.Instruments.AsNoTracking().Where(i => i.Id == task.InstrumentId)
                                            .Select(i => i.PublicId).SingleAsync(cancellationToken);
                live.Publish(LiveTopics.Quotes(instrumentId));
            }

            logger.LogDebug("Market task {Task}: {Bars} bars from {Source}, {Written} written.",
                            task.PublicId, bars.Count, source.Key, written);
            return;
        }

        // ---- failure ----
        task.Status        = MarketTaskStatus.Failed;
        task.FailureReason = result.Failure;
        // The error text is cut to 2000 characters for both the task and the state; the flag
        // reason is cut to 500.
        task.Error         = Truncate(result.Error, 2000);
        task.CompletedAt   = now;

        state.LastError = Truncate(result.Error, 2000);

        // Failure is non-null here because the success branch always returns.
        switch (result.Failure!.Value)
        {
            // For example, a RetryAfter of 30 seconds gives a cooldown of now plus 30 seconds. A
            // null, zero or negative value falls back to one minute.
            case MarketFailureReason.RateLimited:
            {
                // Honour the source's suggested wait; otherwise pause for a minute.
                TimeSpan delay = result.RetryAfter is { } suggested && suggested > TimeSpan.Zero
                    ? suggested
                    : TimeSpan.FromMinutes(1);
                state.CooldownUntil = now + delay;
                break;
            }
            case MarketFailureReason.QuotaExhausted:
            {
                // A positive RetryAfter wins; otherwise the cooldown lasts until the config's next
                // quota reset after now.
                state.CooldownUntil = result.RetryAfter is { } wait && wait > TimeSpan.Zero
                    ? now + wait
                    : config.NextReset(now);
                break;
            }
            // This branch leaves the cooldown alone. If no link row exists for the pair, nothing
            // is flagged.
            case MarketFailureReason.NotFound:
            {
                // Permanent — flag the pair.
                InstrumentSource? link = await db.InstrumentSources
                    .SingleOrDefaultAsync(m => m.InstrumentId == task.InstrumentId && m.SourceId == source.Id,
                                          cancellationToken);
                if (link != null)
                {
                    link.FlaggedAt  = now;
                    link.FlagReason = Truncate(result.Error, 500);
                }

                break;
            }
            default:
            {
                // An unknown failure: repeated ones pause the source entirely.
                state.ConsecutiveErrors++;
                if (state.ConsecutiveErrors >= ErrorsBeforeCooldown)
                {
                    // 15 minutes doubles per error past the threshold, capped at a day: 3 errors
                    // give 15 minutes, 4 give 30, 9 give 960, and 10 or more give 1440.
                    double minutes = Math.Min(15 * Math.Pow(2, state.ConsecutiveErrors - ErrorsBeforeCooldown), 60 * 24);
                    state.CooldownUntil = now.AddMinutes(minutes);
                }

                break;
            }
        }

        // One save persists the task, the state and any flagged link together.
        await db.SaveChangesAsync(cancellationToken);

        // Only the failure path enqueues the planner. The planner is enqueued after the save, with
        // no cancellation token.
        logger.LogWarning("Market task {Task} on {Source} failed ({Reason}): {Error}",
                          task.PublicId, source.Key, result.Failure, result.Error);

        // Let the planner settle the rest of the queue.
        jobs.Enqueue<PlanMarketFetchJob>(j => j.ExecuteAsync(CancellationToken.None));
    }

    /// <summary>
    /// Null passes through unchanged; a 2500-character message becomes its first 2000 characters.
    /// </summary>
    private static string? Truncate(string? value, int length = 2000) =>
        value != null && value.Length > length ? value.Substring(0, length) : value;
}
