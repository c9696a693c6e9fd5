/*
 * Links a user to an instrument they follow, with the time of following.
 */
namespace Curator.Domain.Market;

public class UserInstrument : Entity
{
    public long UserId { get; set; }
    public long InstrumentId { get; set; }
    public DateTime FollowedAt { get; set; }
}
