/*
 * Manages the signed-in user's list of muted tags, always scoped to the current user's id. Get
 * lists them sorted by tag name; Put adds one; Delete removes one. Put and Delete publish a live
 * update on the stories topic only when a row was actually added or removed. Put resolves merged
 * tags to their survivor before storing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Curator.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Curator.Domain.Tags;
using Curator.Server.Users;
using Curator.Server.Live;

namespace Curator.Server.Controllers;

[ApiController]
[Route("api/me/muted-tags")]
public class MeMutedTagsController : ControllerBase
{
    private readonly CuratorDbContext db;
    private readonly CurrentUser currentUser;
    private readonly ILiveNotifier live;

    public MeMutedTagsController(CuratorDbContext _db, CurrentUser _currentUser, ILiveNotifier _live)
    {
        db = _db;
        currentUser = _currentUser;
        live = _live;
    }

    [HttpGet]
    public async Task<ActionResult<List<TagRefDto>>> Get(CancellationToken cancellationToken)
    {
        return await db.UserMutedTags
            .AsNoTracking()
            .Where(muted => muted.UserId == currentUser.Id)
            .OrderBy(muted => muted.Tag.Name)
            .Select(muted => new TagRefDto { Id = muted.Tag.PublicId, Name = muted.Tag.Name, Kind = muted.Tag.Kind })
            .ToListAsync(cancellationToken);
    }

    [HttpPut("{tagId:guid}")]
    [ProducesResponseType<TagRefDto>(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<TagRefDto>> Put(Guid tagId, CancellationToken cancellationToken)
    {
        // Lookup is by the public id from the route, while stored mute rows use the internal Id.
        var tag = await db.Tags.AsNoTracking().SingleOrDefaultAsync(candidate => candidate.PublicId == tagId, cancellationToken)
            ?? throw new Cloud.Dralenex.Shared.Web.Exceptions.HttpException(404, "Tag not found.");

        // Muting a merged tag is moot — mute the survivor instead.
        var hops = 0;
        // The loop stops after 20 hops, so a merge cycle cannot loop forever. A tag still marked
        // merged after 20 hops is muted as it is. SingleAsync throws if a merge target row is
        // missing.
        while (tag.Status == TagStatus.Merged && tag.MergedIntoId is { } next && hops < 20)
        {
            tag = await db.Tags.AsNoTracking().SingleAsync(candidate => candidate.Id == next, cancellationToken);
            hops++;
        }

        var userId = currentUser.Id;
        var exists = await db.UserMutedTags.AnyAsync(muted => muted.UserId == userId && muted.TagId == tag.Id, cancellationToken);
        // Muting an already muted tag succeeds without counting, saving or publishing, so repeated
        // Puts are idempotent.
        if (!exists)
        {
            var muted = await db.UserMutedTags.CountAsync(m => m.UserId == userId, cancellationToken);
            // The cap is checked only for new mutes: a user with 499 mutes may add one more, and
            // at 500 the next new one gets 400.
            if (muted >= MaxMutedTags)
            {
                throw new Cloud.Dralenex.Shared.Web.Exceptions.HttpException(400, $"At most {MaxMutedTags} muted tags.");
            }

            db.UserMutedTags.Add(new UserMutedTag
            {
                UserId = userId,
                TagId = tag.Id,
                CreatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync(cancellationToken);
            live.Publish(LiveTopics.Stories);
        }

        return new TagRefDto { Id = tag.PublicId, Name = tag.Name, Kind = tag.Kind };
    }

    private const int MaxMutedTags = 500;

    [HttpDelete("{tagId:guid}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid tagId, CancellationToken cancellationToken)
    {
        var userId = currentUser.Id;
        // This is a single bulk delete that matches the route id as given, without following
        // merges.
        var removed = await db.UserMutedTags
            .Where(muted => muted.UserId == userId && muted.Tag.PublicId == tagId)
            .ExecuteDeleteAsync(cancellationToken);

        if (removed > 0)
        {
            live.Publish(LiveTopics.Stories);
        }

        // The response is 204 even when nothing matched.
        return NoContent();
    }
}
