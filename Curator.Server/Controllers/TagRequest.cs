/*
 * Tag request body whose name, kind and alias list are all nullable, so a caller can leave any of
 * them unset.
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

public class TagRequest
{
	public string? Name{ get; set; }

	public TagKind? Kind{ get; set; }

	public List<string>? Aliases{ get; set; }
}
