namespace Curator.Domain.Threads;

/// <summary>
/// One term of a thread rule: its tag names, any of which matches, and whether the term
/// excludes them.
/// </summary>
public sealed record RuleTerm(bool Exclude, IReadOnlyList<string> Names);

/// <summary>
/// The thread rule language: each term is '+' (include) or '-' (exclude) followed by a tag or a
/// parenthesised, comma-separated group of tags that are ORed; terms are ANDed - so
/// "+Ukraine +Russia" is a thread about both.
/// </summary>
public static class ThreadRuleSyntax
{
    public const int MaxLength = 2000;

    /// <summary>
    /// An empty list and the reason when the text is not a rule; the terms otherwise. Terms are
    /// split at a space that starts the next one, so spaces inside a tag's name stand.
    /// </summary>
    public static IReadOnlyList<RuleTerm> Parse(string? text, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "The rule is empty.";
            return [];
        }
        if (text.Length > MaxLength)
        {
            error = $"The rule is longer than {MaxLength} characters.";
            return [];
        }

        var source = text.Trim();
        var terms = new List<RuleTerm>();
        var i = 0;
        while (i < source.Length)
        {
            while (i < source.Length && char.IsWhiteSpace(source[i])) i++;
            if (i >= source.Length) break;

            var exclude = false;
            // A hyphen or the mathematical minus excludes.
            if (source[i] is '+' or '-' or '−')
            {
                exclude = source[i] != '+';
                i++;
                while (i < source.Length && char.IsWhiteSpace(source[i])) i++;
            }
            else if (terms.Count > 0)
            {
                error = $"Expected '+' or '-' before '{Fragment(source, i)}'.";
                return [];
            }

            IReadOnlyList<string> names;
            int end;
            if (i < source.Length && source[i] == '(')
            {
                var close = source.IndexOf(')', i);
                if (close < 0) { error = "Missing ')'."; return []; }
                names = [.. source.Substring(i + 1, close - i - 1).Split(',').Select(name => name.Trim())];
                end = close + 1;
                if (end < source.Length && !char.IsWhiteSpace(source[end]))
                {
                    error = $"Unexpected '{Fragment(source, end)}' after ')'.";
                    return [];
                }
            }
            else
            {
                // Up to the next space followed by '+', '-' or '−', so a name may hold spaces.
                var next = NextTerm(source, i);
                names = [source[i..next].Trim()];
                end = next;
            }

            if (names.Any(string.IsNullOrEmpty))
            {
                error = "A term has an empty name.";
                return [];
            }
            if (names.Any(name => name.Contains('(') || name.Contains(')') ||
                name.Contains(',') || name.Contains('+')))
            {
                error = $"Unexpected character in '{string.Join(", ", names)}'.";
                return [];
            }

            terms.Add(new RuleTerm(exclude, names));
            i = end;
        }

        if (!terms.Any(term => !term.Exclude))
        {
            error = "The rule needs at least one term to include.";
            return [];
        }
        return terms;
    }

    /// <summary>
    /// The rule in its canonical written form: positive terms first, then exclusions, earlier
    /// order kept within each, so equal rules display alike.
    /// </summary>
    public static string Format(IEnumerable<RuleTerm> terms) => string.Join(' ',
        terms.OrderBy(term => term.Exclude)
            .Select(term => (term.Exclude ? "-" : "+") + (term.Names.Count == 1
                ? term.Names[0]
                : "(" + string.Join(",", term.Names) + ")")));

    /// <summary>
    /// The first space followed by a '+', '-' or the mathematical minus - the next term.
    /// </summary>
    static int NextTerm(string source, int start)
    {
        for (var i = start; i < source.Length - 1; i++)
        {
            if (char.IsWhiteSpace(source[i]) && source[i + 1] is '+' or '-' or '−') return i;
        }
        return source.Length;
    }

    static string Fragment(string source, int position) =>
        source[position..Math.Min(source.Length, position + 20)];
}
