/*
 * Declares plain data shapes for story merging and defines no behavior of its own.
 * MergeCandidateDto summarizes a story that could be merged. MergeStoriesRequest names the stories
 * to merge, an optional survivor and a note. ManualMergeDto records one merge together with the
 * similarity figures and thresholds that applied.
 */
using Curator.Data;
using Curator.Domain.Stories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

public class MergeCandidateDto
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public int ItemCount { get; set; }
    public bool HasSummary { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
}

public class MergeStoriesRequest
{
    public List<Guid> Stories { get; set; }
    /// <summary>
    /// Survivor is nullable, so a request may leave the surviving story unspecified.
    /// </summary>
    public Guid? Survivor { get; set; }
    public string? Note { get; set; }
}

public class ManualMergeDto
{
    public Guid Id { get; set; }
    public DateTime At { get; set; }
    public string Actor { get; set; }
    public ManualMergeOrigin Origin { get; set; }
    public Guid BatchId { get; set; }
    public string? Note { get; set; }
    public Guid SurvivorId { get; set; }
    public string SurvivorTitle { get; set; }
    public int SurvivorItemCount { get; set; }
    public string AbsorbedTitle { get; set; }
    public int AbsorbedItemCount { get; set; }
    /// <summary>
    /// These are measured between the survivor and the absorbed story. The similarity values are
    /// nullable, so a record may carry none.
    /// </summary>
    public double ActivityGapHours { get; set; }
    public double? CentroidSimilarity { get; set; }
    public double? MaxItemSimilarity { get; set; }
    public string? EmbeddingModel { get; set; }
    public double AutoMergeThreshold { get; set; }
    public double AdjudicationThreshold { get; set; }
    public double StoryLifetimeHours { get; set; }
}
