/*
 * Fetches one RSS news source per job run. It reloads the source, downloads and parses its feed,
 * maps entries to ingest items, can replace their bodies with text taken from the article pages,
 * and passes the items to the ingestion service in batches. Enqueue stamps the poll time on the
 * given entity and leaves saving it to the caller. ExecuteAsync then stores the outcome in
 * LastPollError with a direct update and publishes a stats notice. Feed and page downloads both go
 * through one size-limited reader.
 */
using System.Text.Json;

using Curator.Data;
using Curator.Domain.Sources;
using Curator.Server.Ingestion;
using Curator.Server.Live;

using Hangfire;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Curator.Server.Fetching;

public class FetchSourceJob
{
    private readonly CuratorDbContext _db;
    private readonly IngestionService _ingestion;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILiveNotifier _live;
    private readonly ILogger<FetchSourceJob> _logger;
    private readonly FetchingOptions _options;
    private readonly IngestionOptions _ingestionOptions;

    public FetchSourceJob(
        CuratorDbContext _db,
        IngestionService _ingestion,
        IHttpClientFactory _httpClientFactory,
        IOptions<FetchingOptions> options,
        IOptions<IngestionOptions> ingestionOptions,
        ILiveNotifier _live,
        ILogger<FetchSourceJob> _logger)
    {
        this._db = _db;
        this._ingestion = _ingestion;
        this._httpClientFactory = _httpClientFactory;
        this._live = _live;
        this._logger = _logger;
        this._options = options.Value;
        this._ingestionOptions = ingestionOptions.Value;
    }

    public static void Enqueue(IBackgroundJobClient jobs, Source source, DateTime now)
    {
        // Only the source id is serialized into the job, so the worker reads the source's current
        // state when it runs. Hangfire supplies its own token for the CancellationToken argument.
        jobs.Enqueue<FetchSourceJob>(job => job.ExecuteAsync(source.Id, CancellationToken.None));
        // The time is stamped when the job is enqueued, not when it runs, so a later collector run
        // does not enqueue the same source again while this job is still waiting.
        source.LastPolledAt = now;
    }

