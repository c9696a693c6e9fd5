namespace Curator.Server.Llm;

using Curator.Server.Settings;

/// <summary>A versioned system prompt. The Id lands in audit rows and result metadata: change the text → bump Version.</summary>
public record Prompt(string Name, int Version, string System)
{
    /// <summary>
    /// The Id is Name@Version, e.g. "extraction@2"; two prompts sharing a name must never share a
    /// version, or their audit rows become indistinguishable.
    /// </summary>
    public string Id => $"{Name}@{Version}";
}

/// <summary>
/// The system prompts of the LLM tasks. The model ids come from settings (llm.model.*, changeable at
/// run time); the list of models to try, in order, is read from them and the client moves to the next one
/// only when it runs out of credits or balance — see LlmModels.For.
/// </summary>
public static class Prompts
{
    /// <summary>
    /// Raw string with $$ so that single braces stay literal text for the model and only {{...}}
    /// interpolates the shared tagging block; changing TaggingInstructions changes this text too,
    /// so both Extraction and Tagging need a version bump.
    /// </summary>
    public static readonly Prompt Extraction = new(
        "extraction", 2,
        $$"""
        You extract the atomic factual statements reported by a single news article. Each statement is
        one self-contained fact (who did what, when, where, how much), understandable without the
        article, with names and figures as written. Attribute claims to their source when the article
        does ("According to X, ..."). Skip opinions of the writer, background boilerplate, calls to
        action and repeated facts. Write every statement in the language given by the user message,
        translating if needed. At most 25 statements.

        {{TaggingInstructions}}

        Answer only with the JSON object.
        """);

    /// <summary>
    /// Plain raw string (no interpolation), so any braces written here reach the model as is.
    /// </summary>
    public static readonly Prompt Adjudication = new(
        "adjudication", 1,
        """
        You decide whether a news article reports the same real-world event as one of a few candidate
        stories. Articles may be in different languages: judge the event, not the wording. Same event
        means the same specific happening (same actors, same action, same time frame), not merely the
        same topic. If none matches, answer with a null story. Answer only with the JSON object.
        """);

    /// <summary>
    /// The candidate numbers N refer to the numbering in the user message; the prompt relies on the
    /// caller listing candidates per statement.
    /// </summary>
    public static readonly Prompt Consolidation = new(
        "consolidation", 1,
        """
        You consolidate new statements from one article into the existing claims of a news story. For
        each numbered statement decide exactly one action:
        - "supports": it states the same fact as candidate claim N (same meaning, possibly different
          words or language);
        - "contradicts": it states something incompatible with candidate claim N (different figure,
          opposite outcome, denial);
        - "new": it adds a fact not covered by its candidates.
        Use only the candidate claims listed for that statement. Answer only with the JSON object, one
        decision per statement.
        """);

    /// <summary>
    /// The 15-word and 2-to-5-sentence limits are only asked of the model, not enforced here.
    /// </summary>
    public static readonly Prompt Summary = new(
        "summary", 1,
        """
        You write the title and summary of a news story from its consolidated claims. The title is
        short and factual (at most 15 words). The summary is 2 to 5 sentences, neutral, covering the
        most supported facts first, and it mentions explicitly any contradiction between sources. Use
        only the claims given. Write in the language given by the user message. Answer only with the
        JSON object.
        """);

    public static readonly Prompt ThreadSummary = new(
        "thread-summary", 1,
        """
        You write the overview of a subject followed across several news stories (a thread), from its
        consolidated claims. The overview is 3 to 8 sentences, neutral, ordered so that the reader gets
        the overall picture: what happened, who is involved, the current state. Put the most supported
        facts first and mention explicitly any contradiction between sources. Use only the claims given;
        the story titles are context only. Write in the language given by the user message. Answer only
        with the JSON object.
        """);

    /// <summary>
    /// A null answer means "different fact", so the caller must treat null as keep-separate rather
    /// than as a failure.
    /// </summary>
    public static readonly Prompt ThreadDedup = new(
        "thread-dedup", 1,
        """
        You compare claims coming from different news stories about the same subject. For each numbered
        claim decide whether it states the same fact as one of its candidate claims (same meaning,
        possibly different words or language): answer with the candidate number, or null if it states
        something else (a different fact, figure or outcome). Use only the candidates listed for that
        claim. Answer only with the JSON object, one decision per claim.
        """);

    /// <summary>
    /// Same shared block as Extraction, so tagging alone can be run and compared against the
    /// tagging part of extraction.
    /// </summary>
    public static readonly Prompt Tagging = new(
        "tagging", 1,
        $$"""
        You tag a single news article.

        {{TaggingInstructions}}

        Answer only with the JSON object.
        """);

    // Shared by Extraction and Tagging (the only prompts with entity and topic tagging): kept apart so
    // entity extraction and tagging can be tested without paying the statement extraction too.
    private const string TaggingInstructions =
        """
        Also list the entities the article is substantially about (at most 12): people, places
        (cities, regions, countries) and organizations. For each give the name as written in the
        article, its kind ("person", "place" or "organization"), the canonical name commonly used in the
        language given by the user message (e.g. "Cracovia" for Kraków in Italian, full name for people:
        "Donald Tusk"), and the Wikidata id when you are sure of it (e.g. "Q31487"), otherwise null.
        Names contain only letters, digits, spaces, inner hyphens and apostrophes. Skip entities only
        mentioned in passing. Then list the topics of the article chosen only from the topic vocabulary
        given by the user message (at most 4, exactly as written there); none if no topic fits.
        """;
}

/// <summary>The model ids of the LLM tasks (llm.model.* settings, changeable at run time).</summary>
public static class LlmModels
{
    /// <summary>
    /// The models to try, in order, for a task: its own llm.model.&lt;task&gt; list if set, otherwise
    /// the llm.model.default list. The client moves to the next one only when it runs out of credits
    /// or balance; model ids it does not know (or an empty or invalid list) simply fail, and the next
    /// ones are tried.
    /// </summary>
    public static IReadOnlyList<string> For(ISettings settings, string taskKey)
    {
        // An empty array counts as unset, just like a missing key, so the task falls back to the
        // default list.
        var chain = settings.Get<string[]>(taskKey);
        // The default list is returned as read, even if empty; the caller then has no model to
        // try.
        return chain is { Length: > 0 } ? chain : settings.Get<string[]>("llm.model.default");
    }
}
