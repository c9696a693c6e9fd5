/*
 * Narrows a story query by minimum source count and item count, then by what the current user can
 * see. After the count filters, the user's muted tag ids are loaded and the exclusion and language
 * lists are cleaned. A story then survives only if at least one of its items passes every item
 * rule that applies.
 */
using Curator.Domain.Stories;
using Curator.Domain.Tags;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

public partial class StoriesController : ControllerBase
{
	async Task<IQueryable<Story>> ApplyStoryFiltersAsync (
		IQueryable<Story> query,
		IQueryable<UserStory> mine,
		int minSources,
		int minItems,
		List<string>? excludeSources,
		List<string>? languages,
		CancellationToken cancellationToken)
	{
		// Values of 1 or below add no filter.
		if (minSources > 1)
		{
			query = query.Where (story =>
				_db.StoryItems.Where (storyItem => storyItem.StoryId == story.Id).Select (storyItem => storyItem.Item.SourceId).Distinct ().Count () >= minSources);
		}

		if (minItems > 1)
		{
			query = query.Where (story => story.ItemCount >= minItems);
		}

		var userId = _currentUser.Id;
		List<long> muted = await _db.UserMutedTags.Where (mutedTag => mutedTag.UserId == userId).Select (mutedTag => mutedTag.TagId).ToListAsync (cancellationToken);
		List<string> excluded = [.. (excludeSources ?? []).Where (key => !string.IsNullOrWhiteSpace (key))];
		List<string> wanted = [.. (languages ?? []).Where (language => !string.IsNullOrWhiteSpace (language)).Select (language => language.ToLowerInvariant ())];
		// With nothing to hide, stories skip the item check here, so a story with no items can
		// still pass.
		if (muted.Count == 0 && excluded.Count == 0 && wanted.Count == 0)
		{
			return query;
		}

		IQueryable<StoryItem> visible = _db.StoryItems;

		if (excluded.Count > 0)
		{
			visible = visible.Where (storyItem => !excluded.Contains (storyItem.Item.Source.Key));
		}

		if (wanted.Count > 0)
		{
			// Wanted codes were lowercased, while the stored version language is compared as it
			// stands; a version with no language always matches.
			visible = visible.Where (storyItem => storyItem.Item.Versions.Any (version =>
				!version.Superseded &&
				(version.Language == null || wanted.Contains (version.Language))));
		}

		if (muted.Count > 0)
		{
			// An item is hidden when a current version has a muted tag that no Remove edit
			// cancels, or when an Add edit attached a muted tag.
			visible = visible.Where (storyItem =>
				!(_db.ItemTags.Any (itemTag =>
					itemTag.ItemVersion.ItemId == storyItem.ItemId &&
					!itemTag.ItemVersion.Superseded &&
					muted.Contains (itemTag.TagId) &&
					!_db.ItemTagEdits.Any (edit =>
						edit.ItemId == storyItem.ItemId &&
						edit.TagId == itemTag.TagId &&
						edit.Action == TagEditAction.Remove)) ||
				_db.ItemTagEdits.Any (edit =>
					edit.ItemId == storyItem.ItemId &&
					edit.Action == TagEditAction.Add &&
					muted.Contains (edit.TagId)))
			);
		}

		return query.Where (story => visible.Any (storyItem => storyItem.StoryId == story.Id));
	}
}
