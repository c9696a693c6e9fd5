namespace Curator.Server.Market;

/// <summary>One instrument whose quotes must reach the window, with the span still to fetch (the missing
/// tail after the stored history, or the whole window when there is none).</summary>
public sealed record MarketNeed(long InstrumentId, DateOnly From, DateOnly To);

/// <summary>One source an instrument can be fetched from, with the provider symbol the instrument uses there.</summary>
public sealed record MarketCandidate(long InstrumentId, long SourceId, string ProviderSymbol, int Priority);

/// <summary>A source's quota state for one sweep: the configured windows, what the instance used in each,
/// and whether the source is cooling down. <see cref="RemainingFraction"/> is the lowest remaining share
/// across the windows, so a nearly-spent minute counts as much as a nearly-spent day.</summary>
public sealed class MarketSourceBudget
{
    private readonly Dictionary<string, int> _used;

    public MarketSourceBudget(
        long sourceId, MarketSourceConfig config, IReadOnlyDictionary<string, int> used,
        bool coolingDown, int recentTasks)
    {
        SourceId = sourceId;
        Config = config;
        CoolingDown = coolingDown;
        RecentTasks = recentTasks;
        // The counts are copied, so Charge changes only this budget and never the dictionary
        // passed in.
        _used = new(used);
    }

    public long SourceId { get; }
    public MarketSourceConfig Config { get; }
    public bool CoolingDown { get; }
    /// <summary>Tasks issued to the source over the last 24 hours, plus those scheduled in the current
    /// sweep.</summary>
    public int RecentTasks { get; private set; }

    public double RemainingFraction(DateTime now) =>
        Config.Windows(now)
            .Select(window => (double)(window.Capacity - _used.GetValueOrDefault(window.Window)) / window.Capacity)
            .DefaultIfEmpty(1)
            .Min();

    /// <summary>True when one more request fits in every window.</summary>
    public bool CanAfford(DateTime now) =>
        Config.Windows(now).All(window => _used.GetValueOrDefault(window.Window) + Config.RequestCost <= window.Capacity);

    /// <summary>Account for a request scheduled in this sweep, so later selection is measured against it.</summary>
    public void Charge(DateTime now)
    {
        // Every window is charged the full cost of the request, in step with what CanAfford
        // checks.
        foreach (var window in Config.Windows(now))
            _used[window.Window] = _used.GetValueOrDefault(window.Window) + Config.RequestCost;
        // RecentTasks goes up one per request, whatever the request cost.
        RecentTasks++;
    }
}

/// <summary>A scheduled backfill request — computed values, never persisted.</summary>
public sealed record PlannedTask(
    long InstrumentId, long SourceId, string ProviderSymbol, DateOnly From, DateOnly To, int Cost);
