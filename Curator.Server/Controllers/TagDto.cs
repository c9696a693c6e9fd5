/*
 * Holds a tag's full admin view: public id, name, kind, aliases, Wikidata identifier and item
 * count, with Aliases starting as an empty list rather than null.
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

public class TagDto
{
	public Guid Id{ get; set; }

	public string Name{ get; set; }

	public TagKind Kind{ get; set; }

	public List<string> Aliases{ get; set; }=new();

	public string WikidataId{ get; set; }

	public int ItemCount{ get; set; }
}
