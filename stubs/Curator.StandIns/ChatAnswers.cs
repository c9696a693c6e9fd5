// Part of the OpenRouter stand-in: the "model" behind chat completions. It reads the user message
// of each of Curator's prompts (named by response_format.json_schema.name: extraction, tagging,
// adjudication, consolidation, summary, thread-summary, thread-dedup) and answers from its text:
// statements are the article's sentences, entities its capitalized names, topics the vocabulary
// topics whose words occur, same-event / same-fact decisions come from the word overlap of the
// texts compared, titles and summaries from the claims given. Any other schema is filled from the
// sentences of the message. The answer is then fitted to the schema asked for.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Curator.StandIns;

public static partial class ChatAnswers
{
    /// <summary>Two texts count as stating the same thing at this share of common content words.</summary>
    const double SameFact = 0.5;

    /// <summary>An article and a story count as the same event at this share of common content
    /// words with two words at least, or at the lower share with three words at least.</summary>
    const double SameEvent = 0.34, SameEventWithThreeWords = 0.25;

    static readonly HashSet<string> OrganizationWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Inc", "Corp", "Corporation", "Ltd", "LLC", "AG", "SA", "GmbH", "Bank", "Ministry", "Party", "University",
        "Council", "Company", "Group", "Agency", "Association", "Commission", "Union", "Committee", "Institute",
        "Fund", "Reserve", "Parliament", "Court", "Police", "Army", "Government", "Office", "Department", "News",
        "Times", "Airlines", "Motors", "Federation", "League", "Club", "Organization", "Organisation", "Board",
        "Authority", "Senate", "Congress", "Foundation", "Network", "Systems", "Technologies", "Holdings",
    };

    static readonly HashSet<string> PlacePrepositions = new(StringComparer.Ordinal)
    {
        "in", "at", "from", "near", "across", "into", "towards", "throughout", "outside", "inside", "around",
    };

    static readonly HashSet<string> SpeechVerbs = new(StringComparer.Ordinal)
    {
        "said", "says", "told", "added", "announced", "stated", "argued", "wrote", "who", "explained", "warned",
    };

    static readonly HashSet<string> NotNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday", "January", "February", "March",
        "April", "May", "June", "July", "August", "September", "October", "November", "December", "According",
        "However", "Meanwhile", "Today", "Yesterday", "Tomorrow", "Last", "Next", "Some", "Many", "Several", "I",
    };

    static readonly HashSet<string> PlaceWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Street", "Avenue", "Square", "City", "County", "River", "Island", "Islands", "Mountain", "Mountains", "Lake",
        "Bay", "Sea", "Ocean", "Valley", "Coast", "Province", "Region", "State", "States", "Republic", "Kingdom",
    };

    /// <summary>Titles written before a person's name, not part of it.</summary>
    static readonly HashSet<string> Titles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Chair", "Chairman", "Chairwoman", "President", "Minister", "Prime", "Chancellor", "Senator", "Mr", "Mrs", "Ms",
        "Dr", "CEO", "Governor", "King", "Queen", "Pope", "General", "Mayor", "Judge", "Sir", "Secretary",
    };

    static readonly string[] Connectors = ["of", "de", "von", "van", "der", "la", "del", "du", "da", "di"];

    /// <summary>
    /// Only the user message, the schema name and the schema are read, and each answer is worked
    /// out from the message by fixed word rules, so the same prompt always gets the same answer,
    /// unlike a model served through OpenRouter, which writes its answer from the prompt.
    /// </summary>
    public static JsonNode? Answer(string name, string user, JsonNode? schema)
    {
        JsonNode? answer = name switch
        {
            "extraction" => Extraction(user, withStatements: true),
            "tagging" => Extraction(user, withStatements: false),
            "adjudication" => Adjudication(user),
            "consolidation" => Consolidation(user),
            "thread-dedup" => ThreadDedup(user),
            "summary" => Summary(user, thread: false),
            "thread-summary" => Summary(user, thread: true),
            _ => null,
        };
        var filler = new Filler(Text.Sentences(user));
        // A schema name not in the switch gets no answer of its own: Conform then fills every
        // field with the message's sentences in turn, its sentence count for numbers, and true for
        // booleans when there is a sentence.
        return schema is null ? answer : Schema.Conform(answer, schema, schema, filler, fill: answer is null);
    }

    // ---- extraction and tagging ----

    static JsonObject Extraction(string user, bool withStatements)
    {
        var (title, lead, body, vocabulary) = ParseArticle(user);
        var sentences = Text.Sentences(lead).Concat(Text.Sentences(body)).ToList();
        // Headline-only items: the title is all there is to read.
        if (sentences.Count == 0 && title.Length > 0) sentences.Add(title);

        var answer = new JsonObject();
        if (withStatements)
            answer["statements"] = new JsonArray([.. sentences
                .Where(sentence => Text.WordCount(sentence) >= 4 || sentences.Count == 1)
                .Select(Text.AsSentence).Distinct().Take(25).Select(sentence => (JsonNode)sentence)]);
        answer["entities"] = new JsonArray([.. Entities(sentences).Select(entity => (JsonNode)new JsonObject
        {
            ["name"] = entity.Name,
            ["kind"] = entity.Kind,
            ["canonical"] = entity.Name,
            ["wikidata"] = null,
        })]);

        var words = Text.StemSet(title + "\n" + lead + "\n" + body);
        // Topics are picked only by stems shared with the article, with no sense of meaning. A
        // topic counts when at least half its stems occur, so a two-word topic needs one of them.
        // At most four topics are kept.
        answer["topics"] = new JsonArray([.. vocabulary
            .Select(topic => (topic, stems: Text.StemSet(topic)))
            .Select(topic => (topic.topic, matched: topic.stems.Count(words.Contains), share: topic.stems.Count == 0 ? 0 : (double)topic.stems.Count(words.Contains) / topic.stems.Count))
            .Where(topic => topic.matched > 0 && topic.share >= 0.5)
            .OrderByDescending(topic => topic.share).ThenByDescending(topic => topic.matched)
            .Take(4).Select(topic => (JsonNode)topic.topic)]);
        return answer;
    }

    static (string Title, string Lead, string Body, List<string> Vocabulary) ParseArticle(string user)
    {
        string title = "", lead = "";
        List<string> vocabulary = [], body = [];
        bool inArticle = false, inBody = false;
        foreach (var line in user.Split('\n').Select(line => line.TrimEnd('\r')))
        {
            if (!inArticle && line.StartsWith("Topic vocabulary: "))
            {
                var list = line["Topic vocabulary: ".Length..];
                if (!list.StartsWith('(')) vocabulary = [.. list.Split(", ").Select(topic => topic.Trim()).Where(topic => topic.Length > 0)];
            }
            else if (!inArticle && line.StartsWith("Title: "))
            {
                title = line["Title: ".Length..].Trim();
                inArticle = true;
            }
            else if (inArticle && !inBody && line.StartsWith("Lead: ")) lead = line["Lead: ".Length..].Trim();
            else if (inArticle && (inBody || line.Length == 0))
            {
                inBody = true;
                body.Add(line);
            }
        }
        return (title, lead, string.Join("\n", body).Trim(), vocabulary);
    }

    sealed record Entity(string Name, string Kind, int Position)
    {
        public int Count { get; set; } = 1;
    }

    /// <summary>Runs of capitalized words ("Bank of England" included), with a kind guessed from
    /// their words and neighbours. A sentence's first word counts only if it is capitalized elsewhere too.</summary>
    static List<Entity> Entities(List<string> sentences)
    {
        var found = new List<(string Name, string Kind, bool Initial, int Position)>();
        var position = 0;
        foreach (var sentence in sentences)
        {
            var tokens = Text.Tokens(sentence).ToList();
            var start = 0;
            while (start < tokens.Count)
            {
                if (!IsCapitalized(tokens[start].Value))
                {
                    start++;
                    continue;
                }
                var end = start;
                while (end + 1 < tokens.Count && Adjacent(sentence, tokens[end], tokens[end + 1])
                    && (IsCapitalized(tokens[end + 1].Value)
                        || (Connectors.Contains(tokens[end + 1].Value) && end + 2 < tokens.Count
                            && Adjacent(sentence, tokens[end + 1], tokens[end + 2]) && IsCapitalized(tokens[end + 2].Value))))
                    end++;
                var first = start;
                // A sentence-opening "The"/"In"... is not part of the name.
                if (first == 0 && (Text.IsStopWord(tokens[0].Value) || NotNames.Contains(tokens[0].Value))) first++;
                var titled = false;
                for (; first < end && Titles.Contains(tokens[first].Value); first++) titled = true;
                var words = tokens[first..(end + 1)].Select(token => token.Value).ToList();
                if (words.Count > 0 && !(words.Count == 1 && (NotNames.Contains(words[0]) || Text.IsStopWord(words[0]))))
                {
                    var name = Clean(string.Join(" ", words));
                    var before = first > 0 ? tokens[first - 1].Value.ToLowerInvariant() : "";
                    var after = end + 1 < tokens.Count ? tokens[end + 1].Value.ToLowerInvariant() : "";
                    // Organization words or an acronym; after "in", "at"... a place; a title,
                    // a speech verb or two plain words a person; one word alone an organization.
                    string kind =
                        words.Any(OrganizationWords.Contains) || words.All(word => word.Length > 1 && word.All(ch => !char.IsLetter(ch) || char.IsUpper(ch))) ? "organization"
                        : PlacePrepositions.Contains(before) || PlaceWords.Contains(words[^1]) ? "place"
                        : titled || words.Count >= 2 || SpeechVerbs.Contains(after) ? "person"
                        : "organization";
                    if (name.Length > 0) found.Add((name, kind, first == 0, position++));
                }
                start = end + 1;
            }
        }

        var midSentence = found.Where(entity => !entity.Initial).Select(entity => entity.Name).ToHashSet();
        var entities = new Dictionary<string, Entity>();
        foreach (var (name, kind, initial, at) in found)
        {
            // A lone capitalized sentence opener is just an opener unless the text names it elsewhere.
            if (initial && !name.Contains(' ') && !midSentence.Contains(name) && found.Count(entity => entity.Name == name) == 1) continue;
            if (entities.TryGetValue(name, out var known)) known.Count++;
            else entities[name] = new Entity(name, kind, at);
        }
        // "Tusk" after "Donald Tusk" is the same person, counted under the full name.
        foreach (var single in entities.Values.Where(entity => !entity.Name.Contains(' ')).ToList())
        {
            if (entities.Values.FirstOrDefault(full => full.Kind == "person" && full.Name.EndsWith(" " + single.Name)) is { } person)
            {
                entities.Remove(single.Name);
                person.Count += single.Count;
            }
        }
        return [.. entities.Values.OrderByDescending(entity => entity.Count).ThenBy(entity => entity.Position).Take(12)];
    }

    static bool IsCapitalized(string word) => char.IsUpper(word[0]);

    static bool Adjacent(string sentence, Match left, Match right) =>
        string.IsNullOrWhiteSpace(sentence[(left.Index + left.Length)..right.Index]);

    /// <summary>Only letters, digits, spaces, inner hyphens and apostrophes, as the prompt asks.</summary>
    static string Clean(string name) =>
        string.Join(" ", new string([.. name.Where(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '\'')])
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => word.Trim('-', '\'')).Where(word => word.Length > 0));

    // ---- adjudication ----

    static JsonObject Adjudication(string user)
    {
        string title = "", lead = "";
        var candidates = new List<(int Number, List<string> Titles)>();
        var inCandidates = false;
        foreach (var line in user.Split('\n').Select(line => line.TrimEnd('\r')))
        {
            if (line.StartsWith("Candidate stories:")) inCandidates = true;
            else if (!inCandidates && line.StartsWith("Title: ")) title = line["Title: ".Length..];
            else if (!inCandidates && line.StartsWith("Lead: ")) lead = line["Lead: ".Length..];
            else if (inCandidates && NumberedLine().Match(line) is { Success: true } numbered)
                candidates.Add((int.Parse(numbered.Groups[1].Value), [numbered.Groups[2].Value]));
            else if (inCandidates && candidates.Count > 0 && SubLine().Match(line) is { Success: true } sub)
                candidates[^1].Titles.Add(sub.Groups[1].Value);
        }

        var article = Text.StemSet(title + "\n" + lead);
        var scored = candidates
            .Select(candidate =>
            {
                var words = Text.StemSet(string.Join("\n", candidate.Titles));
                var shared = article.Where(words.Contains).ToList();
                return (candidate.Number, Score: Text.Overlap(article, words), Shared: shared);
            })
            .OrderByDescending(candidate => candidate.Score).ToList();

        // The same-event decision rests only on shared content words. With two shared stems the
        // overlap must reach 0.34, and with three or more it must reach 0.25. Confidence is 0.5
        // plus half the score, capped at 0.99, so an overlap of 0.40 gives 0.70.
        if (scored.Count > 0 && scored[0].Shared.Count >= 2
            && scored[0].Score >= (scored[0].Shared.Count >= 3 ? SameEventWithThreeWords : SameEvent))
            return new JsonObject
            {
                ["story"] = scored[0].Number,
                ["confidence"] = Math.Round(Math.Min(0.99, 0.5 + scored[0].Score / 2), 2),
                ["reason"] = $"Story {scored[0].Number} reports the same event: it shares {scored[0].Shared.Count} content words with the article ({string.Join(", ", scored[0].Shared.Take(8))}), overlap {scored[0].Score:0.00}.",
            };
        var best = scored.FirstOrDefault();
        return new JsonObject
        {
            ["story"] = null,
            ["confidence"] = Math.Round(Math.Max(0.5, 1 - best.Score), 2),
            ["reason"] = scored.Count == 0
                ? "No candidate story was given."
                : $"None of the candidates reports the same event: the closest, story {best.Number}, shares only {best.Shared.Count} content words (overlap {best.Score:0.00}).",
        };
    }

    // ---- consolidation and thread deduplication ----

    static JsonObject Consolidation(string user)
    {
        var decisions = new JsonArray();
        foreach (var (number, text, candidates) in Numbered(user, "Statement", "Claim"))
        {
            var best = Closest(text, candidates);
            // A match at overlap 0.5 or above is called "contradicts" only when both texts carry
            // figures and those figures differ, or when one text is negated and the other is not.
            // Any other match is called "supports".
            var (action, claim) = best is { } match && match.Score >= SameFact
                ? (Conflicting(text, match.Text) ? "contradicts" : "supports", (int?)match.Number)
                : ("new", null);
            decisions.Add(new JsonObject { ["statement"] = number, ["action"] = action, ["claim"] = claim });
        }
        return new JsonObject { ["decisions"] = decisions };
    }

    static JsonObject ThreadDedup(string user)
    {
        var decisions = new JsonArray();
        foreach (var (number, text, candidates) in Numbered(user, "Claim", "Candidate"))
        {
            var best = Closest(text, candidates);
            decisions.Add(new JsonObject
            {
                ["claim"] = number,
                ["same"] = best is { } match && match.Score >= SameFact && !Conflicting(text, match.Text) ? match.Number : null,
            });
        }
        return new JsonObject { ["decisions"] = decisions };
    }

    /// <summary>"Head N: text" lines, each with its indented "Candidate M: text" lines.</summary>
    static List<(int Number, string Text, List<(int Number, string Text)> Candidates)> Numbered(string user, string head, string candidate)
    {
        var entries = new List<(int, string, List<(int, string)>)>();
        foreach (var line in user.Split('\n').Select(line => line.TrimEnd('\r')))
        {
            if (Regex.Match(line, $@"^{head} (\d+): (.*)$") is { Success: true } entry)
                entries.Add((int.Parse(entry.Groups[1].Value), entry.Groups[2].Value, []));
            else if (entries.Count > 0 && Regex.Match(line, $@"^\s+{candidate} (\d+): (.*)$") is { Success: true } option)
                entries[^1].Item3.Add((int.Parse(option.Groups[1].Value), option.Groups[2].Value));
        }
        return entries;
    }

    /// <summary>The candidate sharing the largest part of its words (figures aside) with the text.</summary>
    static (int Number, string Text, double Score)? Closest(string text, List<(int Number, string Text)> candidates)
    {
        var words = Words(text);
        return candidates.Count == 0
            ? null
            : candidates.Select(candidate => (candidate.Number, candidate.Text, Score: Text.Overlap(words, Words(candidate.Text))))
                .OrderByDescending(candidate => candidate.Score).First();
    }

    static HashSet<string> Words(string text) => [.. Text.StemSet(text).Where(word => !Text.IsNumber(word))];

    /// <summary>Different figures, or one side denying what the other states.</summary>
    static bool Conflicting(string a, string b)
    {
        var (numbersA, numbersB) = (Text.Numbers(a), Text.Numbers(b));
        return (numbersA.Count > 0 && numbersB.Count > 0 && !numbersA.SetEquals(numbersB)) || Text.Negated(a) != Text.Negated(b);
    }

    // ---- story and thread summaries ----

    static JsonObject Summary(string user, bool thread)
    {
        var claims = new List<(int Number, int Sources, string Text)>();
        var contradictions = new List<(int A, int B)>();
        var stories = new List<string>();
        var section = "";
        foreach (var line in user.Split('\n').Select(line => line.TrimEnd('\r')))
        {
            if (line.StartsWith("Stories in the thread")) section = "stories";
            else if (line.StartsWith("Claims")) section = "claims";
            else if (line.StartsWith("Contradictions")) section = "contradictions";
            else if (section == "stories" && line.StartsWith("- ")) stories.Add(line[2..]);
            else if (section == "claims" && ClaimLine().Match(line) is { Success: true } claim)
                claims.Add((int.Parse(claim.Groups[1].Value), int.Parse(claim.Groups[2].Value), claim.Groups[3].Value));
            else if (section == "contradictions" && ContradictionLine().Match(line) is { Success: true } pair)
                contradictions.Add((int.Parse(pair.Groups[1].Value), int.Parse(pair.Groups[2].Value)));
        }

        var byNumber = claims.ToDictionary(claim => claim.Number, claim => claim.Text);
        // The summary is the first four claims (seven for a thread) copied as sentences rather
        // than written anew. At most the first contradiction is added after them.
        var sentences = claims.Take(thread ? 7 : 4).Select(claim => Text.AsSentence(claim.Text)).ToList();
        foreach (var (a, b) in contradictions.Take(1))
            if (byNumber.TryGetValue(a, out var textA) && byNumber.TryGetValue(b, out var textB))
                sentences.Add($"Sources disagree: one reports that {Lower(textA.TrimEnd('.'))}, another that {Lower(textB.TrimEnd('.'))}.");
        if (thread && sentences.Count < 3 && stories.Count > 0)
            sentences.Insert(0, $"The thread follows {stories.Count} {(stories.Count == 1 ? "story" : "stories")}: {string.Join("; ", stories.Take(3))}.");
        if (sentences.Count < (thread ? 3 : 2) && claims.Count > 0)
            sentences.Add($"{(claims[0].Sources == 1 ? "One source reports" : $"{claims[0].Sources} sources report")} the main fact.");

        var summary = string.Join(" ", sentences);
        if (thread) return new JsonObject { ["summary"] = summary };

        // The title is the first claim with any leading "According to ...," removed, cut to 15
        // words and given a capital first letter.
        var headline = claims.Count == 0 ? "" : AttributionPrefix().Replace(claims[0].Text, "").Trim().TrimEnd('.', '!', '?');
        var titleWords = headline.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var title = string.Join(" ", titleWords.Take(15));
        if (title.Length > 0) title = char.ToUpperInvariant(title[0]) + title[1..];
        return new JsonObject { ["title"] = title, ["summary"] = summary };
    }

    static string Lower(string text) =>
        text.Length > 1 && char.IsUpper(text[0]) && !char.IsUpper(text[1]) ? char.ToLowerInvariant(text[0]) + text[1..] : text;

    [GeneratedRegex(@"^(\d+)\.\s+(.*)$")]
    private static partial Regex NumberedLine();

    [GeneratedRegex(@"^\s+-\s+(.*)$")]
    private static partial Regex SubLine();

    [GeneratedRegex(@"^(\d+)\.\s+\[(\d+) sources?\]\s+(.*)$")]
    private static partial Regex ClaimLine();

    [GeneratedRegex(@"^- claim (\d+) contradicts claim (\d+)")]
    private static partial Regex ContradictionLine();

    [GeneratedRegex(@"^According to [^,]+,\s*", RegexOptions.IgnoreCase)]
    private static partial Regex AttributionPrefix();
}

