// Part of the OpenRouter stand-in: the word handling the stand-in "models" share — content words
// with a crude stem, sentences, word overlap, stable hashes — so that embeddings and chat answers
// agree on what "texts sharing words" means.
using System.Text.RegularExpressions;

namespace Curator.StandIns;

public static partial class Text
{
    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "are", "as", "at", "be", "been", "but", "by", "for", "from", "had", "has", "have",
        "he", "her", "his", "in", "into", "is", "it", "its", "of", "on", "or", "our", "she", "that", "the",
        "their", "them", "they", "this", "those", "these", "to", "was", "were", "which", "who", "will", "with",
        "would", "we", "you", "not", "no", "after", "before", "over", "than", "then", "there", "also", "about",
        "can", "could", "may", "said", "says", "say", "new", "more", "most", "one", "two", "all", "up", "out",
        "de", "la", "le", "les", "des", "et", "der", "die", "das", "und", "il", "el", "los", "en", "del",
    };

    static readonly HashSet<string> Negations = new(StringComparer.Ordinal)
    {
        "not", "no", "never", "none", "denied", "denies", "deny", "false", "without", "rejected", "rejects", "n't",
    };

    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’.,\-][\p{L}\p{N}]+)*")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"(?<=[.!?…][""'”’)]*)\s+(?=[\p{Lu}\p{N}""'“„(])|\n+")]
    private static partial Regex SentenceBreak();

    [GeneratedRegex(@"^\p{N}+(?:[.,]\p{N}+)*$")]
    private static partial Regex NumberPattern();

    /// <summary>Word tokens as written (letters and digits, inner apostrophes, dots, commas and hyphens).</summary>
    public static IEnumerable<Match> Tokens(string text) => WordPattern().Matches(text);

    public static bool IsNumber(string word) => NumberPattern().IsMatch(word);

    public static bool IsStopWord(string word) => StopWords.Contains(word.ToLowerInvariant());

    /// <summary>Lower-cased, a few common endings cut off, so that rate/rates/rated meet.</summary>
    public static string Stem(string word)
    {
        var stem = word.ToLowerInvariant().Replace('’', '\'');
        if (stem.EndsWith("'s")) stem = stem[..^2];
        if (IsNumber(stem)) return stem;
        foreach (var suffix in new[] { "ing", "ed", "es", "s", "e", "ly" })
        {
            if (stem.EndsWith(suffix) && stem.Length - suffix.Length >= 3 && !(suffix == "s" && stem.EndsWith("ss")))
            {
                stem = stem[..^suffix.Length];
                if (suffix is "es" or "s" && stem.EndsWith('e') && stem.Length > 3) stem = stem[..^1];
                break;
            }
        }
        return stem;
    }

    /// <summary>The stems of the content words (stop words dropped), with repeats.</summary>
    public static List<string> Stems(string text) =>
        Tokens(text).Select(match => match.Value)
            .Where(word => !StopWords.Contains(word.ToLowerInvariant()) && (word.Length > 1 || IsNumber(word)))
            .Select(Stem).ToList();

    public static HashSet<string> StemSet(string text) => [.. Stems(text)];

    /// <summary>Shared content words over the smaller set: 1 when one text's words all occur in the other.</summary>
    public static double Overlap(HashSet<string> a, HashSet<string> b) =>
        a.Count == 0 || b.Count == 0 ? 0 : (double)a.Count(b.Contains) / Math.Min(a.Count, b.Count);

    /// <summary>Sentences of a text, trimmed; line breaks also end a sentence.</summary>
    public static List<string> Sentences(string text) =>
        SentenceBreak().Split(text).Select(sentence => sentence.Trim()).Where(sentence => sentence.Length > 0).ToList();

    public static int WordCount(string text) => Tokens(text).Count();

    public static bool Negated(string text) =>
        Tokens(text).Any(match => Negations.Contains(match.Value.ToLowerInvariant()) || match.Value.EndsWith("n't"));

    public static HashSet<string> Numbers(string text) =>
        [.. Tokens(text).Select(match => match.Value.Replace(",", "")).Where(IsNumber)];

    /// <summary>The sentence with a final full stop.</summary>
    public static string AsSentence(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length == 0 || ".!?…".Contains(trimmed[^1]) ? trimmed : trimmed + ".";
    }

    /// <summary>FNV-1a, stable across processes (string.GetHashCode is not).</summary>
    public static ulong Hash(string text)
    {
        var hash = 14695981039346656037UL;
        foreach (var ch in text)
        {
            hash ^= ch;
            hash *= 1099511628211UL;
        }
        // A final mix so that neighbouring inputs spread over all bits.
        hash ^= hash >> 33;
        hash *= 0xff51afd7ed558ccdUL;
        hash ^= hash >> 33;
        return hash;
    }

    /// <summary>A stable number in [0, 1) for a text and a salt.</summary>
    public static double Unit(string text, int salt) => (Hash(text + "#" + salt) >> 11) / (double)(1UL << 53);
}
