namespace Curator.Server.Enrichment;

/// <summary>The model's verdict on an article in the gray zone: the 1-based number of the candidate
/// story that reports the same event (null when none), how confident it is, and why.</summary>
public record AdjudicationAnswer(int? Story, double Confidence, string Reason);
