/*
 * Serves the signed-in reader's thread links over HTTP, filtering every database query by the
 * current user's id so another reader's thread is never visible. Read actions project links,
 * members, claims and stories into DTOs: mostly in SQL, with grouping, merging and ordering done
 * in memory. Write actions load the caller's link through FindAsync, hand it to ThreadService,
 * then re-read it untracked and build the response with SummaryAsync. Rules are always shown in
 * the form produced by ThreadService.FormatAsync.
 */
using System.Security.Claims;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Domain.Stories;
using Curator.Domain.Threads;
using Curator.Server.Live;
using Curator.Server.Threads;
using Curator.Server.Users;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

/// <summary>
/// The signed-in reader's user threads. Every action is scoped to the caller.
/// </summary>
[ApiController]
[Route("api/me/threads")]
public class ThreadsController : ControllerBase {
    /// <summary>
    /// Threshold and cut point for Excerpt: longer summaries are trimmed back to a word boundary at
    /// or before this index.
    /// </summary>
    private const int ExcerptLength = 300;

    private readonly CuratorDbContext db;
    private readonly CurrentUser currentUser;
    private readonly ThreadService threads;

    public ThreadsController(CuratorDbContext _db, CurrentUser _currentUser, ThreadService _threads) {
        db = _db;
        currentUser = _currentUser;
        threads = _threads;
    }

    /// <summary>Every thread the caller has joined, ordered by status, then by latest member.</summary>
    [HttpGet]
    public async Task<ActionResult<List<ThreadSummaryDto>>> Get(CancellationToken cancellationToken) {
        // Item and distinct-story counts run as subqueries inside this one query, so the list
        // costs a single round trip. A story counts once even when several of the thread's items
        // belong to it.
        var rows = await db.UserThreads
            .AsNoTracking()
            .Where(link => link.UserId == currentUser.Id)
            .Select(link => new {
                Id = link.PublicId, link.Name, link.CreatedAt, link.Thread,
                Items = db.ThreadItems.Count(member => member.ThreadId == link.ThreadId),
                Stories = db.StoryItems.Where(storyItem => db.ThreadItems.Any(member =>
                    member.ThreadId == link.ThreadId && member.ItemId == storyItem.ItemId))
                    .Select(storyItem => storyItem.StoryId).Distinct().Count()
            })
            .ToListAsync(cancellationToken);

        var result = new List<ThreadSummaryDto>();
        // Ordering happens in memory on the loaded rows: status in ascending enum order, then the
        // most recently joined thread first within each status. FormatAsync is awaited once per
        // row, one row at a time.
        foreach (var row in rows.OrderBy(row => row.Thread.Status).ThenByDescending(row => row.Thread.LastMemberAt))
            result.Add(new ThreadSummaryDto {
                Id = row.Id,
                LiveTopic = LiveTopics.Thread(row.Thread.PublicId),
                Name = row.Name,
                Rule = await threads.FormatAsync(row.Thread.GetRule(), cancellationToken),
                Status = row.Thread.Status,
                Excerpt = Excerpt(row.Thread.Summary),
                CreatedAt = row.CreatedAt,
                LastMemberAt = row.Thread.LastMemberAt,
                ClosedAt = row.Thread.ClosedAt,
                ItemCount = row.Items,
                StoryCount = row.Stories
            });
        return result;
    }

