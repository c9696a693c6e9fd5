namespace Curator.Server.Market;

/// <summary>
/// Represents a CoinGecko market pair mapped to the provider symbol used by the application.
/// </summary>
public class CoinGeckoPairDto
{
    /// <summary>
    /// Gets or sets the provider symbol used by the application instrument mapping.
    /// </summary>
    public string ProviderSymbol {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the CoinGecko coin identifier.
    /// </summary>
    public string CoinId
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the instrument symbol.
    /// </summary>
    public string Symbol
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the instrument name.
    /// </summary>
    public string Name {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the quoted currency code.
    /// </summary>
    public string Currency
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the CoinGecko market-cap rank.
    /// </summary>
    public int? MarketCapRank
    {
        // Null marks a pair with no market-cap rank. Keeping it nullable keeps that case apart
        // from a real number, so callers that sort or compare ranks must handle null first.
        get;
        set;
    }
}
