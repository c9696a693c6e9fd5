/*
 * Serves an administrator-only HTTP API over stored Source rows: listing and reading them,
 * creating and replacing them, enabling or disabling catalogue presets, and queueing an immediate
 * fetch. Create, Update and new preset sources run their request fields through Apply, which
 * validates first and then assigns. Every save through the shared CuratorDbContext is followed by
 * a "stats" publish on the live notifier. FindAsync and FindPreset turn a miss into a 404
 * HttpException, and validation failures become 400 HttpExceptions.
 */
using Curator.Data;
using Curator.Domain.Sources;
using Curator.Server.Fetching;
using Curator.Server.Live;
using Curator.Server.Sources;
using Curator.Server.Users;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

// The curator's sources API — list and edit them, build them from presets, toggle them on and off,
// poll on demand.
[ApiController]
[Authorize(Policy = "Administrator")]
[Route("api/sources")]
public partial class SourcesController : ControllerBase
{
    private readonly CuratorDbContext mDb;
    private readonly CurrentUser mCurrentUser;
    private readonly IBackgroundJobClient mJobs;
    private readonly SourcePresets mPresets;
    private readonly ILiveNotifier mLive;

    public SourcesController(CuratorDbContext _db, CurrentUser _currentUser, IBackgroundJobClient _jobs,
        SourcePresets _presets, ILiveNotifier _live)
    {
        mDb = _db;
        mCurrentUser = _currentUser;
        mJobs = _jobs;
        mPresets = _presets;
        mLive = _live;
    }

    // GET /api/sources
    [HttpGet]
    public async Task<ActionResult<IEnumerable<SourceDto>>> Get(CancellationToken cancellationToken)
        => (await mDb.Sources.AsNoTracking().OrderBy(source => source.Key).ToListAsync(cancellationToken))
            .Select(SourceDto.From).ToList();

