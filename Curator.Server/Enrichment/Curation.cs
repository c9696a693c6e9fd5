/*
 * Curation edits story membership by hand: a split moves chosen items into a new story, and a
 * merge folds one or more stories into a survivor. Each operation works inside one database
 * transaction: it reassigns StoryItems, recomputes counts and centroids through RecomputeAsync,
 * writes StoryHistory rows, and commits. Only after the commit does it enqueue
 * RebuildStoryClaimsJob and publish a live update. Before any items move, a merge builds a
 * ManualMerge record from the pair's vectors, because the absorbed story's centroid is cleared
 * once it is absorbed. All steps share the one tracked DbContext, and RecomputeAsync saves on its
 * own.
 */
using System.Text.Json;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Curator.Server.Live;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Curator.Server.Enrichment;

/// <summary>
/// Manual curation of stories: splitting them and merging them. A move between stories never leaves the centroids stale:
/// both are recomputed and then go through <see cref="RebuildStoryClaimsJob"/>.
/// </summary>
public class Curation(
  CuratorDbContext _db,
  IBackgroundJobClient _jobs,
  ISettings _settings,
  ILiveNotifier _live,
  ILogger<Curation> _logger)
{
  /// <summary>Splits items into a new story, with its own lifecycle in clustering.</summary>
  public async Task<Story> SplitAsync(Guid storyId, IReadOnlyCollection<Guid> itemIds, string actor,
    CancellationToken cancellationToken)
  {
    // This throws 404 for an unknown story and 400 for one already merged. The story comes back
    // tracked, so setting RebuildPending later is saved with the rest.
    var story = await FindActiveAsync(storyId, cancellationToken);
    var storyItems = await _db.StoryItems.Include(storyItem => storyItem.Item)
      .Where(storyItem => storyItem.StoryId == story.Id).ToListAsync(cancellationToken);
    // Requested ids are matched against the item's PublicId, not the ItemId column.
    var moving = storyItems.Where(storyItem => itemIds.Contains(storyItem.Item.PublicId)).ToList();

    // Comparing against the distinct request catches ids that are not in the story: for a request
    // {A, B, B, X} where only A and B belong, moving has 2 against 3 distinct ids, so the call
    // fails with 400.
    if (moving.Count == 0 || moving.Count != itemIds.Distinct().Count())
      throw new HttpException(StatusCodes.Status400BadRequest, "Every item to move must belong to the story.");
    // Moving every item would leave the original story empty.
    if (moving.Count == storyItems.Count)
      throw new HttpException(StatusCodes.Status400BadRequest, "At least one item must stay in the story.");

    var now = DateTime.UtcNow;
    // The new title is the current version's title of the moved item with the earliest
    // EffectiveAt.
    var firstTitle = await CurrentTitleAsync(moving.OrderBy(storyItem => storyItem.EffectiveAt).First().ItemId, cancellationToken);
    var created = new Story
    {
      Title = firstTitle.Length > Story.TitleMaxLength ? firstTitle[..Story.TitleMaxLength] : firstTitle,
      CreatedAt = now,
      LastActivityAt = moving.Max(storyItem => storyItem.EffectiveAt),
      Status = StoryStatus.Active,
      RebuildPending = true
    };

    // The transaction also covers the saves inside RecomputeAsync, so moves, centroids and history
    // commit or roll back together.
    await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
    _db.Stories.Add(created);
    foreach (var storyItem in moving)
    {
      // The navigation is set rather than StoryId, because created has no Id until the first save
      // assigns one.
      storyItem.Story = created;
      storyItem.Method = AttachMethod.Manual;
    }
    story.RebuildPending = true;

    // This save must come first: RecomputeAsync queries StoryItems from the database by story Id,
    // and created.Id exists only after it.
    await _db.SaveChangesAsync(cancellationToken);
    await RecomputeAsync(created, cancellationToken);
    await RecomputeAsync(story, cancellationToken);

    // Each side's history entry names the other story's public id, so the split can be traced from
    // either story.
    var movedIds = moving.Select(storyItem => storyItem.Item.PublicId).ToList();
    _db.StoryHistory.Add(new StoryHistory
    {
      StoryId = story.Id, At = now, Action = "split", Actor = actor,
      Details = JsonSerializer.Serialize(new { movedItems = movedIds, newStory = created.PublicId })
    });
    _db.StoryHistory.Add(new StoryHistory
    {
      StoryId = created.Id, At = now, Action = "split-from", Actor = actor,
      Details = JsonSerializer.Serialize(new { movedItems = movedIds, fromStory = story.PublicId })
    });

    await _db.SaveChangesAsync(cancellationToken);
    await transaction.CommitAsync(cancellationToken);

    // The rebuild is enqueued after the commit, so the background job reads the committed moves.
    EnqueueRebuild(story.Id);
    EnqueueRebuild(created.Id);
    _logger.LogInformation("Story {Story} split by {Actor}: {Count} items moved to {New}.",
      story.PublicId, actor, moving.Count, created.PublicId);
    return created;
  }

  /// <summary>Merges stories into a single surviving one, transitively and with no hierarchy.</summary>
  public async Task<Story> MergeManyAsync(IReadOnlyCollection<Guid> storyIds, Guid? survivorId, string? note,
    string actor, CancellationToken cancellationToken)
  {
    // A null selection counts as empty, and duplicates collapse, so [A, A] fails the two-story
    // check.
    var ids = (storyIds ?? []).Distinct().ToList();
    if (ids.Count < 2)
      throw new HttpException(StatusCodes.Status400BadRequest, "Select at least two stories to merge.");
    if (survivorId is { } preferred && !ids.Contains(preferred))
      throw new HttpException(StatusCodes.Status400BadRequest, "The surviving story must be one of the selected stories.");

    // Measured before: the similarity between stories is the evidence that feeds the evaluation of the thresholds, and
    // needs their vectors — which exist before the re-attachments and are lost after them.
    var stories = await _db.Stories.AsNoTracking().Where(story => ids.Contains(story.PublicId)).ToListAsync(cancellationToken);
    // Any requested id without a row gives 404 naming the first missing id.
    var missing = ids.Except(stories.Select(story => story.PublicId)).ToList();
    if (missing.Count > 0) throw new HttpException(StatusCodes.Status404NotFound, $"Story not found: {missing[0]}.");
    // This check runs before anything changes, so a selection that includes an already-merged
    // story is rejected whole.
    var inactive = stories.FirstOrDefault(story => story.Status != StoryStatus.Active);
    if (inactive is not null)
      throw new HttpException(StatusCodes.Status400BadRequest, $"The story \"{inactive.Title}\" was already merged into another one.");

    // With no explicit survivor, the pick goes by most items, then oldest CreatedAt, then lowest
    // Id: with counts 5, 5 and 2, the older of the two fives survives.
    var id = survivorId ?? stories.OrderByDescending(story => story.ItemCount).ThenBy(story => story.CreatedAt)
      .ThenBy(story => story.Id).First().PublicId;
    var survivor = stories.Single(story => story.PublicId == id);
    note = NormalizeNote(note);

    // One batch for the whole selection: the bridging story is one curatorial decision, not k independent ones.
    var batchId = Guid.CreateVersion7();
    // Every record is measured against the survivor's state before the first merge. Each
    // MergeCoreAsync commits its own transaction, so a failure part way leaves the earlier merges
    // in place.
    var records = new List<(Story Absorbed, ManualMerge Record)>();
    foreach (var story in stories.Where(story => story.Id != survivor.Id).OrderBy(story => story.CreatedAt))
      records.Add((story, await MeasureAsync(survivor, story, cancellationToken)));

    // Each merge sees the survivor after the previous one, so the stories are read again.
    foreach (var (absorbed, record) in records)
      await MergeCoreAsync(survivor.PublicId, absorbed.PublicId, actor, ManualMergeOrigin.Quick, batchId, note,
        record, cancellationToken);

    // A fresh, untracked read returns the survivor's recomputed count and centroid.
    return await _db.Stories.AsNoTracking().SingleAsync(story => story.Id == survivor.Id, cancellationToken);
  }

  /// <summary>Merges a story into another one: the absorbed one ceases to exist as an independent entity.</summary>
  public Task MergeAsync(Guid survivorId, Guid absorbedId, string actor, ManualMergeOrigin origin, string? note,
    CancellationToken cancellationToken) =>
    MergeCoreAsync(survivorId, absorbedId, actor, origin, Guid.CreateVersion7(), NormalizeNote(note), null, cancellationToken);

  /// <summary>
  /// When record is null, the pair is measured here. MergeManyAsync passes records it measured
  /// beforehand.
  /// </summary>
  private async Task MergeCoreAsync(Guid survivorId, Guid absorbedId, string actor, ManualMergeOrigin origin,
    Guid batchId, string? note, ManualMerge? record, CancellationToken cancellationToken)
  {
    // Without this check, a story would absorb itself and end as Merged into its own Id.
    if (survivorId == absorbedId)
      throw new HttpException(StatusCodes.Status400BadRequest, "A story cannot be merged into itself.");

    var survivor = await FindActiveAsync(survivorId, cancellationToken);
    var absorbed = await FindActiveAsync(absorbedId, cancellationToken);

    var now = DateTime.UtcNow;
    // The pair is measured while the vectors still score separately.
    record ??= await MeasureAsync(survivor, absorbed, cancellationToken);
    // The audit fields are filled the same way on both paths. BatchId ties together every merge of
    // one MergeManyAsync call.
    record.At = now;
    record.Actor = actor;
    record.Origin = origin;
    record.BatchId = batchId;
    record.Note = note;

    await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
    // Items move by foreign key, since the survivor already has an Id.
    var items = await _db.StoryItems.Where(storyItem => storyItem.StoryId == absorbed.Id).ToListAsync(cancellationToken);
    foreach (var storyItem in items) storyItem.StoryId = survivor.Id;

    // The absorbed story ceases to exist as an independent entity: transitive, with no hierarchy.
    absorbed.Status = StoryStatus.Merged;
    absorbed.MergedIntoId = survivor.Id;
    // Once the absorbed story's centroid and count are cleared, MeasureAsync can no longer score
    // it.
    absorbed.VectorSum = null;
    absorbed.VectorModel = null;
    absorbed.ItemCount = 0;
    survivor.RebuildPending = true;

    // The follows and saves do not vanish: they join the survivor.
    var moving = await _db.UserStories.Where(userStory => userStory.StoryId == absorbed.Id).ToListAsync(cancellationToken);
    var userIds = moving.Select(userStory => userStory.UserId).ToList();
    // These are the survivor's existing rows for the same users. ToDictionaryAsync would throw if
    // one user had two rows on the survivor.
    var existing = await _db.UserStories.Where(userStory => userStory.StoryId == survivor.Id && userIds.Contains(userStory.UserId))
      .ToDictionaryAsync(userStory => userStory.UserId, cancellationToken);
    foreach (var userStory in moving)
    {
      // For a user who is on both stories, the flags are ORed and the earliest timestamp is kept.
      // If the survivor row is unfollowed with a null FollowedAt and the absorbed row was followed
      // at t1, the result is followed at t1.
      if (existing.TryGetValue(userStory.UserId, out var current))
      {
        current.Followed |= userStory.Followed;
        current.FollowedAt = Earliest(current.FollowedAt, userStory.FollowedAt);
        current.Saved |= userStory.Saved;
        current.SavedAt = Earliest(current.SavedAt, userStory.SavedAt);
        // The absorbed row is deleted rather than moved, so the user keeps a single row on the
        // survivor.
        _db.UserStories.Remove(userStory);
      }
      else
      {
        userStory.StoryId = survivor.Id;
      }
    }

    // This save comes before RecomputeAsync so that its query sees the moved items.
    await _db.SaveChangesAsync(cancellationToken);
    await RecomputeAsync(survivor, cancellationToken);

    // The record is added after the move, but it holds the measurements taken before it.
    _db.ManualMerges.Add(record);
    _db.StoryHistory.Add(new StoryHistory
    {
      StoryId = survivor.Id, At = now, Action = "merged", Actor = actor,
      Details = JsonSerializer.Serialize(new { absorbed = absorbed.PublicId, items = items.Count,
        origin = origin.ToString(), batch = record.BatchId })
    });
    _db.StoryHistory.Add(new StoryHistory
    {
      StoryId = absorbed.Id, At = now, Action = "absorbed", Actor = actor,
      Details = JsonSerializer.Serialize(new { survivor = survivor.PublicId, origin = origin.ToString(), batch = record.BatchId })
    });

    await _db.SaveChangesAsync(cancellationToken);
    await transaction.CommitAsync(cancellationToken);

    // Only the survivor is rebuilt, because the absorbed story no longer has items.
    EnqueueRebuild(survivor.Id);
    _logger.LogInformation("Story {Absorbed} merged into {Survivor} by {Actor}.", absorbed.PublicId, survivor.PublicId, actor);
  }

  /// <summary>The centroid (item sum), the last activity, and the item count.</summary>
  public async Task RecomputeAsync(Story story, CancellationToken cancellationToken)
  {
    // Only embeddings of the currently configured model count, so items embedded only under
    // another model add nothing to the sum.
    var model = _settings.Get<string>("embedding.model");
    // Each item takes the vector of a non-superseded version for the model, or null if it has
    // none.
    var rows = await _db.StoryItems.AsNoTracking().Where(storyItem => storyItem.StoryId == story.Id)
      .Select(storyItem => new { storyItem.EffectiveAt,
        Vector = _db.ItemEmbeddings.Where(embedding => embedding.Model == model
          && embedding.ItemVersion.ItemId == storyItem.ItemId && !embedding.ItemVersion.Superseded)
          .Select(embedding => embedding.Vector).FirstOrDefault() })
      .ToListAsync(cancellationToken);

    // The centroid is kept as an unnormalized sum. Cosine in MeasureAsync does not depend on
    // scale, so it is never divided by the count.
    float[]? sum = null;
    foreach (var row in rows.Where(row => row.Vector is not null))
      sum = Vectors.Add(sum, Vectors.FromBytes(row.Vector!));

    // If no item has a vector, both fields become null, and MeasureAsync then leaves the centroid
    // similarity empty.
    story.VectorSum = sum is null ? null : Vectors.ToBytes(sum);
    story.VectorModel = sum is null ? null : model;
    // ItemCount counts every item, including those without a vector.
    story.ItemCount = rows.Count;

    // An empty story keeps its previous LastActivityAt.
    if (rows.Count > 0)
      story.LastActivityAt = rows.Max(row => row.EffectiveAt);

    // When called from split or merge, this save falls inside the caller's open transaction.
    await _db.SaveChangesAsync(cancellationToken);
  }

  /// <summary>The evidence for the re-adjustment of the clustering thresholds, taken before the two stories join.</summary>
  private async Task<ManualMerge> MeasureAsync(Story survivor, Story absorbed, CancellationToken cancellationToken)
  {
    var model = _settings.Get<string>("embedding.model");
    double? centroid = null;
    // Centroids are compared only when both come from the current model, because vectors from
    // different models are not comparable.
    if (survivor.VectorSum is not null && absorbed.VectorSum is not null && survivor.VectorModel == model && absorbed.VectorModel == model)
    {
      var a = Vectors.FromBytes(survivor.VectorSum);
      var b = Vectors.FromBytes(absorbed.VectorSum);
      centroid = Vectors.Cosine(a, b);
    }

    // The closest pair between items of the two stories: the signal of the adjudication over ambiguous neighbors.
    var survivorVectors = await ItemVectorsAsync(survivor.Id, model, cancellationToken);
    var absorbedVectors = await ItemVectorsAsync(absorbed.Id, model, cancellationToken);
    double? maximum = null;
    // Every cross pair is scored, n times m cosines. If either story has no vectors, maximum stays
    // null.
    foreach (var a in survivorVectors)
      foreach (var b in absorbedVectors)
      {
        var cosine = Vectors.Cosine(a, b);
        if (maximum is null || cosine > maximum) maximum = cosine;
      }

    return new ManualMerge
    {
      SurvivorStoryId = survivor.Id, AbsorbedStoryId = absorbed.Id,
      SurvivorTitle = survivor.Title, AbsorbedTitle = absorbed.Title,
      SurvivorItemCount = survivor.ItemCount, AbsorbedItemCount = absorbed.ItemCount,
      SurvivorCreatedAt = survivor.CreatedAt, AbsorbedCreatedAt = absorbed.CreatedAt,
      ActivityGapHours = Math.Abs((survivor.LastActivityAt - absorbed.LastActivityAt).TotalHours),
      CentroidSimilarity = centroid, MaxItemSimilarity = maximum, EmbeddingModel = model,
      AutoMergeThreshold = _settings.Get<double>("clustering.autoMergeThreshold"),
      AdjudicationThreshold = _settings.Get<double>("clustering.adjudicationThreshold"),
      StoryLifetime = _settings.Get<TimeSpan>("story.lifetime")
    };
  }

  private async Task<List<float[]>> ItemVectorsAsync(long storyId, string model, CancellationToken cancellationToken)
  {
    // The subquery keeps the non-superseded embeddings, for the model, of items attached to the
    // story.
    var rows = await _db.ItemEmbeddings.AsNoTracking()
      .Where(embedding => embedding.Model == model && !embedding.ItemVersion.Superseded
        && _db.StoryItems.Any(storyItem => storyItem.StoryId == storyId && storyItem.ItemId == embedding.ItemVersion.ItemId))
      .Select(embedding => embedding.Vector).ToListAsync(cancellationToken);
    return rows.Select(Vectors.FromBytes).ToList();
  }

  private void EnqueueRebuild(long storyId)
  {
    // The job receives a default token; Hangfire supplies its own cancellation when it runs the
    // job.
    _jobs.Enqueue<RebuildStoryClaimsJob>(job => job.ExecuteAsync(storyId, default));
    _live.Publish(LiveTopics.Stories);
  }

  private async Task<Story> FindActiveAsync(Guid id, CancellationToken cancellationToken)
  {
    var story = await _db.Stories.SingleOrDefaultAsync(s => s.PublicId == id, cancellationToken)
      ?? throw new HttpException(StatusCodes.Status404NotFound, "Story not found.");
    if (story.Status != StoryStatus.Active)
      throw new HttpException(StatusCodes.Status400BadRequest, "The story was merged into another one.");
    return story;
  }

  /// <summary>The current title of the item, for the title of a new story.</summary>
  private Task<string> CurrentTitleAsync(long itemId, CancellationToken cancellationToken) => _db.ItemVersions
    .Where(version => version.ItemId == itemId && !version.Superseded).Select(version => version.Title).FirstAsync(cancellationToken);

  private static string? NormalizeNote(string? note)
  {
    // A whitespace-only note becomes null, and only the trimmed length is checked against the
    // limit.
    note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    return note?.Length > ManualMerge.NoteMaxLength ? throw new HttpException(StatusCodes.Status400BadRequest, $"The note must be at most {ManualMerge.NoteMaxLength} characters.") : note;
  }

  /// <summary>
  /// The result is null only when both values are null; otherwise it is the earlier non-null value.
  /// </summary>
  private static DateTime? Earliest(DateTime? a, DateTime? b) => a is null ? b : b is null ? a : a < b ? a : b;
}
