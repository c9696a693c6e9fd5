/*
 * Serves three administrator-only endpoints under api/curation: a list of recently active open
 * stories to review as merge candidates, a manual merge with the caller's subject recorded as the
 * actor, and an audit list of past merges. The two lists read the database context directly
 * without change tracking. The merge is handed entirely to the injected Curation service, so the
 * controller only passes the request through and maps the resulting entity to a DTO. Candidates
 * and the merge result share the MergeCandidateDto shape.
 */
using Curator.Data;
using Curator.Domain;
using Curator.Domain.Stories;
using Curator.Server.Enrichment;
using Curator.Server.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

/// <summary>
/// Story curation for administrators: recent open stories to review for merging, the audit of
/// past merges, and the manual merge itself.
/// </summary>
[ApiController]
[Authorize(Policy = nameof(Policies.Administrator))]
[Route("api/curation")]
public class CurationController : ControllerBase
{
    private readonly CuratorDbContext _db;
    private readonly CurrentUser _currentUser;
    private readonly Curation _curation;
    private const int DefaultCandidateDays = 7;
    /// <summary>
    /// Also the upper bound for the limit on the merge audit list, not only for candidates.
    /// </summary>
    private const int MaxCandidates = 1000;
    private const int DefaultMergeLimit = 200;

    public CurationController(CuratorDbContext _db, CurrentUser _currentUser, Curation _curation)
    {
        this._db = _db;
        this._currentUser = _currentUser;
        this._curation = _curation;
    }

    /// <summary>
    /// Open stories with activity within the last <paramref name="days"/> days (1 to 90),
    /// most recently active first, capped at <see cref="MaxCandidates"/>.
    /// </summary>
    [HttpGet("candidates")]
    public async Task<ActionResult<IEnumerable<MergeCandidateDto>>> Candidates(
        [FromQuery] int days = DefaultCandidateDays,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range days are clamped rather than rejected: days=0 becomes 1 and days=365
        // becomes 90, so the cutoff is UTC now minus that many days.
        var from = DateTime.UtcNow.AddDays(-Math.Clamp(days, 1, 90));
        // Only Active stories count as open; ordering by Id after LastActivityAt keeps ties in a
        // fixed order, so Take always cuts at the same row.
        return await _db.Stories.AsNoTracking()
            .Where(story => story.Status == StoryStatus.Active && story.LastActivityAt >= from)
            .OrderByDescending(story => story.LastActivityAt)
            .ThenByDescending(story => story.Id)
            .Take(MaxCandidates)
            .Select(story => new MergeCandidateDto
            {
                Id = story.PublicId,
                Title = story.Title,
                ItemCount = story.ItemCount,
                HasSummary = story.Summary != null,
                CreatedAt = story.CreatedAt,
                LastActivityAt = story.LastActivityAt,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Merges the requested stories into one on behalf of the current user and returns the
    /// surviving story.
    /// </summary>
    [HttpPost("merges")]
    [ProducesResponseType(typeof(MergeCandidateDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<MergeCandidateDto>> Merge(
        [FromBody] MergeStoriesRequest request,
        CancellationToken cancellationToken)
    {
        // A missing body becomes an empty story list with a null survivor and note; this method
        // does no validation of its own and returns only the mapped survivor.
        var survivor = await _curation.MergeManyAsync(
            request?.Stories ?? new List<Guid>(),
            request?.Survivor,
            request?.Note,
            _currentUser.Subject,
            cancellationToken);

        // Same projection as in Candidates, with HasSummary true whenever Summary is non-null;
        // keep the two in step.
        return new MergeCandidateDto
        {
            Id = survivor.PublicId,
            Title = survivor.Title,
            ItemCount = survivor.ItemCount,
            HasSummary = survivor.Summary != null,
            CreatedAt = survivor.CreatedAt,
            LastActivityAt = survivor.LastActivityAt,
        };
    }

    /// <summary>
    /// Past merges, newest first, with the surviving story's id.
    /// </summary>
    [HttpGet("merges")]
    public async Task<ActionResult<IEnumerable<ManualMergeDto>>> Merges(
        [FromQuery] int limit = DefaultMergeLimit,
        CancellationToken cancellationToken = default)
    {
        // For example, limit=5000 becomes 1000 and limit=0 becomes 1.
        limit = Math.Clamp(limit, 1, MaxCandidates);
        // The survivor's public id is read by a correlated subquery on SurvivorStoryId within the
        // same query, while titles and item counts come from the snapshot stored on the merge row.
        var rows = await _db.ManualMerges.AsNoTracking()
            .OrderByDescending(merge => merge.At)
            .ThenByDescending(merge => merge.Id)
            .Take(limit)
            .Select(merge => new { Merge = merge, SurvivorId = _db.Stories.Where(story => story.Id == merge.SurvivorStoryId).Select(story => story.PublicId).First() })
            .ToListAsync(cancellationToken);
        // Mapping runs in memory after the query; StoryLifetime is turned into fractional hours,
        // so 1.5 days becomes 36.
        return rows.Select(row => new ManualMergeDto
        {
            Id = row.Merge.PublicId,
            At = row.Merge.At,
            Actor = row.Merge.Actor,
            Origin = row.Merge.Origin,
            BatchId = row.Merge.BatchId,
            Note = row.Merge.Note,
            SurvivorId = row.SurvivorId,
            SurvivorTitle = row.Merge.SurvivorTitle,
            SurvivorItemCount = row.Merge.SurvivorItemCount,
            AbsorbedTitle = row.Merge.AbsorbedTitle,
            AbsorbedItemCount = row.Merge.AbsorbedItemCount,
            ActivityGapHours = row.Merge.ActivityGapHours,
            CentroidSimilarity = row.Merge.CentroidSimilarity,
            MaxItemSimilarity = row.Merge.MaxItemSimilarity,
            EmbeddingModel = row.Merge.EmbeddingModel,
            AutoMergeThreshold = row.Merge.AutoMergeThreshold,
            AdjudicationThreshold = row.Merge.AdjudicationThreshold,
            StoryLifetimeHours = row.Merge.StoryLifetime.TotalHours,
        }).ToList();
    }
}
