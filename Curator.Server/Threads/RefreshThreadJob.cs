/*
 * Keeps one thread's claim links and summary in step with the claims that its member items
 * currently support. ExecuteAsync clears the thread's pending refresh. RebuildClaimsAsync then
 * compares the stored thread-claim links with the live supported claims, removes stale links and
 * passes new claims to AddClaimsAsync, which puts each one in a canonical group by embedding
 * similarity and, for close calls, by a language-model verdict. A changed link set raises
 * ClaimsRevision, and SummarizeAsync runs when SummaryRevision lags it or no summary exists,
 * recording the revision it read. A run that reaches the end publishes a live update on the
 * thread's topic.
 */
using Microsoft.EntityFrameworkCore;

using Curator.Data;
using Curator.Domain.Stories;
using Curator.Domain.Threads;
using Curator.Server.Live;
using Curator.Server.Llm;
using Curator.Server.Settings;

using System.Text;

namespace Curator.Server.Threads;

/// <summary>
/// Rebuilds and summarizes one thread.
/// </summary>
public class RefreshThreadJob
{
    private readonly CuratorDbContext _db;
    private readonly IOpenRouterClient _openRouter;
    private readonly ISettings _settings;
    private readonly ILiveNotifier _live;
    private readonly ILogger<RefreshThreadJob> _logger;

    // Dedup only ever picks from the few nearest canonical claims, and adjudication from those
    // without an automatic decision - not from all of them.
    private const int MaxCandidates = 5;
    /// <summary>
    /// Caps the claim groups listed in the summary prompt; groups with less support beyond this are
    /// left out, along with any contradiction that touches them.
    /// </summary>
    private const int MaxSummaryClaims = 80;
    /// <summary>
    /// Caps the story titles sent as context, taking the most recently active first.
    /// </summary>
    private const int MaxStoryTitles = 20;

    public RefreshThreadJob(CuratorDbContext _db, IOpenRouterClient _openRouter, ISettings _settings, ILiveNotifier _live, ILogger<RefreshThreadJob> _logger)
    {
        this._db = _db;
        this._openRouter = _openRouter;
        this._settings = _settings;
        this._live = _live;
        this._logger = _logger;
    }

    /// <summary>
    /// The cleared schedule is saved before the open-status check, so a closed thread also stops
    /// being scheduled. Claims are rebuilt before the summary check, so the check sees the revision
    /// this run produced. When OpenRouter is not configured, no summary is attempted and the
    /// revisions stay mismatched for a later run.
    /// </summary>
    public async Task ExecuteAsync(long threadId, CancellationToken cancellationToken)
    {
        var thread = await _db.Threads.SingleOrDefaultAsync(t => t.Id == threadId, cancellationToken);
        if (thread is null)
            return;

        // A claim merged in between schedules the next round, so clear first.
        thread.RefreshScheduledFor = null;
        await _db.SaveChangesAsync(cancellationToken);
        if (thread.Status != ThreadStatus.Open)
            return;

        // The revision is raised by an increment in the database rather than on the tracked
        // entity, so it adds to whatever value is stored at that moment.
        var claimsChanged = await RebuildClaimsAsync(thread.Id, cancellationToken);
        if (claimsChanged)
            await _db.Threads.Where(t => t.Id == threadId).ExecuteUpdateAsync(
                setters => setters.SetProperty(t => t.ClaimsRevision, t => t.ClaimsRevision + 1), cancellationToken);

        await _db.Entry(thread).ReloadAsync(cancellationToken); // ExecuteUpdate writes around the tracker

        // A summary set over an unfinished claim set also passes for the old revision, so there are
        // two ways to be out of date - exactly like a story summary.
        if (thread.SummaryRevision != thread.ClaimsRevision || thread.Summary is null)
            if (_openRouter.IsConfigured)
                await SummarizeAsync(thread, cancellationToken);

        _live.Publish(LiveTopics.Thread(thread.PublicId), "threads");
    }

