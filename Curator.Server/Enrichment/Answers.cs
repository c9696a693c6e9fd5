using Curator.Server.Tags;

namespace Curator.Server.Enrichment;

/// <summary>
/// Structured answer to the extraction prompt: one blurb in, the statements it holds and the
/// things it connects to out.
/// </summary>
/// <param name="Statements">Self-contained propositions drawn from the item.</param>
/// <param name="Entities">Things the item connects to.</param>
/// <param name="Topics">Domain concepts discussed, beyond named things.</param>
public record ExtractionAnswer(
    List<string> Statements,
    List<ExtractedEntity> Entities,
    List<string> Topics);

/// <summary>One consolidation decision: statement N supports or contradicts candidate claim M, or is new.</summary>
public record ConsolidationDecision(int Statement, string Action, int? Claim);

/// <summary>The answer to the consolidation prompt.</summary>
public record ConsolidationAnswer(List<ConsolidationDecision> Decisions);
