/*
 * Serves an anonymous health report that combines database reachability, a job-server heartbeat
 * check, required settings that are unset, the on-disk database size and ingestion counters. Get
 * runs the database check first and uses its result to decide whether to look up settings and
 * counters, since both query the database. The probes log a warning and absorb their own failures,
 * so a broken dependency shows up as a field value rather than an exception. The size check
 * absorbs only IO, access and argument errors. The overall status is error when the database or
 * jobs check fails, degraded when only settings are missing, and ok otherwise; error is sent as
 * HTTP 503.
 */
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Sources;
using Curator.Domain.Stories;
using Curator.Server.Enrichment;
using Curator.Server.Settings;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

[ApiController]
[AllowAnonymous]
[Route("api/health")]
public class HealthController : ControllerBase
{
    /// <summary>
    /// A server whose last heartbeat is older than this does not count as alive. For example, one
    /// last seen three minutes ago fails the jobs check.
    /// </summary>
    private static readonly TimeSpan _heartbeatTolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// These three strings are the only values written to Status, Database and Jobs.
    /// </summary>
    public const string StatusOk = "ok";
    public const string StatusError = "error";
    public const string StatusDegraded = "degraded";

    private readonly CuratorDbContext db;
    private readonly JobStorage jobStorage;
    private readonly ISettings _settings;
    private readonly IConfiguration configuration;
    private readonly ILogger<HealthController> _logger;

    public HealthController(CuratorDbContext _db, JobStorage _jobStorage, ISettings _settings,
        IConfiguration _configuration, ILogger<HealthController> _logger)
    {
        db = _db;
        jobStorage = _jobStorage;
        this._settings = _settings;
        configuration = _configuration;
        this._logger = _logger;
    }

    [HttpGet]
    [ProducesResponseType<HealthStatus>(StatusCodes.Status200OK)]
    [ProducesResponseType<HealthStatus>(StatusCodes.Status503ServiceUnavailable)]
    public async Task<ActionResult<HealthStatus>> Get(CancellationToken cancellationToken)
    {
        // Version is copied straight from configuration and is null when that key is unset.
        var health = new HealthStatus
        {
            Version = configuration["Version"],
            Database = await CheckDatabaseAsync(cancellationToken),
            Jobs = CheckJobs()
        };

        // Settings read the database, so only ask when the connection works.
        health.MissingSettings = health.Database == StatusOk ? FindMissingSettings() : [];
        // The size is read whatever the database status, because it looks at files rather than the
        // connection.
        health.DatabaseBytes = DatabaseSize();

        // When the database is down, the counters keep their defaults: zeros and an empty Sources
        // array.
        if (health.Database == StatusOk)
            await AddIngestionCountersAsync(health, cancellationToken);

        // Worked case: database ok, jobs ok and MissingSettings containing one key gives degraded.
        // If jobs is error, the result is error regardless of settings.
        health.Status = health.Database != StatusOk || health.Jobs != StatusOk
            ? StatusError
            : health.MissingSettings.Length > 0
                ? StatusDegraded
                : StatusOk;

        // 503 on error so uptime monitors can detect the outage; the body still carries the detail.
        return health.Status == StatusError
            ? StatusCode(StatusCodes.Status503ServiceUnavailable, health)
            : Ok(health);
    }

