/*
 * Classifies an Instrument as a stock, ETF, index or crypto asset.
 */
namespace Curator.Domain.Market;

public enum InstrumentKind
{
    Stock,
    Etf,
    Index,
    Crypto
}
