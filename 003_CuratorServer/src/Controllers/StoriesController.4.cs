using System.Security.Claims;
using Curator.Domain.Stories;
using Curator.Domain.Stories.Filtering;
using Curator.Domain.Tags;
using Curator.Domain.UserCollections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

/// <summary>
/// API endpoints for user stories and tag-based story discovery.
/// </summary>
[ApiController]
[Route("api/stories")]
public partial class StoriesController : ControllerBase
{
    /// <summary>
    /// Gets paginated stories matching the specified filter criteria.
    /// </summary>
    /// <param name="filter">Filter, search, sort, and pagination options from query string.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Paginated story results.</returns>
    [HttpGet]
    public async Task<ActionResult<StoryPage>> Search([FromQuery] StoryFilter filter, CancellationToken cancellationToken)
    {
        User user = await GetOrCreateUser(cancellationToken);
        var query = _storyQueryBuilder.BuildQuery(filter, user.Id);
        var result = await _paginationService.ApplyPaginationAsync(query, filter, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Gets a story with all its claims and relations as a knowledge graph.
    /// </summary>
    /// <param name="id">Story identifier (UUID).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Story detail DTO with claims and relations.</returns>
    [HttpGet("{id:guid}")]
    public async Task<ActionResult<StoryDetailDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        // Load the story
        Story? story = await _data.Stories.Get(id);
        if (story == null)
        {
            return NotFound();
        }

        // Grab the active version
        StoryVersion? version = story.GetActiveVersion();
        if (version == null)
        {
            return NotFound("No active version for this story!");
        }

        // Load the tags associated with the story
        List<StoryItemDto> tags = await LoadTags(version.Id, cancellationToken);

        // Load the claims associated with the story
        List<(long Id, Guid Guid, string? Name, ClaimStatus Status, DateTime UpdatedAt, List<SupportDto> Support)> claimRows = await LoadClaims(version.Id, cancellationToken);

        // Load the relations between claims in the story
        List<ClaimRelation> claimRelations = [];
        if (claimRows.Count > 0)
        {
            claimRelations = await _data.ClaimRelations
                .Query(_ => _.Where(_ => _.VersionId == version.Id).OrderByDescending(_ => _.UpdatedAt))
                .ToListAsync(cancellationToken);
        }

        // Create a map from the Claim's GUID to the Claim's ID
        Dictionary<Guid, long> claimIdMap = claimRows.ToDictionary(_ => _.Guid, _ => _.Id);
        
        // Create a map between the ID of the Claim and the IDs of the Claim's relations' IDs
        Dictionary<long, HashSet<long>> relationMap = new();
        
        foreach (ClaimRelation cr in claimRelations)
        {
            if (claimIdMap.TryGetValue(cr.SourceGuid, out var sourceId) &&
                claimIdMap.TryGetValue(cr.TargetGuid, out var targetId))
            {
                if (!relationMap.ContainsKey(sourceId)) relationMap[sourceId] = [];
                if (!relationMap.ContainsKey(targetId)) relationMap[targetId] = [];
                
                relationMap[sourceId].Add(targetId);
                relationMap[targetId].Add(sourceId);
            }
        }

        // Get a dictionary of all tags between stories and terms, Key = TagID and Value = TermID
        var tagToTerm = await _data.TagLinks.Query(_ => _.Where(_ => _.VersionId == version.Id))
            .Join(_data.TermAssignments.Query(_ => _.Include(_ => _.Term)), tagLink => tagLink.TermId, assign => assign.TermId, (tagLink, _) => new
            {
                _.TagId,
                _.Term
            }).ToDictionaryAsync(_ => _.TagId, _ => new TagRefDto(_.Term.Guid, _.Term.Name), cancellationToken);

        // Get the User's Story so that we know who owns the story
        UserStory? userStory = await _data.UserStories.SingleOrDefault(_ => _.Where(_ => _.StoryId == id).Include(_ => _.User));
        if (userStory == null)
        {
            _logger.LogWarning("UserStory not found for Story [{StoryId}] while building example document", id);
            return NotFound("User Story not found");
        }

        User user = userStory.User;

        return Ok(new StoryDetailDto
        {
            Id = story.Guid,
            Version = version.Version,
            Title = version.Title,
            Summary = version.Summary,
            SourceUrl = version.SourceUrl,
            Author = version.Author,
            PublicationDate = version.PublicationDate,
            Tags = tags.Select(_ => new { Guid = _.Id, _.Name }).ToDictionary(_ => _.Guid, _ => _.Name),
            Claims = claimRows.Select(_ => new ClaimDetailDto
            {
                RedditUsername = null,
                RedditComment = null,
                Guid = _.Guid,
                Name = _.Name,
                Status = _.Status.ToString(),
                UpdatedAt = _.UpdatedAt,
                Motivations = tags.Where(t => tagToTerm.TryGetValue(t.Id, out TagRefDto? term) && term.Term == "Motivation").ToList(),
                Plots = tags.Where(t => tagToTerm.TryGetValue(t.Id, out TagRefDto? term) && term.Term == "Plot").ToList(),
                Actions = tags.Where(t => tagToTerm.TryGetValue(t.Id, out TagRefDto? term) && term.Term == "Action").ToList(),
                Worldings = tags.Where(t => tagToTerm.TryGetValue(t.Id, out TagRefDto? term) && term.Term == "Worlding").ToList(),
                Entities = tags.Where(t => tagToTerm.TryGetValue(t.Id, out TagRefDto? term) && term.Term == "LegalEntity").ToList(),
                Interpretations = tags.Where(t => tagToTerm.TryGetValue(t.Id, out TagRefDto? term) && term.Term == "NarrativeInterpretation").ToList(),
                LiteraryStyles = tags.Where(t => tagToTerm.TryGetValue(t.Id, out TagRefDto? term) && term.Term == "LiteraryStyle").ToList(),
                Support = _.Support,
                ParentClaimsId = relationMap.TryGetValue(_.Id, out var rels) ? claimIdMap.Where(kvp => rels.Contains(kvp.Value)).Select(_ => _.Key).ToList() : [],
                ChildClaimsId = relationMap.TryGetValue(_.Id, out var rels2) ? claimIdMap.Where(kvp => rels2.Contains(kvp.Value)).Select(_ => _.Key).ToList() : []
            }).ToDictionary(_ => _.Guid, _ => _),
            Owner = new
            {
                Id = user.Guid,
                user.Email,
                user.FirstName,
                user.LastName,
                ProfilePictureUrl = user.GetProfilePictureUrl(),
            }
        });
    }

    /// <summary>
    /// Loads claims associated with a story version via VersionClaimAssignment.
    /// Returns list of (Id, Guid, Name, Status, UpdatedAt, Support) tuples.
    /// </summary>
    private async Task<List<(long Id, Guid Guid, string? Name, ClaimStatus Status, DateTime UpdatedAt, List<SupportDto> Support)>> LoadClaims(long versionId, CancellationToken cancellationToken)
    {
        return await _data.VersionClaimAssignments
            .Query(_ => _.Where(_ => _.VersionId == versionId)
                .Include(_ => _.Claim)
                .ThenInclude(_ => _.Sources))
            .OrderByDescending(_ => _.Claim.UpdatedAt)
            .Select(_ => new ValueTuple<long, Guid, string?, ClaimStatus, DateTime, List<SupportDto>>(
                _.ClaimId,
                _.Claim.Guid,
                _.Claim.Name,
                _.Claim.Status,
                _.Claim.UpdatedAt,
                _.Claim.Sources.OrderByDescending(x => x.UpdatedAt).Take(3).Select(s => new SupportDto
                {
                    Url = s.Url, Quote = s.Quote, Domain = s.Domain, Title = s.Title,
                    Status = s.Status.ToString()
                }).ToList()))
            .ToListAsync(cancellationToken);
    }
}