/// <summary>Sentences of the message, handed out in turn to fill the strings of a schema.</summary>
public sealed class Filler(List<string> sentences)
{
    int _next;

    public int Count => sentences.Count;

    public string Next() => sentences.Count == 0 ? "" : sentences[_next++ % sentences.Count];
}

/// <summary>Fits a JSON value to a JSON schema (the subset response_format schemas use: type,
/// properties, items, enum, const, anyOf/oneOf, $ref, min/maxItems). With fill, what is missing is
/// made from the message's sentences; otherwise it gets the type's empty value.</summary>
public static class Schema
{
    public static JsonNode? Conform(JsonNode? value, JsonNode? schema, JsonNode root, Filler filler, bool fill, int depth = 0)
    {
        // Past a nesting depth of 32, and for any schema that is not an object, the value is
        // returned as given and not checked.
        if (schema is not JsonObject rules || depth > 32) return value?.DeepClone();
        if (rules["$ref"]?.GetValue<string>() is { } reference)
            return Conform(value, Resolve(root, reference), root, filler, fill, depth + 1);
        if (rules["const"] is { } constant) return constant.DeepClone();
        if (rules["enum"] is JsonArray allowed)
            return allowed.Any(option => JsonNode.DeepEquals(option, value)) ? value?.DeepClone() : allowed.FirstOrDefault()?.DeepClone();
        if ((rules["anyOf"] ?? rules["oneOf"]) is JsonArray options && options.Count > 0)
        {
            var fitting = options.FirstOrDefault(option => Fits(value, option, root))
                ?? options.FirstOrDefault(option => !Types(option as JsonObject).SequenceEqual(["null"])) ?? options[0];
            return Conform(value, fitting, root, filler, fill, depth + 1);
        }

        var types = Types(rules);
        if (types.Count == 0)
        {
            if (rules["properties"] is not null) types = ["object"];
            else if (rules["items"] is not null) types = ["array"];
            else return value?.DeepClone();
        }
        if (value is null)
            return types.Contains("null") && !fill ? null : Empty(types.First(type => type != "null"), rules, root, filler, fill, depth);

        var kind = KindOf(value);
        if (kind == "object" && types.Contains("object"))
        {
            var source = value.AsObject();
            if (rules["properties"] is not JsonObject properties) return source.DeepClone();
            var result = new JsonObject();
            foreach (var (name, property) in properties)
                result[name] = source.TryGetPropertyValue(name, out var given)
                    ? Conform(given, property, root, filler, false, depth + 1)
                    : Conform(null, property, root, filler, fill, depth + 1);
            if (rules["additionalProperties"] is not JsonValue closed || closed.GetValueKind() != JsonValueKind.False)
                foreach (var (name, extra) in source.Where(pair => !properties.ContainsKey(pair.Key)))
                    result[name] = extra?.DeepClone();
            return result;
        }
        if (kind == "array" && types.Contains("array"))
        {
            var items = value.AsArray().Select(item => Conform(item, rules["items"], root, filler, false, depth + 1)).ToList();
            if (rules["maxItems"]?.GetValue<int>() is { } max && items.Count > max) items = items[..max];
            while (rules["minItems"]?.GetValue<int>() is { } min && items.Count < min)
                items.Add(Conform(null, rules["items"], root, filler, true, depth + 1));
            return new JsonArray([.. items]);
        }
        if (types.Contains(kind) || (kind == "integer" && types.Contains("number"))) return value.DeepClone();
        if (kind == "number" && types.Contains("integer")) return (long)Math.Round(Number(value));
        if (types.Contains("string")) return kind == "string" ? value.DeepClone() : value.ToJsonString();
        return types.Contains("null") ? null : Empty(types.First(type => type != "null"), rules, root, filler, fill, depth);
    }

