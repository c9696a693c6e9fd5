namespace Curator.Domain.Sources;

/// <summary>
/// The family of sources a row belongs to.
/// </summary>
public enum SourceKind
{
    /// Articles feed, the default family.
    News,
    /// Market-data family: deterministic instruments converted into daily closes by lessees.
    Market
}

public class Source : Entity
{
    /// <summary>
    /// Key identifies the source; Kind chooses between the news and market families.
    /// </summary>
    public const int KeyMaxLength = 100;
    public const int FetcherMaxLength = 100;
    public const int LastPollErrorMaxLength = 2000;

    public string Key { get; set; } = null!;
    public SourceKind Kind { get; set; }
    /// <summary>
    /// Fetcher names the fetcher implementation and Config holds its settings as a string.
    /// </summary>
    public string Fetcher { get; set; } = null!;
    public string Config { get; set; } = null!;
    public bool Enabled { get; set; }
    /// <summary>
    /// Outcome of the last poll; LastPollError is capped at LastPollErrorMaxLength.
    /// </summary>
    public DateTime? LastPolledAt { get; set; }
    public string? LastPollError { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = null!;
    public DateTime UpdatedAt { get; set; }
    public string UpdatedBy { get; set; } = null!;
}
