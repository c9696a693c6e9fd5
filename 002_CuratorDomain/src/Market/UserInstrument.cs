namespace Curator.Domain.Market;

public class UserInstrument : Entity
{
    /// <summary>
    /// One row per user and followed instrument.
    /// </summary>
    public long UserId { get; set; }
    public long InstrumentId { get; set; }
    public DateTime FollowedAt { get; set; }
}
