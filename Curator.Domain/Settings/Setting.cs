/*
 * Stores one keyed configuration value, flagged when it is secret, with who last updated it and
 * when.
 */
namespace Curator.Domain.Settings;

public class Setting : Entity
{
    public const int KeyMaxLength = 100;
    public string Key { get; set; } = null!;
    public string Value { get; set; } = null!;
    public bool IsSecret { get; set; }
    public string UpdatedBy { get; set; } = null!;
    public DateTime UpdatedAt { get; set; }
}
