using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Curator.Domain.Tags;

/// <summary>
/// The validation rule set and the identity key for tag names.
/// </summary>
/// <remarks>
/// The character sets are expressed in Unicode categories (letters, marks and numbers) rather than
/// letter ranges.
/// </remarks>
public static partial class TagNames
{
    /// <summary>
    /// Limit in UTF-16 chars, which both IsValid and Clean enforce.
    /// </summary>
    public const int MaxLength = 200;

    /// <summary>
    /// Words of letters or numbers, with marks allowed after the first char, joined by one space,
    /// hyphen or apostrophe; e.g. "O’Neil-Smith" passes, "a--b" or "a  b" fail.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N}][\p{L}\p{M}\p{N}]*(?:(?: |[-'’])[\p{L}\p{N}][\p{L}\p{M}\p{N}]*)*$")]
    private static partial Regex ValidPattern();

    /// <summary>
    /// Any run of chars the valid pattern cannot hold; Clean turns each run into one space.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{M}\p{N} \-'’]+")]
    private static partial Regex InvalidCharacters();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>True when the name satisfies the rules; null and empty are false.</summary>
    public static bool IsValid(string? name)
    {
        // Null is treated as empty, which fails the length check.
        var candidate = name ?? "";
        return candidate.Length is > 0 and <= MaxLength && ValidPattern().IsMatch(candidate);
    }

    /// <summary>
    /// The name with disallowed characters replaced by spaces, whitespace collapsed and stray
    /// separators trimmed, or null when the result is not a valid name.
    /// </summary>
    public static string? Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Composing to NFC first lets accented letters match \p{L} instead of splitting off loose
        // marks; edge separators are then trimmed.
        var cleaned = Spaces().Replace(InvalidCharacters().Replace(name.Normalize(NormalizationForm.FormC), " "), " ").Trim(' ', '-', '\'', '’');
        // A separator next to a space becomes a space, so "a - b" ends up as "a b".
        cleaned = Spaces().Replace(Regex.Replace(cleaned, @" [-'’]+|[-'’]+ ", " "), " ").Trim();
        // Cutting to the limit can leave a separator at the end, so it is trimmed again.
        if (cleaned.Length > MaxLength) cleaned = cleaned[..MaxLength].TrimEnd(' ', '-', '\'', '’');
        // Null when nothing valid remains, for example input made only of symbols.
        return IsValid(cleaned) ? cleaned : null;
    }

    /// <summary>The identity within a kind: NFD with every non-spacing mark removed, lower-cased,
    /// curly apostrophes folded to straight ones, ł, ø, đ and ß folded to plain letters, and
    /// whitespace collapsed.</summary>
    public static string Key(string name)
    {
        // The curly apostrophe is folded before decomposition so "O’Neil" and "O'Neil" give the
        // same key.
        var decomposed = name.Trim().Replace('’', '\'').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // Dropping non-spacing marks after NFD strips accents: "Café" becomes "cafe".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) is
                not UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        }
        // These letters have no decomposition, so they are folded by hand; ß becomes two chars.
        sb.Replace('ł', 'l').Replace('ø', 'o').Replace('đ', 'd').Replace("ß", "ss");
        // The final NFC recomposes whatever sequences remain after mark removal.
        return Spaces().Replace(sb.ToString(), " ").Normalize(NormalizationForm.FormC);
    }
}
