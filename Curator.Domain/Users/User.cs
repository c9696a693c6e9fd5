/*
 * Records a user by subject and display name, when they were first and last seen, and their
 * preferences, with maximum lengths declared for both names.
 */
namespace Curator.Domain.Users;

public class User : Entity
{
    public const int SubjectMaxLength = 200;

    public const int DisplayNameMaxLength = 200;

    public string Subject { get; set; } = null!;

    public string DisplayName { get; set; } = null!;

    public DateTime FirstSeenAt { get; set; }

    public DateTime LastSeenAt { get; set; }

    public List<UserPreference> Preferences { get; set; } = [];
}
