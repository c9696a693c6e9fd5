using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Server.Enrichment;
using Curator.Server.Fetching;
using Curator.Server.Sources;
using Curator.Server.Tags;
using Curator.Server.Users;
using Curator.Domain;
using Curator.Domain.Items;
using Curator.Domain.Sources;
using Curator.Domain.Stories;
using Curator.Domain.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Curator.Server.Controllers;

/// <summary>Stories: the reader's feed of curated stories, one story in detail, and the administrator's split and merge.</summary>
[ApiController]
[Route("api/stories")]
public partial class StoriesController(CuratorDbContext _db, CurrentUser _currentUser, Curation _curation, TagStore _tags) : ControllerBase
{
    const int DefaultPageSize = 30;

    const int MaxPageSize = 100;

    const int ExcerptLength = 300;

    /// List stories for the feed — only active stories, filtered:
    /// followed only, saved only, a minimum source count, and a language picked by the reader (repeatable).
    [HttpGet]
    public async Task< ActionResult< StoryPage > > Get(
        [FromQuery] string? cursor,
        [FromQuery] bool followed = false,
        [FromQuery] bool saved = false,
        [FromQuery] int limit = DefaultPageSize,
        [FromQuery] bool hidden = false,
        [FromQuery] int minSources = 0,
        [FromQuery] int minItems = 0,
        [FromQuery] List< string >? excludeSources = null,
        [FromQuery] List< string >? languages = null,
        CancellationToken cancellationToken = default )
    {
        // Out-of-range limits are clamped to 1..MaxPageSize, not rejected.
        limit = Math.Clamp(limit, 1, MaxPageSize);
        // The cursor pairs an activity time (inclusive upper bound) with how many stories at
        // exactly that time were already returned. A missing cursor starts from the newest story
        // with nothing skipped.
        var (at, skip) = DecodeCursor( cursor );
        var mine = _db.UserStories.Where( us => us.UserId == _currentUser.Id );

        var query = _db.Stories.Where( s => s.Status == StoryStatus.Active );
        query = await ApplyStoryFiltersAsync( query, mine, minSources, minItems, excludeSources ?? [], languages ?? [], cancellationToken );

        // The bound is inclusive (<=), so stories that tie with the cursor time come back again
        // and are then passed over by the skip count. A strict bound would drop the unseen stories
        // that share that time.
        // The Id tiebreak keeps the order stable within one timestamp, so the offset skips the
        // same rows on every request.
        var raw = await ( from s in query
                          where at == null || s.LastActivityAt <= at
                          orderby s.LastActivityAt descending, s.Id descending
                          select new
                          {
                              s.Id,
                              s.PublicId,
                              s.Title,
                              s.Summary,
                              s.LastActivityAt,
                              s.ItemCount,
                              Sources = _db.StoryItems.Where(storyItem => storyItem.StoryId == s.Id).Select(storyItem => storyItem.Item.SourceId).Distinct().Count(),
                              Mine = mine.Where( us => us.StoryId == s.Id )
                                         .Select( us => new { us.Followed, us.Saved, us.Hidden, us.HiddenSourceCount } )
                                         .FirstOrDefault()
                          } ).ToListAsync( cancellationToken );

        // A hidden story stays out of view unless it is followed or saved, or its source count has reached the
        // resurface threshold for the count it had when it was hidden.
        var visible = hidden ? raw : raw.Where( item => item.Mine?.Hidden != true
                                                        || item.Mine.Followed || item.Mine.Saved
                                                        || item.Sources >= UserStory.ResurfaceThreshold( item.Mine.HiddenSourceCount ?? 0 ) ).ToList();
        // The followed and saved filters apply on top of the hidden rule. Setting both keeps only
        // stories that are followed and saved.
        if ( followed )
        {
            visible = [.. visible.Where( item => item.Mine?.Followed == true )];
        }
        if ( saved )
        {
            visible = [.. visible.Where( item => item.Mine?.Saved == true )];
        }

        // Paging happens in memory after the whole filtered list is loaded, because the hidden,
        // followed and saved filters run on the client. The database query itself carries no
        // limit.
        var page = visible.Skip( skip ).Take( limit ).ToList();

        // The shared curated tags for the page, in one query.
        var tags = await StoryTagsAsync( [.. page.Select( item => item.Id )], cancellationToken );

        // This is the activity time of the last story on the page. Stories with that same time may
        // carry over to the next page, so the cursor records how many of them have already been
        // shown.
        DateTime? last = page.Count > 0 ? page[ ^ 1 ].LastActivityAt : null;

        var response = new StoryPage
                       {
                           Items = [.. page.Select( item => new StorySummaryDto
                                                              {
                                                                  Id = item.PublicId,
                                                                  Title = item.Title,
                                                                  Excerpt = Excerpt( item.Summary ),
                                                                  HasSummary = item.Summary != null,
                                                                  LastActivityAt = item.LastActivityAt,
                                                                  ItemCount = item.ItemCount,
                                                                  SourceCount = item.Sources,
                                                                  Followed = item.Mine?.Followed ?? false,
                                                                  Saved = item.Mine?.Saved ?? false,
                                                                  Hidden = item.Mine?.Hidden ?? false,
                                                                  // A hidden story back in view because its source count reached the threshold.
                                                                  Resurfaced = item.Mine is { Hidden: true } m
                                                                                 && item.Sources >= UserStory.ResurfaceThreshold( m.HiddenSourceCount ?? 0 ),
                                                                  Tags = tags.GetValueOrDefault( item.Id ) ?? []
                                                              } )],
                           NextCursor = page.Count == limit && last != null ? EncodeCursor( last.Value, page.Count( item => item.LastActivityAt == last ) + ( last == at ? skip : 0 ) ) : null
                       };
        // The next cursor counts the page's stories that share its last time. It adds the previous
        // skip only when that time equals the cursor's own time. Example: cursor (T, 2) and a page
        // whose last three stories are at T gives (T, 5). If every story on the page sits at T,
        // the stories before it at T are counted too. NextCursor is null when the page comes back short,
        // and a full page that happens to end the list still yields a cursor.
        return response;
    }

