/*
 * Exposes Hangfire's storage and job APIs to administrators as a monitoring view plus a few
 * actions. Overview reads the counters, servers and recurring jobs, along with the first ListSize
 * processing, scheduled and failed jobs. Each is mapped into a flat DTO with its dates tagged as
 * UTC. Trigger checks that a recurring job exists before asking the recurring job manager to run
 * it now. Requeue and Delete both call RequireState first, which turns a missing job into a 404
 * and a job in any other state into a 409. They then change the job's state with Failed as the
 * expected current state.
 */
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Curator.Server.Controllers;

/// <summary>
/// Supervision of the background jobs: server state, recurring jobs with their next and
/// last run, processing/scheduled/failed jobs, manual trigger and
/// requeue, deletion of failed jobs.
/// </summary>
[ApiController]
[Authorize(Policy = "Administrator")]
[Route("api/background-jobs")]
public class BackgroundJobsController(JobStorage _storage, IRecurringJobManager _recurringJobs, IBackgroundJobClient _jobs)
    : ControllerBase {
    /// <summary>Most entries returned in each list.</summary>
    private const int ListSize = 20;

    [HttpGet]
    public ActionResult<BackgroundJobsOverviewDto> Overview() {
        // The counters come from a single statistics call, and each list below is read by its own
        // separate call.
        var monitoring = _storage.GetMonitoringApi();
        var statistics = monitoring.GetStatistics();
        using IStorageConnection connection = _storage.GetConnection();
        return new BackgroundJobsOverviewDto {
            Enqueued = statistics.Enqueued,
            Processing = statistics.Processing,
            Scheduled = statistics.Scheduled,
            Failed = statistics.Failed,
            Succeeded = statistics.Succeeded,
            Servers = monitoring.Servers().Select(server => new BackgroundJobServerDto {
                Name = server.Name,
                Workers = server.WorkersCount,
                StartedAt = Utc(server.StartedAt),
                Heartbeat = Utc(server.Heartbeat)
            }).ToList(),
            Recurring = connection.GetRecurringJobs().OrderBy(job => job.Id).Select(job => new RecurringJobInfoDto {
                Id = job.Id,
                Cron = job.Cron,
                Job = Describe(job.Job),
                NextExecution = Utc(job.NextExecution),
                LastExecution = Utc(job.LastExecution),
                LastJobId = job.LastJobId,
                LastState = job.LastJobState,
                Error = job.Error
            }).ToList(),
            Running = monitoring.ProcessingJobs(0, ListSize).Select(pair => new BackgroundJobInfoDto {
                Id = pair.Key,
                Job = Describe(pair.Value.Job),
                At = Utc(pair.Value.StartedAt)
            }).ToList(),
            ScheduledJobs = monitoring.ScheduledJobs(0, ListSize).Select(pair => new BackgroundJobInfoDto {
                Id = pair.Key,
                Job = Describe(pair.Value.Job),
                At = Utc(pair.Value.EnqueueAt)
            }).ToList(),
            FailedJobs = monitoring.FailedJobs(0, ListSize).Select(pair => new FailedBackgroundJobDto {
                Id = pair.Key,
                Job = Describe(pair.Value.Job),
                At = Utc(pair.Value.FailedAt),
                ExceptionType = pair.Value.ExceptionType,
                Message = pair.Value.ExceptionMessage
            }).ToList()
        };
    }

    /// <summary>Enqueues an immediate run of a recurring job (its schedule stays as it is).</summary>
    [HttpPost("recurring/{id}/trigger")]
    [ProducesResponseType<JobStartedDto>(202)]
    [ProducesResponseType(404)]
    public ActionResult<JobStartedDto> Trigger(string id) {
        // The block scope releases the connection before the manager is called.
        using (IStorageConnection connection = _storage.GetConnection()) {
            // An unknown id is reported as a 404 here rather than being passed on to the manager.
            if (!connection.GetRecurringJobs().Any(job => job.Id == id)) {
                throw new HttpException(StatusCodes.Status404NotFound, $"Recurring job '{id}' not found.");
            }
        }
        // On the V2 interface, TriggerJob returns the id of the job it creates. Otherwise, Trigger
        // returns nothing and JobId stays unset in the response.
        if (_recurringJobs is IRecurringJobManagerV2 managerV2) {
            return Accepted(new JobStartedDto { JobId = managerV2.TriggerJob(id) });
        }
        _recurringJobs.Trigger(id);
        return Accepted(new JobStartedDto());
    }

    /// <summary>Requeues a failed job.</summary>
    [HttpPost("{id}/requeue")]
    [ProducesResponseType(202)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public ActionResult Requeue(string id) {
        RequireState(id, FailedState.StateName);
        // The expected-state argument makes the change apply only if the job is still Failed, so a
        // job that left that state after the check is not moved.
        _jobs.ChangeState(id, new EnqueuedState(), FailedState.StateName);
        return Accepted();
    }

    /// <summary>Deletes a failed job.</summary>
    [HttpDelete("{id}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public ActionResult Delete(string id) {
        RequireState(id, FailedState.StateName);
        // The same conditional state change as in Requeue is used, but it moves the job to
        // Deleted.
        _jobs.ChangeState(id, new DeletedState(), FailedState.StateName);
        return NoContent();
    }

    private void RequireState(string id, string state) {
        using IStorageConnection connection = _storage.GetConnection();
        // An id that does not parse as a long counts as not found without querying storage. For
        // example, "abc" gives a 404, while "42" is looked up.
        StateData stateData = long.TryParse(id, out _) ? connection.GetStateData(id) : null;
        if (stateData is null) {
            throw new HttpException(StatusCodes.Status404NotFound, $"Job '{id}' not found.");
        }
        // A job found in any other state, such as Succeeded, yields a 409 that names both the
        // actual and the expected state.
        if (stateData.Name != state) {
            throw new HttpException(StatusCodes.Status409Conflict, $"Job '{id}' is {stateData.Name}, not {state}.");
        }
    }

    /// <summary>
    /// A null Job is shown as a fixed placeholder text. Otherwise the result is the type name and
    /// method name joined by a dot, e.g. "MyJob.Run".
    /// </summary>
    private static string Describe(Job job)
        => job is null ? "(job non caricabile)" : $"{job.Type.Name}.{job.Method.Name}";

    /// <summary>Hangfire returns UTC dates without their kind set.</summary>
    private static DateTime? Utc(DateTime? value) => value is null ? null : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
}

/// <summary>
/// Each counter covers every job in its state, while each list holds at most ListSize entries, so
/// counts and list lengths can differ.
/// </summary>
public class BackgroundJobsOverviewDto {
    public long Enqueued { get; set; }
    public long Processing { get; set; }
    public long Scheduled { get; set; }
    public long Failed { get; set; }
    public long Succeeded { get; set; }
    public List<BackgroundJobServerDto> Servers { get; set; } = [];
    public List<RecurringJobInfoDto> Recurring { get; set; } = [];
    public List<BackgroundJobInfoDto> Running { get; set; } = [];
    public List<BackgroundJobInfoDto> ScheduledJobs { get; set; } = [];
    public List<FailedBackgroundJobDto> FailedJobs { get; set; } = [];
}

public class BackgroundJobServerDto {
    public string Name { get; set; }
    public int Workers { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? Heartbeat { get; set; }
}

/// <summary>
/// LastJobId and LastState describe the most recent run that storage reports. NextExecution and
/// LastExecution are UTC-tagged by Utc.
/// </summary>
public class RecurringJobInfoDto {
    public string Id { get; set; }
    public string Cron { get; set; }
    public string Job { get; set; }
    public DateTime? NextExecution { get; set; }
    public DateTime? LastExecution { get; set; }
    public string LastJobId { get; set; }
    public string LastState { get; set; }
    public string Error { get; set; }
}

/// <summary>
/// This shape is shared by the Running and ScheduledJobs lists. For Running, At holds the start
/// time, and for ScheduledJobs it holds the time the job is due to be enqueued.
/// </summary>
public class BackgroundJobInfoDto {
    public string Id { get; set; }
    public string Job { get; set; }
    public DateTime? At { get; set; }
}

public class FailedBackgroundJobDto {
    public string Id { get; set; }
    public string Job { get; set; }
    public DateTime? At { get; set; }
    public string ExceptionType { get; set; }
    public string Message { get; set; }
}