    /// <summary>
    /// Retries are off because failures are caught and recorded on the source, and the next polling
    /// round acts as the retry.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task ExecuteAsync(long sourceId, CancellationToken cancellationToken)
    {
        Source? source = await _db.Sources.AsNoTracking().SingleOrDefaultAsync(s => s.Id == sourceId, cancellationToken);
        // The source may have been disabled or changed after it was enqueued. In that case the job
        // ends without touching LastPollError or publishing anything.
        if (source is null || source.Enabled == false || source.Kind != SourceKind.News || source.Fetcher != "rss")
        {
            return;
        }

        string? error = null;
        try
        {
            // Parsing the config inside the try means a bad config is recorded as the poll error
            // too. An exception raised after cancellation is not caught, so it skips the error
            // update below.
            await FetchRssAsync(source, RssSourceConfig.Parse(source.Config), cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A failing source must not break the queue: it is remembered on the source and
            // retried in the next round.
            error = ex.GetType().Name + ": " + ex.Message;
            _logger.LogWarning(ex, "Fetching source {Source} failed.", source.Key);
        }

        // Ingestion leaves what it wrote tracked by the injected context; clearing the tracker
        // releases it before the job ends.
        _db.ChangeTracker.Clear();

        // A success writes null, which clears an earlier error. A longer message keeps only its
        // first LastPollErrorMaxLength characters.
        string? lastPollError = error?.Length > Source.LastPollErrorMaxLength ? error[..Source.LastPollErrorMaxLength] : error;
        // This update goes straight to the database, bypassing the change tracker, and changes
        // only the one column.
        await _db.Sources
            .Where(s => s.Id == sourceId)
            .ExecuteUpdateAsync(setters => setters.SetProperty(s => s.LastPollError, lastPollError), cancellationToken);
        // The notice is published after both successful and failed fetches.
        _live.Publish(LiveTopics.Stats);
    }

    private async Task FetchRssAsync(Source source, RssSourceConfig config, CancellationToken cancellationToken)
    {
        HttpClient client = _httpClientFactory.CreateClient("fetch");

        using MemoryStream document = await DownloadAsync(client, config.Url, _options.MaxFeedBytes, cancellationToken);
        List<FeedEntry> entries = FeedReader.Parse(document);

        // Entries are filtered by link before mapping, so rejected links are neither downloaded
        // nor ingested.
        List<IngestItem> items = entries
            .Where(entry => config.Accepts(entry.Link))
            .Select(entry => ToIngestItem(entry, config))
            .ToList();

        if (config.FullText)
        {
            // The returned list holds only the due items, so entries that have not changed are not
            // sent to ingestion at all.
            items = await AddFullTextAsync(source, config, items, client, cancellationToken);
        }

        // Batches respect the ingestion limit. For example, 250 items with a limit of 100 are sent
        // as 100, 100 and 50. An empty list makes no call.
        foreach (IngestItem[] batch in items.Chunk(_ingestionOptions.MaxItemsPerRequest))
        {
            await _ingestion.IngestAsync(new IngestRequest { Source = source.Key, Items = batch.ToList() }, cancellationToken);
        }

        // The posted figure counts items sent, after filtering and skipping, not what ingestion
        // accepted.
        _logger.LogInformation(
            "Fetched source {Source}: {Entries} feed entries, {Posted} ingested.",
            source.Key,
            entries.Count,
            items.Count);
    }

    /// <summary>
    /// The external id falls back from Guid to Link unless ExternalIdFrom names one of them ("guid"
    /// leaves an entry without a guid with no id, so ingestion rejects it). The language
    /// is reduced to its primary subtag, so "en-US" becomes "en", unless the config sets one.
    /// </summary>
    private static IngestItem ToIngestItem(FeedEntry entry, RssSourceConfig config) => new()
    {
        ExternalId = config.ExternalIdFromLink ? entry.Link
            : entry.Guid ?? (string.Equals(config.ExternalIdFrom, "guid", StringComparison.OrdinalIgnoreCase) ? null : entry.Link),
        Url = entry.Link,
        Title = entry.Title,
        Lead = entry.Summary,
        Body = entry.Content,
        PublishedAt = entry.Published?.ToString("O"),
        Author = entry.Author,
        Language = string.IsNullOrWhiteSpace(config.Language) ? entry.Language?.Split('-')[0] : config.Language,
        Raw = JsonSerializer.SerializeToElement(new { entry.Xml }),
    };

    /// <summary>
    /// Downloads the article pages in parallel and keeps a page's extracted text as the body of
    /// its item.
    ///
    /// An item whose current version already has a body and the same normalized title and lead is
    /// skipped without another request, so only new or changed entries cause a page download.
    ///
    /// A page that could not be read, or in which the selector matched nothing, keeps the feed
    /// entry's own text.
    /// </summary>
    private async Task<List<IngestItem>> AddFullTextAsync(
        Source source,
        RssSourceConfig config,
        List<IngestItem> items,
        HttpClient client,
        CancellationToken cancellationToken)
    {
        // Items without an external id cannot be matched to a stored version. They are left out of
        // the lookup and always count as due.
        List<string> externalIds = items.Select(item => item.ExternalId).Where(id => id is not null).Distinct().ToList()!;

        // Only versions that are not superseded, belonging to this source's items, are loaded, and
        // they are keyed by external id for the comparison below.
        var current = (await _db.ItemVersions
            .AsNoTracking()
            .Where(version => version.Superseded == false && version.Item!.SourceId == source.Id && externalIds.Contains(version.Item.ExternalId!))
            .Select(version => new
            {
                version.Item!.ExternalId,
                version.Title,
                version.Lead,
                HasBody = version.Body != null,
            })
            .ToListAsync(cancellationToken))
            .ToDictionary(version => version.ExternalId!);

        // The feed's title and lead are normalized the same way stored versions are, so that
        // differences in whitespace or formatting alone do not trigger a page download.
        List<IngestItem> due = items
            .Where(item => item.ExternalId is null
                || current.TryGetValue(item.ExternalId, out var existing) == false
                || existing.HasBody == false
                || existing.Title != TextNormalizer.Inline(item.Title)
                || existing.Lead != TextNormalizer.Block(item.Lead))
            .ToList();

        string selector = config.EffectiveContentSelector;
        int failed = 0;
        int empty = 0;

        await Parallel.ForEachAsync(
            due,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _options.PageConcurrency), CancellationToken = cancellationToken },
            async (item, token) =>
            {
                try
                {
                    using MemoryStream page = await DownloadAsync(client, item.Url!, _options.MaxPageBytes, token);
                    // Each item is handled by a single task, so assigning its Body needs no lock.
                    // The shared counters use Interlocked because several tasks update them.
                    string? body = ArticleExtractor.Extract(page, selector);
                    if (body is not null)
                    {
                        item.Body = body;
                    }
                    else
                    {
                        Interlocked.Increment(ref empty);
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // A failed page is counted, and its item stays in the result with the feed's
                    // own text.
                    Interlocked.Increment(ref failed);
                    _logger.LogDebug(ex, "Page {Url} of source {Source} not read.", item.Url, source.Key);
                }
            });

        if (failed > 0 || empty > 0)
        {
            _logger.LogWarning(
                "Source {Source}: {Failed} pages not read, {Empty} without text for selector '{Selector}'.",
                source.Key,
                failed,
                empty,
                selector);
        }

        return due;
    }

    // The size is checked before every write, so an oversized response fails early instead of
    // filling memory.
    private static async Task<MemoryStream> DownloadAsync(HttpClient client, string url, long maxBytes, CancellationToken cancellationToken)
    {
        // Anything but an absolute http or https URL is rejected before a request is made. The
        // InvalidDataException is caught by the caller like any other fetch error.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) == false || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidDataException($"Not an http(s) URL: '{url}'.");
        }

        using HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // A declared length over the limit fails before the body is read. Without the header, only
        // the loop below enforces the limit.
        if (response.Content.Headers.ContentLength is long declared && declared > maxBytes)
        {
            throw new InvalidDataException($"Response larger than {maxBytes} bytes.");
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        MemoryStream buffer = new();
        byte[] chunk = new byte[81920];

        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // The check runs before the write. With a limit of 100000, a buffer of 90000 and a
            // read of 20000, the download fails without growing the buffer.
            if (buffer.Length + read > maxBytes)
            {
                throw new InvalidDataException($"Response larger than {maxBytes} bytes.");
            }

            buffer.Write(chunk, 0, read);
        }

        // The position is rewound so that the parser or extractor reads from the start.
        buffer.Position = 0;
        return buffer;
    }
}
