namespace Curator.Server.Market;

// Price history categories: daily, monthly, yearly.
public enum QuoteInterval { Day, Month, Year }

// One price-history fetcher. `Fetcher` names the implementation (it's what
// Source.Fetcher names) and `RequiresApiKey` says whether an
// unconfigured key means "skip".
public interface IMarketProvider
{
    string Fetcher { get; }
    /// <summary>
    /// When true and no key is configured, the provider is skipped instead of called.
    /// </summary>
    bool RequiresApiKey { get; }

    // The range of `providerSymbol` between two calendar dates.
    Task<MarketFetchResult> FetchAsync(
        string providerSymbol, DateOnly from, DateOnly to, string apiKey,
        CancellationToken cancellationToken);
}
