using Curator.Data;
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Curator.Server.Settings;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Curator.Server.Market {
    /// <summary>
    /// Once an hour, at the start of the hour, the router plans what to fetch:
    ///
    /// 1. Expires Assigned tasks whose lease has passed.
    /// 2. Computes what is needed per instrument - in ONE query: from the day after the newest
    ///    of its bars, its live or productive tasks and its still-trusted empty tasks (the
    ///    backfill window when there are none, so an instrument with no bars is backfilled too)
    ///    up to the last day that can be complete.
    /// 3. Plans the tasks in memory and issues them as ONE batch of Assigned tasks - a function of
    ///    (needs, candidates, budgets, strategy), no network.
    /// 4. Enqueues one execute job per task, grouped per source: the first at once, each
    ///    following one offset after the previous by the source's per-minute rate (one second
    ///    when the source publishes none).
    /// </summary>
    [DisableConcurrentExecution(600)]
    public class PlanMarketFetchJob {
        /// <summary>
        /// These fields are assigned once in the constructor and are never reassigned.
        /// </summary>
        private readonly CuratorDbContext _db;
        private readonly IBackgroundJobClient _jobs;
        private readonly ISettings _settings;
        private readonly ILogger<PlanMarketFetchJob> _logger;

        /// <summary>Job id, for the scheduler</summary>
        public const string RecurringJobId = "plan-market-fetch";
        public const string Cron = "0 * * * *";   // every hour, on the hour

        /// <summary>A fully-empty task that completed at least this long after the day after
        /// its range ended is trusted to cover its range (see EmptyTaskCovers).</summary>
        public static readonly TimeSpan EmptyTaskTrustedAfter = TimeSpan.FromHours(24);
        /// <summary>Any fully-empty task covers its range while it completed less than this
        /// long ago (see EmptyTaskCovers).</summary>
        public static readonly TimeSpan EmptyTaskRetryAfter = TimeSpan.FromHours(12);

        public PlanMarketFetchJob(
            CuratorDbContext _db,
            IBackgroundJobClient _jobs,
            ISettings _settings,
            ILogger<PlanMarketFetchJob> _logger) {
            this._db = _db;
            this._jobs = _jobs;
            this._settings = _settings;
            this._logger = _logger;
        }

        public async Task ExecuteAsync(CancellationToken cancellationToken) {
            DateTime now = DateTime.UtcNow;
            DateOnly today = DateOnly.FromDateTime(now);
            // Yesterday is the last day taken to be complete. Today is never requested.
            DateOnly lastDay = today.AddDays(-1);   // the day before the scheduler's clock - the newest that can be complete

            // 1. Expire leased tasks whose lease has passed.
            int expired = await _db.MarketTasks
                .Where(task => task.Status == MarketTaskStatus.Assigned && task.LeaseExpiresAt < now)
                .ExecuteUpdateAsync(setters => setters.SetProperty(task => task.Status, MarketTaskStatus.Expired), cancellationToken);

            // 2. What is needed - one query, joined against the newest bar per instrument.
            var needs = await NeedsAsync(today, lastDay, cancellationToken);

            // 3. What may be taken - every enabled, unflagged mapping of an enabled instrument to
            //    an enabled provider source, only the scalar routing inputs, nothing tracked.
            var candidates = await _db.InstrumentSources
                .AsNoTracking()
                .Where(mapping => mapping.Enabled && mapping.FlaggedAt == null && mapping.Instrument.Enabled && mapping.Source.Enabled && mapping.Source.Kind == SourceKind.Market)
                .Select(mapping => new MarketCandidate(mapping.InstrumentId, mapping.SourceId, mapping.ProviderSymbol, mapping.Priority))
                .ToListAsync(cancellationToken);

            // 4. The sources' budgets - plus their cooldowns and what is already out, so the
            //    plan respects them.
            var budgets = await BudgetsAsync(candidates.Select(candidate => candidate.SourceId).Distinct().ToList(), now, cancellationToken);

            // 5. Plan, in memory.
            var plan = MarketRouter.Plan(needs, candidates, budgets, _settings.Get<string>("market.routingStrategy"), today, now);

            // 6. Issue the tasks - Assigned, expiring with the lease.
            if (plan.Count == 0) {
                // When nothing is planned, a log line is written only if leases actually expired,
                // which keeps idle hours quiet.
                if (expired > 0) {
                    _logger.LogInformation("PlanMarketFetch: {Expired} tasks expired, nothing to plan.", expired);
                }
                return;
            }
            // Each lease starts at the same now as IssuedAt. A task still Assigned past this point
            // is turned to Expired by step 1 of a later run.
            TimeSpan lease = _settings.Get<TimeSpan>("market.taskLease");
            var tasks = plan.Select(planned => new MarketTask {
                InstrumentId = planned.InstrumentId,
                SourceId = planned.SourceId,
                ProviderSymbol = planned.ProviderSymbol,
                From = planned.From,
                To = planned.To,
                Cost = planned.Cost,
                Status = MarketTaskStatus.Assigned,
                IssuedAt = now,
                LeaseExpiresAt = now + lease
            }).ToList();

            // All planned tasks are inserted in one SaveChanges, so either the whole plan is
            // stored or none of it is.
            _db.MarketTasks.AddRange(tasks);
            await _db.SaveChangesAsync(cancellationToken);

            // 7. Enqueue the executions, each source at its own spacing - the first at once,
            //    each following one scheduled after the previous.
            foreach (var bySource in tasks.GroupBy(task => task.SourceId)) {
                // Every planned SourceId comes from a candidate, and budgets was built from those
                // candidates' source ids, and MarketRouter plans no candidate missing from budgets,
                // so the lookup cannot miss.
                MarketSourceConfig sourceConfig = budgets[bySource.Key].Config;
                // For example, PerMinute = 5 gives a 12-second gap. With PerMinute = 0 the
                // division yields an infinite number of seconds, and TimeSpan.FromSeconds rejects
                // that.
                TimeSpan gap = sourceConfig.PerMinute is { } perMinute
                    ? TimeSpan.FromSeconds(60.0 / perMinute)
                    : TimeSpan.FromSeconds(1);

                TimeSpan offset = TimeSpan.Zero;
                foreach (var task in bySource) {
                    // The Id is copied into a local so that the expression tree serialised by
                    // Hangfire captures a plain value and not the tracked entity. The Id is only
                    // set after SaveChangesAsync above, which is why enqueueing must follow the
                    // save.
                    long taskId = task.Id;
                    // Only the first task of each source is enqueued for immediate execution.
                    // Later ones are delayed by a cumulative offset of gap times their position
                    // within the group.
                    if (offset == TimeSpan.Zero) {
                        _jobs.Enqueue<ExecuteMarketTaskJob>(job => job.ExecuteAsync(taskId, CancellationToken.None));
                    } else {
                        _jobs.Schedule<ExecuteMarketTaskJob>(job => job.ExecuteAsync(taskId, CancellationToken.None), offset);
                    }
                    offset += gap;
                }
            }

            _logger.LogInformation("PlanMarketFetch: {Count} tasks planned over {Sources} sources, {Expired} expired.", tasks.Count, tasks.Select(task => task.SourceId).Distinct().Count(), expired);
        }

        /// <summary>
        /// What is needed, per instrument - enabled instruments with at least one enabled
        /// mapping only. From the day after the newest of its bars, its live or productive
        /// tasks and its still-trusted empty tasks (the backfill start when there are none)
        /// up to the last day.
        /// </summary>
        private async Task<List<MarketNeed>> NeedsAsync(DateOnly today, DateOnly lastDay, CancellationToken cancellationToken) {
            // With no bars and no tasks, an instrument is backfilled from here.
            DateOnly backfillStart = today.AddDays(-_settings.Get<int>("market.backfillDays"));

            // 1. Per enabled instrument, in one query: its newest bar, and the newest day its
            //    live (Assigned) or productive (Done with bars) tasks reach.
            var rows = await _db.Instruments
                .AsNoTracking()
                .Where(instrument => instrument.Enabled && instrument.Sources.Any(mapping => mapping.Enabled))
                .Select(instrument => new {
                    instrument.Id,
                    LastBar = _db.Quotes.Where(quote => quote.InstrumentId == instrument.Id).Max(quote => (DateOnly?)quote.Date),
                    Covered = _db.MarketTasks
                        .Where(task => task.InstrumentId == instrument.Id && (task.Status == MarketTaskStatus.Assigned || (task.Status == MarketTaskStatus.Done && task.Bars > 0)))
                        .Max(task => (DateOnly?)task.To)
                })
                .ToListAsync(cancellationToken);

            // This is a fresh clock read, so it can be slightly later than the caller's now. It
            // only feeds the retry window of EmptyTaskCovers.
            DateTime now = DateTime.UtcNow;

            // 2. Done tasks that came back empty - those still trusted per EmptyTaskCovers
            //    cover their range.
            var emptyTasks = await _db.MarketTasks
                .AsNoTracking()
                .Where(task => task.Status == MarketTaskStatus.Done && task.Bars == 0 && task.To >= backfillStart)
                .Select(task => new { task.InstrumentId, task.To, task.CompletedAt })
                .ToListAsync(cancellationToken);

            // Tasks with no CompletedAt are never counted. Per instrument, only the furthest
            // trusted To matters.
            Dictionary<long, DateOnly> emptyCovered = emptyTasks
                .Where(task => task.CompletedAt is DateTime completedAt && EmptyTaskCovers(task.To, completedAt, now))
                .GroupBy(task => task.InstrumentId)
                .ToDictionary(group => group.Key, group => group.Max(task => task.To));

            return rows
                .Select(row => {
                    // The newest of the three dates wins, and absent ones are dropped. When all
                    // three are absent, the day before backfillStart is used, so From lands
                    // exactly on backfillStart. An instrument with bars older than backfillStart
                    // resumes from the day after its last bar, not from the backfill window.
                    DateOnly newest = new[] { row.LastBar, row.Covered, emptyCovered.TryGetValue(row.Id, out DateOnly empty) ? empty : (DateOnly?)null }
                        .Where(date => date.HasValue)
                        .Select(date => date!.Value)
                        .DefaultIfEmpty(backfillStart.AddDays(-1))
                        .Max();
                    // The need runs from the day after the newest covered day through lastDay
                    // inclusive. Needs where From is after To are dropped below, so an instrument
                    // that is already covered up to lastDay yields nothing.
                    return new MarketNeed(row.Id, newest.AddDays(1), lastDay);
                })
                .Where(need => need.From <= need.To)
                .ToList();
        }

        /// <summary>
        /// Whether a fully-empty task still covers its range when planning: when it completed
        /// at least <see cref="EmptyTaskTrustedAfter"/> after the day following its range's end,
        /// or while it completed less than <see cref="EmptyTaskRetryAfter"/> ago.
        /// </summary>
        public static bool EmptyTaskCovers(DateOnly to, DateTime completedAt, DateTime now) {
            // The cutoff is midnight UTC at the start of the day after the range ends. For
            // example, a task whose range ends on the 3rd and which completed at 06:00 on the 5th
            // is 30 hours past that cutoff, so it is trusted permanently. If it completed at 06:00
            // on the 4th, it is only 6 hours past, so it covers its range for just 12 hours after
            // completing and is then planned again.
            DateTime cutoff = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            return completedAt - cutoff >= EmptyTaskTrustedAfter || now - completedAt < EmptyTaskRetryAfter;
        }

        /// <summary>
        /// Per source, its configuration plus what is already out: the cost of the tasks issued
        /// within each of its windows (over the last 31 days), whether it is cooling down, and
        /// how many tasks it was issued within the last day.
        /// </summary>
        private async Task<Dictionary<long, MarketSourceBudget>> BudgetsAsync(List<long> sourceIds, DateTime now, CancellationToken cancellationToken) {
            var sources = await _db.Sources
                .AsNoTracking()
                .Where(source => sourceIds.Contains(source.Id))
                .ToListAsync(cancellationToken);

            var states = await _db.SourceStates
                .AsNoTracking()
                .Where(state => sourceIds.Contains(state.SourceId))
                .ToDictionaryAsync(state => state.SourceId, cancellationToken);

            // Only 31 days of issued tasks are loaded. A window that starts earlier than that
            // would be undercounted.
            DateTime monthAgo = now.AddDays(-31);
            var tasks = await _db.MarketTasks
                .AsNoTracking()
                .Where(task => sourceIds.Contains(task.SourceId) && task.IssuedAt >= monthAgo)
                .Select(task => new { task.SourceId, task.IssuedAt, task.Cost })
                .ToListAsync(cancellationToken);

            // Only sources whose rows were found get an entry, and ids with no Source row are
            // missing from the result.
            Dictionary<long, MarketSourceBudget> result = [];
            foreach (var source in sources) {
                MarketSourceConfig config = MarketSourceConfig.Parse(source.Config);
                var mine = tasks.Where(task => task.SourceId == source.Id).ToList();

                // Cost spent per window.
                Dictionary<string, int> spent = config.Windows(now).ToDictionary(window => window.Window, window => mine.Where(task => task.IssuedAt >= window.Start).Sum(task => task.Cost));

                // CoolingDown is false when the source has no state row. recentTasks counts tasks
                // issued over the last 24 hours rather than since midnight.
                result[source.Id] = new MarketSourceBudget(
                    sourceId: source.Id,
                    config: config,
                    used: spent,
                    coolingDown: states.TryGetValue(source.Id, out SourceState? state) && state.CooldownUntil > now,
                    recentTasks: mine.Count(task => task.IssuedAt >= now.AddDays(-1))
                );
            }
            return result;
        }
    }
}
