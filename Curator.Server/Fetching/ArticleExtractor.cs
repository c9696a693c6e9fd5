using System.Text;

using AngleSharp.Dom;
using AngleSharp.Html.Parser;

using Curator.Server.Ingestion;

namespace Curator.Server.Fetching;

/// <summary>
/// Turns HTML into the plain text stored as an item's body: the article element of a page, or
/// the markup of a feed entry.
/// </summary>
public static class ArticleExtractor
{
    // Elements that start a new paragraph of text.
    private static readonly HashSet<string> _blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "address", "article", "aside", "blockquote", "dd", "details", "div", "dl", "dt", "figcaption", "figure",
        "footer", "h1", "h2", "h3", "h4", "h5", "h6", "header", "hr", "li", "main", "nav", "ol", "p", "pre",
        "section", "summary", "table", "tr", "ul",
    };

    // Elements whose content is never article text.
    private static readonly HashSet<string> _skipped = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "noscript", "template", "iframe", "svg", "canvas", "object", "head",
    };

    /// <summary>
    /// The text of the elements the CSS selector matches, in document order and separated as
    /// paragraphs (an element inside another match is not repeated). Null when nothing matches or
    /// the matches hold no text.
    /// </summary>
    public static string? Extract(Stream page, string selector)
    {
        // The parser detects the page's encoding from its BOM or meta charset.
        using var document = new HtmlParser().ParseDocument(page);
        var matches = document.QuerySelectorAll(selector);
        var outermost = matches.Where(element => !matches.Any(other => other != element && other.Contains(element)));

        return TextNormalizer.Block(string.Join("\n\n", outermost.Select(element => Text(element))));
    }

    /// <summary>
    /// The readable text of an HTML fragment, such as a feed entry's description; null when blank.
    /// </summary>
    public static string? HtmlToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return null;
        }

        using var document = new HtmlParser().ParseDocument(html);
        return document.Body == null ? null : TextNormalizer.Block(Text(document.Body));
    }

    /// <summary>
    /// The text under a node: whitespace in the markup collapses as a browser shows it (except in
    /// pre), block elements become paragraphs and br a line break.
    /// </summary>
    private static string Text(INode node)
    {
        var builder = new StringBuilder();
        Append(node, builder, false);
        return builder.ToString();
    }

    private static void Append(INode node, StringBuilder builder, bool preformatted)
    {
        switch (node)
        {
            case IText text:
                builder.Append(preformatted ? text.Data : CollapseSpaces(text.Data));
                break;
            case IElement element:
                if (_skipped.Contains(element.LocalName))
                {
                    break;
                }

                if (element.LocalName.Equals("br", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append('\n');
                    break;
                }

                var block = _blocks.Contains(element.LocalName);
                if (block)
                {
                    builder.Append("\n\n");
                }

                var pre = preformatted || element.LocalName.Equals("pre", StringComparison.OrdinalIgnoreCase);
                foreach (var child in element.ChildNodes)
                {
                    Append(child, builder, pre);
                }

                if (block)
                {
                    builder.Append("\n\n");
                }
                else if (element.LocalName is "td" or "th")
                {
                    builder.Append(' ');
                }

                break;
        }
    }

    private static string CollapseSpaces(string value)
    {
        var builder = new StringBuilder(value.Length);
        var space = false;
        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                space = true;
                continue;
            }

            if (space)
            {
                builder.Append(' ');
                space = false;
            }

            builder.Append(c);
        }

        if (space)
        {
            builder.Append(' ');
        }

        return builder.ToString();
    }
}
