using System.Text.Json;
using System.Text.RegularExpressions;

namespace Curator.Server.Fetching;

/// <summary>
/// Typed view of an <c>rss</c> source's <c>config</c>.
/// </summary>
public class RssSourceConfig
{
    public const int DefaultPollMinutes = 15;
    public const int MinPollMinutes = 5;

    /// <summary>Sources are polled at least once every 24 hours.</summary>
    public const int MaxPollMinutes = 24 * 60;

    public string Url { get; set; }

    public string Language { get; set; }

    public int? PollMinutes { get; set; }

    /// <summary>What names an item: absent derives it, "guid" requires the item's guid, "link" uses its link.</summary>
    public string ExternalIdFrom { get; set; }

    /// <summary>Open each item and extract its own article body, falling back to the feed's preview.</summary>
    public bool FullText { get; set; }

    /// <summary>CSS selector naming the element holding the article itself. Default "article".</summary>
    public string ContentSelector { get; set; }

    /// <summary>Regex matched against the item's link, case-insensitively.</summary>
    public string LinkFilter { get; set; }

    /// <summary>
    /// Out-of-range values are clamped rather than rejected, so null gives 15 minutes, 2 gives 5
    /// and 5000 gives 1440.
    /// </summary>
    public TimeSpan PollInterval =>
        TimeSpan.FromMinutes(Math.Clamp(PollMinutes ?? DefaultPollMinutes, MinPollMinutes, MaxPollMinutes));

    public bool ExternalIdFromLink =>
        string.Equals(ExternalIdFrom, "link", StringComparison.OrdinalIgnoreCase);

    public string EffectiveContentSelector =>
        !string.IsNullOrWhiteSpace(ContentSelector) ? ContentSelector : DefaultContentSelector;

    public const string DefaultContentSelector = "article";

    /// <summary>
    /// Whether an item is worth opening. Matching is bounded by a timeout; a timeout rejects.
    /// Empty matches everything.
    /// </summary>
    public bool Accepts(string link)
    {
        if (string.IsNullOrWhiteSpace(LinkFilter))
        {
            return true;
        }

        try
        {
            // A null link fails any non-empty filter, but every link passes when there is no
            // filter.
            return link != null && Regex.IsMatch(link, LinkFilter,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// An empty or blank config parses as "{}", giving all defaults instead of a JSON error.
    /// </summary>
    public static RssSourceConfig Parse(string json) =>
        JsonSerializer.Deserialize<RssSourceConfig>(string.IsNullOrWhiteSpace(json) ? "{}" : json, _json);

    public static string Validate(JsonElement config, out RssSourceConfig parsed)
    {
        parsed = null;

        try
        {
            // A JSON null config deserializes to null, so it becomes an empty config and then
            // fails the url check.
            parsed = JsonSerializer.Deserialize<RssSourceConfig>(config, _json) ?? new RssSourceConfig();
        }
        catch (JsonException ex)
        {
            return $"Invalid config: {ex.Message}";
        }

        if (!Uri.TryCreate(parsed.Url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            return "config.url must be an absolute http(s) URL.";
        }

        // Validation rejects out-of-range minutes that PollInterval would silently clamp, so saved
        // configs keep the value they run with.
        if (parsed.PollMinutes is { } minutes && (minutes < MinPollMinutes || minutes > MaxPollMinutes))
        {
            return $"config.pollMinutes must be between {MinPollMinutes} and {MaxPollMinutes}.";
        }

        // Case is ignored here as in ExternalIdFromLink, so "GUID" and "Link" pass; null means the
        // id is derived.
        if (parsed.ExternalIdFrom != null &&
            !string.Equals(parsed.ExternalIdFrom, "guid", StringComparison.OrdinalIgnoreCase) &&
            !parsed.ExternalIdFromLink)
        {
            return "config.externalIdFrom must be 'guid' or 'link'.";
        }

        // Only the length is checked, so any string of up to 16 characters passes.
        if (parsed.Language is { Length: > 16 })
        {
            return "config.language must be a language code.";
        }

        if (!string.IsNullOrWhiteSpace(parsed.LinkFilter))
        {
            try
            {
                // Compiled with the same timeout Accepts uses, so a pattern that fails here is
                // never saved and never reaches Accepts, where a bad pattern would throw instead
                // of rejecting.
                _ = new Regex(parsed.LinkFilter, RegexOptions.None, TimeSpan.FromMilliseconds(100));
            }
            catch (ArgumentException)
            {
                return "config.linkFilter is not a valid regular expression.";
            }
        }

        if (!string.IsNullOrWhiteSpace(parsed.ContentSelector) && !IsValidSelector(parsed.ContentSelector))
        {
            return "config.contentSelector is not a valid CSS selector.";
        }

        return null;
    }

    private static bool IsValidSelector(string selector)
    {
        try
        {
            // Parsing an empty document only exercises the selector parser; a syntax error throws
            // and marks the selector invalid.
            _ = new AngleSharp.Html.Parser.HtmlParser().ParseDocument("").QuerySelector(selector);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
