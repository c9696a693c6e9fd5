namespace Curator.Server.Settings;

// The value kinds the settings page distinguishes.
public enum SettingType { String, StringList, Integer, Number, Duration }

// The settings contract. Typed getters read the effective value of a key;
// IsSet is false when the key has no value. Key names use a dotted scheme,
// e.g. "clustering.autoMergeThreshold".
public interface ISettings
{
    /// <summary>
    /// T must be a type that suits the key's SettingType.
    /// </summary>
    T Get<T>(string key);

    /// <summary>
    /// Check this first when an unset key must be told apart from its default value.
    /// </summary>
    bool IsSet(string key);
}
