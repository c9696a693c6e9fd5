using Curator.Domain.Sources;

namespace Curator.Domain.Market;

public class Instrument : Entity
{
    /// <summary>
    /// Length caps for Symbol, Name and Currency.
    /// </summary>
    public const int SymbolMaxLength = 50;
    public const int NameMaxLength = 200;
    public const int CurrencyMaxLength = 10;

    public string Symbol { get; set; } = null!;
    public string? Name { get; set; }
    public InstrumentKind Kind { get; set; }
    public string Currency { get; set; } = null!;
    public bool Enabled { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Provider mappings for this instrument, one per source, ordered by Priority.
    /// </summary>
    public List<InstrumentSource> Sources { get; set; } = [];
}

/// <summary>
/// Maps an instrument to the symbol one source uses for it.
/// </summary>
public class InstrumentSource : Entity
{
    public const int ProviderSymbolMaxLength = 100;

    public long InstrumentId { get; set; }
    public Instrument Instrument { get; set; } = null!;
    public long SourceId { get; set; }
    public Source Source { get; set; } = null!;
    public string ProviderSymbol { get; set; } = null!;
    /// <summary>
    /// Priority orders the sources of one instrument; Enabled switches a single mapping off.
    /// </summary>
    public int Priority { get; set; }
    public bool Enabled { get; set; }

    /// <summary>
    /// Set by the discriminating lease when one lessee answers "not found" while another holder has the
    /// same (source, symbol) assigned; the other holder keeps answering. A flagged row stops being leased
    /// on its source pairing until an admin resolves the conflict. Persisting the facts on the row (rather
    /// than carrying them only on the task) is what lets the admin page list flagged symbols and what
    /// suppresses the loop's retry: a fresh task for the same leader would be leased straight back.
    /// </summary>
    public DateTime? FlaggedAt { get; set; }
    /// <summary>
    /// Free-text explanation that goes with FlaggedAt.
    /// </summary>
    public string? FlagReason { get; set; }
}