    /// <summary>One thread with every claim present in it.</summary>
    [HttpGet("{id:guid}")]
    [ProducesResponseType<ThreadDetailDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ThreadDetailDto>> GetById(Guid id, CancellationToken cancellationToken) {
        // Throws a 404 HttpException when the id is unknown or belongs to another user. The link
        // comes back untracked with Thread loaded.
        var link = await FindAsync(id, cancellationToken);
        var thread = link.Thread;

        // One row per thread member. Version is a non-superseded version of the item, or null when
        // there is none. Story is one story link of the item, or null when the item is in no
        // story; such items are dropped from the story list below.
        var items = await db.ThreadItems.AsNoTracking()
            .Where(member => member.ThreadId == thread.Id)
            .Select(member => new {
                member.ItemId,
                member.JoinedAt,
                ItemPublicId = member.Item.PublicId,
                Url = member.Item.Url,
                Source = member.Item.Source.Key,
                Version = db.ItemVersions
                    .Where(v => v.ItemId == member.ItemId && !v.Superseded)
                    .Select(v => new { v.Title, v.Language }).FirstOrDefault(),
                Story = db.StoryItems
                    .Where(storyItem => storyItem.ItemId == member.ItemId)
                    .Select(storyItem => new {
                        storyItem.Story.PublicId,
                        storyItem.Story.Title,
                        storyItem.Story.Summary,
                        storyItem.Story.LastActivityAt,
                        storyItem.EffectiveAt
                    }).FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // Each member claim points to a canonical claim, and several members may share one. These
        // pairs drive grouping, support merging and contradiction mapping below.
        var memberLinks = await db.ThreadClaims.AsNoTracking()
            .Where(threadClaim => threadClaim.ThreadId == thread.Id)
            .Select(threadClaim => new { threadClaim.ClaimId, threadClaim.CanonicalClaimId })
            .ToListAsync(cancellationToken);
        var claimIds = memberLinks.Select(threadClaim => threadClaim.ClaimId).ToList();

        // Support keeps only non-superseded statements, so every SupportDto here has Superseded
        // false. Claims are keyed by internal Id, which is what memberLinks refers to.
        var claims = await db.Claims.AsNoTracking()
            .Where(claim => claimIds.Contains(claim.Id))
            .Select(claim => new {
                claim.Id,
                claim.PublicId,
                claim.Text,
                StoryId = claim.Story.PublicId,
                Support = claim.Statements
                    .Where(statement => !statement.Statement.Superseded)
                    .Select(statement => new SupportDto {
                        StatementId = statement.Statement.PublicId,
                        Text = statement.Statement.Text,
                        Superseded = statement.Statement.Superseded,
                        ExtractionModel = statement.Statement.Model,
                        ConsolidationModel = statement.Model,
                        ItemId = statement.Statement.ItemVersion.Item.PublicId,
                        ItemVersionId = statement.Statement.ItemVersion.PublicId,
                        Source = statement.Statement.ItemVersion.Item.Source.Key,
                        Url = statement.Statement.ItemVersion.Item.Url,
                        ArticleTitle = statement.Statement.ItemVersion.Title,
                        PublishedAt = statement.Statement.ItemVersion.PublishedAt
                    }).ToList()
            })
            .ToDictionaryAsync(claim => claim.Id, cancellationToken);
        // Needs each ClaimId to appear at most once in the thread, since ToDictionary throws on a
        // duplicate key.
        var canonicalOf = memberLinks.ToDictionary(threadClaim => threadClaim.ClaimId, threadClaim => threadClaim.CanonicalClaimId);

        // Only relations with both ends among the thread's member claims are loaded, so the
        // canonicalOf lookups below always find both keys.
        var contradictions = await db.ClaimRelations.AsNoTracking()
            .Where(relation => relation.Kind == ClaimRelationKind.Contradicts
                && claimIds.Contains(relation.ClaimId) && claimIds.Contains(relation.OtherClaimId))
            .Select(relation => new { From = relation.ClaimId, To = relation.OtherClaimId })
            .ToListAsync(cancellationToken);

        // Groups whose canonical claim is not itself a loaded member are skipped. Example: members
        // A→A, B→A, C→C give two facts, A with the support of A and B, and C with its own.
        var claimDtos = memberLinks.Where(threadClaim => claims.ContainsKey(threadClaim.CanonicalClaimId))
            .GroupBy(threadClaim => threadClaim.CanonicalClaimId)
            .Select(group => {
                var claim = claims[group.Key];
                // Support is merged from every member of the group, so SourceCount counts distinct
                // source keys across all merged statements and StoryCount counts distinct stories
                // of the member claims.
                var support = group.Where(member => claims.ContainsKey(member.ClaimId))
                    .SelectMany(member => claims[member.ClaimId].Support).ToList();
                // Contradictions are lifted to canonical claims. A relation B→C with B mapped to A
                // lists C under A and A under C. A relation between two members of the same group
                // is dropped.
                return new ThreadClaimDto {
                    Id = claim.PublicId,
                    Text = claim.Text,
                    SourceCount = support.Select(statement => statement.Source).Distinct().Count(),
                    StoryCount = group.Where(member => claims.ContainsKey(member.ClaimId))
                        .Select(member => claims[member.ClaimId].StoryId).Distinct().Count(),
                    Support = support,
                    Contradicts = contradictions.Where(relation =>
                            canonicalOf[relation.From] != canonicalOf[relation.To]
                            && (canonicalOf[relation.From] == group.Key || canonicalOf[relation.To] == group.Key))
                        .Select(relation => canonicalOf[relation.From] == group.Key ? canonicalOf[relation.To] : canonicalOf[relation.From])
                        .Where(claims.ContainsKey)
                        .Select(other => claims[other].PublicId)
                        .Distinct().ToList()
                };
            })
            .OrderByDescending(fact => fact.SourceCount).ThenByDescending(fact => fact.StoryCount).ToList();

        // Stories are built only from items that have a story link. Title, summary and activity
        // time come from the group's first item, as every item in the group refers to the same
        // story.
        var storyDtos = items.Where(item => item.Story != null)
            .GroupBy(item => item.Story!.PublicId)
            .Select(group => new ThreadStoryDto {
                Id = group.Key,
                Title = group.First().Story!.Title,
                Excerpt = Excerpt(group.First().Story!.Summary),
                LastActivityAt = group.First().Story!.LastActivityAt,
                Items = group.OrderByDescending(item => item.Story!.EffectiveAt).Select(item => new ThreadItemDto {
                    Id = item.ItemPublicId,
                    Title = item.Version?.Title,
                    Language = item.Version?.Language,
                    Source = item.Source,
                    Url = item.Url,
                    EffectiveAt = item.Story!.EffectiveAt,
                    JoinedAt = item.JoinedAt
                }).ToList()
            })
            .OrderByDescending(story => story.Items.Max(item => item.EffectiveAt)).ToList();

        // SummaryCurrent is true only when a summary exists, it was made at the current claims
        // revision, and no refresh is scheduled.
        return new ThreadDetailDto {
            Id = link.PublicId,
            LiveTopic = LiveTopics.Thread(thread.PublicId),
            Name = link.Name,
            Rule = await threads.FormatAsync(thread.GetRule(), cancellationToken),
            Status = thread.Status,
            CreatedAt = link.CreatedAt,
            LastMemberAt = thread.LastMemberAt,
            ClosedAt = thread.ClosedAt,
            Summary = thread.Summary,
            SummaryModel = thread.SummaryModel,
            SummaryPromptVersion = thread.SummaryPromptVersion,
            SummarizedAt = thread.SummarizedAt,
            SummaryCurrent = thread.Summary != null
                && thread.SummaryRevision == thread.ClaimsRevision
                && thread.RefreshScheduledFor == null,
            Claims = claimDtos,
            Stories = storyDtos
        };
    }

    /// <summary>Creates a thread.</summary>
    [HttpPost]
    [ProducesResponseType<ThreadSummaryDto>(StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<ThreadSummaryDto>> Post([FromBody] ThreadRequest request, CancellationToken cancellationToken) {
        // A missing body reaches ThreadService as null name and rule. The 201 response carries a
        // Location pointing at GetById for the new link's public id.
        var link = await threads.CreateAsync(currentUser.Id, request?.Name, request?.Rule, cancellationToken);
        return CreatedAtAction(nameof(GetById), new { id = link.PublicId }, await SummaryAsync(link, cancellationToken));
    }

    /// <summary>Changes the name and the rule.</summary>
    [HttpPut("{id:guid}")]
    [ProducesResponseType<ThreadSummaryDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ThreadSummaryDto>> Put(Guid id, [FromBody] ThreadRequest request, CancellationToken cancellationToken) {
        // Loaded tracked so changes ThreadService makes to this entity are tracked. The second,
        // untracked FindAsync re-reads the link and thread so the returned summary reflects what
        // was stored.
        var link = await FindAsync(id, cancellationToken, tracked: true);
        await threads.UpdateAsync(link, request?.Name, request?.Rule, cancellationToken);
        return await SummaryAsync(await FindAsync(id, cancellationToken), cancellationToken);
    }

    /// <summary>Closes the thread.</summary>
    [HttpPost("{id:guid}/close")]
    [ProducesResponseType<ThreadSummaryDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ThreadSummaryDto>> Close(Guid id, CancellationToken cancellationToken) {
        // The same load, act, re-read order as Put, so the returned status and closing time come
        // from the stored thread.
        var link = await FindAsync(id, cancellationToken, tracked: true);
        await threads.CloseAsync(link, cancellationToken);
        return await SummaryAsync(await FindAsync(id, cancellationToken), cancellationToken);
    }

    /// <summary>Deletes the thread.</summary>
    [HttpDelete("{id:guid}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken) {
        // FindAsync runs first, so a thread that is unknown or belongs to another user yields 404
        // and nothing is deleted.
        await threads.DeleteAsync(await FindAsync(id, cancellationToken, tracked: true), cancellationToken);
        return NoContent();
    }

    /// <summary>The name and rule proposed for an active story.</summary>
    [HttpGet("proposal")]
    [ProducesResponseType<ThreadProposalDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ThreadProposalDto>> Proposal([FromQuery] Guid story, CancellationToken cancellationToken) {
        // Stories that are not Active yield 404, the same as unknown ids.
        var proposed = await db.Stories
            .AsNoTracking()
            .Where(s => s.PublicId == story && s.Status == StoryStatus.Active)
            .Select(s => new { s.Id, s.Title })
            .SingleOrDefaultAsync(cancellationToken) ?? throw new HttpException(404, "Story not found.");
        // The proposed name is the story title. The rule comes from ThreadService using the
        // story's internal id, not the public one.
        return new ThreadProposalDto {
            Name = proposed.Title,
            Rule = await threads.ProposeAsync(proposed.Id, cancellationToken)
        };
    }

    /// <summary>Which of the caller's threads already contain items of a story.</summary>
    [HttpGet("by-story/{storyId:guid}")]
    public async Task<ActionResult<List<ThreadRefDto>>> ByStory(Guid storyId, CancellationToken cancellationToken)
        => await db.UserThreads.AsNoTracking()
            .Where(link => link.UserId == currentUser.Id
                && db.ThreadItems.Any(member => member.ThreadId == link.ThreadId
                    && db.StoryItems.Any(storyItem => storyItem.ItemId == member.ItemId
                        && storyItem.Story.PublicId == storyId)))
            .OrderBy(link => link.Name)
            .Select(link => new ThreadRefDto {
                Id = link.PublicId, Name = link.Name, Status = link.Thread.Status
            })
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Filtering on both public id and user id makes another reader's thread indistinguishable from
    /// a missing one. Callers that go on to change the link pass tracked: true.
    /// </summary>
    private async Task<UserNewsThread> FindAsync(Guid id, CancellationToken cancellationToken, bool tracked = false) {
        var query = db.UserThreads
            .Include(link => link.Thread)
            .Where(link => link.PublicId == id && link.UserId == currentUser.Id);
        IQueryable<UserNewsThread> target = tracked ? query : query.AsNoTracking();
        return await target.SingleOrDefaultAsync(cancellationToken)
            ?? throw new HttpException(404, "Thread not found.");
    }

    private async Task<ThreadSummaryDto> SummaryAsync(UserNewsThread link, CancellationToken cancellationToken) {
        // When the navigation is not loaded, the thread is fetched by ThreadId. SingleAsync throws
        // if that row does not exist.
        var thread = link.Thread
            ?? await db.Threads.AsNoTracking().SingleAsync(t => t.Id == link.ThreadId, cancellationToken);
        // The counts use the same rules as Get, a distinct story per linked item, but run as two
        // separate queries.
        return new ThreadSummaryDto {
            Id = link.PublicId,
            LiveTopic = LiveTopics.Thread(thread.PublicId),
            Name = link.Name,
            Rule = await threads.FormatAsync(thread.GetRule(), cancellationToken),
            Status = thread.Status,
            Excerpt = Excerpt(thread.Summary),
            CreatedAt = link.CreatedAt,
            LastMemberAt = thread.LastMemberAt,
            ClosedAt = thread.ClosedAt,
            ItemCount = await db.ThreadItems.CountAsync(member => member.ThreadId == thread.Id, cancellationToken),
            StoryCount = await db.StoryItems
                .Where(storyItem => db.ThreadItems.Any(member =>
                    member.ThreadId == thread.Id && member.ItemId == storyItem.ItemId))
                .Select(storyItem => storyItem.StoryId).Distinct().CountAsync(cancellationToken)
        };
    }

    /// <summary>
    /// Null or short summaries are returned unchanged. Example: a 400-character summary whose last
    /// space at or before index 300 is at 287 becomes its first 287 characters plus "…". With no
    /// space there, LastIndexOf gives -1 and Math.Max keeps just the first character.
    /// </summary>
    private static string? Excerpt(string? summary) => summary is { Length: > ExcerptLength }
        ? summary[..Math.Max(summary.LastIndexOf(' ', ExcerptLength), 1)] + "…"
        : summary;
}
