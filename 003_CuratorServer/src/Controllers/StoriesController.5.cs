using Cloud.Dralenex.Shared.Web.Authorization;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Domain.Stories;
using Curator.Domain.Tags;
using Curator.Server.Tags;
using Curator.Server.Users;
using Curator.Server.Worker.Jobs;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

[ApiController]
[Route("api/stories")]
public partial class StoriesController(
    CuratorDbContext db, IBackgroundJobClient jobs, CurrentUser currentUser, TagService tags) : ControllerBase
{
    [HttpGet("{id:guid}")]
    [RequirePolicy("stories/get")]
    public async Task<ActionResult<StoryDetailDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        // Looked up by public id; an unknown id becomes a 404 rather than an empty body.
        var story = await db.Stories
            .AsNoTracking()
            .SingleOrDefaultAsync(s => s.PublicId == id, cancellationToken)
            ?? throw new HttpException(StatusCodes.Status404NotFound, "Story not found.");

        if (story.Status == StoryStatus.Merged)
        {
            // Follow the merge chain to the surviving story so old links still resolve. Merges can
            // themselves be merged later, so walk until we find a story that survived.
            var target = story;
            // The depth cap of 20 ends the walk even on a cycle or a very long chain; the story
            // then reported may itself still be merged. SingleAsync throws if a MergedIntoId
            // points at a missing row.
            for (var depth = 0; target.MergedIntoId is { } next && depth < 20; depth++)
                target = await db.Stories.AsNoTracking().SingleAsync(s => s.Id == next, cancellationToken);
            // A merged story returns only its id, title and target; items, claims, tags and user
            // flags are never loaded for it.
            return new StoryDetailDto
            {
                Id = story.PublicId,
                Title = story.Title,
                MergedInto = target.PublicId
            };
        }

        var items = await db.StoryItems
            .AsNoTracking()
            .Where(storyItem => storyItem.StoryId == story.Id)
            .OrderByDescending(storyItem => storyItem.EffectiveAt)
            .Select(storyItem => new StoryItemDto
            {
                Id = storyItem.Item.PublicId,
                Source = storyItem.Item.Source.Key,
                Url = storyItem.Item.Url,
                Title = db.ItemVersions
                    .Where(v => v.ItemId == storyItem.ItemId && !v.Superseded)
                    .Select(v => v.Title)
                    .FirstOrDefault(),
                Language = db.ItemVersions
                    .Where(v => v.ItemId == storyItem.ItemId && !v.Superseded)
                    .Select(v => v.Language)
                    .FirstOrDefault(),
                EffectiveAt = storyItem.EffectiveAt,
                Method = storyItem.Method.ToString(),
                Similarity = storyItem.Similarity,
                AdjudicationModel = storyItem.Model
            })
            .ToListAsync(cancellationToken);

        // Ordering claims and their statement links by id keeps the response order stable between
        // calls.
        var claims = await db.Claims
            .AsNoTracking()
            .Where(claim => claim.StoryId == story.Id)
            .OrderBy(claim => claim.Id)
            .Select(claim => new
            {
                claim.Id, claim.PublicId, claim.Text, claim.Status, claim.CreatedAt,
                Support = claim.Statements
                    .OrderBy(link => link.Id)
                    .Select(link => new SupportDto
                    {
                        StatementId = link.Statement.PublicId,
                        Text = link.Statement.Text,
                        Superseded = link.Statement.Superseded,
                        ExtractionModel = link.Statement.Model,
                        ConsolidationModel = link.Model,
                        ItemId = link.Statement.ItemVersion.Item.PublicId,
                        ItemVersionId = link.Statement.ItemVersion.PublicId,
                        Source = link.Statement.ItemVersion.Item.Source.Key,
                        Url = link.Statement.ItemVersion.Item.Url,
                        ArticleTitle = link.Statement.ItemVersion.Title,
                        PublishedAt = link.Statement.ItemVersion.PublishedAt
                    })
                    .ToList()
            })
            .ToListAsync(cancellationToken);

        var claimIds = claims.Select(claim => claim.Id).ToList();
        // Built after the claims load so relations and adjudications can turn internal ids into
        // public ones; ToDictionary relies on claim ids being unique.
        var publicIds = claims.ToDictionary(claim => claim.Id, claim => claim.PublicId);
        // Matches relations touching any claim of this story at either end, so rows whose other
        // end lies outside the story come back and are dropped below.
        var relations = await db.ClaimRelations
            .AsNoTracking()
            .Where(relation => claimIds.Contains(relation.ClaimId) || claimIds.Contains(relation.OtherClaimId))
            .ToListAsync(cancellationToken);

        // Tag lookup needs internal ids but the DTOs carry public ids, so the mapping is fetched
        // again by public id.
        var itemPublicIds = items.Select(item => item.Id).ToList();
        var itemIds = await db.Items.AsNoTracking()
            .Where(item => itemPublicIds.Contains(item.PublicId))
            .ToDictionaryAsync(item => item.PublicId, item => item.Id, cancellationToken);
        var effectiveTags = await tags.EffectiveTagsAsync(itemIds.Values, cancellationToken);
        // Distinct keeps one Tags lookup per tag, even when several items share it.
        var tagIds = effectiveTags.Values.SelectMany(set => set).Distinct().ToList();
        var tagRefs = await db.Tags
            .AsNoTracking()
            .Where(tag => tagIds.Contains(tag.Id))
            .ToDictionaryAsync(tag => tag.Id, tag => new TagRefDto { Id = tag.PublicId, Name = tag.Name, Kind = tag.Kind },
                cancellationToken);
        foreach (var item in items)
        {
            // The indexers throw if an item's public id has no row in Items or no entry in the tag
            // result; the filter drops tag ids with no Tags row instead of throwing.
            item.Tags = effectiveTags[itemIds[item.Id]]
                .Where(tagRefs.ContainsKey)
                .Select(id => tagRefs[id])
                .OrderBy(tag => tag.Kind)
                .ThenBy(tag => tag.Name)
                .ToList();
        }

        // No row means the reader never touched this story, so the three flags default to false.
        var userStory = await db.UserStories
            .AsNoTracking()
            .SingleOrDefaultAsync(
                us => us.StoryId == story.Id && us.UserId == currentUser.Id,
                cancellationToken);

        return new StoryDetailDto
        {
            Id = story.PublicId,
            Title = story.Title,
            Summary = story.Summary,
            SummaryModel = story.SummaryModel,
            SummaryPromptVersion = story.SummaryPromptVersion,
            SummarizedAt = story.SummarizedAt,
            SummaryCurrent = story.Summary != null && story.SummaryRevision == story.ClaimsRevision,
            CreatedAt = story.CreatedAt,
            LastActivityAt = story.LastActivityAt,
            Followed = userStory?.Followed ?? false,
            Saved = userStory?.Saved ?? false,
            Hidden = userStory?.Hidden ?? false,
            Items = items,
            Claims = claims.Select(claim => new ClaimDto
            {
                Id = claim.PublicId,
                Text = claim.Text,
                Status = claim.Status,
                CreatedAt = claim.CreatedAt,
                Support = claim.Support,
                Relations = relations
                    .Where(relation => relation.ClaimId == claim.Id || relation.OtherClaimId == claim.Id)
                    .Select(relation =>
                    {
                        // A relation is stored once with a direction, so each claim looks at both
                        // ends; Outgoing is true when this claim is the ClaimId side.
                        var other = relation.ClaimId == claim.Id ? relation.OtherClaimId : relation.ClaimId;
                        if (!publicIds.TryGetValue(other, out var otherPublicId))
                            return null; // the other claim belongs to another story or was merged away

                        return new RelationDto
                        {
                            Type = relation.Type,
                            Status = relation.Status,
                            Outgoing = relation.ClaimId == claim.Id,
                            Claim = new ClaimRefDto { Id = otherPublicId, Text = claims.First(c => c.Id == other).Text },
                            Adjudications = relation.Adjudications
                                .OrderBy(adjudication => adjudication.Id)
                                .Select(adjudication =>
                                {
                                    // Set only when both adjudicated claims are in this story;
                                    // either id missing, or outside the story's claims, leaves the
                                    // statement id null.
                                    var statementId = adjudication.First is { } first
                                        && adjudication.Second is { } second
                                        && publicIds.ContainsKey(first) && publicIds.ContainsKey(second)
                                        ? ClaimIds.Statement(publicIds[first], publicIds[second])
                                        : (Guid?)null;

                                    return new AdjudicationDto
                                    {
                                        Verdict = adjudication.Verdict,
                                        Reason = adjudication.Reason,
                                        Model = adjudication.Model,
                                        CreatedAt = adjudication.CreatedAt,
                                        StatementId = statementId
                                    };
                                })
                                .ToList()
                        };
                    })
                    .Where(relation => relation is not null)
                    .Select(relation => relation!)
                    .ToList()
            }).ToList()
        };
    }
}
