/*
 * Holds a market source's usage limits and settings, read from JSON. Parse fills defaults from
 * blank input; Validate checks a JSON element and returns either a reason string or null. Windows
 * pairs each configured limit with the start of its counting window relative to now. NextReset
 * gives the time at which the largest configured window starts afresh.
 */
using System.Text.Json;
using Curator.Server.Settings;

namespace Curator.Server.Market;

/// <summary>
/// A source's structured config: usage windows, month reset, cost per request, history reach
/// and the settings key under which the key is stored.
/// </summary>
public class MarketSourceConfig
{
 /// <summary>
 /// Web defaults give camelCase, case-insensitive property names, so "perMinute" in JSON binds to
 /// PerMinute; the messages in Validate use those names.
 /// </summary>
 static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

 public bool Free { get; set; } = true;
 public int? PerMinute { get; set; }
 public int? PerHour { get; set; }
 public int? PerDay { get; set; }
 public int? PerMonth { get; set; }
 public string MonthReset { get; set; } = "calendar";
 public int RequestCost { get; set; } = 1;
 public int MaxRangeDays { get; set; } = 365;
 public int? MaxHistoryDays { get; set; }
 public string? ApiKeySetting { get; set; }

 /// <summary>
 /// Null or blank text becomes "{}", so every property keeps its default; a literal JSON null
 /// deserializes to null and falls back through ??.
 /// </summary>
 public static MarketSourceConfig Parse(string? json)
  => JsonSerializer.Deserialize<MarketSourceConfig>(string.IsNullOrWhiteSpace(json) ? "{}" : json, _json)
   ?? new MarketSourceConfig();

 /// <summary>null when the config is acceptable, otherwise the reason.</summary>
 public static string? Validate(JsonElement config)
 {
  MarketSourceConfig parsed;
  try
  {
   parsed = JsonSerializer.Deserialize<MarketSourceConfig>(config, _json) ?? new MarketSourceConfig();
  }
  catch(JsonException ex)
  {
   return "Invalid config: " + ex.Message;
  }
  foreach(var (name, value) in new (string Name, int? Value)[]{("perMinute", parsed.PerMinute), ("perHour", parsed.PerHour),
   ("perDay", parsed.PerDay), ("perMonth", parsed.PerMonth)})
  {
   // A lifted comparison with null is false, so an unset limit passes while 0 or a negative value
   // fails.
   if(value < 1) return "config." + name + " must be positive.";
  }
  if(parsed.MonthReset is not ("calendar" or "rolling30")) return "config.monthReset must be 'calendar' or 'rolling30'.";
  // The same rule applies here: a null MaxHistoryDays passes, but an explicit 0 fails.
  if(parsed.RequestCost < 1 || parsed.MaxRangeDays < 1 || parsed.MaxHistoryDays < 1)
   return "config.requestCost, maxRangeDays and maxHistoryDays must be positive.";
  if(parsed.ApiKeySetting is not null)
  {
   var definition = SettingKeys.Find(parsed.ApiKeySetting);
   if(definition is null || !definition.IsSecret) return "config.apiKeySetting must name a secret setting (e.g. market.eodhd.apiKey).";
  }
  return null;
 }

 /// <summary>The configured usage windows as (label, capacity, window start).</summary>
 public IEnumerable<(string Window, int Capacity, DateTime Start)> Windows(DateTime now)
 {
  if(PerMinute is { } perMinute) yield return ("minute", perMinute, now.AddMinutes(-1));
  if(PerHour is { } perHour) yield return ("hour", perHour, now.AddHours(-1));
  if(PerDay is { } perDay) yield return ("day", perDay, now.Date);
  if(PerMonth is { } perMonth)
  {
   // In rolling30 mode the window is the last 30 days, so now = 31 Mar gives 1 Mar. Calendar mode
   // starts at midnight on the 1st and is always stamped UTC.
   var start = MonthReset == "rolling30" ? now.AddDays(-30) : new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
   yield return ("month", perMonth, start);
  }
 }

 /// <summary>When the largest configured window starts afresh; used to hold back requests.</summary>
 public DateTime NextReset(DateTime now)
 {
  // The checks run from the longest window to the shortest, so a monthly limit wins over a daily
  // one. When no limits are set, the reset falls one minute ahead.
  if(PerMonth is not null) return MonthReset == "rolling30" ? now.AddDays(1) : new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
  if(PerDay is not null) return now.Date.AddDays(1);
  if(PerHour is not null) return now.AddHours(1);
  return now.AddMinutes(1);
 }
}
