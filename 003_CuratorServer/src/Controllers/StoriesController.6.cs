using Curator.Domain.Sources;
using Curator.Domain.Stories;
using Curator.Domain.Tags;
using Curator.Server.Sources;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

public partial class StoriesController : ControllerBase
{
    #region Methods

    [HttpGet("general")]
    [ProducesResponseType<List<FeedSourceDto>>(200)]
    [ProducesResponseType(401)]
    public async Task<ActionResult<List<FeedSourceDto>>> GetGeneralSources([FromServices] SourcePresets presets, CancellationToken cancellationToken)
    {
        // Only the three needed columns are read, untracked, since nothing is written back.
        var sources = await this.context.Sources.AsNoTracking()
                                .Where((source) => source.Kind == SourceKind.Gea)
                                .Select((source) => new {source.Key, source.Config, source.Enabled})
                                .ToListAsync(cancellationToken);

        // Sorting runs in memory after the DTOs are built because Outlet comes from the preset
        // lookup, not the database. Outlet ignores case under the current culture; Name uses the
        // default comparer.
        return sources.Select((source) => new FeedSourceDto(presets.IndexPreset(source.Key), source.Key, source.Config, source.Enabled)).OrderBy((source) => source.Outlet, StringComparer.CurrentCultureIgnoreCase)
                      .ThenBy((source) => source.Name)
                      .ToList();
    }

#pragma warning disable IDE1006 // Naming Styles
    private async Task<Dictionary<long, List<TagRefDto>>> GetEffectiveTags(List<long> storyIds, CancellationToken cancellationToken)
#pragma warning restore IDE1006 // Naming Styles
    {
        var links = await this.context.StoryItems.AsNoTracking()
                              .Where((storyItem) => storyIds.Contains(storyItem.StoryId))
                              .Select((storyItem) => new {storyItem.StoryId, storyItem.ItemId})
                              .ToListAsync(cancellationToken);
        Dictionary<long, HashSet<long>> effective = await tagging.EffectiveTagsAsync(links.Select((link) => link.ItemId).ToList(), cancellationToken);
        // Each tag is loaded once even when shared by many items.
        List<long> tagIds = effective.Values.SelectMany((ids) => ids).Distinct().ToList();
        var tags = await this.context.Tags.AsNoTracking().Where((tag) => tagIds.Contains(tag.Id)).Select((tag) => new {tag.Id, tag.PublicId, tag.Name, tag.Kind}).ToDictionaryAsync((tag) => tag.Id, cancellationToken);

        // Stories with no item links get no entry in the result. Tags are de-duplicated per story
        // across all its items, and tag ids missing from the loaded tags are dropped, so a story's
        // list can be empty.
        return links.GroupBy((link) => link.StoryId).ToDictionary((group) => group.Key, (group) => group.SelectMany((link) => effective.TryGetValue(link.ItemId, out HashSet<long>? ids) ? ids : []).Distinct().Where(tags.ContainsKey).Select((id) => new TagRefDto(tags[id].PublicId, tags[id].Name, tags[id].Kind)).ToList());
    }

    #endregion
}
