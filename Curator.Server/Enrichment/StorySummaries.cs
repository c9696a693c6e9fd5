/*
 * Debounces story summarisation: one conditional database update marks a story only when it has no
 * pending summary or its previous slot has already passed. A background job is scheduled for after
 * the configured delay only when that update changes a row, so repeated requests inside the window
 * produce one job.
 */
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Curator.Domain;
using Curator.Data;
using Curator.Server.Settings;

using Hangfire;

namespace Curator.Server.Enrichment
{
    public record SummaryAnswer( string Title, string Summary );

    /// <summary>
    /// Schedules story summarisation work in a debounced manner.
    /// </summary>
    public class StorySummaries
    {
        private CuratorDbContext db;
        private IBackgroundJobClient jobs;
        private ISettings settings;

        public StorySummaries( CuratorDbContext _db, IBackgroundJobClient _jobs, ISettings _settings )
        {
            this.db = _db;
            this.jobs = _jobs;
            this.settings = _settings;
        }

        /// <summary>
        /// Marks a story for summarisation after a debounce period and schedules a background job.
        /// </summary>
        public async Task ScheduleAsync( long storyId, CancellationToken cancellationToken )
        {
            var now = DateTime.UtcNow;
            var debounce = settings.Get<TimeSpan>( "summary.debounce" );

            // Checks and sets the slot in one statement, without loading the story; e.g. with a
            // five-minute debounce, a call at 12:00 sets 12:05, and a call at 12:02 matches no
            // row.
            var updated = await db.Stories
                .Where( story =>
                    story.Id == storyId &&
                    ( story.SummaryScheduledFor == null || story.SummaryScheduledFor < now ) )
                .ExecuteUpdateAsync(
                    setters => setters.SetProperty( story => story.SummaryScheduledFor, now + debounce ),
                    cancellationToken );

            // Zero also covers an unknown storyId, so no job is scheduled then.
            if ( updated > 0 )
            {
                jobs.Schedule<SummarizeStoryJob>(
                    job => job.ExecuteAsync( storyId, CancellationToken.None ),
                    debounce );
            }
        }
    }
}
