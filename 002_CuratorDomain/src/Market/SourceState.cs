namespace Curator.Domain.Market;

public class SourceState : Entity
{
    /// <summary>
    /// Per-source backoff state; no requests are sent until CooldownUntil.
    /// </summary>
    public long SourceId { get; set; }
    public DateTime? CooldownUntil { get; set; }
    /// <summary>
    /// Count of errors in a row since the last success.
    /// </summary>
    public int ConsecutiveErrors { get; set; }
    public string? LastError { get; set; }
}