    /// <summary>
    /// Reconciles a thread against the current canonical claim set. Returns `false` when the
    /// thread's claim links did not change.
    /// </summary>
    public async Task<bool> RebuildClaimsAsync(long threadId, CancellationToken cancellationToken)
    {
        // Not executed here; it is embedded as a subquery in the statement query below.
        var members = _db.ThreadItems.Where(member => member.ThreadId == threadId).Select(member => member.ItemId);

        // Only live statements: a claim superseded by a newer extraction of the same item entitles
        // nothing and must not make a story belong to threads - or keep it there.
        var currentIds = await _db.ClaimStatements.AsNoTracking()
            .Where(link => members.Contains(link.Statement.ItemVersion.ItemId)
                && !link.Statement.Superseded && !link.Statement.ItemVersion.Superseded
                && link.Claim.Status == ClaimStatus.Supported
                && link.Claim.Story.Status == StoryStatus.Active)
            .Select(link => link.ClaimId).Distinct().ToListAsync(cancellationToken);
        var current = currentIds.ToHashSet();

        // Loaded with tracking because removed links are deleted through the change tracker at the
        // SaveChanges below.
        var existing = await _db.ThreadClaims.Where(link => link.ThreadId == threadId).ToListAsync(cancellationToken);
        var gone = existing.Where(link => !current.Contains(link.ClaimId)).ToList();
        var goneIds = gone.Select(link => link.ClaimId).ToHashSet();

        // A link can point at a claim that is still here, while its canonical claim has left.
        // Without dropping those links, the thread summary reads their text from a missing group.
        var orphans = existing.Where(link => !goneIds.Contains(link.ClaimId) && goneIds.Contains(link.CanonicalClaimId)).ToList();

        _db.ThreadClaims.RemoveRange(gone.Concat(orphans));

        // An orphan whose own claim is still current is not in kept, so it reappears in fresh and
        // is regrouped from scratch; e.g. claim 12 linked to canonical 7, with 7 gone and 12 live,
        // is removed here and added back with a new canonical.
        var kept = existing.Except(gone).Except(orphans).ToList();
        var keptIds = kept.Select(link => link.ClaimId).ToHashSet();

        // Ascending order makes grouping repeatable: a fresh claim that founds its own group can
        // become the canonical of higher ids later in the same pass.
        var fresh = current.Where(id => !keptIds.Contains(id)).OrderBy(id => id).ToList();
        if (fresh.Count > 0)
            await AddClaimsAsync(threadId, kept, fresh, cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);
        // Compares the link set as it was before this call with current, so added or removed
        // claims show up as a set difference. Orphans that are re-added leave the two sets equal,
        // which is why they are counted separately.
        return orphans.Count > 0 || !existing.Select(link => link.ClaimId).ToHashSet().SetEquals(current);
    }

