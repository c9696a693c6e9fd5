/*
 * Validates a batch of news items posted for one source, stores them as items with content
 * versions, and queues enrichment for each new version. IngestAsync checks the request and the
 * source, then runs TryPrepare on each entry to clean and validate it into a Prepared record,
 * recording one result per entry. Valid entries go to StoreAsync, which loads the existing items,
 * their known content hashes and their current versions in batched queries. It then decides per
 * entry whether the item is Created, Versioned or Unchanged, and saves rows and search index
 * changes inside one transaction. The versions it returns are then enqueued as EnrichItemJob runs.
 */
using System.Globalization;
using System.Text.Json;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Data.Search;
using Curator.Domain.Items;
using Curator.Domain.Sources;
using Curator.Server.Enrichment;
using Curator.Server.Jobs;
using Curator.Server.Live;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Curator.Server.Ingestion;

/// <summary>
/// Ingestion API: receives the items of news sources.
/// Versioning change handling - identical content creates no new version (unchanged),
/// a change creates a new version (versioned).
/// </summary>
public class IngestionService(
    CuratorDbContext _db,
    IBackgroundJobClient _jobs,
    ILiveNotifier _live,
    IOptions<IngestionOptions> options,
    ILogger<IngestionService> _logger)
{
    /// <summary>
    /// Limits are taken from the entity constants, so values are rejected, shortened or replaced
    /// with a detected value before they exceed the sizes the entities declare.
    /// </summary>
    private const int MaxExternalIdLength = Item.ExternalIdMaxLength;
    private const int MaxUrlLength = Item.UrlMaxLength;
    private const int MaxAuthorLength = ItemVersion.AuthorMaxLength;
    private const int MaxLanguageLength = ItemVersion.LanguageMaxLength;

    private readonly IngestionOptions _options = options.Value;

    public async Task<IngestResponse> IngestAsync(IngestRequest request, CancellationToken cancellationToken)
    {
        // A null request, null items or a blank source key fails with 400 before any database
        // access.
        if (request?.Items == null || string.IsNullOrWhiteSpace(request.Source))
        {
            throw new HttpException(400, "Both 'source' and 'items' are required.");
        }

        // The limit counts raw entries, including null or invalid ones that would later be
        // rejected.
        if (request.Items.Count > _options.MaxItemsPerRequest)
        {
            throw new HttpException(400, $"At most {_options.MaxItemsPerRequest} items per request.");
        }

        var source = await _db.Sources.SingleOrDefaultAsync(s => s.Key == request.Source, cancellationToken);
        // Unknown, disabled and non-news sources all get the same 400 message.
        if (source == null || !source.Enabled || source.Kind != SourceKind.News)
        {
            throw new HttpException(400, $"Source '{request.Source}' is unknown, disabled or not a news source.");
        }

        var response = new IngestResponse();
        var prepared = new List<(IngestResult Result, Prepared Data)>();

        foreach (var item in request.Items)
        {
            // The result is added before validation, so Results has exactly one entry per input in
            // input order, rejected ones included; ExternalId echoes the untrimmed value.
            var result = new IngestResult { ExternalId = item?.ExternalId };
            response.Results.Add(result);

            var error = TryPrepare(item, out var data);
            if (error != null)
            {
                result.Outcome = IngestOutcome.Rejected;
                result.Reason = error;
                continue;
            }

            prepared.Add((result, data));
        }

        // With no valid entries, StoreAsync and its transaction are skipped entirely.
        var changed = prepared.Count > 0 ? await StoreAsync(source, prepared, cancellationToken) : [];

        foreach (var version in changed)
        {
            // The database Id is only known after SaveChanges in StoreAsync; the job runs outside
            // this request, so the request token is not passed.
            _jobs.Enqueue<EnrichItemJob>(job => job.ExecuteAsync(version.Id, CancellationToken.None));
        }

        // The summary groups outcomes into text such as "3 Created, 1 Rejected".
        _logger.LogInformation("Ingested {Count} items for source {Source}: {Summary}.",
            request.Items.Count, source.Key,
            string.Join(", ", response.Results.GroupBy(r => r.Outcome).Select(group => $"{group.Count()} {group.Key}")));

        return response;
    }

    /// <summary>
    /// Stores efficiently: batched queries, a single SaveChanges and a single
    /// transaction, then the index of the changed versions.
    /// </summary>
    private async Task<List<ItemVersion>> StoreAsync(
        Source source, List<(IngestResult Result, Prepared Data)> prepared, CancellationToken cancellationToken)
    {
        // A request may repeat an external id, so lookups are deduplicated; later entries then
        // find the item added or loaded for earlier ones.
        var externalIds = prepared.Select(entry => entry.Data.ExternalId).Distinct().ToList();

        var itemsByExternal = await _db.Items
            .Where(item => item.SourceId == source.Id && externalIds.Contains(item.ExternalId))
            .ToDictionaryAsync(item => item.ExternalId, cancellationToken);
        var itemIds = itemsByExternal.Values.Select(item => item.Id).ToList();

        var versionRows = await _db.ItemVersions
            .Where(version => itemIds.Contains(version.ItemId))
            .Select(version => new { version.ItemId, version.ContentHash, version.PublicId })
            .ToListAsync(cancellationToken);

        // Maps item id to content hash to public id over all versions, superseded ones included.
        // Content matching any older version therefore resolves to that version instead of
        // creating a new one.
        var known = versionRows
            .GroupBy(version => version.ItemId)
            .ToDictionary(
                group => group.Key,
                group => group.ToDictionary(version => version.ContentHash, version => version.PublicId));

        // The single non-superseded version per item is the one a new version will replace.
        var current = await _db.ItemVersions
            .Where(version => itemIds.Contains(version.ItemId) && !version.Superseded)
            .ToDictionaryAsync(version => version.ItemId, cancellationToken);

        // Keyed by the Item instance, so items created later in this loop can join the same
        // dictionaries.
        var hashesByItem = itemsByExternal.Values.ToDictionary(item => item, item =>
            known.GetValueOrDefault(item.Id) ?? new Dictionary<string, Guid>());
        var currentByItem = itemsByExternal.Values.Where(item => current.ContainsKey(item.Id))
            .ToDictionary(item => item, item => current[item.Id]);

        var added = new List<ItemVersion>();
        var superseded = new List<ItemVersion>();
        var now = DateTime.UtcNow;

        // The transaction spans SaveChanges and the search index calls, so rows and index entries
        // commit together.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

        foreach (var (result, data) in prepared)
        {
            if (!itemsByExternal.TryGetValue(data.ExternalId, out var item))
            {
                item = new Item { SourceId = source.Id, ExternalId = data.ExternalId, Url = data.Url };
                _db.Items.Add(item);
                itemsByExternal[data.ExternalId] = item;
                hashesByItem[item] = new Dictionary<string, Guid>();
                result.Outcome = IngestOutcome.Created;
            }
            else
            {
                // the URL is always updated, without a new version when the content is the same
                item.Url = data.Url;

                // A hash match against any version gives Unchanged with that version's public id.
                // For example, with A superseded and B current, sending content A again returns
                // A's id and leaves B current.
                if (hashesByItem[item].TryGetValue(data.ContentHash, out var publicId))
                {
                    result.Outcome = IngestOutcome.Unchanged;
                    result.ItemVersionId = publicId;
                    continue;
                }

                result.Outcome = IngestOutcome.Versioned;
            }

            // A Created item has no current version, so only Versioned entries reach the supersede
            // step.
            if (currentByItem.TryGetValue(item, out var previous))
            {
                previous.Superseded = true;
                // Id 0 marks a version added earlier in this same loop. For example, two entries
                // with the same external id and different content save two versions: the first is
                // superseded and dropped from added, so only the second is indexed and enqueued.
                if (previous.Id != 0)
                {
                    superseded.Add(previous);
                }
                else
                {
                    added.Remove(previous); // a version taken in by this same request, not saved yet
                }
            }

            // Starts Pending, with LastEnqueuedAt matching the enqueue done by IngestAsync right
            // after storing.
            var version = new ItemVersion
            {
                Item = item,
                ContentHash = data.ContentHash,
                Title = data.Title, Lead = data.Lead, Body = data.Body,
                Language = data.Language, Author = data.Author,
                Raw = data.Raw, PublishedAt = data.PublishedAt,
                IngestedAt = now,
                Truncated = data.Truncated,
                Status = ItemVersionStatus.Pending,
                LastEnqueuedAt = now
            };

            _db.ItemVersions.Add(version);
            added.Add(version);
            currentByItem[item] = version;
            // Recording the hash makes a later identical entry in this request resolve as
            // Unchanged to this version.
            hashesByItem[item][data.ContentHash] = version.PublicId;
            result.ItemVersionId = version.PublicId;
        }

        // One SaveChanges writes every new item and version, giving them the Ids that the index
        // calls and enrichment jobs use.
        await _db.SaveChangesAsync(cancellationToken);

        // Superseded versions leave the search index and new current versions enter it, all before
        // commit.
        foreach (var version in superseded)
        {
            await ItemSearchIndex.RemoveAsync(_db, version, cancellationToken);
        }

        foreach (var version in added)
        {
            await ItemSearchIndex.AddAsync(_db, version, cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);

        // Live stats are published only after the commit, and only when at least one version was
        // added.
        if (added.Count > 0)
        {
            _live.Publish(LiveTopics.Stats);
        }

        return added;
    }

    /// <summary>
    /// Returns null on success with prepared filled, or an error text with prepared left null.
    /// </summary>
    private string TryPrepare(IngestItem item, out Prepared prepared)
    {
        prepared = null;
        if (item == null)
        {
            return "empty item";
        }

        var externalId = item.ExternalId?.Trim();
        if (string.IsNullOrEmpty(externalId))
        {
            return "externalId is required";
        }

        if (externalId.Length > MaxExternalIdLength)
        {
            return $"externalId exceeds {MaxExternalIdLength} characters";
        }

        var url = item.Url?.Trim();
        if (string.IsNullOrEmpty(url))
        {
            return "url is required";
        }

        // Uri lowercases the scheme, so HTTP and HTTPS pass while other schemes such as ftp are
        // rejected.
        if (url.Length > MaxUrlLength || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return "url must be an absolute http(s) URL";
        }

        DateTime? publishedAt = null;
        if (!string.IsNullOrWhiteSpace(item.PublishedAt))
        {
            // A date without an offset is read as UTC; one with an offset is converted to UTC.
            if (!DateTimeOffset.TryParse(item.PublishedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return "publishedAt is not a valid date";
            }

            publishedAt = parsed.UtcDateTime;
        }

        // A single flag is shared by reference, so cutting any field, or dropping raw, marks the
        // whole version as truncated.
        var truncated = false;
        var title = TextNormalizer.Truncate(TextNormalizer.Inline(item.Title), _options.MaxTitleLength, ref truncated);
        // Only title is required; lead, body and author may end up null.
        if (title == null)
        {
            return "title is required";
        }

        var lead = TextNormalizer.Truncate(TextNormalizer.Block(item.Lead), _options.MaxLeadLength, ref truncated);
        var body = TextNormalizer.Truncate(TextNormalizer.Block(item.Body), _options.MaxBodyLength, ref truncated);
        var author = TextNormalizer.Truncate(TextNormalizer.Inline(item.Author), MaxAuthorLength, ref truncated);

        string raw = null;
        // Raw JSON over the limit is dropped whole rather than cut, and the truncated flag is set.
        if (item.Raw is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } json)
        {
            raw = json.GetRawText();
            if (raw.Length > _options.MaxRawLength)
            {
                raw = null;
                truncated = true;
            }
        }

        // A missing or too long language is replaced by one detected from title, lead and body.
        var language = item.Language?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(language) || language.Length > MaxLanguageLength)
        {
            language = LanguageDetector.Detect(new[] { title, lead, body });
        }

        // The hash covers only title, lead and body, so a change to author, language, URL, date or
        // raw alone still counts as Unchanged.
        prepared = new Prepared(externalId, url, title, lead, body, language, author, raw, publishedAt, truncated,
            TextNormalizer.ContentHash(title, lead, body));
        return null;
    }

    private sealed record Prepared(
        string ExternalId,
        string Url,
        string Title,
        string Lead,
        string Body,
        string Language,
        string Author,
        string Raw,
        DateTime? PublishedAt,
        bool Truncated,
        string ContentHash);
}
