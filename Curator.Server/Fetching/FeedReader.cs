using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Curator.Server.Fetching;

/// <summary>
/// Reads an RSS 2.0 or Atom document into its entries. Markup in summaries and contents becomes
/// plain text; each entry keeps its own XML for the item's raw record.
/// </summary>
public static partial class FeedReader
{
    private static readonly XNamespace _atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace _content = "http://purl.org/rss/1.0/modules/content/";
    private static readonly XNamespace _dc = "http://purl.org/dc/elements/1.1/";

    // US time zone names that RFC 822 allows besides numeric offsets.
    private static readonly Dictionary<string, string> _zones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UT"] = "+0000", ["UTC"] = "+0000", ["GMT"] = "+0000", ["Z"] = "+0000",
        ["EST"] = "-0500", ["EDT"] = "-0400", ["CST"] = "-0600", ["CDT"] = "-0500",
        ["MST"] = "-0700", ["MDT"] = "-0600", ["PST"] = "-0800", ["PDT"] = "-0700",
    };

    private static readonly string[] _rfc822Formats =
    [
        "d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz", "d MMM yy HH:mm:ss zzz", "d MMM yy HH:mm zzz",
        "d MMMM yyyy HH:mm:ss zzz", "d MMM yyyy H:mm:ss zzz",
    ];

    /// <summary>
    /// The entries in document order. A document that is not XML, or neither RSS 2.0 nor Atom,
    /// throws; an entry's unreadable date is left null.
    /// </summary>
    public static List<FeedEntry> Parse(Stream stream)
    {
        // DTDs are ignored and nothing external is resolved.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        var root = XDocument.Load(reader).Root ?? throw new InvalidDataException("Empty feed document.");

        if (root.Name == "rss")
        {
            var channel = root.Element("channel") ?? throw new InvalidDataException("RSS document without a channel.");
            return channel.Elements("item").Select(item => ReadRssItem(item, channel)).ToList();
        }

        if (root.Name == _atom + "feed")
        {
            return root.Elements(_atom + "entry").Select(entry => ReadAtomEntry(entry, root)).ToList();
        }

        throw new InvalidDataException($"Not an RSS 2.0 or Atom feed (root element '{root.Name.LocalName}').");
    }

    private static FeedEntry ReadRssItem(XElement item, XElement channel)
    {
        var guidElement = item.Element("guid");
        var guid = Value(guidElement);
        // A permalink guid (the default) is the item's address when the link is missing.
        var permalink = guidElement != null && !string.Equals((string?)guidElement.Attribute("isPermaLink"), "false", StringComparison.OrdinalIgnoreCase);
        var link = Value(item.Element("link")) ?? (permalink ? guid : null);

        return new FeedEntry(
            Absolute(link, Value(channel.Element("link"))) ?? "",
            guid,
            Value(item.Element("title")) ?? "",
            ArticleExtractor.HtmlToText(Value(item.Element("description"))),
            ArticleExtractor.HtmlToText(Value(item.Element(_content + "encoded"))),
            Date(Value(item.Element("pubDate")) ?? Value(item.Element(_dc + "date"))),
            RssAuthor(Value(item.Element("author"))) ?? Value(item.Element(_dc + "creator")),
            Value(item.Element(_dc + "language")) ?? Value(channel.Element("language")) ?? Value(channel.Element(_dc + "language")),
            item.ToString(SaveOptions.DisableFormatting));
    }

    private static FeedEntry ReadAtomEntry(XElement entry, XElement feed)
    {
        var links = entry.Elements(_atom + "link").ToList();
        // The alternate link (rel absent or "alternate") is the article; others are enclosures,
        // replies and the like.
        var link = links.FirstOrDefault(element => (string?)element.Attribute("rel") is null or "alternate") ?? links.FirstOrDefault();
        var feedLink = feed.Elements(_atom + "link").FirstOrDefault(element => (string?)element.Attribute("rel") is null or "alternate");
        var author = entry.Element(_atom + "author") ?? feed.Element(_atom + "author");

        return new FeedEntry(
            Absolute((string?)link?.Attribute("href"), (string?)feedLink?.Attribute("href")) ?? "",
            Value(entry.Element(_atom + "id")),
            AtomText(entry.Element(_atom + "title")) ?? "",
            AtomText(entry.Element(_atom + "summary")),
            AtomText(entry.Element(_atom + "content")),
            Date(Value(entry.Element(_atom + "published")) ?? Value(entry.Element(_atom + "updated"))),
            Value(author?.Element(_atom + "name")),
            Language(entry) ?? Language(feed),
            entry.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>An Atom text construct as plain text: "text" as it is, "html" and "xhtml" through the HTML reader.</summary>
    private static string? AtomText(XElement? element)
    {
        if (element == null)
        {
            return null;
        }

        return (string?)element.Attribute("type") switch
        {
            "html" or "text/html" => ArticleExtractor.HtmlToText(element.Value),
            "xhtml" or "application/xhtml+xml" => ArticleExtractor.HtmlToText(string.Concat(element.Nodes().Select(node => node.ToString(SaveOptions.DisableFormatting)))),
            _ => Value(element),
        };
    }

    private static string? Language(XElement element) =>
        NullIfBlank((string?)element.Attribute(XNamespace.Xml + "lang"));

    private static string? Value(XElement? element) => NullIfBlank(element?.Value);

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>"jane@example.com (Jane Doe)" names Jane Doe; any other form is kept as it is.</summary>
    private static string? RssAuthor(string? author)
    {
        if (author == null)
        {
            return null;
        }

        var match = MailWithName().Match(author);
        return match.Success ? match.Groups[1].Value.Trim() : author;
    }

    /// <summary>A relative link is resolved against the feed's own site address when that is absolute.</summary>
    private static string? Absolute(string? link, string? baseLink)
    {
        // On Unix "/a/1" also reads as an absolute file URI, which a feed never means.
        if (link == null || (Uri.TryCreate(link, UriKind.Absolute, out var uri) && !uri.IsFile))
        {
            return link;
        }

        return Uri.TryCreate(baseLink, UriKind.Absolute, out var baseUri) && Uri.TryCreate(baseUri, link, out var resolved)
            ? resolved.ToString()
            : link;
    }

    /// <summary>RFC 822 dates (RSS) and ISO 8601 dates (Atom, Dublin Core); null when neither reads.</summary>
    private static DateTimeOffset? Date(string? value)
    {
        if (value == null)
        {
            return null;
        }

        // The weekday is optional and often wrong, so it is dropped; named zones become offsets.
        var text = Weekday().Replace(value, "");
        text = Zone().Replace(text, match => _zones.TryGetValue(match.Groups[1].Value, out var offset) ? offset : match.Value);
        text = Whitespace().Replace(text, " ").Trim();

        if (DateTimeOffset.TryParseExact(text, _rfc822Formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var rfc822))
        {
            return rfc822;
        }

        return DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var other)
            ? other
            : null;
    }

    [GeneratedRegex(@"^\s*[A-Za-z]{3,9},?\s+")]
    private static partial Regex Weekday();

    [GeneratedRegex(@"\b([A-Za-z]{1,3})\s*$")]
    private static partial Regex Zone();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^\S+@\S+\s*\((.+)\)\s*$")]
    private static partial Regex MailWithName();
}
