using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Curator.Server.Enrichment;
using Curator.Server.Jobs;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

/// <summary>
/// Operator tools: retrying failed enrichment work and bulk re-embedding.
/// </summary>
[ApiController]
[Authorize(Policy = "Administrator")]
[Route("api/jobs")]
public class JobsController(IBackgroundJobClient jobs, CuratorDbContext db) : ControllerBase
{
    /// <summary>Item versions that exhausted their enrichment attempts.</summary>
    [HttpGet("failed-items")]
    public async Task<ActionResult<IEnumerable<FailedItemDto>>> FailedItems(
        CancellationToken cancellationToken) =>
        await db.ItemVersions.AsNoTracking()
            .Where(version => version.Status == ItemVersionStatus.Failed && !version.Superseded)
            .OrderByDescending(version => version.IngestedAt)
            .Take(100)
            .Select(version => new FailedItemDto
            {
                Id = version.PublicId,
                Source = version.Item.Source.Key,
                Title = version.Title,
                Url = version.Item.Url,
                Attempts = version.Attempts,
                LastError = version.LastError,
                IngestedAt = version.IngestedAt
            })
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Resets every failed item back to the stage it last reached and enqueues it
    /// again.
    /// </summary>
    [HttpPost("failed-items/retry")]
    [ProducesResponseType(typeof(int), 202)]
    public async Task<ActionResult<int>> RetryFailed(CancellationToken cancellationToken)
    {
        // Only versions that are not superseded are reset, the same filter the failed-items
        // listing uses, so older versions stay failed even if they also ran out of attempts.
        var failed = await db.ItemVersions
            .Where(version => version.Status == ItemVersionStatus.Failed && !version.Superseded)
            .ToListAsync(cancellationToken);

        foreach (var version in failed)
        {
            // The checks run from the latest stage to the earliest and the first match wins: a
            // version with statements resumes at Extracted even if it also has story links or an
            // embedding. A version without its own embedding starts over from Pending. Story links
            // are matched on the item, not this version, so an embedded version of an already
            // attached item resumes at Attached, any other at Embedded.
            version.Status = await db.Statements.AnyAsync(
                    statement => statement.ItemVersionId == version.Id, cancellationToken)
                ? ItemVersionStatus.Extracted
                : !await db.ItemEmbeddings.AnyAsync(
                    embedding => embedding.ItemVersionId == version.Id, cancellationToken)
                    ? ItemVersionStatus.Pending
                    : await db.StoryItems.AnyAsync(
                        storyItem => storyItem.ItemId == version.ItemId, cancellationToken)
                        ? ItemVersionStatus.Attached
                        : ItemVersionStatus.Embedded;
            // Attempts goes back to zero so the retried job gets its full attempt budget again,
            // rather than failing at once on the count it had already used up.
            version.Attempts = 0;
            version.LastEnqueuedAt = DateTime.UtcNow;
        }

        // Changes are saved before anything is enqueued, so a job that starts right away already
        // reads the reset status and attempt count. If the save throws, no job has been queued
        // yet.
        await db.SaveChangesAsync(cancellationToken);

        foreach (var version in failed)
        {
            // The id is copied into a local so that each enqueued expression captures a plain
            // value for its own version.
            var id = version.Id;
            // CancellationToken.None is passed because the request's token ends with the request,
            // while the queued job runs later on its own.
            jobs.Enqueue<EnrichItemJob>(job => job.ExecuteAsync(id, CancellationToken.None));
        }

        // The count covers every version that was reset. When no version has failed, nothing is
        // saved or queued and the result is 0.
        return Accepted(failed.Count);
    }

    /// <summary>
    /// Queues a re-embed of every current version.
    /// </summary>
    [HttpPost("reembed")]
    [ProducesResponseType(typeof(JobStartedDto), 202)]
    public ActionResult<JobStartedDto> Reembed() => Accepted(new JobStartedDto
        { JobId = jobs.Enqueue<ReembedJob>(job => job.ExecuteAsync(CancellationToken.None)) });
}

/// <summary>One page of stories.</summary>
public class StoryPage
{
    public List<StorySummaryDto> Items { get; set; } = [];
    /// <summary>
    /// A null value means there is no further page.
    /// </summary>
    public string? NextCursor { get; set; }
}

