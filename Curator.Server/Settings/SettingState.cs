namespace Curator.Server.Settings;

/// <summary>Current state of a setting: effective value, whether stored or default, and who set it.</summary>
public record SettingState(
SettingDefinition Definition,
Object Value,
Object? DefaultValue,
Boolean IsOverridden,
Boolean IsSet,
DateTime? UpdatedAt,
String? UpdatedBy);
