/*
 * Tracks a source's cooldown end, its count of consecutive errors and its last error message.
 */
namespace Curator.Domain.Market;

public class SourceState : Entity
{
    public long SourceId { get; set; }
    public DateTime? CooldownUntil { get; set; }
    public int ConsecutiveErrors { get; set; }
    public string? LastError { get; set; }
}
