using System.Collections.Generic;

namespace Curator.Server.Threads;

/// <summary>One link's deduplication verdict.</summary>
/// <param name="Claim">Which of this batch's links this verdict is about.</param>
/// <param name="Same">The already-stored thread this link shares its subject with, or null for new.</param>
public record ThreadDedupDecision(int Claim, int? Same);

/// <summary>The thread deduplication model's answer: one verdict per claimed link.</summary>
/// <param name="Decisions">One entry per claimed link.</param>
public record ThreadDedupAnswer(List<ThreadDedupDecision> Decisions);

/// <summary>The thread summarisation model's answer.</summary>
/// <param name="Summary">The thread's story so far; empty when the sources say nothing.</param>
public record ThreadSummaryAnswer(string Summary);
