using Curator.Data;
using Curator.Domain;
using Curator.Domain.Stories;
using Curator.Domain.Tags;
using Curator.Domain.Threads;
using Curator.Server.Live;
using Curator.Server.Settings;
using Curator.Server.Tags;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Threads;

/// <summary>Recomputes thread membership against the rule.</summary>
/// <remarks>Membership is the tag work; the thread re-render (ThreadRefreshes) is the cosmetic
/// one, queued separately once per affected thread.
/// Settings keys:
///  thread.backfillWindow   how far back a thread reaches for history, declared up front
/// </remarks>
public class ThreadMembership
{
  private readonly CuratorDbContext db;
  private readonly TagStore tags;
  private readonly ThreadRefreshes refreshes;
  private readonly ISettings settings;
  private readonly ILiveNotifier live;
  private readonly ILogger<ThreadMembership> logger;

  public ThreadMembership(
    CuratorDbContext _db,
    TagStore _tags,
    ThreadRefreshes _refreshes,
    ISettings _settings,
    ILiveNotifier _live,
    ILogger<ThreadMembership> _logger)
  {
    db = _db;
    tags = _tags;
    refreshes = _refreshes;
    settings = _settings;
    live = _live;
    logger = _logger;
  }

  /// <summary>Re-evaluate the items that just changed, against every live thread that could care.</summary>
  /// <remarks>Evaluation against the rule itself, so there is no copy to drift from it.</remarks>
  public async Task EvaluateItemsAsync(
    IReadOnlyCollection<long> itemIds, CancellationToken cancellationToken)
  {
    // Duplicate ids would otherwise queue the same (thread, item) addition twice.
    var ids = itemIds.Distinct().ToList();
    if (ids.Count == 0) { return; }

    // Rules are parsed after the query runs, because FromJson cannot be translated to SQL.
    var threads = (await db.Threads.AsNoTracking()
      .Where(thread => thread.Status == ThreadStatus.Open)
      .Select(thread => new { thread.Id, thread.Rule, thread.CreatedAt })
      .ToListAsync(cancellationToken))
      .Select(thread => (thread.Id, Rule: ThreadRule.FromJson(thread.Rule), thread.CreatedAt))
      .ToList();
    // With no active threads there is nothing to match against, and no refresh is queued.
    if (threads.Count == 0) { return; }

    var effective = await tags.EffectiveTagsAsync(ids, cancellationToken);
    var attached = await AttachedAsync(ids, cancellationToken);
    var threadIds = threads.Select(thread => thread.Id).ToList();

    // The current members among these items, read before anything is decided.
    var members = (await db.ThreadItems.AsNoTracking()
      .Where(member => ids.Contains(member.ItemId) && threadIds.Contains(member.ThreadId))
      .Select(member => new { member.ThreadId, member.ItemId })
      .ToListAsync(cancellationToken))
      .Select(member => (member.ThreadId, member.ItemId))
      .ToHashSet();

    // The backfill cutoff: a thread reaches items attached down to this window before it began.
    var window = settings.Get<TimeSpan>("thread.backfillWindow");

    var additions = new List<(long Thread, long Item)>();
    var removals = new List<(long Thread, long Item)>();

    foreach (var thread in threads)
    {
      // This is the same cutoff PopulateAsync uses. For example, with a 48h window and a thread
      // created at T, items attached at T-48h or later qualify.
      var from = thread.CreatedAt - window;
      foreach (var itemId in ids)
      {
        // An item with no attachment to an active story counts as unmatched, so a current member
        // whose story is no longer active is withdrawn here.
        var matched = attached.TryGetValue(itemId, out var at)
          && at >= from
          && thread.Rule.Matches(effective[itemId]);
        var current = members.Contains((thread.Id, itemId));
        if (matched && !current)
        {
          additions.Add((thread.Id, itemId));
        }
        else if (!matched && current)
        {
          removals.Add((thread.Id, itemId));
        }
      }
    }

    // This includes threads that held one of these items before this pass, even if that item is
    // now being removed. A thread that loses a member still re-renders.
    var changed = members.Select(member => member.ThreadId)
      .Concat(additions.Select(member => member.Thread))
      .ToHashSet();

    await ApplyAsync(additions, removals, cancellationToken);

    foreach (var threadId in changed)
    {
      // Every thread that holds or gains one of these items re-renders, since an item change
      // alters what it shows.
      await refreshes.ScheduleAsync(threadId, cancellationToken);
    }
  }