    /// <summary>On-disk footprint of the SQLite database: the file plus its -wal and -shm sidecars. Null when unreadable.</summary>
    private long? DatabaseSize()
    {
        try
        {
            // The connection string's data source names the main database file. SQLite keeps its
            // -wal and -shm files beside it under the same name.
            var builder = new SqliteConnectionStringBuilder(db.Database.GetConnectionString());
            // Files that do not exist are skipped, so a database without sidecars sums only its
            // main file. If no file exists, the result is 0, not null.
            return new[] { builder.DataSource, builder.DataSource + "-wal", builder.DataSource + "-shm" }
                .Select(file => new FileInfo(file))
                .Where(file => file.Exists)
                .Sum(file => file.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning(ex, "Health: database size not readable.");
            return null;
        }
    }

    private async Task AddIngestionCountersAsync(HealthStatus health, CancellationToken cancellationToken)
    {
        try
        {
            // Only versions not marked superseded are counted.
            var items = db.ItemVersions.Where(version => !version.Superseded);

            // Pending is everything neither Enriched nor Failed, so any new intermediate status
            // lands here automatically.
            health.ItemsPending = await items.CountAsync(version =>
                version.Status != ItemVersionStatus.Enriched && version.Status != ItemVersionStatus.Failed, cancellationToken);
            // The counters are assigned one after another, so a failure part-way keeps the values
            // already set and leaves the rest at zero.
            health.ItemsFailed = await items.CountAsync(version => version.Status == ItemVersionStatus.Failed,
                cancellationToken);
            health.Stories = await db.Stories.CountAsync(story => story.Status == StoryStatus.Active, cancellationToken);
            // Whether an embedding is outdated is judged against the current embedding.model
            // setting.
            health.EmbeddingsOutdated = await ReembedJob.CountOutdatedAsync(db,
                _settings.Get<string>("embedding.model"), cancellationToken);

            // Only news sources are listed, ordered by key for a stable output.
            health.Sources = await db.Sources
                .Where(source => source.Kind == SourceKind.News)
                .OrderBy(source => source.Key)
                .Select(source => new SourceHealth
                {
                    Key = source.Key,
                    Enabled = source.Enabled,
                    LastPolledAt = source.LastPolledAt,
                    LastPollFailed = source.LastPollError != null,
                    LastIngestedAt = db.ItemVersions.Where(version => version.Item.SourceId == source.Id)
                        .Max(version => (DateTime?)version.IngestedAt)
                })
                .ToArrayAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health check: ingestion counters unavailable.");
        }
    }

    /// <summary>Required settings that are not set.</summary>
    private string[] FindMissingSettings()
    {
        try
        {
            // If the settings store cannot be read, the result is an empty list, so that failure
            // alone does not turn Status into degraded.
            return SettingKeys.All
                .Where(definition => definition.IsRequired && !_settings.IsSet(definition.Key))
                .Select(definition => definition.Key)
                .ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health check: settings unreadable.");
            return [];
        }
    }

    private async Task<string> CheckDatabaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Both a false result and an exception from CanConnectAsync report error.
            return await db.Database.CanConnectAsync(cancellationToken) ? StatusOk : StatusError;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health check: database unreachable.");
            return StatusError;
        }
    }

    private string CheckJobs()
    {
        try
        {
            var threshold = DateTime.UtcNow - _heartbeatTolerance;

            // One server with a fresh heartbeat is enough. With no registered servers, Any is
            // false and jobs reports error.
            return jobStorage.GetMonitoringApi().Servers()
                .Any(server => server.Heartbeat >= threshold)
                ? StatusOk
                : StatusError;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health check: job storage unreachable.");
            return StatusError;
        }
    }
}

public class HealthStatus
{
    public string Status { get; set; }
    public string Version { get; set; }
    public string Database { get; set; }
    public string Jobs { get; set; }
    public string[] MissingSettings { get; set; }
    public int ItemsPending { get; set; }
    public int ItemsFailed { get; set; }
    public int Stories { get; set; }
    public int EmbeddingsOutdated { get; set; }
    public long? DatabaseBytes { get; set; }
    /// <summary>
    /// Sources starts empty so it is never null when the counters are skipped or fail before it is
    /// set.
    /// </summary>
    public SourceHealth[] Sources { get; set; } = [];
}

public class SourceHealth
{
    public string Key { get; set; }
    public bool Enabled { get; set; }
    public DateTime? LastPolledAt { get; set; }
    public bool LastPollFailed { get; set; }
    public DateTime? LastIngestedAt { get; set; }
}