    /// The RSS sources the reader can narrow the feed by, each with its outlet, name, language and whether it is enabled.
    [HttpGet( "sources" )]
    public async Task< ActionResult< List< FeedSourceDto > > > Sources( [FromServices] SourcePresets presets,
                                                                        CancellationToken cancellationToken )
    {
        var rows = await _db.Sources.AsNoTracking()
                           .Where( source => source.Kind == SourceKind.News && source.Fetcher == "rss" )
                           .Select( source => new { source.Key, source.Config, source.Enabled } )
                           .ToListAsync( cancellationToken );

        return rows.Select( source =>
                            {
                                // A source with no preset shows its key as the outlet, with no
                                // name.
                                var preset = presets.Find( source.Key );
                                string? language = null;
                                try
                                {
                                    // Parse may return null. That, like a JSON error, leaves the
                                    // language null.
                                    language = RssSourceConfig.Parse( source.Config )?.Language;
                                }
                                catch (JsonException)
                                {
                                    // An unreadable config has no language.
                                }
                                return new FeedSourceDto
                                       {
                                           Key = source.Key,
                                           Outlet = preset?.Outlet ?? source.Key,
                                           Name = preset?.Name,
                                           // The language the source writes in — the reader narrows by it.
                                           Language = language,
                                           Enabled = source.Enabled
                                       };
                            } )
                   .OrderBy( source => source.Outlet )
                   .ThenBy( source => source.Name, StringComparer.CurrentCultureIgnoreCase )
                   .ToList();
    }

