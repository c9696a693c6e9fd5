namespace Curator.Server.Enrichment;

/// <summary>The model's verdict on a review-band draft: the <see cref="Curator.Domain.Story"/> id the page
/// is an instalment of (null when it isn't one) and how confident it is.</summary>
public record AdjudicationAnswer(int? Story, double Confidence, string Reason);
