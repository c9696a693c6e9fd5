using System.Collections.Generic;

namespace Curator.Server.Threads;

/// <summary>One claim's deduplication decision.</summary>
/// <param name="Claim">The one-based number of the claim in the prompt.</param>
/// <param name="Same">The number of the candidate claim stating the same fact, or null when it states something else.</param>
public record ThreadDedupDecision(int Claim, int? Same);

/// <summary>The thread deduplication model's answer: one decision per numbered claim.</summary>
/// <param name="Decisions">One entry per numbered claim.</param>
public record ThreadDedupAnswer(List<ThreadDedupDecision> Decisions);

/// <summary>The thread summarisation model's answer.</summary>
/// <param name="Summary">The thread's story so far; empty when the sources say nothing.</param>
public record ThreadSummaryAnswer(string Summary);
