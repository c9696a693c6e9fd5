using System.Text.Json;
using System.Text.Json.Serialization;
using Curator.Domain.Items;
using Curator.Domain.Stories;

namespace Curator.Domain.Threads;

/// <summary>
/// A standing rule over tags, evaluated against scored items. The rule is conjunctive normal
/// form - an outer <see cref="ThreadRule.All"/> list of groups where a tag in the same group is
/// "or" and another group is "and", then <see cref="ThreadRule.None"/> - and is shared by every
/// member's <see cref="UserNewsThread"/>; two members with the same rule reference one row here.
/// </summary>
public class NewsThread : Entity
{
    public string RuleKey { get; set; } = null!;

    /// <summary>
    /// The conjunctive-normal-form rule in JSON, read by <see cref="GetRule"/>.
    /// </summary>
    public string Rule { get; set; } = null!;

    public ThreadStatus Status { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime LastMemberAt { get; set; }

    public DateTime? ClosedAt { get; set; }

    /// <summary>Bumped when a member is added or removed.</summary>
    public int MembersRevision { get; set; }

    /// <summary>Bumped when a member's claims are rescored.</summary>
    public int ClaimsRevision { get; set; }

    /// <summary>The thread's digest, or null.</summary>
    public string? Summary { get; set; }

    public string? SummaryModel { get; set; }

    public string? SummaryPromptVersion { get; set; }

    public DateTime? SummarizedAt { get; set; }

    public int SummaryRevision { get; set; }

    /// <summary>The open job's scheduled time, to avoid another empty job.</summary>
    public DateTime? RefreshScheduledFor { get; set; }

    public ThreadRule GetRule() => ThreadRule.FromJson(Rule);
}

/// <summary>
/// A published item's membership in a thread. New publication versions are assessed as they
/// arrive, while older versions remain part of the same version history.
/// </summary>
public class NewsThreadItem : Entity
{
    public long ThreadId { get; set; }

    public NewsThread Thread { get; set; } = null!;

    public long ItemId { get; set; }

    public Item Item { get; set; } = null!;

    public DateTime JoinedAt { get; set; }
}

/// <summary>
/// A member item's claim, with the canonical claim linking it to the rest of the thread.
/// </summary>
public class NewsThreadClaim : Entity
{
    public long ThreadId { get; set; }

    public long ClaimId { get; set; }

    public Claim Claim { get; set; } = null!;

    public long CanonicalClaimId { get; set; }

    public string Model { get; set; } = null!;

    public string PromptVersion { get; set; } = null!;

    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One member's standing in a thread.
/// </summary>
public class UserNewsThread : Entity
{
    public const int NameMaxLength = 200;

    public long UserId { get; set; }

    public long ThreadId { get; set; }

    public NewsThread Thread { get; set; } = null!;

    /// <summary>
    /// Blank keeps the name derived from the rule; otherwise the name stays as given.
    /// </summary>
    public string? Name { get; set; }

    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A thread's rule: an inner list of OR tags joined by an outer AND, then exclusions. Members
/// with the same rule share its row; the <see cref="TagIds"/> alone are loaded per scored item.
/// </summary>
public sealed class ThreadRule
{
    static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("all")]
    public List<List<long>> All { get; init; } = [];

    [JsonPropertyName("none")]
    public List<long> None { get; init; } = [];

    /// <summary>
    /// Sorted, duplicates removed, so that rules made of the same tags in another order share a
    /// thread.
    /// </summary>
    public static ThreadRule Create(
        IEnumerable<IEnumerable<long>> all,
        IEnumerable<long> none)
    {
        var groups = all.Select(group => group.Distinct().Order().ToList())
            .Where(group => group.Count > 0)
            .DistinctBy(group => string.Join(',', group))
            .OrderBy(group => string.Join(',', group), StringComparer.Ordinal)
            .ToList();

        return new ThreadRule
        {
            All = groups,
            None = none.Distinct().Order().ToList(),
        };
    }

    /// <summary>
    /// "+1,2;+3;-4", the thread's name: the sanitised tag names again would cost another query
    /// per item and let renaming a tag fork the thread.
    /// </summary>
    [JsonIgnore]
    public string Key => string.Join(';',
        All.Select(group => "+" + string.Join(',', group))
            .Concat(None.Select(id => "-" + id)));

    /// <summary>
    /// Distinct tag ids, the scoring predicate.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<long> TagIds => All.SelectMany(group => group).Concat(None).Distinct();

    /// <summary>
    /// Every AND group matches, none is excluded.
    /// </summary>
    public bool Matches(IReadOnlySet<long> tags) =>
        All.Count > 0 && All.All(group => group.Any(tags.Contains)) && !None.Any(tags.Contains);

    /// <summary>
    /// Tags merge by repointing; duplicates and empty groups left behind are collapsed.
    /// </summary>
    public ThreadRule Replace(long from, long to) =>
        Create(All.Select(group => group.Select(id => id == from ? to : id)),
            None.Select(id => id == from ? to : id));

    public string ToJson() => JsonSerializer.Serialize(this, _json);

    public static ThreadRule FromJson(string json) =>
        JsonSerializer.Deserialize<ThreadRule>(json, _json)!;
}
