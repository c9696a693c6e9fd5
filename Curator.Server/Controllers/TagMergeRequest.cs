/*
 * Request body carrying one Guid, Into, which names a target tag by its public id for a merge.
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

public class TagMergeRequest
{
	public Guid Into{ get; set; }
}
