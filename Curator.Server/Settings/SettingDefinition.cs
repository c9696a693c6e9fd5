using System.Text.Json;

namespace Curator.Server.Settings;

/// <summary>
/// Metadata for one database-backed setting: its dot-joined key, value shape,
/// whether its value is a secret, and optional constraints used to validate writes.
/// </summary>
public class SettingDefinition
{
  public string Key { get; init; } = null!;

  public SettingType Type { get; init; }

  public bool IsSecret { get; init; }

  public bool IsRequired { get; init; }

  /// <summary>Inclusive lower bound for Integer and Number settings.</summary>
  public double? Min { get; init; }

  /// <summary>Inclusive upper bound for Integer and Number settings.</summary>
  public double? Max { get; init; }

  /// <summary>Allowed values of a String setting.</summary>
  public IReadOnlyCollection<string>? AllowedValues { get; init; }

  /// <summary>
  /// Extra value check to run after the type, range and allowed-values checks. Returns an
  /// explanation of why the value is wrong or null when it is fine; for StringList settings
  /// the value is the typed array, checked as a whole.
  /// </summary>
  public Func<object, string?>? Validate { get; init; }

  /// <summary>The CLR type Parse produces for this setting's type.</summary>
  public Type ClrType => Type switch
  {
    SettingType.String => typeof(string),
    SettingType.StringList => typeof(string[]),
    SettingType.Integer => typeof(int),
    SettingType.Number => typeof(double),
    SettingType.Duration => typeof(TimeSpan),
    _ => throw new InvalidOperationException($"Unknown setting type {Type}.")
  };

  /// <summary>Converts a JSON value into the setting's CLR type, validating type, range and allowed values.</summary>
  public object Parse(JsonElement value)
  {
    object typed;
    try
    {
      // A JSON kind that does not match the setting type throws FormatException, reported as a
      // type error below.
      typed = Type switch
      {
        SettingType.String when value.ValueKind == JsonValueKind.String => value.GetString()!,
        SettingType.StringList when value.ValueKind == JsonValueKind.Array =>
          value.EnumerateArray().Select(item => item.GetString()!).ToArray(),
        SettingType.Integer when value.ValueKind == JsonValueKind.Number => value.GetInt32(),
        SettingType.Number when value.ValueKind == JsonValueKind.Number => value.GetDouble(),
        SettingType.Duration when value.ValueKind == JsonValueKind.String => TimeSpan.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture),
        _ => throw new FormatException()
      };
    }
    catch (Exception failure) when (failure is FormatException or OverflowException or InvalidOperationException)
    {
      throw new SettingValidationException(Key, $"expected a {Type} value");
    }

    // Built-in checks run first; the custom Validate runs only when they pass.
    string? problem = Check(typed) ?? Validate?.Invoke(typed);
    if (problem != null)
    {
      throw new SettingValidationException(Key, problem);
    }
    return typed;
  }

  private string? Check(object value)
  {
    switch (value)
    {
      case string text:
        // Whitespace-only strings count as empty, even when no AllowedValues are set.
        if (string.IsNullOrWhiteSpace(text))
        {
          return "must not be empty";
        }
        // AllowedValues matching uses the collection's Contains, which is case-sensitive for a
        // plain string array.
        if (AllowedValues != null && !AllowedValues.Contains(text))
        {
          return "must be one of: " + string.Join(", ", AllowedValues);
        }
        break;
      case string[] entries:
        if (entries.Any(string.IsNullOrWhiteSpace))
        {
          return "must not contain empty entries";
        }
        // Duplicates compare case-insensitively, so "a/B" and "A/b" together are rejected.
        if (entries.Distinct(StringComparer.OrdinalIgnoreCase).Count() != entries.Length)
        {
          return "must not contain duplicates";
        }
        break;
      case int whole:
        // Integers are range-checked as doubles against the same Min and Max.
        return CheckRange(whole);
      case double real:
        return CheckRange(real);
      case TimeSpan span:
        // Zero and negative durations are rejected for every Duration setting.
        if (span <= TimeSpan.Zero)
        {
          return "must be a positive duration";
        }
        break;
    }
    return null;
  }

  private string? CheckRange(double number)
  {
    // Bounds are inclusive; a null bound means no limit on that side.
    if (Min.HasValue && number < Min.Value)
    {
      return $"must be >= {Min}";
    }
    if (Max.HasValue && number > Max.Value)
    {
      return $"must be <= {Max}";
    }
    return null;
  }
}

/// <summary>Thrown when a setting write has an invalid value.</summary>
public partial class SettingValidationException : Exception
{
  public string Key { get; }

  public SettingValidationException(string key, string message) : base($"{key}: {message}")
  {
    Key = key;
  }
}