    private async Task AddClaimsAsync(long threadId, List<NewsThreadClaim> kept, List<long> fresh, CancellationToken cancellationToken)
    {
        // A stored embedding counts only if its EmbeddingModel equals this setting; otherwise the
        // claim is treated as having no vector.
        var model = _settings.Get<string>("embedding.model");
        var autoThreshold = _settings.Get<double>("thread.dedupAutoThreshold");
        var grayFloor = _settings.Get<double>("thread.dedupAdjudicationThreshold");

        // Only kept claims that head their own group are loaded, so a fresh claim can be matched
        // to a canonical claim but never to a member of another group, and groups stay one level
        // deep.
        var loadIds = kept.Where(link => link.ClaimId == link.CanonicalClaimId).Select(link => link.ClaimId).ToList();
        loadIds.AddRange(fresh);

        var claims = (await _db.Claims.AsNoTracking()
            .Where(claim => loadIds.Contains(claim.Id))
            .Select(claim => new { claim.Id, claim.StoryId, claim.Text, claim.Embedding, claim.EmbeddingModel })
            .ToListAsync(cancellationToken))
            .ToDictionary(claim => claim.Id, claim => (claim.StoryId, claim.Text, Vector: claim.EmbeddingModel == model && claim.Embedding != null ? Vectors.FromBytes(claim.Embedding) : null));

        // Keeps only the loaded ids, which are the group heads; the loop below adds to this list
        // when a fresh claim founds a new group.
        var keptIds = kept.Select(link => link.ClaimId).Where(claims.ContainsKey).ToList();
        var now = DateTime.UtcNow;
        var ambiguous = new List<(long ClaimId, List<long> Candidates)>();

        foreach (var claimId in fresh)
        {
            var (storyId, _, vector) = claims[claimId];

            // Too long to embed, or no embedding model configured: nothing to decide by.
            if (vector is null)
            {
                _db.ThreadClaims.Add(new NewsThreadClaim { ThreadId = threadId, ClaimId = claimId, CanonicalClaimId = claimId, CreatedAt = now });
                continue;
            }

            // Candidates from the same story are excluded, so claims are never grouped with others
            // from their own story here. Example with autoThreshold 0.9 and grayFloor 0.8:
            // similarities 0.93 and 0.85 link straight to the first; 0.86 and 0.82 make the claim
            // ambiguous with both as candidates; nothing at or above 0.8 starts a new group.
            var nearest = keptIds
                .Where(other => claims[other].StoryId != storyId && claims[other].Vector is not null)
                .Select(other => (ClaimId: other, Similarity: Vectors.Cosine(vector, claims[other].Vector!)))
                .Where(candidate => candidate.Similarity >= grayFloor)
                .OrderByDescending(candidate => candidate.Similarity)
                .Take(MaxCandidates)
                .ToList();

            if (nearest.Count > 0 && nearest[0].Similarity >= autoThreshold)
            {
                _db.ThreadClaims.Add(new NewsThreadClaim { ThreadId = threadId, ClaimId = claimId, CanonicalClaimId = nearest[0].ClaimId, CreatedAt = now });
                continue;
            }

            // Only claims that start a new group join keptIds. Auto-linked and ambiguous claims do
            // not, so later fresh claims cannot pick them as a canonical.
            if (nearest.Count > 0)
                ambiguous.Add((claimId, nearest.Select(candidate => candidate.ClaimId).ToList()));
            else
            {
                _db.ThreadClaims.Add(new NewsThreadClaim { ThreadId = threadId, ClaimId = claimId, CanonicalClaimId = claimId, CreatedAt = now });
                keptIds.Add(claimId);
            }
        }

        if (ambiguous.Count > 0)
        {
            var canonicalOf = new Dictionary<long, long>(); // what the model adjudicated the claim to be
            string? adjudicator = null;

            // Without a configured client, every ambiguous claim stands alone and its link records
            // no model or prompt version.
            if (_openRouter.IsConfigured)
            {
                // Candidates are numbered once across all ambiguous claims, in order of first
                // appearance, so a candidate shared by two claims has the same number in every
                // block of the prompt. Claims are numbered by their position in ambiguous.
                var slots = ambiguous.SelectMany(entry => entry.Candidates).Distinct()
                    .Select((id, index) => (Id: id, Number: index + 1)).ToDictionary(pair => pair.Id, pair => pair.Number);

                var prompt = new StringBuilder();
                for (var i = 0; i < ambiguous.Count; i++)
                {
                    prompt.AppendLine($"Claim {i + 1}: {claims[ambiguous[i].ClaimId].Text}");
                    foreach (var candidateId in ambiguous[i].Candidates)
                        prompt.AppendLine($"  Candidate {slots[candidateId]}: {claims[candidateId].Text}");
                    prompt.AppendLine();
                }

                var result = await _openRouter.CompleteAsync<ThreadDedupAnswer>(new LlmRequest(
                    Task: "thread-dedup",
                    Models: LlmModels.For(_settings, "llm.model.consolidation"),
                    Prompt: Prompts.ThreadDedup,
                    User: prompt.ToString()), cancellationToken);

                adjudicator = result.Model;

                var byNumber = slots.ToDictionary(pair => pair.Value, pair => pair.Key);
                // Claim numbers out of range are skipped, and a chosen number must map to one of
                // that claim's own candidates. When a claim is answered twice, TryAdd keeps the
                // first accepted decision.
                foreach (var decision in result.Value.Decisions ?? [])
                {
                    if (decision.Claim < 1 || decision.Claim > ambiguous.Count)
                        continue;
                    // Absent and unknown numbers both leave the claim standing alone.
                    if (decision.Same is { } number && byNumber.TryGetValue(number, out var matchedId) && ambiguous[decision.Claim - 1].Candidates.Contains(matchedId))
                        canonicalOf.TryAdd(ambiguous[decision.Claim - 1].ClaimId, matchedId);
                }
            }

            // Each ambiguous claim gets exactly one link. The model the client reports is stamped
            // on all of them, including claims the answer left unmatched.
            foreach (var (claimId, candidates) in ambiguous)
            {
                var canonical = canonicalOf.TryGetValue(claimId, out var matchedId) ? matchedId : claimId;
                _db.ThreadClaims.Add(new NewsThreadClaim
                {
                    ThreadId = threadId, ClaimId = claimId, CanonicalClaimId = canonical,
                    Model = adjudicator, PromptVersion = adjudicator is null ? null : Prompts.ThreadDedup.Id,
                    CreatedAt = now,
                });
            }
        }
    }

