/*
 * Batches invalidation topics. Publish adds topics to a shared set under a lock. A background loop
 * waits the flush interval, then FlushAsync swaps the set out and sends its topics to SignalR
 * clients, so topics published during a send go into the next round.
 */
using Curator.Server.Settings;
using Microsoft.AspNetCore.SignalR;

namespace Curator.Server.Live;

/// <summary>
/// Publishes changed invalidations: publishers add (deduplicated) topics to a pending set, a
/// background loop flushes it once per period (live.flushInterval, a runtime knob), so a burst of
/// changes becomes one round of refresh requests. The jobs topic only goes to the administrators
/// group.
/// </summary>
public sealed class LiveNotifier(
    IHubContext<LiveHub> hub,
    ISettings settings,
    ILogger<LiveNotifier> logger) : BackgroundService, ILiveNotifier
{
    private readonly Lock _lock = new();
    /// <summary>
    /// Replaced rather than cleared on each flush, and only read or reassigned under _lock.
    /// </summary>
    private HashSet<string> _pending = new(StringComparer.Ordinal);

    public void Publish(params IEnumerable<string> topics)
    {
        using (_lock.EnterScope())
        {
            _pending.UnionWith(topics);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The setting is read again on every pass, so a changed interval applies after the
            // current wait. Two seconds is used on any pass where it cannot be read.
            var interval = TimeSpan.FromSeconds(2);
            try
            {
                interval = settings.Get<TimeSpan>("live.flushInterval");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Live: flush interval not readable, using {Interval}.", interval);
            }

            try
            {
                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await FlushAsync(stoppingToken);
        }
    }

    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        HashSet<string> topics;
        using (_lock.EnterScope())
        {
            if (_pending.Count == 0)
            {
                return;
            }

            // Handing over the filled set and installing an empty one inside the lock lets the
            // sends below run without holding it.
            topics = _pending;
            _pending = new HashSet<string>(StringComparer.Ordinal);
        }

        try
        {
            // Ordinal order makes the payload stable: {stories, stats} is sent as [stats,
            // stories].
            var shared = topics.Where(topic => topic != LiveTopics.Jobs).Order(StringComparer.Ordinal).ToArray();
            if (shared.Length > 0)
            {
                await hub.Clients.All.SendAsync(LiveHub.ChangedMethod, shared, cancellationToken);
            }

            if (topics.Contains(LiveTopics.Jobs))
            {
                await hub.Clients.Group(LiveHub.AdministratorsGroup)
                    .SendAsync(LiveHub.ChangedMethod, new[] { LiveTopics.Jobs }, cancellationToken);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The topics of a failed send are not put back.
            logger.LogWarning(ex, "Live: {Count} topics not sent.", topics.Count);
        }
    }
}
