/*
 * Serves administrator-only endpoints that list, add and remove the tags of one item. Every route
 * first turns the item's public GUID into its internal id through FindItemAsync, which answers 404
 * when no item matches. Get asks TagStore for that item's effective tag ids, then loads those tags
 * sorted by kind and name. Add and Remove share EditAsync, which also resolves the tag and passes
 * the change and the current user's subject to TagAdmin before answering 204.
 */
using Curator.Data;
using Curator.Domain.Tags;
using Curator.Server.Tags;
using Curator.Server.Users;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

[ApiController]
[Authorize(Policy = "Administrator")]
[Route("api/items/{id:guid}/tags")]
public class ItemTagsController:ControllerBase
{
	private readonly CuratorDbContext db;

	private readonly TagStore tagStore;

	private readonly TagAdmin tagAdmin;

	private readonly CurrentUser currentUser;

	public ItemTagsController(CuratorDbContext _db,TagStore _tags,TagAdmin _admin,CurrentUser _currentUser)
	{
		db=_db;
		tagStore=_tags;
		tagAdmin=_admin;
		currentUser=_currentUser;
	}

	[HttpGet]
	public async Task<ActionResult<List<TagRefDto>>> Get(Guid id,CancellationToken cancellationToken)
	{
		var itemId=await FindItemAsync(id,cancellationToken);
		// The result is read back keyed by the internal item id, so that id must be present in it.
		var effectiveTags=await tagStore.EffectiveTagsAsync([itemId],cancellationToken);
		// The ids are copied into a list so the query below can match tags with Contains, and an
		// item with no effective tags gets an empty result.
		var tagIds=effectiveTags[itemId].ToList();
		return await (from tag in db.Tags.AsNoTracking()
		where tagIds.Contains(tag.Id)
		orderby tag.Kind,tag.Name
		select new TagRefDto
		{
			Id=tag.PublicId,Name=tag.Name,Kind=tag.Kind
		}).ToListAsync(cancellationToken);
	}

	[HttpPut("{tagId:guid}")]
	[ProducesResponseType(204)]
	[ProducesResponseType(404)]
	public Task<IActionResult> Add(Guid id,Guid tagId,CancellationToken cancellationToken)
	{
		return EditAsync(id,tagId,TagEditAction.Add,cancellationToken);
	}

	[HttpDelete("{tagId:guid}")]
	[ProducesResponseType(204)]
	[ProducesResponseType(404)]
	public Task<IActionResult> Remove(Guid id,Guid tagId,CancellationToken cancellationToken)
	{
		return EditAsync(id,tagId,TagEditAction.Remove,cancellationToken);
	}

	private async Task<IActionResult> EditAsync(Guid id,Guid tagId,TagEditAction action,CancellationToken cancellationToken)
	{
		var itemId=await FindItemAsync(id,cancellationToken);
		// SingleOrDefaultAsync gives null when no tag has this public id, which becomes a 404, and
		// it throws if two tags share the id.
		var tag=await db.Tags.SingleOrDefaultAsync(t=>t.PublicId==tagId,cancellationToken)
			?? throw new HttpException(404,"Tag not found.");
		await tagAdmin.SetItemTagAsync(itemId,tag,action,currentUser.Subject,cancellationToken);
		return NoContent();
	}

	private async Task<long> FindItemAsync(Guid id,CancellationToken cancellationToken)
	{
		// The cast to long? makes a missing item come back as null instead of 0, so it can be told
		// apart and reported as 404.
		var itemId=await db.Items.Where(item=>item.PublicId==id).Select(item=>(long?)item.Id).SingleOrDefaultAsync(cancellationToken);
		return itemId ?? throw new HttpException(404,"Item not found.");
	}
}