  /// <summary>Populates one thread from its rule's first section and withdraws members that no
  /// longer match.</summary>
  public async Task<bool> PopulateAsync(long threadId, CancellationToken cancellationToken)
  {
    var thread = await db.Threads.AsNoTracking()
      .SingleOrDefaultAsync(t => t.Id == threadId, cancellationToken);
    if (thread is null || thread.Status != ThreadStatus.Open) { return false; }

    var rule = thread.GetRule();
    // A rule with no sections gives no first section to search by, so nothing is populated.
    if (rule.All.Count == 0) { return false; }

    // Candidates are the items attached within the window that carry, or were given, a tag of the
    // first section.
    var from = thread.CreatedAt - settings.Get<TimeSpan>("thread.backfillWindow");
    // Only the first section narrows the database query. The full rule is applied to every
    // candidate below, so extra candidates from this query are filtered out, not added.
    var first = rule.All[0];

    var query = db.StoryItems.AsNoTracking().Where(storyItem => storyItem.EffectiveAt >= from);
    query = query.Where(storyItem =>
      db.ItemTags.Any(itemTag =>
        itemTag.ItemVersion.ItemId == storyItem.ItemId && !itemTag.ItemVersion.Superseded &&
        first.Contains(itemTag.TagId))
      || db.ItemTagEdits.Any(edit =>
        edit.ItemId == storyItem.ItemId && edit.Action == TagEditAction.Add &&
        first.Contains(edit.TagId)));

    var ids = await query
      .Select(storyItem => storyItem.ItemId)
      .ToListAsync(cancellationToken);

    var existing = await db.ThreadItems.AsNoTracking()
      .Where(member => member.ThreadId == threadId).Select(member => member.ItemId).ToListAsync(cancellationToken);
    // Existing members are evaluated alongside the candidates, so a member that no longer matches
    // the rule is withdrawn even if the query above did not return it.
    var all = ids.Concat(existing).Distinct().ToList();

    var effective = await tags.EffectiveTagsAsync(all, cancellationToken);
    var attached = await AttachedAsync(all, cancellationToken);

    // Present is every member the thread already keeps, not just what was walked.
    var present = existing.ToHashSet();
    var additions = new List<(long Thread, long Item)>();
    var removals = new List<(long Thread, long Item)>();
    foreach (var itemId in all)
    {
      var matched = attached.TryGetValue(itemId, out var at)
        && at >= from
        && rule.Matches(effective[itemId]);
      if (matched && !present.Contains(itemId))
      {
        additions.Add((threadId, itemId));
      }
      else if (!matched && present.Contains(itemId))
      {
        removals.Add((threadId, itemId));
      }
    }

    await ApplyAsync(additions, removals, cancellationToken);

    logger.LogDebug("Thread {Thread} populated: {Added} added, {Removed} removed.",
      thread.PublicId, additions.Count, removals.Count);
    // True only when this call actually changed membership.
    return additions.Count > 0 || removals.Count > 0;
  }

  // When each item was attached to an active story.
  private async Task<Dictionary<long, DateTime>> AttachedAsync(
    List<long> ids, CancellationToken cancellationToken) =>
    await db.StoryItems.AsNoTracking()
      .Where(storyItem => ids.Contains(storyItem.ItemId) && storyItem.Story.Status == StoryStatus.Active)
      .ToDictionaryAsync(storyItem => storyItem.ItemId, storyItem => storyItem.EffectiveAt, cancellationToken);

  /// <summary>Writes the membership set and bumps each affected thread's revision.</summary>
  /// <remarks>One transaction; the revision write is what a correcting re-render turns on.</remarks>
  private async Task ApplyAsync(
    List<(long Thread, long Item)> additions, List<(long Thread, long Item)> removals,
    CancellationToken cancellationToken)
  {
    // With nothing to write, there is no transaction, revision bump or live notice.
    if (additions.Count == 0 && removals.Count == 0) { return; }

    var now = DateTime.UtcNow;
    await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

    // Removals first.
    foreach (var (threadId, itemId) in removals)
    {
      // These deletes run immediately inside the transaction. The inserts below wait for
      // SaveChangesAsync, so a pair's delete always lands before any insert of that pair.
      await db.ThreadItems.Where(member => member.ThreadId == threadId && member.ItemId == itemId)
        .ExecuteDeleteAsync(cancellationToken);
    }

    foreach (var (threadId, itemId) in additions)
    {
      db.ThreadItems.Add(new NewsThreadItem { ThreadId = threadId, ItemId = itemId, JoinedAt = now });
    }

    await db.SaveChangesAsync(cancellationToken);

    // +1 per changed thread, never last write wins: the revision this response stamps on every page
    // of that thread is the etag a reader holds, and a pass that straddles another cannot know the
    // absolute value to have written.
    foreach (var threadId in removals.Select(member => member.Thread)
      .Except(additions.Select(member => member.Thread)))
    {
      await db.Threads.Where(thread => thread.Id == threadId)
        .ExecuteUpdateAsync(setters => setters
          .SetProperty(thread => thread.MembersRevision, thread => thread.MembersRevision + 1), cancellationToken);
    }

    foreach (var threadId in additions.Select(member => member.Thread).Distinct())
    {
      await db.Threads.Where(thread => thread.Id == threadId)
        .ExecuteUpdateAsync(setters => setters
          .SetProperty(thread => thread.MembersRevision, thread => thread.MembersRevision + 1)
          // A thread is live while it holds something, so the dormancy clock resets only when
          // membership grows.
          .SetProperty(thread => thread.LastMemberAt, now), cancellationToken);
    }

    // Readers are notified only after commit, so a live notice never points at an uncommitted
    // revision.
    await transaction.CommitAsync(cancellationToken);

    var changed = additions.Select(member => member.Thread)
      .Concat(removals.Select(member => member.Thread))
      .Distinct()
      .ToList();
    var publicIds = await db.Threads.AsNoTracking()
      .Where(thread => changed.Contains(thread.Id))
      .Select(thread => thread.PublicId)
      .ToListAsync(cancellationToken);
    // The general "threads" topic is published on every write, alongside one topic per changed
    // thread.
    live.Publish(publicIds
      .Select(LiveTopics.Thread)
      .Append("threads"));
  }
}
