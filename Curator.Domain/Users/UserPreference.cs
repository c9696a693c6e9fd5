/*
 * One key-value setting owned by a user through UserId; only the key declares a maximum length.
 */
namespace Curator.Domain.Users;

public class UserPreference : Entity
{
    public const int KeyMaxLength = 100;

    public long UserId { get; set; }

    public User User { get; set; } = null!;

    public string Key { get; set; } = null!;

    public string Value { get; set; } = null!;
}
