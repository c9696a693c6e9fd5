/*
 * Serves an administrator-only GET that reports, for each market quote source, how much of each
 * quota window its recent tasks used, along with its cooldown and error state. It also lists
 * enabled instruments whose coverage ends before yesterday or that have flagged source mappings.
 * Sources, states, a month of tasks and per-instrument summaries are each loaded once without
 * tracking. All per-source and per-window sums are then computed in memory from those lists.
 */
using Curator.Data;
using Curator.Domain;
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Curator.Server.Market;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

// What each quote source costs against its quota windows, and which instruments are not
// covered through yesterday (or have flagged source mappings).
namespace Curator.Server.Controllers;

[ApiController, Authorize(Policy = "Administrator"), Route("api/market/routing")]
public class MarketRoutingController(CuratorDbContext _db) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<MarketRoutingDto>> Get(CancellationToken cancellationToken)
    {
        // Captured once so the quota windows, the 31-day cutoff, the one-day counts and lastDay
        // all share one instant.
        var now = DateTime.UtcNow;

        var sources = await _db.Sources.AsNoTracking()
            .Where(source => source.Kind == SourceKind.Market)
            .OrderBy(source => source.Key)
            .ToListAsync(cancellationToken);

        // These ids filter both later queries, so states and tasks of non-market sources are never
        // loaded.
        var ids = sources.Select(source => source.Id).ToList();
        // Keyed by SourceId, so a second state row for the same source would make
        // ToDictionaryAsync throw.
        var states = await _db.SourceStates.AsNoTracking()
            .Where(state => ids.Contains(state.SourceId))
            .ToDictionaryAsync(state => state.SourceId, cancellationToken);

        // One month of issued tasks; the per-source split happens in memory.
        var monthAgo = now.AddDays(-31);
        // Used sums only these rows, so a window starting more than 31 days back counts just the
        // last 31 days.
        var issued = await _db.MarketTasks.AsNoTracking()
            .Where(task => ids.Contains(task.SourceId) && task.IssuedAt >= monthAgo)
            .Select(task => new { task.SourceId, task.IssuedAt, task.Cost, task.Status })
            .ToListAsync(cancellationToken);

        // Yesterday in UTC: at 03:00 UTC on day 10, lastDay is day 9, so coverage must
        // reach day 9.
        var lastDay = DateOnly.FromDateTime(now).AddDays(-1);

        // The nullable casts make Max return null for an instrument with no quotes or no done
        // tasks, instead of throwing.
        var behind = await _db.Instruments.AsNoTracking()
            .Where(instrument => instrument.Enabled && instrument.Sources.Any(mapping => mapping.Enabled))
            .Select(instrument => new BehindDto
            {
                Id = instrument.PublicId,
                Symbol = instrument.Symbol,
                LastBar = _db.Quotes.Where(quote => quote.InstrumentId == instrument.Id).Max(quote => (DateOnly?)quote.Date),
                CoveredThrough = _db.MarketTasks
                    .Where(task => task.InstrumentId == instrument.Id && task.Status == MarketTaskStatus.Done)
                    .Max(task => (DateOnly?)task.To),
                FlaggedMappings = instrument.Sources.Count(mapping => mapping.FlaggedAt != null),
            })
            .ToListAsync(cancellationToken);

        // In Behind, CoveredThrough wins over LastBar even when LastBar is later. With lastDay day
        // 9, a row covered through day 8 is listed. A row with neither value falls to MinValue and
        // is always listed.
        return new MarketRoutingDto
        {
            Sources = sources.Select(source =>
            {
                var config = MarketSourceConfig.Parse(source.Config);
                var mine = issued.Where(task => task.SourceId == source.Id).ToList();
                // With no state row, state stays null and the fields below fall back to no
                // cooldown, zero errors and no last error.
                states.TryGetValue(source.Id, out var state);
                return new SourceRoutingDto
                {
                    Id = source.PublicId,
                    Key = source.Key,
                    Fetcher = source.Fetcher,
                    Enabled = source.Enabled,
                    Free = config.Free,
                    Windows = config.Windows(now).Select(window => new QuotaWindowDto
                    {
                        Window = window.Window,
                        Limit = window.Capacity,
                        Used = mine.Where(task => task.IssuedAt >= window.Start).Sum(task => task.Cost),
                    }).ToList(),
                    CooldownUntil = state != null && state.CooldownUntil > now ? state.CooldownUntil : null,
                    ConsecutiveErrors = state?.ConsecutiveErrors ?? 0,
                    LastError = state?.LastError,
                    TasksLastDay = mine.Count(task => task.IssuedAt >= now.AddDays(-1)),
                    FailedLastDay = mine.Count(task => task.IssuedAt >= now.AddDays(-1) && task.Status == MarketTaskStatus.Failed),
                };
            }).ToList(),
            Behind = behind
                .Where(row => (row.CoveredThrough ?? row.LastBar ?? DateOnly.MinValue) < lastDay || row.FlaggedMappings > 0)
                .OrderBy(row => row.Symbol).ToList(),
        };
    }
}