    /// The shared curated tags for a set of stories, names and kinds: each story carries the effective tags
    /// of its items, places first, then by how many of its items carry them, then by name, at most four.
    private async Task< Dictionary< long, List< TagRefDto > > > StoryTagsAsync( List< long > storyIds, CancellationToken cancellationToken )
    {
        // The grouping is built from these links, so a story with no item links gets no dictionary
        // entry. The caller then falls back to an empty list.
        var links = await _db.StoryItems.Where( link => storyIds.Contains( link.StoryId ) )
                             .Select( link => new { link.StoryId, link.ItemId } )
                             .ToListAsync( cancellationToken );
        var effective = await _tags.EffectiveTagsAsync( [.. links.Select( link => link.ItemId )], cancellationToken );
        var tagIds = effective.Values.SelectMany( ids => ids ).Distinct().ToList();
        var tags = await _db.Set< Tag >().Where( tag => tagIds.Contains( tag.Id ) )
                            .Select( tag => new { tag.Id, tag.PublicId, tag.Name, tag.Kind } )
                            .ToDictionaryAsync( tag => tag.Id, cancellationToken );

        return links.GroupBy( link => link.StoryId )
                    .ToDictionary( group => group.Key, group => group.SelectMany( link => effective.GetValueOrDefault( link.ItemId ) ?? [] )
                                                                     .Where( tags.ContainsKey )
                                                                     .GroupBy( tagId => tagId )
                                                                     .OrderByDescending( byTag => tags[ byTag.Key ].Kind == TagKind.Place )
                                                                     .ThenByDescending( byTag => byTag.Count() )
                                                                     .ThenBy( byTag => tags[ byTag.Key ].Name, StringComparer.CurrentCultureIgnoreCase )
                                                                     .Take( 4 )
                                                                     .Select( byTag => new TagRefDto { Id = tags[ byTag.Key ].PublicId, Name = tags[ byTag.Key ].Name, Kind = tags[ byTag.Key ].Kind } )
                                                                     .ToList() );
    }

