/*
 * Plain data shapes for the threads API, with no logic of their own. ThreadRequest carries the
 * client's input, and the remaining types carry results. The detail nests claims, each with its
 * support entries and contradicting ids, and stories, each with its items, so one object
 * serializes as a whole tree.
 */
using System.Net.Http.Headers;
using Curator.Data;
using Curator.Domain.Threads;
using Curator.Server.Users;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

/// <summary>
/// Both fields are nullable, so a request may leave either one out and it binds as null; nothing
/// here checks them.
/// </summary>
public class ThreadRequest
{
    public string? Name { get; set; }
    public string? Rule { get; set; }
}

// Read shapes for the threads API. The index returns summaries; opening one
// returns the full detail — its claims with their supporting sources, and the
// stories it draws on.
public class ThreadSummaryDto
{
    public Guid Id { get; set; }
    public string? LiveTopic { get; set; }
    public string Name { get; set; }
    public string Rule { get; set; }
    public ThreadStatus Status { get; set; }
    public string? Excerpt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastMemberAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    /// <summary>
    /// Counts are plain numbers rather than lists, so whoever builds the summary must fill them.
    /// </summary>
    public int ItemCount { get; set; }
    public int StoryCount { get; set; }
}

public class ThreadDetailDto
{
    public Guid Id { get; set; }
    public string? LiveTopic { get; set; }
    public string Name { get; set; }
    public string Rule { get; set; }
    public ThreadStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastMemberAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    /// <summary>
    /// Both lists start empty, so a detail with no claims or stories serializes as empty arrays
    /// rather than null.
    /// </summary>
    public List<ThreadClaimDto> Claims { get; set; } = new();
    public List<ThreadStoryDto> Stories { get; set; } = new();

    // The running prose — what's known so far.
    public string? Summary { get; set; }
    public string? SummaryModel { get; set; }
    public string? SummaryPromptVersion { get; set; }
    public DateTime? SummarizedAt { get; set; }
    public bool SummaryCurrent { get; set; }
}

public class ThreadClaimDto
{
    public Guid Id { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// These counts are set independently of Support and are not computed from it.
    /// </summary>
    public int SourceCount { get; set; }
    public int StoryCount { get; set; }
    public List<SupportDto> Support { get; set; } = new();
    public List<Guid> Contradicts { get; set; } = new();
}

public class ThreadStoryDto
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string? Excerpt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public List<ThreadItemDto> Items { get; set; } = new();
}

public class ThreadItemDto
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string? Language { get; set; }
    public string? Source { get; set; }
    public string Url { get; set; }
    public DateTime EffectiveAt { get; set; }
    public DateTime JoinedAt { get; set; }
}

/// <summary>
/// Name is nullable while Rule is not, so a proposal may come without a name.
/// </summary>
public class ThreadProposalDto
{
    public string? Name { get; set; }
    public string Rule { get; set; }
}

public class ThreadRefDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public ThreadStatus Status { get; set; }
}