    private async Task SummarizeAsync(NewsThread thread, CancellationToken cancellationToken)
    {
        // The revision is read before any claims are loaded. If ClaimsRevision is raised while
        // this runs, the stored SummaryRevision stays behind and the next ExecuteAsync summarizes
        // again.
        var revision = thread.ClaimsRevision;

        var links = await _db.ThreadClaims.AsNoTracking().Where(link => link.ThreadId == thread.Id)
            .Select(link => new { link.ClaimId, link.CanonicalClaimId }).ToListAsync(cancellationToken);

        // A thread without claims has nothing to summarize; its summary is cleared.
        if (links.Count == 0)
        {
            // Writes straight to the row, like the revision bump. The stored revision records that
            // this empty claim set was handled.
            await _db.Threads.Where(t => t.Id == thread.Id).ExecuteUpdateAsync(setters => setters
                .SetProperty(t => t.Summary, (string?)null)
                .SetProperty(t => t.SummaryRevision, revision), cancellationToken);
            return;
        }

        // allIds holds every linked claim, including group members; canonicalOf maps each one to
        // its group head.
        var allIds = links.Select(link => link.ClaimId).ToList();
        var canonicalOf = links.ToDictionary(link => link.ClaimId, link => link.CanonicalClaimId);

        // A group stands for all of its claims, so its support is counted over every statement
        // they carry - a source backing several claims of one group counts once.
        var sources = (await _db.ClaimStatements.AsNoTracking()
            .Where(link => allIds.Contains(link.ClaimId) && !link.Statement.Superseded && !link.Statement.ItemVersion.Superseded)
            .Select(link => new { link.ClaimId, link.Statement.ItemVersion.Item.SourceId })
            .ToListAsync(cancellationToken))
            .GroupBy(link => canonicalOf[link.ClaimId])
            .ToDictionary(group => group.Key, group => group.Select(link => link.SourceId).Distinct().Count());

        var canonicalIds = links.Select(link => link.CanonicalClaimId).Distinct().ToList();
        var texts = await _db.Claims.AsNoTracking().Where(claim => canonicalIds.Contains(claim.Id))
            .ToDictionaryAsync(claim => claim.Id, claim => claim.Text, cancellationToken);

        // Claims are numbered by support, most supported first.
        var claimIds = canonicalIds
            .OrderByDescending(id => sources.GetValueOrDefault(id))
            .ThenBy(id => id).Take(MaxSummaryClaims).ToList();
        // Ties in support fall back to ascending id, so the same data yields the same numbering on
        // every run. Groups without live statements count as zero and sort last. These numbers are
        // what the claim and contradiction lines of the prompt refer to.
        var number = claimIds.Select((id, index) => (id, index + 1)).ToDictionary(pair => pair.id, pair => pair.Item2);

        // Contradictions between any two linked claims are lifted to their groups. Pairs inside
        // one group, or touching a group cut by MaxSummaryClaims, are dropped, and Distinct merges
        // repeats of the same ordered pair.
        var relations = (await _db.ClaimRelations.AsNoTracking()
            .Where(relation => relation.Kind == ClaimRelationKind.Contradicts && allIds.Contains(relation.ClaimId) && allIds.Contains(relation.OtherClaimId))
            .Select(relation => new { relation.ClaimId, relation.OtherClaimId }).ToListAsync(cancellationToken))
            .Select(relation => (A: canonicalOf[relation.ClaimId], B: canonicalOf[relation.OtherClaimId]))
            .Where(pair => pair.A != pair.B && number.ContainsKey(pair.A) && number.ContainsKey(pair.B)).Distinct().ToList();

        // Stories come from the thread's member items rather than its claims, limited to active
        // ones. Distinct runs before ordering, so a story holding several member items is listed
        // once.
        var storyTitles = await _db.StoryItems.AsNoTracking()
            .Where(storyItem => _db.ThreadItems.Any(member => member.ThreadId == thread.Id && member.ItemId == storyItem.ItemId) && storyItem.Story.Status == StoryStatus.Active)
            .Select(storyItem => new { storyItem.Story.Id, storyItem.Story.Title, storyItem.Story.LastActivityAt })
            .Distinct().OrderByDescending(story => story.LastActivityAt).Take(MaxStoryTitles).Select(story => story.Title).ToListAsync(cancellationToken);

        var userText = new StringBuilder();
        // The prompt gives the content language, the story titles, the numbered claims with their
        // source counts, and a contradictions section only when any pairs remain.
        userText.AppendLine($"Language: {_settings.Get<string>("content.language")}");
        userText.AppendLine();
        userText.AppendLine("Stories in the thread (context only):");
        foreach (var title in storyTitles)
            userText.AppendLine($"- {title}");
        userText.AppendLine();
        userText.AppendLine("Claims (with the number of independent sources supporting each):");
        foreach (var id in claimIds)
            userText.AppendLine($"{number[id]}. [{sources.GetValueOrDefault(id)} sources] {texts[id]}");

        if (relations.Count > 0)
        {
            userText.AppendLine();
            userText.AppendLine("Contradictions between sources:");
            foreach (var (a, b) in relations)
                userText.AppendLine($"- claim {number[a]} contradicts claim {number[b]}");
        }

        var result = await _openRouter.CompleteAsync<ThreadSummaryAnswer>(new LlmRequest(
            Task: "thread-summary",
            Models: LlmModels.For(_settings, "llm.model.summary"),
            Prompt: Prompts.ThreadSummary,
            User: userText.ToString()), cancellationToken);

        // A missing summary stays null and is stored that way, with SummaryRevision still
        // advanced.
        var summary = result.Value.Summary?.Trim();
        var summarizedAt = DateTime.UtcNow;

        // The summary fields and the revision are written in one update, so a summary and the
        // revision it matches always change together.
        await _db.Threads.Where(t => t.Id == thread.Id).ExecuteUpdateAsync(setters => setters
            .SetProperty(t => t.Summary, summary)
            .SetProperty(t => t.SummaryModel, result.Model)
            .SetProperty(t => t.SummaryPromptVersion, Prompts.ThreadSummary.Id)
            .SetProperty(t => t.SummaryRevision, revision)
            .SetProperty(t => t.SummarizedAt, summarizedAt), cancellationToken);

        _logger.LogInformation("Thread {Thread} summarized at claims revision {Revision} by {Model}.", thread.PublicId, revision, result.Model);
    }
}