    /// Read one story by its public id — its title, its summary, its created/last-activity timestamps, the
    /// claims feeding the summary, each with its public id and its supporting sources, its
    /// items with their tags. The public id keeps the reader's back-and-forward history stable; the internal key never
    /// appears in the response.
    [HttpGet( "{id:guid}" )]
    [ProducesResponseType< StoryDetailDto >( StatusCodes.Status200OK )]
    [ProducesResponseType( StatusCodes.Status404NotFound )]
    public async Task< ActionResult< StoryDetailDto > > GetById( Guid id, CancellationToken cancellationToken )
    {
        var story = await _db.Stories.SingleOrDefaultAsync( s => s.PublicId == id, cancellationToken );
        if ( story == null )
        {
            return NotFound();
        }

        if (story.Status == StoryStatus.Merged)
        {
            // Follow the merge chain to the surviving story so old links still resolve. Merges can
            // themselves be merged later, so walk until we find a story that survived.
            var target = story;
            // The depth cap of 20 ends the walk even on a cycle or a very long chain; the story
            // then reported may itself still be merged. SingleAsync throws if a MergedIntoId
            // points at a missing row.
            for (var depth = 0; target.MergedIntoId is { } next && depth < 20; depth++)
                target = await _db.Stories.AsNoTracking().SingleAsync(s => s.Id == next, cancellationToken);
            // A merged story returns only its id, title and target; items, claims, tags and user
            // flags are never loaded for it.
            return new StoryDetailDto
            {
                Id = story.PublicId,
                Title = story.Title,
                MergedInto = target.PublicId
            };
        }

        var items = await _db.StoryItems
            .AsNoTracking()
            .Where(storyItem => storyItem.StoryId == story.Id)
            .OrderByDescending(storyItem => storyItem.EffectiveAt)
            .Select(storyItem => new StoryItemDto
            {
                Id = storyItem.Item.PublicId,
                Source = storyItem.Item.Source.Key,
                Url = storyItem.Item.Url,
                Title = _db.ItemVersions
                    .Where(v => v.ItemId == storyItem.ItemId && !v.Superseded)
                    .Select(v => v.Title)
                    .FirstOrDefault(),
                Language = _db.ItemVersions
                    .Where(v => v.ItemId == storyItem.ItemId && !v.Superseded)
                    .Select(v => v.Language)
                    .FirstOrDefault(),
                EffectiveAt = storyItem.EffectiveAt,
                Method = storyItem.Method.ToString(),
                Similarity = storyItem.Similarity,
                AdjudicationModel = storyItem.Model
            })
            .ToListAsync(cancellationToken);

        // Ordering claims and their statement links by id keeps the response order stable between
        // calls.
        var claims = await _db.Claims
            .AsNoTracking()
            .Where(claim => claim.StoryId == story.Id)
            .OrderBy(claim => claim.Id)
            .Select(claim => new
            {
                claim.Id, claim.PublicId, claim.Text, claim.Status, claim.CreatedAt,
                Support = claim.Statements
                    .OrderBy(link => link.Id)
                    .Select(link => new SupportDto
                    {
                        StatementId = link.Statement.PublicId,
                        Text = link.Statement.Text,
                        Superseded = link.Statement.Superseded,
                        ExtractionModel = link.Statement.Model,
                        ConsolidationModel = link.Model,
                        ItemId = link.Statement.ItemVersion.Item.PublicId,
                        ItemVersionId = link.Statement.ItemVersion.PublicId,
                        Source = link.Statement.ItemVersion.Item.Source.Key,
                        Url = link.Statement.ItemVersion.Item.Url,
                        ArticleTitle = link.Statement.ItemVersion.Title,
                        PublishedAt = link.Statement.ItemVersion.PublishedAt
                    })
                    .ToList()
            })
            .ToListAsync(cancellationToken);

        var claimIds = claims.Select( claim => claim.Id ).ToList();
        // A relation is loaded when either end belongs to this story. The other end may belong to
        // a different story; the publicIds lookup below filters those out.
        var relations = await _db.ClaimRelations.Where( relation => relation.Kind == ClaimRelationKind.Contradicts && ( claimIds.Contains( relation.ClaimId ) || claimIds.Contains( relation.OtherClaimId ) ) ).ToListAsync( cancellationToken );
        var publicIds = claims.ToDictionary( claim => claim.Id, claim => claim.PublicId );

        // Tag lookup needs internal ids but the DTOs carry public ids, so the mapping is fetched
        // again by public id.
        var itemPublicIds = items.Select(item => item.Id).ToList();
        var itemIds = await _db.Items.AsNoTracking()
            .Where(item => itemPublicIds.Contains(item.PublicId))
            .ToDictionaryAsync(item => item.PublicId, item => item.Id, cancellationToken);
        var effectiveTags = await _tags.EffectiveTagsAsync(itemIds.Values, cancellationToken);
        // Distinct keeps one Tags lookup per tag, even when several items share it.
        var tagIds = effectiveTags.Values.SelectMany(set => set).Distinct().ToList();
        var tagRefs = await _db.Tags
            .AsNoTracking()
            .Where(tag => tagIds.Contains(tag.Id))
            .ToDictionaryAsync(tag => tag.Id, tag => new TagRefDto { Id = tag.PublicId, Name = tag.Name, Kind = tag.Kind },
                cancellationToken);
        foreach (var item in items)
        {
            // The indexers throw if an item's public id has no row in Items or no entry in the tag
            // result; the filter drops tag ids with no Tags row instead of throwing.
            item.Tags = effectiveTags[itemIds[item.Id]]
                .Where(tagRefs.ContainsKey)
                .Select(id => tagRefs[id])
                .OrderBy(tag => tag.Kind)
                .ThenBy(tag => tag.Name)
                .ToList();
        }

        // No row means the reader never touched this story, so the three flags default to false.
        var userStory = await _db.UserStories
            .AsNoTracking()
            .SingleOrDefaultAsync(
                us => us.StoryId == story.Id && us.UserId == _currentUser.Id,
                cancellationToken);

        return new StoryDetailDto
               {
                   Id = story.PublicId,
                   Title = story.Title,
                   Summary = story.Summary,
                   SummaryModel = story.SummaryModel,
                   SummaryPromptVersion = story.SummaryPromptVersion,
                   SummarizedAt = story.SummarizedAt,
                   SummaryCurrent = story.Summary != null && story.SummaryRevision == story.ClaimsRevision,
                   CreatedAt = story.CreatedAt,
                   LastActivityAt = story.LastActivityAt,
                   Followed = userStory?.Followed ?? false,
                   Saved = userStory?.Saved ?? false,
                   Hidden = userStory?.Hidden ?? false,
                   Items = items,
                   Claims = [.. claims.Select( claim => new ClaimDto
                                                       {
                                                           Id = claim.PublicId,
                                                           Text = claim.Text,
                                                           Status = claim.Status,
                                                           CreatedAt = claim.CreatedAt,
                                                           // Distinct outlets behind the claim, one point per outlet — single
                                                           // support is distillation of the item's own content, not outlet corroboration.
                                                           SourceCount = claim.Support.Where( s => s.Superseded == false ).Select( s => s.Source ).Distinct().Count(),
                                                           Support = claim.Support,
                                                           // Both directions of the contradiction, resolved to
                                                           // public ids and restricted to claims of this story.
                                                           Contradicts = [.. relations.Where( relation => relation.Kind == ClaimRelationKind.Contradicts
                                                                                                          && ( relation.ClaimId == claim.Id || relation.OtherClaimId == claim.Id ) )
                                                                                   .Select( relation => relation.ClaimId == claim.Id ? relation.OtherClaimId : relation.ClaimId )
                                                                                   .Where( publicIds.ContainsKey )
                                                                                   .Select( other => publicIds[ other ] )
                                                                                   .Distinct()]
                                                       } )]
               };
    }

