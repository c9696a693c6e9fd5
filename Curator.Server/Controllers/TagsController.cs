/*
 * Serves the tag vocabulary over HTTP: anyone can list tags, and administrators can create, update
 * and merge tags or start the tagging backfill. Reads use no-tracking queries that project
 * straight into TagDto and count a tag's items only through versions that are not superseded.
 * Writes resolve tags by public id through FindAsync, which raises a 404 HttpException, then hand
 * the work to TagAdmin. Create and update then re-read the tag through DtoAsync by its internal Id
 * to build the response. Backfill counts pending versions, then queues a Hangfire job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Tags;
using Curator.Server.Tags;
using Curator.Server.Threads;
using Hangfire;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

/// <summary>
/// The tag vocabulary: browsing for everyone, and creation, alias maintenance, merging and the
/// tagging backfill for administrators.
/// </summary>
[ApiController]
[Route("api/tags")]
public class TagsController : ControllerBase
{
    /// <summary>
    /// Page size used when the query omits limit.
    /// </summary>
    private const int DefaultLimit = 20;

    /// <summary>
    /// Upper bound for limit; Get clamps to 1..500, so limit=0 becomes 1 and limit=1000 becomes
    /// 500.
    /// </summary>
    private const int MaxLimit = 500;

    /// <summary>
    /// FindAsync loads tags through this context with tracking, while Get and DtoAsync read without
    /// it.
    /// </summary>
    private CuratorDbContext m_context;

    /// <summary>
    /// Carries out create, update and merge; this controller only resolves tags and shapes
    /// responses.
    /// </summary>
    private TagAdmin m_admin;

    public TagsController(CuratorDbContext _db, TagAdmin _admin, IBackgroundJobClient _jobs)
    {
        m_context = _db;
        m_admin = _admin;
        m_jobs = _jobs;
    }

    /// <summary>
    /// Used only by Backfill to queue the job.
    /// </summary>
    private readonly IBackgroundJobClient m_jobs;

    /// <summary>
    /// Lists active tags — substring search over alias keys, filterable to one kind,
    /// most-used tags first.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<TagDto>>> Get([FromQuery] string? q, [FromQuery] TagKind? kind, [FromQuery] int limit = DefaultLimit, CancellationToken cancellationToken = default)
    {
        limit = Math.Clamp(limit, 1, MaxLimit);
        var query = m_context.Tags.AsNoTracking().Where(tag => tag.Status == TagStatus.Active);
        if (kind is not null)
        {
            // Casting to the nullable kind lets the column be compared directly with the nullable
            // query parameter.
            query = query.Where(tag => (TagKind?)tag.Kind == kind);
        }
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The search text is normalised with TagNames.Key so it is compared against stored
            // alias keys, and any alias whose key contains it matches the tag.
            var key = TagNames.Key(q);
            query = query.Where(tag => tag.Aliases.Any(alias => alias.Key.Contains(key)));
        }
        // Take runs after the ordering, so the limit keeps the most-used tags: with A and B at 5
        // items, C at 9 and limit 2, the result is C then A, with the name breaking the tie.
        return await query
            .Select(tag => new
            {
                Tag = tag,
                Aliases = tag.Aliases.Select(alias => alias.Name).ToList(),
                Items = m_context.ItemTags.Where(itemTag => itemTag.TagId == tag.Id && !itemTag.ItemVersion.Superseded).Count()
            })
            .OrderByDescending(row => row.Items)
            .ThenBy(row => row.Tag.Name)
            .Take(limit)
            .Select(row => new TagDto
            {
                Id = row.Tag.PublicId,
                Name = row.Tag.Name,
                Kind = row.Tag.Kind,
                WikidataId = row.Tag.WikidataId,
                Aliases = row.Aliases,
                ItemCount = row.Items
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a tag with its aliases.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType<TagDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<TagDto>> Post([FromBody] TagRequest request, CancellationToken cancellationToken)
    {
        // A missing body or kind defaults to a Topic tag with no aliases; the name is passed
        // through as is, even when null.
        var tag = await m_admin.CreateAsync(request?.Name, request?.Kind ?? TagKind.Topic, request?.Aliases ?? [], cancellationToken);
        // Re-reading by internal Id returns the aliases and item count as stored after
        // CreateAsync.
        return await DtoAsync(tag.Id, cancellationToken);
    }

    /// <summary>
    /// Updates a tag — rename and/or alias replacement.
    /// </summary>
    [HttpPut("{id:guid}")]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType<TagDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<TagDto>> Put(Guid id, [FromBody] TagRequest request, CancellationToken cancellationToken)
    {
        // A missing tag ends the request with 404 before TagAdmin is called.
        var tag = await FindAsync(id, cancellationToken);
        // A null name or alias list is passed on unchanged; how it is treated is up to
        // UpdateAsync.
        await m_admin.UpdateAsync(tag, request?.Name, request?.Aliases, cancellationToken);
        return await DtoAsync(tag.Id, cancellationToken);
    }

    /// <summary>
    /// Merges a tag into another.
    /// </summary>
    [HttpPost("{id:guid}/merge")]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Merge(Guid id, [FromBody] TagMergeRequest request, CancellationToken cancellationToken)
    {
        var source = await FindAsync(id, cancellationToken);
        // Both tags are resolved before merging, so if either is missing the request gets a 404
        // and nothing is merged.
        var target = await FindAsync(request?.Into ?? Guid.Empty, cancellationToken);
        await m_admin.MergeAsync(source, target, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Enqueues the tagging backfill over completed current versions that have not been tagged yet,
    /// reporting how many are pending.
    /// </summary>
    [HttpPost("backfill")]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType<JobStartedDto>(StatusCodes.Status202Accepted)]
    public async Task<ActionResult<JobStartedDto>> Backfill(CancellationToken cancellationToken)
    {
        // Pending counts current, never-tagged versions in the Enriched status; it is taken before
        // queuing, so the job may later see a different set.
        var pending = await m_context.ItemVersions.CountAsync(version => !version.Superseded && version.TaggedAt == null && version.Status == ItemVersionStatus.Enriched, cancellationToken);
        // Enqueue returns the Hangfire job id, and the job gets CancellationToken.None, so
        // cancelling this request does not stop it.
        return Accepted(new JobStartedDto
        {
            JobId = m_jobs.Enqueue<BackfillTagsJob>(job => job.ExecuteAsync(CancellationToken.None)),
            Pending = pending
        });
    }

    private async Task<Tag> FindAsync(Guid id, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if two tags share a public id.
        var tag = await m_context.Tags.SingleOrDefaultAsync(tag => tag.PublicId == id, cancellationToken);
        return tag ?? throw new HttpException(StatusCodes.Status404NotFound, "Tag not found.");
    }

    private async Task<TagDto> DtoAsync(long id, CancellationToken cancellationToken)
    {
        // SingleAsync throws if no row matches; callers pass the Id of a tag they just created or
        // found.
        return await m_context.Tags.AsNoTracking().Where(tag => tag.Id == id)
            .Select(tag => new TagDto
            {
                Id = tag.PublicId,
                Name = tag.Name,
                Kind = tag.Kind,
                WikidataId = tag.WikidataId,
                Aliases = tag.Aliases.Select(alias => alias.Name).ToList(),
                ItemCount = m_context.ItemTags.Where(itemTag => itemTag.TagId == tag.Id && !itemTag.ItemVersion.Superseded).Count()
            })
            .SingleAsync(cancellationToken);
    }
}
