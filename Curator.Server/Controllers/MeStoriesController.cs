namespace Curator.Server.Controllers;

using Curator.Data;
using Curator.Domain.Stories;
using Curator.Server.Live;
using Curator.Server.Users;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

/// <summary>Manage the current user's personal story overlay.</summary>
[ApiController]
[Route("api/me/stories")]
public class MeStoriesController : ControllerBase {

  private readonly CuratorDbContext db;
  private readonly CurrentUser currentUser;
  private readonly ILiveNotifier live;

  public MeStoriesController(CuratorDbContext _db, CurrentUser _currentUser, ILiveNotifier _live) {
    db = _db;
    currentUser = _currentUser;
    live = _live;
  }

  /// <summary>Get my overlay state for a story.</summary>
  /// <param name="id">Story public id.</param>
  [HttpGet("{id:guid}")]
  public async Task<ActionResult<UserStoryDto>> Get(Guid id, CancellationToken cancellationToken) {
    // A merged story gives 404 here, the same as an unknown id.
    var storyId = await this.FindAsync(id, cancellationToken).ConfigureAwait(false);
    var userStory = await this.db.UserStories
      .AsNoTracking()
      .SingleOrDefaultAsync(
        userStory => userStory.StoryId == storyId && userStory.UserId == this.currentUser.Id,
        cancellationToken
      ).ConfigureAwait(false);
    // With no overlay row, null is passed and the default state is returned.
    return UserStoryDto.From(id, userStory);
  }

  /// <summary>Set or update my overlay state for a story.</summary>
  /// <param name="id">Story public id.</param>
  /// <param name="request">The overlay changes.</param>
  [HttpPut("{id:guid}")]
  public async Task<ActionResult<UserStoryDto>> Put(
    Guid id,
    [FromBody] UserStoryRequest request,
    CancellationToken cancellationToken
  ) {
    var storyId = await this.FindAsync(id, cancellationToken).ConfigureAwait(false);
    var userStory = await this.db.UserStories.SingleOrDefaultAsync(
      userStory => userStory.StoryId == storyId && userStory.UserId == this.currentUser.Id,
      cancellationToken
    ).ConfigureAwait(false);
    var now = DateTime.UtcNow;
    if (userStory == null) {
      userStory = new UserStory { StoryId = storyId, UserId = this.currentUser.Id };
      this.db.UserStories.Add(userStory);
    }
    // Update the followed/saved timestamps only on an actual switch change, so a
    // no-op request does not bump them.
    if (request.Followed != userStory.Followed) {
      userStory.Followed = request.Followed;
      userStory.FollowedAt = request.Followed ? now : null;
    }
    if (request.Saved != userStory.Saved) {
      userStory.Saved = request.Saved;
      userStory.SavedAt = request.Saved ? now : null;
    }
    if (request.Hidden != userStory.Hidden) {
      // Capture how many distinct sources the story had when it was hidden.
      int? hiddenSourceCount = request.Hidden
        ? await this.db.StoryItems
          .Where(storyItem => storyItem.StoryId == storyId)
          .Select(storyItem => storyItem.Item.SourceId)
          .Distinct()
          .CountAsync(cancellationToken)
          .ConfigureAwait(false)
        : null;
      userStory.Hidden = request.Hidden;
      userStory.HiddenAt = request.Hidden ? now : null;
      // Hidden gets the distinct source count only when it switches to true, and clearing it
      // resets the count to null, so a repeated hide keeps the count from the first hide.
      userStory.HiddenSourceCount = hiddenSourceCount;
    }
    // An overlay that no longer sets anything is removed, so we never persist an empty overlay.
    if (userStory.IsEmpty) {
      // A row added earlier in this request and emptied again is only dropped from tracking, so
      // SaveChanges writes nothing for it.
      this.db.UserStories.Remove(userStory);
    }
    await this.db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    // Publishing comes after the save, so live clients never see state that failed to persist.
    this.live.Publish(LiveTopics.Stories);
    // After Remove the instance is detached, not null, so IsEmpty is checked again to return the
    // default state instead of a deleted row.
    return UserStoryDto.From(id, userStory.IsEmpty ? null : userStory);
  }

  /// <summary>Remove my overlay entirely and restore the defaults.</summary>
  /// <param name="id">Story public id.</param>
  [HttpDelete("{id:guid}")]
  [ProducesResponseType(StatusCodes.Status204NoContent)]
  public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken) {
    var storyId = await this.FindAsync(id, cancellationToken).ConfigureAwait(false);
    // The delete runs straight against the database and skips the tracker, so it needs no
    // SaveChanges and deleting a missing overlay still gives 204.
    await this.db.UserStories
      .Where(userStory => userStory.StoryId == storyId && userStory.UserId == this.currentUser.Id)
      .ExecuteDeleteAsync(cancellationToken)
      .ConfigureAwait(false);
    // The change is published even when nothing was deleted, so clients refresh on every delete
    // call.
    this.live.Publish(LiveTopics.Stories);
    return NoContent();
  }

  private async Task<long> FindAsync(Guid id, CancellationToken cancellationToken) {
    // The cast to long? tells an absent story apart from a real id of zero.
    var storyId = await this.db.Stories
      .Where(story => story.PublicId == id && story.Status == StoryStatus.Active)
      .Select(story => (long?)story.Id)
      .SingleOrDefaultAsync(cancellationToken)
      .ConfigureAwait(false);
    if (storyId == null) {
      throw new Cloud.Dralenex.Shared.Web.Exceptions.HttpException(StatusCodes.Status404NotFound, "Story not found.");
    }
    return storyId.Value;
  }

}
