using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Data.Search;
using Curator.Domain.Stories;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace Curator.Server.Controllers;


/// <summary>
/// Unified search across stories and their items. Keyword fulltext and semantic recall are fused with a
/// reciprocal rank fusion pass, so a phrase match and a paraphrase match surface the same story in one ranking, and
/// each hit reports which of the two found it.
/// </summary>
[ApiController]
[Route("api/search")]
public class SearchController : ControllerBase {

    private readonly CuratorDbContext _db;
    private readonly IOpenRouterClient _openRouter;
    private readonly ISettings _settings;
    private readonly ILogger<SearchController> _logger;

    public SearchController(CuratorDbContext _db, IOpenRouterClient _openRouter, ISettings _settings, ILogger<SearchController> _logger) {
        this._db = _db;
        this._openRouter = _openRouter;
        this._settings = _settings;
        this._logger = _logger;
    }


    /// <summary>Instruct prefix put in front of the query before it is embedded; stored material is embedded without it.</summary>
    public const string QueryInstruction = "Instruct: Given a news search query, retrieve news articles and facts that answer it\nQuery: ";

    /// <summary>Per list candidates pulled from each index before fusion.</summary>
    private const int PerList = 50;

    /// <summary>
    /// RRF damping constant. Large enough that no one list dominates, and, across lists scored in different units,
    /// rank is the only signal comparable to either.
    /// </summary>
    private const int RrfK = 60;

    private const int MaxResults = 30;

    /// <summary>
    /// Hard server side ceiling on embeddings scored per request; only the most recent rows up to this count are
    /// read and decoded.
    /// </summary>
    private const int MaxSemanticRows = 5000;

    private static readonly TimeSpan _semanticWindow = TimeSpan.FromDays(90);


    /// <summary>
    /// Unified search over stories and items, keyword plus semantic fused with reciprocal rank.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<SearchResultDto>> Get([FromQuery] string q, CancellationToken cancellationToken) {
        var query = q?.Trim();
        // The length check runs after trimming, so surrounding whitespace does not count toward
        // the 500 character limit.
        if (string.IsNullOrEmpty(query) || query.Length > 500) {
            throw new HttpException(400, "The query must be 1-500 characters.");
        }

        // Keyword alone still returns a result with `semantic: false`: an embeddings outage is a thinner answer
        // rather than a dead search box.
        var keywordVersionIds = await ItemSearchIndex.SearchAsync(_db, query, PerList, cancellationToken);
        var keywordStories = await StoriesOfVersionsAsync(keywordVersionIds, cancellationToken);
        var semanticStories = new List<long>();
        var semantic = false;
        if (_openRouter.IsConfigured) {
            try {
                semanticStories = await SemanticAsync(query, cancellationToken);
                semantic = true;
            } catch (Exception ex) when (!cancellationToken.IsCancellationRequested) {
                _logger.LogWarning(ex, "Semantic search unavailable, keyword results only.");
            }
        }

        // One ranked vote per list, a missing vote weighing nothing. A story in both lists therefore outranks one in
        // either alone, and a story neither list saw cannot be promoted by the merge.
        var scores = new Dictionary<long, double>();
        foreach (var list in new[] { keywordStories, semanticStories }) {
            // Rank is zero based, so the top hit adds 1/61 and the 50th adds 1/110. A story first
            // in both lists scores 2/61, about 0.0328, above any single list vote.
            for (var rank = 0; rank < list.Count; rank++) {
                scores[list[rank]] = scores.GetValueOrDefault(list[rank]) + 1.0 / (RrfK + rank + 1);
            }
        }
        // Ties keep no defined order among themselves. Only the top MaxResults of the fused scores
        // are returned.
        var ranked = scores.OrderByDescending(pair => pair.Value).Take(MaxResults).Select(pair => pair.Key).ToList();

        // A story can be deleted between ranking and this read. The Where
        // on ContainsKey below drops any id that no longer loads, so a response can hold fewer
        // hits than were ranked.
        var stories = await _db.Stories.AsNoTracking().Where(story => ranked.Contains(story.Id)).Select(story => new {
            story.Id, story.PublicId, story.Title, story.Summary, story.LastActivityAt, story.ItemCount
        }).ToDictionaryAsync(story => story.Id, cancellationToken);

