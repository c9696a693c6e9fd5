using System.Text;
using Curator.Data;
using Curator.Domain.Stories;
using Curator.Server.Live;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Enrichment;

/// <summary>
/// The story summarizer: given a story's belief set, writes the title and overview readers meet above it on the page — one
/// synthesis call per claims revision of that story, never one per story in the database. Stale when
/// <see cref="Story.SummaryRevision"/> trails <see cref="Story.ClaimsRevision"/>; re-running on the current revision is a no-op.
/// </summary>
public class SummarizeStoryJob(
    CuratorDbContext _db,
    IOpenRouterClient _openRouter,
    ISettings _settings,
    ILiveNotifier _live,
    ILogger<SummarizeStoryJob> _logger)
{
    /// <summary>The most claims handed to the model, the largest first, so a big story still fits comfortably in context.</summary>
    private const int MaxClaims = 60;

    public async Task ExecuteAsync(long storyId, CancellationToken cancellationToken)
    {
        var story = await _db.Stories.SingleOrDefaultAsync(s => s.Id == storyId, cancellationToken);

        // A deleted story has no marker to clear, so nothing is saved.
        if (story is null) { return; }

        // Reap the marker whatever happens below, whether or not the call runs.
        story.SummaryScheduledFor = null;

        // && binds tighter than ||, so a matching revision skips only when a summary exists; a
        // null summary at the current revision is still written.
        if (story.Status != StoryStatus.Active || story.SummaryRevision == story.ClaimsRevision && story.Summary is not null
            || !_openRouter.IsConfigured)
        {
            await _db.SaveChangesAsync(cancellationToken);
            return; // the story's summary is already current, or there's no model to make one
        }

        // Captured before the model call, so claims that change while it runs leave
        // SummaryRevision behind ClaimsRevision and the story stays stale for the next run.
        var revision = story.ClaimsRevision;

        // Only the belief set, its strongest claims first — never the source text: the summary is about the claims.
        var claims = await _db.Claims.AsNoTracking()
            .Where(claim => claim.StoryId == storyId && claim.Status == ClaimStatus.Supported)
            .Select(claim => new
            {
                claim.Id,
                claim.Text,
                Sources = claim.Statements
                    .Where(link => !link.Statement.Superseded)
                    .Select(link => link.Statement.ItemVersion.Item.SourceId)
                    .Distinct()
                    .Count(),
            })
            .OrderByDescending(claim => claim.Sources)
            .ThenBy(claim => claim.Id)
            .Take(MaxClaims)
            .ToListAsync(cancellationToken);

        if (claims.Count == 0)
        {
            // Only the cleared marker is saved; title and summary stay as they were.
            await _db.SaveChangesAsync(cancellationToken); // nothing left to summarize; this revision is the answer
            return;
        }

        var ids = claims.Select(claim => claim.Id).ToList();

        // How the claims relate — only to each other, since that's all that's on screen here.
        var contradictions = await _db.ClaimRelations.AsNoTracking()
            .Where(relation => relation.Kind == ClaimRelationKind.Contradicts
                && ids.Contains(relation.ClaimId) && ids.Contains(relation.OtherClaimId))
            .Select(relation => new { relation.ClaimId, relation.OtherClaimId })
            .ToListAsync(cancellationToken);

        // Numbers are 1-based in the sorted order, matching the printed list. The contradiction
        // query kept only pairs inside ids, so every lookup below finds its claim.
        var indexOf = claims.Select((claim, index) => (claim.Id, index: index + 1)).ToDictionary(pair => pair.Id, pair => pair.index);

        var prompt = new StringBuilder();
        prompt.AppendLine($"Language: {_settings.Get<string?>("content.language")}");
        prompt.AppendLine();
        prompt.AppendLine("Claims (with the number of independent sources supporting each):");
        // For example, "3. [4 sources] text" is the third strongest claim, backed by four distinct
        // sources among its non-superseded statements.
        foreach (var claim in claims) { prompt.AppendLine($"{indexOf[claim.Id]}. [{claim.Sources} sources] {claim.Text}"); }
        if (contradictions.Count > 0)
        {
            prompt.AppendLine();
            prompt.AppendLine("Contradictions between sources:");
            foreach (var pair in contradictions) { prompt.AppendLine($"- claim {indexOf[pair.ClaimId]} contradicts claim {indexOf[pair.OtherClaimId]}"); }
        }

        var result = await _openRouter.CompleteAsync<SummaryAnswer>(
            new LlmRequest("summary", LlmModels.For(_settings, "llm.model.summary"), Prompts.Summary, prompt.ToString()), cancellationToken);

        var title = result.Value.Title?.Trim();
        // An empty or missing title keeps the old one. Longer titles are cut to 1000 characters.
        story.Title = string.IsNullOrEmpty(title) ? story.Title : (title.Length > Story.TitleMaxLength ? title[..Story.TitleMaxLength] : title);
        // Unlike the title, a missing summary is stored as null, which makes the skip check above
        // run the job again.
        story.Summary = result.Value.Summary?.Trim();
        story.SummaryModel = result.Model;
        story.SummaryPromptVersion = Prompts.Summary.Id;
        story.SummaryRevision = revision;
        story.SummarizedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);
        // Published only after the save, so readers who refetch see the new summary.
        _live.Publish(LiveTopics.Stories);
        _logger.LogInformation("Story {Story} summarized at claims revision {Revision} by {Model}.", story.PublicId, revision, result.Model);
    }
}
