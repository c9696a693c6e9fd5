using System.Security.Cryptography;
using System.Text;

namespace Curator.Server.Ingestion;

/// <summary>
/// The one normalization applied to ingested text, so that stored versions, comparisons and
/// content hashes all see the same strings. Blank values become null.
/// </summary>
public static class TextNormalizer
{
    /// <summary>One line: Unicode NFC, control characters dropped, every whitespace run (line breaks included) one space, trimmed.</summary>
    public static string? Inline(string? value) => value == null ? null : Collapse(Clean(value));

    private static string? Collapse(string value)
    {
        var builder = new StringBuilder(value.Length);
        var space = false;
        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                space = builder.Length > 0;
                continue;
            }

            if (space)
            {
                builder.Append(' ');
                space = false;
            }

            builder.Append(c);
        }

        return builder.Length > 0 ? builder.ToString() : null;
    }

    /// <summary>
    /// Paragraphs: like <see cref="Inline"/> within each line, line breaks kept as "\n", blank lines
    /// collapsed into one empty line between paragraphs, leading and trailing blank lines dropped.
    /// </summary>
    public static string? Block(string? value)
    {
        if (value == null)
        {
            return null;
        }

        var builder = new StringBuilder(value.Length);
        var blank = false;
        foreach (var rawLine in Clean(value.Replace("\r\n", "\n").Replace('\r', '\n')).Split('\n'))
        {
            var line = Collapse(rawLine);
            if (line == null)
            {
                blank = builder.Length > 0;
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append(blank ? "\n\n" : "\n");
            }

            builder.Append(line);
            blank = false;
        }

        return builder.Length > 0 ? builder.ToString() : null;
    }

    /// <summary>
    /// Cuts the value to at most <paramref name="max"/> characters (never inside a surrogate pair)
    /// and sets <paramref name="truncated"/> when it did; a shorter value leaves the flag as it is.
    /// </summary>
    public static string? Truncate(string? value, int max, ref bool truncated)
    {
        if (value == null || value.Length <= max)
        {
            return value;
        }

        truncated = true;
        var length = max > 0 && char.IsHighSurrogate(value[max - 1]) ? max - 1 : max;
        var cut = value[..length].TrimEnd();
        return cut.Length > 0 ? cut : null;
    }

    /// <summary>
    /// SHA-256 of the normalized title, lead and body as 64 lowercase hex characters. The parts are
    /// separated by a character normalization removes, so text moving between them changes the hash.
    /// </summary>
    public static string ContentHash(string? title, string? lead, string? body)
    {
        var text = string.Join('\0', title ?? "", lead ?? "", body ?? "");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// NFC, with control characters other than line breaks and tabs, zero-width spaces, soft hyphens
    /// and unpaired surrogates removed (normalization would throw on the latter).
    /// </summary>
    private static string Clean(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                builder.Append(c).Append(value[++i]);
            }
            else if (c is '\n' or '\r' or '\t' || !(char.IsControl(c) || char.IsSurrogate(c) || c is '\u200B' or '\uFEFF' or '\u00AD'))
            {
                builder.Append(c);
            }
        }

        var cleaned = builder.ToString();
        return cleaned.IsNormalized(NormalizationForm.FormC) ? cleaned : cleaned.Normalize(NormalizationForm.FormC);
    }
}
