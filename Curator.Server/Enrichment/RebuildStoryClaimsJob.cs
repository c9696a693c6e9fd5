/*
 * Rebuilds one story's claim links while holding the consolidation lock it shares with
 * ClaimBuilder. It bulk-deletes stale links, then passes the story's unlinked current statements
 * to ClaimBuilder in fixed-size groups, planning and then applying each group. Afterwards it bumps
 * the story's claims revision, clears the pending flag, writes a history row, and schedules a
 * summary plus a refresh of each open thread holding one of the story's items.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Curator.Data;
using Curator.Domain;
using Curator.Domain.Stories;
using Curator.Domain.Threads;
using Curator.Server.Threads;

namespace Curator.Server.Enrichment;

/// <summary>
/// The Hangfire task behind the rebuild lever: drop the ClaimStatement links of one
/// story whose items left the story, then consolidate every current statement of the
/// story's items that has no link yet.
///
/// Staleness guard: a task for a story that is not active or has no rebuild
/// pending does nothing.
/// </summary>
public class RebuildStoryClaimsJob
{
    /// <summary>
    /// Number of statements per plan-and-apply round; 45 candidates run as groups of 20, 20 and 5.
    /// </summary>
    public const int GroupSize = 20;

    private readonly CuratorDbContext _db;
    private readonly ClaimBuilder _claims;
    private readonly StorySummaries _summaries;
    private readonly ThreadRefreshes _threads;
    private readonly ILogger<RebuildStoryClaimsJob> _logger;

    public RebuildStoryClaimsJob(
        CuratorDbContext _db,
        ClaimBuilder _claims,
        StorySummaries _summaries,
        ThreadRefreshes _threads,
        ILogger<RebuildStoryClaimsJob> _logger)
    {
        this._db = _db;
        this._claims = _claims;
        this._summaries = _summaries;
        this._threads = _threads;
        this._logger = _logger;
    }

    public async Task ExecuteAsync(long storyId, CancellationToken cancellationToken)
    {
        // Read untracked; the check below uses this copy, taken before waiting for the lock, and
        // it is not re-read once the lock is held.
        Story? story = await _db.Stories.AsNoTracking().SingleOrDefaultAsync(s => s.Id == storyId, cancellationToken);
        if (story == null || !story.RebuildPending || story.Status != StoryStatus.Active)
            return;

        // Takes turns with ClaimBuilder.ConsolidateAsync, so claims it creates are seen by both.
        await ClaimBuilder.ConsolidationLock.WaitAsync(cancellationToken);
        try
        {
            await RebuildOneAsync(story, cancellationToken);
        }
        finally
        {
            // Released in finally, so a failed or cancelled rebuild does not leave consolidation
            // blocked.
            ClaimBuilder.ConsolidationLock.Release();
        }
    }

    private async Task RebuildOneAsync(Story story, CancellationToken cancellationToken)
    {
        long storyId = story.Id;
        // Kept as a query rather than loaded, so each use below is translated into a subquery
        // against the current membership.
        IQueryable<long> itemIds = _db.StoryItems.Where(storyItem => storyItem.StoryId == storyId).Select(storyItem => storyItem.ItemId);
        // Runs at once in the database, outside the change tracker, removing this story's links
        // whose statement belongs to an item no longer in the story.
        int dropped = await _db.ClaimStatements.Where(link => link.Claim.StoryId == storyId
            && !itemIds.Contains(link.Statement.ItemVersion.ItemId)).ExecuteDeleteAsync(cancellationToken);

        // Ordering by item version and then ordinal keeps each version's statements together and
        // in sequence, so the groups are deterministic.
        List<Statement> candidates = await _db.Statements.Where(statement => !statement.Superseded
            && itemIds.Contains(statement.ItemVersion.ItemId)
            && !_db.ClaimStatements.Any(link => link.StatementId == statement.Id && link.Claim.StoryId == storyId))
            .OrderBy(statement => statement.ItemVersionId).ThenBy(statement => statement.Ordinal)
            .ToListAsync(cancellationToken);

        foreach (Statement[] group in candidates.Chunk(GroupSize))
        {
            ClaimBuilder.ConsolidationPlan plan = await _claims.PlanAsync(storyId, group, cancellationToken);
            await _claims.ApplyAsync(storyId, plan, cancellationToken);
        }
        await _claims.RefreshStatusAsync(storyId, cancellationToken);

        // The revision is incremented in SQL relative to the stored value, not the snapshot read
        // earlier.
        await _db.Stories.Where(s => s.Id == storyId).ExecuteUpdateAsync(setters => setters
            .SetProperty(s => s.ClaimsRevision, s => s.ClaimsRevision + 1)
            .SetProperty(s => s.RebuildPending, false), cancellationToken);

        _db.StoryHistory.Add(new StoryHistory
        {
            StoryId = storyId,
            At = DateTime.UtcNow,
            Action = "rebuilt",
            Actor = "system",
            Details = JsonSerializer.Serialize(new { dropped, consolidated = candidates.Count })
        });
        // The deletes and update above already ran immediately; this save persists the history
        // row.
        await _db.SaveChangesAsync(cancellationToken);
        await _summaries.ScheduleAsync(storyId, cancellationToken);

        // Matched against current membership only, so a thread holding just dropped items is not
        // refreshed; Distinct schedules each thread once.
        List<long> threadIds = await _db.ThreadItems.Where(member => member.Thread.Status == ThreadStatus.Open
            && itemIds.Contains(member.ItemId)).Select(member => member.ThreadId).Distinct().ToListAsync(cancellationToken);
        foreach (long threadId in threadIds)
            await _threads.ScheduleAsync(threadId, cancellationToken);

        _logger.LogInformation("Story {Story} claims rebuilt: {Dropped} links dropped, {Count} statements consolidated.",
            story.PublicId, dropped, candidates.Count);
    }
}
