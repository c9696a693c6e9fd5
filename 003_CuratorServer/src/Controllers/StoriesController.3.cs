using System.Security.Claims;
using Curator.Data;
using Curator.Domain.Stories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

[ApiController]
[Route("api/stories")]
public partial class StoriesController(CuratorDbContext db) : ControllerBase
{
    [Authorize(Policy = PolicyNames.CanView)] [HttpGet]
    public async Task<ActionResult<StoryPage>> GetStories(
        [FromQuery] string? cursor,
        [FromQuery] int limit = 25,
        [FromQuery] bool followed = false,
        [FromQuery] bool saved = false,
        [FromQuery] bool hidden = false,
        [FromQuery] int minSources = 0,
        [FromQuery] int minItems = 0,
        [FromQuery] long[]? excludeSources = null,
        [FromQuery] string? languages = null,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range limits are clamped to 1..MaxPageSize, not rejected.
        limit = Math.Clamp(limit, 1, MaxPageSize);
        var userId = CurrentUser.Id;
        var q = db.Stories.AsNoTracking().Where(story => story.Status == ItemStatus.Succeeded);
        var mine = db.UserStories.Where(userStory => userStory.UserId == userId);
        if (followed)
            q = q.Where(story => mine.Any(userStory => userStory.StoryId == story.Id && userStory.Followed));
        if (saved)
            q = q.Where(story => mine.Any(userStory => userStory.StoryId == story.Id && userStory.Saved));
        if (hidden)
            q = q.Where(story => mine.Any(userStory => userStory.StoryId == story.Id && userStory.Hidden));

        // Feed filters apply only to the general feed, never when listing followed, saved or
        // hidden stories.
        if (!(followed || saved || hidden))
            q = await ApplyFeedFiltersAsync(q, mine, minSources, minItems, excludeSources, languages, cancellationToken);

        var (cursorAt, offset) = DecodeCursor(cursor);
        // This uses <= rather than < so that stories sharing the cursor's timestamp stay in the
        // query. The cursor's offset then skips the ones already returned.
        if (cursorAt is { } at)
            q = q.Where(story => story.LastActivityAt <= at);

        // The Id tiebreak keeps the order stable within one timestamp, so the offset skips the
        // same rows on every request.
        var page = await q.OrderByDescending(story => story.LastActivityAt).ThenByDescending(story => story.Id)
            .Skip(offset).Take(limit + 1).Select(story => new
        {
            story.Id, story.PublicId, story.Title, story.Summary, story.LastActivityAt, story.ItemCount,
            Sources = db.StoryItems.Where(storyItem => storyItem.StoryId == story.Id).Select(storyItem => storyItem.Item.SourceId).Distinct().Count(),
            Mine = mine.Where(userStory => userStory.StoryId == story.Id)
                .Select(userStory => new { userStory.Followed, userStory.Saved, userStory.Hidden, userStory.HiddenSourceCount })
                .FirstOrDefault()
        }).ToListAsync(cancellationToken);
        var items = page.Take(limit).ToList();
        var tags = await StoryTagsAsync(items.Select(item => item.Id).ToList(), cancellationToken);
        string? next = null;
        if (page.Count > limit)
        {
            var last = items[^1].LastActivityAt;
            var placed = items.Count(item => item.LastActivityAt == last);
            // Rows tied on the last timestamp are counted, not compared by Id. If this page began
            // at that same timestamp, the earlier offset is carried forward. Example: cursor at T
            // with offset 2, and 3 items on this page at T, gives next offset 5.
            next = EncodeCursor(last, (cursorAt == last ? offset : 0) + placed);
        }
        return new StoryPage
        {
            Items = items.Select(item => ToSummary(item.PublicId, item.Title, item.Summary, item.LastActivityAt, item.ItemCount, item.Sources, item.Mine is not null, item.Mine?.Followed == true, item.Mine?.Saved == true, item.Mine?.Hidden == true, item.Mine?.HiddenSourceCount ?? 0, tags.GetValueOrDefault(item.Id))).ToList(),
            NextCursor = next
        };
    }
}
