/*
 * Records that a user muted a tag, and when.
 */
namespace Curator.Domain.Tags;

public class UserMutedTag : Entity
{
    public long UserId { get; set; }
    public long TagId { get; set; }
    public Tag Tag { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}
