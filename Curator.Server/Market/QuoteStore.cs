using Curator.Data;
using Curator.Domain.Market;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Market;

/// <summary>
/// Additive quote ingestion: each bar enters keyed on (instrument, date), whatever its source. A source
/// whose mapping priority is lower than that of the stored value's source never overwrites it; an equal
/// or higher priority does. A divergence beyond the threshold between two sources is logged as a sanity
/// warning, never corrected silently.
/// </summary>
public class QuoteStore
{
 /// <summary>Closes of two sources for the same day differing by more than this fraction are warned about.</summary>
 public const decimal DivergenceWarning = 0.05m;

 CuratorDbContext _db;
 ILogger<QuoteStore> _logger;
 public QuoteStore(CuratorDbContext _db, ILogger<QuoteStore> _logger)
 {
  this._db = _db;
  this._logger = _logger;
 }

 /// <summary>Writes the series additively and returns how many days were written.</summary>
 public async Task<int> UpsertAsync(long instrumentId, long sourceId, IReadOnlyList<MarketBar> bars, CancellationToken cancellationToken)
 {
  if(bars.Count == 0) return 0;
  var priorities = await _db.InstrumentSources.AsNoTracking()
   .Where(mapping => mapping.InstrumentId == instrumentId).ToDictionaryAsync(mapping => mapping.SourceId, mapping => mapping.Priority, cancellationToken);
  // A source with no mapping for this instrument gets the lowest priority and only overwrites
  // stored values from other unmapped sources.
  var incoming = priorities.GetValueOrDefault(sourceId, int.MinValue);
  var dates = bars.Select(bar => bar.Date).ToList();
  var stored = await _db.Quotes.Where(quote => quote.InstrumentId == instrumentId && dates.Contains(quote.Date))
   .ToDictionaryAsync(quote => quote.Date, cancellationToken);
  var now = DateTime.UtcNow;
  var written = 0;
  // When a batch has the same date twice, the last bar wins.
  foreach(var bar in bars.GroupBy(bar => bar.Date).Select(group => group.Last()))
  {
   // Bars with high below low or a non-positive close are skipped without counting, so one bad day
   // does not stop the rest of the batch.
   if(bar.High < bar.Low || bar.Close <= 0) { _logger.LogWarning("Instrument {Instrument}: invalid bar for {Date} from source {Source} ignored.", instrumentId, bar.Date, sourceId); continue; }
   if(stored.TryGetValue(bar.Date, out var quote))
   {
    // Checked before the priority test, so a lower-priority source still triggers the warning even
    // though its value is then dropped. Example: a stored 100 and an incoming 106 differ by 6%,
    // above 5%.
    if(quote.SourceId != sourceId && quote.Close != 0 && Math.Abs(bar.Close - quote.Close) / quote.Close > DivergenceWarning)
     _logger.LogWarning("Instrument {Instrument} {Date}: close {Incoming} from source {Source} differs by more than {Percent:P0} from {Stored} (source {StoredSource}); check the mappings.",
      instrumentId, bar.Date, bar.Close, sourceId, DivergenceWarning, quote.Close, quote.SourceId);
    // An equal priority overwrites, so re-fetching from the same source refreshes the day.
    if(incoming < priorities.GetValueOrDefault(quote.SourceId, int.MinValue)) continue;
   }
   else _db.Quotes.Add(quote = new Quote { InstrumentId = instrumentId, Date = bar.Date });
   quote.Open = bar.Open;
   quote.High = bar.High;
   quote.Low = bar.Low;
   quote.Close = bar.Close;
   quote.Volume = bar.Volume;
   quote.SourceId = sourceId;
   quote.IngestedAt = now;
   written++;
  }
  // One save for the whole batch; a failure discards every day in it.
  await _db.SaveChangesAsync(cancellationToken);
  return written;
 }

 /// <summary>The stored series between <paramref name="from"/> and <paramref name="to"/>; monthly and yearly bars
 /// aggregate the daily ones.</summary>
 public async Task<List<QuoteBar>> SeriesAsync(long instrumentId, DateOnly from, DateOnly to, QuoteInterval interval,
  CancellationToken cancellationToken)
 {
  var quotes = await _db.Quotes.AsNoTracking().Where(quote => quote.InstrumentId == instrumentId && quote.Date >= from && quote.Date <= to)
   .OrderBy(quote => quote.Date).ToListAsync(cancellationToken);
  if(interval is QuoteInterval.Day) return quotes.Select(quote => new QuoteBar(quote.Date, quote.Open, quote.High, quote.Low, quote.Close, quote.Volume, 1)).ToList();
  // Each bar is keyed on the first day of its month or year. Ordering by date lets First and Last
  // give the period's open and close.
  return quotes.GroupBy(quote => interval == QuoteInterval.Month ? new DateOnly(quote.Date.Year, quote.Date.Month, 1) : new DateOnly(quote.Date.Year, 1, 1))
   .Select(period => new QuoteBar(period.Key, period.First().Open, period.Max(quote => quote.High), period.Min(quote => quote.Low), period.Last().Close,
    period.Any(quote => quote.Volume is not null) ? period.Sum(quote => quote.Volume ?? 0) : null, period.Count())).ToList();
 }
}

public sealed record QuoteBar(DateOnly Date, decimal Open, decimal High, decimal Low, decimal Close, decimal? Volume, int Days);
