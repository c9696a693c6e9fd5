namespace Curator.Domain.Market;

public enum MarketTaskStatus
{
    Assigned,
    Done,
    Failed,
    Expired
}

public enum MarketFailureReason
{
    RateLimited,
    QuotaExhausted,
    NotFound,
    Error
}

public class MarketTask : Entity
{
    public long InstrumentId { get; set; }

    /// <summary>Set at lease time, never changed.</summary>
    public long SourceId { get; set; }

    /// <summary>Copied from the assignment at lease time so a later edit of the assignment does not
    /// change an in-flight task.</summary>
    public string ProviderSymbol { get; set; } = null!;

    /// <summary>
    /// Date range requested from the provider.
    /// </summary>
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }

    /// <summary>Credits this lease would consume.</summary>
    public int Cost { get; set; }

    /// <summary>
    /// Starts as Assigned and ends as Done, Failed or Expired.
    /// </summary>
    public MarketTaskStatus Status { get; set; }
    /// <summary>
    /// FailureReason and Error are set only on a Failed task.
    /// </summary>
    public MarketFailureReason? FailureReason { get; set; }
    public string? Error { get; set; }
    public DateTime IssuedAt { get; set; }
    /// <summary>
    /// Once this passes without completion the lease can expire.
    /// </summary>
    public DateTime LeaseExpiresAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>Rows written by a successful completion.</summary>
    public int Bars { get; set; }
}