    // A summary longer than the cap is cut at the last word boundary within it and marked with '…'; one with no
    // word boundary there is cut at the cap. The client cuts to its own card width regardless.
    static string? Excerpt( string? summary )
    {
        // A null summary or one at or under the cap is returned unchanged, with no ellipsis.
        if ( summary is not { Length: > ExcerptLength } )
        {
            return summary;
        }
        // The search runs backward from index 300, so the cut is at most 300 characters and the
        // space itself is dropped. Example: a 400-character summary with its last space before 300
        // at index 287 becomes 287 characters plus '…'.
        var cut = summary.LastIndexOf( ' ', ExcerptLength );
        return summary[ ..( cut < 0 ? ExcerptLength : cut )] + "…";
    }

    /// <summary>
    /// Ticks and the skip are written with invariant culture and joined by ':', then
    /// base64-encoded. DecodeCursor parses the same layout back.
    /// </summary>
    static string EncodeCursor( DateTime at, int skip ) => Convert.ToBase64String( Encoding.UTF8.GetBytes( at.Ticks.ToString( CultureInfo.InvariantCulture ) + ":" + skip.ToString( CultureInfo.InvariantCulture ) ) );

    static (DateTime? At, int Skip) DecodeCursor( string? cursor )
    {
        if ( string.IsNullOrEmpty( cursor ) )
        {
            return (null, 0);
        }
        try
        {
            var parts = Encoding.UTF8.GetString( Convert.FromBase64String( cursor ) ).Split( ':' );
            // The time is read as UTC. Any decode, split or parse failure, including a missing
            // second part, becomes a 400 error rather than a 500.
            return (new DateTime( long.Parse( parts[ 0 ], CultureInfo.InvariantCulture ), DateTimeKind.Utc ), int.Parse( parts[ 1 ], CultureInfo.InvariantCulture ));
        }
        catch (Exception)
        {
            throw new HttpException( StatusCodes.Status400BadRequest, "Invalid cursor." );
        }
    }

    /// Split items out of a story into a new story of their own. No claim redistribution is done here.
    /// Administrator only.
    [HttpPost( "{id:guid}/split" )]
    [Authorize( Policy = "Administrator" )]
    [ProducesResponseType< StorySummaryDto >( StatusCodes.Status200OK )]
    [ProducesResponseType( StatusCodes.Status400BadRequest )]
    [ProducesResponseType( StatusCodes.Status404NotFound )]
    public async Task< ActionResult< StorySummaryDto > > Split( Guid id, [FromBody] SplitRequest request, CancellationToken cancellationToken )
    {
        // A null body is passed on as an empty item list, leaving SplitAsync to reject or handle
        // it.
        var story = await _curation.SplitAsync( id, request?.Items ?? [], _currentUser.Subject, cancellationToken );
        return new StorySummaryDto { Id = story.PublicId, Title = story.Title, LastActivityAt = story.LastActivityAt, ItemCount = story.ItemCount };
    }

    /// Manual merge: absorb `story` into this one, carrying its item links. Administrator only.
    [HttpPost( "{id:guid}/merge" )]
    [Authorize( Policy = "Administrator" )]
    [ProducesResponseType( StatusCodes.Status204NoContent )]
    [ProducesResponseType( StatusCodes.Status400BadRequest )]
    [ProducesResponseType( StatusCodes.Status404NotFound )]
    public async Task< IActionResult > Merge( Guid id, [FromBody] MergeRequest request, CancellationToken cancellationToken )
    {
        // A missing body or story becomes Guid.Empty, which MergeAsync receives as the story to
        // absorb.
        await _curation.MergeAsync( id, request?.Story ?? Guid.Empty, _currentUser.Subject, ManualMergeOrigin.Story, request?.Note, cancellationToken );
        return NoContent();
    }
}
