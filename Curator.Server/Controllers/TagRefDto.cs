/*
 * Short tag reference returned by the item tags endpoint; Get fills Id from the tag's PublicId, so
 * the internal database key is never sent.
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

public class TagRefDto
{
	public Guid Id{ get; set; }

	public string Name{ get; set; }

	public TagKind Kind{ get; set; }
}