public class StorySummaryDto
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Excerpt { get; set; }
    public bool HasSummary { get; set; }
    public DateTime LastActivityAt { get; set; }
    public int ItemCount { get; set; }
    public int SourceCount { get; set; }
    public List<TagRefDto> Tags { get; set; } = [];

    public bool Followed { get; set; }
    public bool Saved { get; set; }
    public bool Hidden { get; set; }
    public bool Resurfaced { get; set; }
}

/// <summary>A configured feed.</summary>
public class FeedSourceDto
{
    public string Key { get; set; } = null!;
    public string? Outlet { get; set; }
    public string Name { get; set; } = null!;
    public string? Language { get; set; }
    public bool Enabled { get; set; }
}

public class StoryDetailDto
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }
    public string? SummaryModel { get; set; }
    public string? SummaryPromptVersion { get; set; }
    public DateTime? SummarizedAt { get; set; }
    /// <summary>
    /// Only the flag is set here, not a date comparison. Readers use it together with the model and
    /// prompt-version fields above it.
    /// </summary>
    public bool SummaryCurrent { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    /// <summary>
    /// When this is set, the story has been merged into the story with this id.
    /// </summary>
    public Guid? MergedInto { get; set; }

    // The signed-in reader's follow/save/hide state.
    public bool Followed { get; set; }
    public bool Saved { get; set; }
    public bool Hidden { get; set; }

    public List<StoryItemDto> Items { get; set; } = [];
    public List<ClaimDto> Claims { get; set; } = [];
}

public class StoryItemDto
{
    public Guid Id { get; set; }
    public string Source { get; set; } = null!;
    public string? Url { get; set; }
    public string? Title { get; set; }
    public string? Language { get; set; }
    public DateTime EffectiveAt { get; set; }

    public string Method { get; set; } = null!;

    public double? Similarity { get; set; }
    public string? AdjudicationModel { get; set; }
    public List<TagRefDto> Tags { get; set; } = [];
}

/// <summary>One consensus statement, with its attributed supporting quotes.</summary>
public class ClaimDto
{
    public Guid Id { get; set; }
    public string Text { get; set; } = null!;
    public ClaimStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public int SourceCount { get; set; }
    public List<SupportDto> Support { get; set; } = [];
    public List<Guid> Contradicts { get; set; } = [];
}

/// <summary>A verbatim quote, with where it came from.</summary>
public class SupportDto
{
    public Guid StatementId { get; set; }
    public string Text { get; set; } = null!;
    public bool Superseded { get; set; }
    public string? ExtractionModel { get; set; }
    public string? ConsolidationModel { get; set; }

    public Guid ItemId { get; set; }
    public Guid ItemVersionId { get; set; }
    public string Source { get; set; } = null!;
    public string? Url { get; set; }
    public string? ArticleTitle { get; set; }
    public DateTime? PublishedAt { get; set; }
}

public class SplitRequest
{
    public List<Guid> Items { get; set; } = null!;
}

public class MergeRequest
{
    public Guid Story { get; set; }
    public string? Note { get; set; }
}

/// <summary>A reader's follow, save and hide switches on one story.</summary>
public class UserStoryRequest
{
    public bool Followed { get; set; }
    public bool Saved { get; set; }
    public bool Hidden { get; set; }
}

/// <summary>The reader's switch on one story, with when each switch was thrown.</summary>
public class UserStoryDto
{
    public Guid StoryId { get; set; }
    public bool Followed { get; set; }
    /// <summary>
    /// Each timestamp belongs to its own switch and is null when the reader never set it.
    /// </summary>
    public DateTime? FollowedAt { get; set; }
    public bool Saved { get; set; }
    public DateTime? SavedAt { get; set; }
    public bool Hidden { get; set; }
    public DateTime? HiddenAt { get; set; }

    /// <summary>Builds the state from the reader's row, with every switch off when there is none.</summary>
    public static UserStoryDto From(Guid storyId, UserStory? row) => new()
    {
        StoryId = storyId,
        Followed = row?.Followed ?? false,
        FollowedAt = row?.FollowedAt,
        Saved = row?.Saved ?? false,
        SavedAt = row?.SavedAt,
        Hidden = row?.Hidden ?? false,
        HiddenAt = row?.HiddenAt,
    };
}

public class FailedItemDto
{
    public Guid Id { get; set; }
    public string Source { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string Url { get; set; } = null!;
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime IngestedAt { get; set; }
}

/// <summary>A queued job's id.</summary>
public class JobStartedDto
{
    public string? JobId { get; set; }
    /// <summary>
    /// This can be null. Reembed fills only JobId.
    /// </summary>
    public int? Pending { get; set; }
}