    static JsonNode? Empty(string type, JsonObject rules, JsonNode root, Filler filler, bool fill, int depth) => type switch
    {
        "string" => fill ? filler.Next() : "",
        "integer" => fill ? filler.Count : 0,
        "number" => fill ? filler.Count : 0,
        "boolean" => fill && filler.Count > 0,
        "array" => new JsonArray([.. Enumerable.Range(0, Math.Max(rules["minItems"]?.GetValue<int>() ?? 0, fill ? Math.Min(3, filler.Count) : 0))
            .Select(_ => Conform(null, rules["items"], root, filler, fill, depth + 1))]),
        "object" => Conform(new JsonObject(), rules, root, filler, fill, depth + 1),
        _ => null,
    };

    static bool Fits(JsonNode? value, JsonNode? schema, JsonNode root)
    {
        if (schema is JsonObject rules && rules["$ref"]?.GetValue<string>() is { } reference) schema = Resolve(root, reference);
        var types = Types(schema as JsonObject);
        var kind = value is null ? "null" : KindOf(value);
        return types.Count == 0 || types.Contains(kind) || (kind == "integer" && types.Contains("number"));
    }

    static List<string> Types(JsonObject? rules) => rules?["type"] switch
    {
        JsonArray many => [.. many.Select(type => type!.GetValue<string>())],
        JsonValue one => [one.GetValue<string>()],
        _ => [],
    };

    static string KindOf(JsonNode value) => value.GetValueKind() switch
    {
        JsonValueKind.Object => "object",
        JsonValueKind.Array => "array",
        JsonValueKind.String => "string",
        JsonValueKind.True or JsonValueKind.False => "boolean",
        JsonValueKind.Number => Number(value) % 1 == 0 ? "integer" : "number",
        _ => "null",
    };

    static double Number(JsonNode value) => double.Parse(value.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);

    static JsonNode? Resolve(JsonNode root, string reference)
    {
        JsonNode? node = root;
        foreach (var part in reference.TrimStart('#').Split('/', StringSplitOptions.RemoveEmptyEntries))
            node = node?[part.Replace("~1", "/").Replace("~0", "~")];
        return node;
    }
}
