/*
 * Stores one dated open, high, low and close price for an instrument, with optional volume, the
 * supplying source and its ingest time.
 */
namespace Curator.Domain.Market;

public class Quote : Entity
{
    public long InstrumentId { get; set; }
    public DateOnly Date { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal? Volume { get; set; }
    public long SourceId { get; set; }
    public DateTime IngestedAt { get; set; }
}