    // GET /api/sources/{id}
    [HttpGet("{id:guid}")]
    [ProducesResponseType(typeof(SourceDto), 200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<SourceDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        var source = await FindAsync(id, cancellationToken);
        return SourceDto.From(source);
    }

    // POST /api/sources — build a source by hand, or from a preset with any overrides.
    [HttpPost]
    [ProducesResponseType(typeof(SourceDto), 200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<SourceDto>> Create([FromBody] SourceRequest request, CancellationToken cancellationToken)
    {
        // The key is trimmed and lowercased before the pattern check, so " News.BBC " is stored as
        // "news.bbc". A null request or a missing key leaves null here and gets the 400.
        var key = request?.Key?.Trim().ToLowerInvariant();
        if (key == null || !KeyPattern().IsMatch(key))
        {
            throw new HttpException(StatusCodes.Status400BadRequest, $"The key must match {KeyPattern()} (lowercase letters, digits, '-', '_', '.').");
        }

        // A duplicate key is refused with 400 before anything is added to the context.
        if (await mDb.Sources.AnyAsync(source => source.Key == key, cancellationToken))
        {
            throw new HttpException(StatusCodes.Status400BadRequest, $"A source with key '{key}' already exists.");
        }

        var now = DateTime.UtcNow;
        var source = new Source
        {
            Key = key,
            CreatedAt = now,
            CreatedBy = mCurrentUser.Subject,
        };
        // Apply can still throw a 400 here, before Add, so a bad request leaves nothing to save.
        // On success it also sets UpdatedAt to the same instant as CreatedAt.
        Apply(source, request, now);
        mDb.Sources.Add(source);
        await mDb.SaveChangesAsync(cancellationToken);
        // This is only reached after the save succeeds, so the notification never announces an
        // unsaved change.
        mLive.Publish(["stats"]);
        return SourceDto.From(source);
    }

    // PUT /api/sources/{id} — the key is immutable; everything else is replaced.
    [HttpPut("{id:guid}")]
    [ProducesResponseType(typeof(SourceDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<SourceDto>> Update(Guid id, [FromBody] SourceRequest request, CancellationToken cancellationToken)
    {
        var source = await FindAsync(id, cancellationToken);
        // The comparison trims but does not lowercase, so sending "News" for a stored "news" is
        // refused. Omitting the key passes this check.
        if (request?.Key != null && request.Key.Trim() != source.Key)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The key of an existing source cannot change.");
        }

        // A null request passes the key check but then fails in Apply with the fetcher 400.
        Apply(source, request, DateTime.UtcNow);
        await mDb.SaveChangesAsync(cancellationToken);
        mLive.Publish(["stats"]);
        return SourceDto.From(source);
    }

    // POST /api/sources/{id}/poll — fetch now instead of waiting for the next sweep.
    [HttpPost("{id:guid}/poll")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Poll(Guid id, CancellationToken cancellationToken)
    {
        var source = await FindAsync(id, cancellationToken);
        // Only enabled news (rss) sources can be polled; a disabled or market source gets 400,
        // not 404.
        if (!source.Enabled || source.Kind != SourceKind.News || source.Fetcher != "rss")
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "Only enabled news sources can be polled.");
        }

        // SaveChangesAsync follows, so any change Enqueue makes to the tracked source is persisted
        // with it.
        FetchSourceJob.Enqueue(mJobs, source, DateTime.UtcNow);
        await mDb.SaveChangesAsync(cancellationToken);
        mLive.Publish(["stats"]);
        return Accepted();
    }

    // GET /api/sources/presets — the catalogue, joined with what is already configured.
    [HttpGet("presets")]
    public async Task<ActionResult<IEnumerable<SourcePresetDto>>> Presets(CancellationToken cancellationToken)
    {
        var keys = mPresets.All.Select(preset => preset.Key).ToList();
        // The presets' keys become an IN filter, so only configured preset sources are loaded.
        // Presets with no source get null from GetValueOrDefault, and the result keeps the
        // catalogue's order.
        var sources = await mDb.Sources.AsNoTracking().Where(source => keys.Contains(source.Key))
            .ToDictionaryAsync(source => source.Key, cancellationToken);
        return mPresets.All.Select(preset => SourcePresetDto.From(preset, sources.GetValueOrDefault(preset.Key))).ToList();
    }

    // POST /api/sources/presets/{key}/enable — seed from the catalogue with its default config,
    // or re-enable what is there.
    [HttpPost("presets/{key}/enable")]
    [ProducesResponseType(typeof(SourcePresetDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<SourcePresetDto>> EnablePreset(string key, CancellationToken cancellationToken)
    {
        var preset = FindPreset(key);
        var now = DateTime.UtcNow;
        // The lookup uses the catalogue's key, not the route text, so the stored key always has
        // the preset's own form.
        var source = await mDb.Sources.SingleOrDefaultAsync(source => source.Key == preset.Key, cancellationToken);

        if (source == null)
        {
            source = new Source { Key = preset.Key, CreatedAt = now, CreatedBy = mCurrentUser.Subject };
            // The preset's default config is serialized to a JsonElement, so it passes through the
            // same fetcher and config validation as a hand-built source.
            Apply(source, new SourceRequest
            {
                Key = preset.Key,
                Kind = preset.Kind,
                Fetcher = preset.Fetcher,
                Config = System.Text.Json.JsonSerializer.SerializeToElement(preset.Config),
                Enabled = true,
            }, now);
            mDb.Sources.Add(source);
        }
        else
        {
            // An existing source keeps its own config. Only Enabled and the audit fields change,
            // and a kind or fetcher mismatch gets a 400 instead of being overwritten.
            if (source.Kind != preset.Kind || source.Fetcher != preset.Fetcher)
            {
                throw new HttpException(StatusCodes.Status400BadRequest, $"Source '{preset.Key}' exists with a different kind or fetcher.");
            }
            source.Enabled = true;
            source.UpdatedAt = now;
            source.UpdatedBy = mCurrentUser.Subject;
        }

        await mDb.SaveChangesAsync(cancellationToken);
        mLive.Publish(["stats"]);
        return SourcePresetDto.From(preset, source);
    }

    // POST /api/sources/presets/{key}/disable — turn a preset source off; no-op when it doesn't exist.
    [HttpPost("presets/{key}/disable")]
    [ProducesResponseType(typeof(SourcePresetDto), 200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<SourcePresetDto>> DisablePreset(string key, CancellationToken cancellationToken)
    {
        var preset = FindPreset(key);
        var source = await mDb.Sources.SingleOrDefaultAsync(source => source.Key == preset.Key, cancellationToken);
        // This matches only a non-null source that is enabled. A missing or already disabled
        // source skips the save and the publish, and the DTO is built from null or the unchanged
        // row.
        if (source is { Enabled: true })
        {
            source.Enabled = false;
            source.UpdatedAt = DateTime.UtcNow;
            source.UpdatedBy = mCurrentUser.Subject;
            await mDb.SaveChangesAsync(cancellationToken);
            mLive.Publish(["stats"]);
        }

        return SourcePresetDto.From(preset, source);
    }

    private SourcePreset FindPreset(string key)
        => mPresets.Find(key) ?? throw new HttpException(StatusCodes.Status404NotFound, $"Preset '{key}' not found.");

    /// <summary>
    /// Each check here throws before any field is assigned, so a rejected request leaves the
    /// tracked entity untouched and SaveChangesAsync is never reached.
    /// </summary>
    private void Apply(Source source, SourceRequest request, DateTime now)
    {
        var fetcher = request?.Fetcher?.Trim();
        // A whitespace-only fetcher trims to empty and is rejected. The upper bound comes from
        // Source.FetcherMaxLength.
        if (string.IsNullOrEmpty(fetcher) || fetcher.Length > Source.FetcherMaxLength)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The fetcher must be 1-100 characters.");
        }

        // An absent config (Undefined) or a JSON null is allowed. Arrays, strings, numbers and
        // booleans are refused, for example "config": [1] gets a 400.
        if (request.Config is { } rawConfig && rawConfig.ValueKind is not (System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Undefined
            or System.Text.Json.JsonValueKind.Null))
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The config must be a JSON object.");
        }
        // A missing or null config becomes an empty object, so the stored Config is the text "{}",
        // never null.
        var config = request.Config is { ValueKind: System.Text.Json.JsonValueKind.Object } raw ? raw : System.Text.Json.JsonDocument.Parse("{}").RootElement;
        // Validate returns null when the kind, fetcher and config fit together. Otherwise its
        // message becomes the 400 text.
        var problem = SourceFetchers.Validate(request.Kind, fetcher, config);
        if (problem != null)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, problem);
        }

        source.Kind = request.Kind;
        source.Fetcher = fetcher;
        // GetRawText stores the object's JSON text as it was received, without re-serializing it.
        source.Config = config.GetRawText();
        source.Enabled = request.Enabled;
        source.UpdatedAt = now;
        source.UpdatedBy = mCurrentUser.Subject;
    }

    /// <summary>
    /// Lookup is by PublicId, not by key. The entity is tracked, so callers can change it and then
    /// save.
    /// </summary>
    private async Task<Source> FindAsync(Guid id, CancellationToken cancellationToken)
        => await mDb.Sources.SingleOrDefaultAsync(source => source.PublicId == id, cancellationToken)
            ?? throw new HttpException(StatusCodes.Status404NotFound, "Source not found.");

    /// <summary>
    /// The first character must be a lowercase letter or digit, followed by up to 99 letters,
    /// digits, '.', '_' or '-', so a key has 1 to 100 characters. For example "-news" fails, while
    /// "news" and "1.feed" pass.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,99}$")]
    private static partial System.Text.RegularExpressions.Regex KeyPattern();
}