        return new SearchResultDto {
            Semantic = semantic,
            Items = ranked.Where(stories.ContainsKey).Select(id => new SearchHitDto {
                Id = stories[id].PublicId,
                Title = stories[id].Title,
                Summary = stories[id].Summary,
                LastActivityAt = stories[id].LastActivityAt,
                ItemCount = stories[id].ItemCount,
                Keyword = keywordStories.Contains(id),
                Semantic = semanticStories.Contains(id),
                Score = scores[id]
            }).ToList()
        };
    }


    /// <summary>Our stories with at least one version among the keyword hits, ranked by their best-ranked such version.</summary>
    private async Task<List<long>> StoriesOfVersionsAsync(IReadOnlyList<long> versionIds, CancellationToken cancellationToken) {
        var itemOfVersion = await _db.ItemVersions.AsNoTracking()
            .Where(version => versionIds.Contains(version.Id)).ToDictionaryAsync(version => version.Id, version => version.ItemId, cancellationToken);
        var storyOfItem = await StoryOfItemsAsync(itemOfVersion.Values.Distinct().ToList(), cancellationToken);
        // The list is walked in the order of versionIds, so each story takes the position of its
        // best ranked version. Distinct keeps that first occurrence.
        return versionIds.Where(itemOfVersion.ContainsKey).Select(id => itemOfVersion[id])
            .Where(storyOfItem.ContainsKey).Select(itemId => storyOfItem[itemId]).Distinct().ToList();
    }


    private async Task<Dictionary<long, long>> StoryOfItemsAsync(List<long> itemIds, CancellationToken cancellationToken) =>
        await _db.StoryItems.AsNoTracking().Where(storyItem => itemIds.Contains(storyItem.ItemId) && storyItem.Story.Status == StoryStatus.Active)
            .ToDictionaryAsync(storyItem => storyItem.ItemId, storyItem => storyItem.StoryId, cancellationToken);


    /// <summary>Our stories nearest the query by cosine, best item version or claim per story, restricted to the live embedding model.</summary>
    private async Task<List<long>> SemanticAsync(string query, CancellationToken cancellationToken) {
        // The same model name filters stored embeddings and claims, so rows embedded by an earlier
        // model are never compared against this query vector.
        var model = _settings.Get<string>("embedding.model");
        var embedded = await _openRouter.EmbedAsync(model, [QueryInstruction + query], cancellationToken);
        // Only the first embedding is used, because exactly one input string was sent.
        var vector = Vectors.Normalize(embedded[0]);

        var since = DateTime.UtcNow - _semanticWindow;
        var candidates = await _db.ItemEmbeddings.AsNoTracking()
            .Where(embedding => embedding.Model == model && !embedding.ItemVersion.Superseded && embedding.ItemVersion.IngestedAt >= since)
            .OrderByDescending(embedding => embedding.Id).Take(MaxSemanticRows)
            .Select(embedding => new { embedding.ItemVersion.ItemId, embedding.Vector }).ToListAsync(cancellationToken);
        // Every candidate is scored in memory, so up to MaxSemanticRows vectors are decoded per
        // request. The query vector is normalized, so the dot product only equals cosine if the
        // stored vectors were normalized when written.
        var scored = candidates.Select(row => (row.ItemId, Score: Vectors.Dot(vector, Vectors.FromBytes(row.Vector)))).ToList();
        // Only the top PerList items by score are mapped to stories. Items outside that cut, or
        // whose story is not Active, are skipped in the loop below.
        var storyOfItem = await StoryOfItemsAsync(scored.OrderByDescending(row => row.Score).Take(PerList).Select(row => row.ItemId).ToList(), cancellationToken);

        // Claims are filtered by the story's last activity, not by when the claim was ingested, so
        // an old claim on a recently active story is still scored.
        var claims = await _db.Claims.AsNoTracking()
            .Where(claim => claim.EmbeddingModel == model && claim.Status == ClaimStatus.Supported && claim.Story.Status == StoryStatus.Active && claim.Story.LastActivityAt >= since)
            .OrderByDescending(claim => claim.Id).Take(MaxSemanticRows).Select(claim => new { claim.StoryId, claim.Embedding }).ToListAsync(cancellationToken);

        var best = new Dictionary<long, double>();
        foreach (var (itemId, score) in scored) {
            // The default is double.MinValue rather than zero, so a story whose best score is
            // negative is still recorded.
            if (storyOfItem.TryGetValue(itemId, out var storyId) && score > best.GetValueOrDefault(storyId, double.MinValue)) {
                best[storyId] = score;
            }
        }
        // Claims vote into the same per story maximum as item versions, so a story reached by both
        // keeps only its single best score, not a sum.
        foreach (var row in claims) {
            var score = Vectors.Dot(vector, Vectors.FromBytes(row.Embedding));
            if (score > best.GetValueOrDefault(row.StoryId, double.MinValue)) {
                best[row.StoryId] = score;
            }
        }

        return best.OrderByDescending(pair => pair.Value).Take(PerList).Select(pair => pair.Key).ToList();
    }
}
