using System.Text;
using Curator.Data;
using Curator.Domain.Items;
using Curator.Domain.Tags;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Curator.Server.Tags;

/// <summary>
/// The repository of the tags and the per-version tagging. Tags are proposed
/// per item version, by the model, which only names and kinds tags: here they
/// are resolved against the repository (alias, then Wikidata, then creation)
/// and recorded on the version as the model's. Edits are kept apart and
/// applied over the model's tags, which stay untouched.
/// </summary>
public class TagStore(
    CuratorDbContext db,
    IOpenRouterClient openRouter,
    ISettings settings,
    ILogger<TagStore> logger)
{
    /// <summary>The maximum entities taken per article; the rest are dropped.</summary>
    public const int MaxEntities = 12;

    /// <summary>The maximum topics taken per article.</summary>
    public const int MaxTopics = 4;

    private const int MaxArticleChars = 12000;
    /// <summary>
    /// Bound on merge-chain hops in ActiveIdsAsync. It guards against cycles in MergedIntoId.
    /// </summary>
    private const int MaxMergeHops = 20;

    /// <summary>The names of the existing active topics: the vocabulary the
    /// model may take from.</summary>
    public async Task<List<string>> TopicVocabularyAsync(CancellationToken cancellationToken)
    {
        // Merged or otherwise inactive topics are left out, so the model is never offered one.
        return await db.Tags.AsNoTracking()
            .Where(tag => tag.Kind == TagKind.Topic && tag.Status == TagStatus.Active)
            .OrderBy(tag => tag.Name)
            .Select(tag => tag.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Appends the vocabulary clause to a tagging or extraction user prompt:
    /// the full list when there is one, an explicit instruction to answer
    /// without topics when there is none.
    /// Named topics that are not in the list are dropped by the resolution,
    /// so the list is what the model must resolve against.
    /// </summary>
    public static void AppendVocabulary(StringBuilder user, IReadOnlyList<string> topics) =>
        user.AppendLine("Topic vocabulary: "
            + (topics.Count == 0 ? "(empty: answer no topics)" : string.Join(", ", topics)));

    /// <summary>
    /// Resolves a proposed tag list into repository tags, creating the
    /// entities taken as new, and returns their active ids, de-duplicated.
    /// An entity is found through the aliases, then the Wikidata id, and is
    /// created otherwise; a topic counts only when it already exists.
    ///
    /// A lost race between two concurrent resolutions is retried.
    /// </summary>
    public async Task<List<long>> ResolveAsync(
        IReadOnlyList<ExtractedEntity> entities,
        IReadOnlyList<string> topics,
        CancellationToken cancellationToken)
    {
        // Up to three attempts. A DbUpdateException on the third goes to the caller, and any other
        // exception is never retried.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await TryResolveAsync(entities ?? [], topics ?? [], cancellationToken);
            }
            catch (DbUpdateException exception) when (attempt < 3)
            {
                // A lost race: detach the tags and aliases the failed save added
                // and retry.
                foreach (var entry in db.ChangeTracker.Entries()
                             .Where(entry => entry.State == EntityState.Added
                                 && entry.Entity is Tag or TagAlias)
                             .ToList())
                {
                    // Without this, the next attempt's SaveChangesAsync would try to insert the
                    // same rows again and fail the same way. The retry then reads the aliases
                    // afresh and finds the rows the other resolution saved.
                    entry.State = EntityState.Detached;
                }

                logger.LogDebug(exception,
                    "Tag resolution conflict, retrying (attempt {Attempt}).", attempt);
            }
        }
    }

    private async Task<List<long>> TryResolveAsync(
        IReadOnlyList<ExtractedEntity> entities,
        IReadOnlyList<string> topics,
        CancellationToken cancellationToken)
    {
        // Only the shapes the store accepts: anything else the model invents is dropped.
        var candidates = entities
            .Select(entity => (
                entity,
                Kind: ParseKind(entity.Kind),
                Name: TagNames.Clean(entity.Canonical) ?? TagNames.Clean(entity.Name),
                Alias: TagNames.Clean(entity.Name)))
            .Where(candidate => candidate.Kind is not null && candidate.Name is not null)
            .Take(MaxEntities)
            .ToList();

        // Distinct runs before Take, so repeated topics do not use up the four slots. Nulls from
        // Clean are dropped before both.
        var namedTopics = topics
            .Select(TagNames.Clean).Where(name => name is not null)
            .Distinct().Take(MaxTopics)
            .ToList();

        // One query for every name and alias involved: both length caps keep the
        // IN list far below the 999-parameter limit.
        var keys = candidates
            .SelectMany(candidate => new[] { candidate.Name, candidate.Alias })
            .Concat(namedTopics)
            .Where(name => name is not null)
            .Select(name => TagNames.Key(name)!)
            .Distinct()
            .ToList();
        var aliases = await db.TagAliases.AsNoTracking()
            .Where(alias => keys.Contains(alias.Key))
            .Select(alias => new { alias.Key, alias.TagId })
            .ToDictionaryAsync(alias => alias.Key, alias => alias.TagId, cancellationToken);

        var wikidataIds = candidates
            .Select(candidate => CleanWikidata(candidate.entity.Wikidata))
            .Where(id => id is not null).Distinct().ToList();
        // Active tags only; where two share one Wikidata id, the lowest id lands.
        var byWikidata = wikidataIds.Count == 0
            ? []
            : await db.Tags.AsNoTracking()
                .Where(tag => tag.WikidataId != null
                    && wikidataIds.Contains(tag.WikidataId)
                    && tag.Status == TagStatus.Active)
                .GroupBy(tag => tag.WikidataId!)
                .Select(group => new { WikidataId = group.Key, Id = group.Min(tag => tag.Id) })
                .ToDictionaryAsync(row => row.WikidataId, row => row.Id, cancellationToken);

        // First pass: resolve the tags that already exist, create the others.
        var ids = new List<long>();
        var created = new Dictionary<string, Tag>();
        var pending = new List<(long tagId, string name, string key)>();
        foreach (var (entity, kind, name, alias) in candidates)
        {
            string nameKey = TagNames.Key(name)!;
            string? aliasKey = alias is null ? null : TagNames.Key(alias);

            // A later candidate whose name or alias key matches a tag created earlier in this call
            // adds nothing itself. That tag's id is added once after the save.
            if (created.ContainsKey(nameKey) || (aliasKey is not null && created.ContainsKey(aliasKey)))
                continue; // a duplicate of this very resolution

            long? id = null;
            if (aliases.TryGetValue(nameKey, out long byName)) id = byName;
            else if (aliasKey is not null && aliases.TryGetValue(aliasKey, out long byAlias)) id = byAlias;
            else
            {
                // The Wikidata id is consulted only when neither the name nor the alias matches an
                // alias key. A matching alias wins even if the Wikidata ids differ.
                string? wikidataId = CleanWikidata(entity.Wikidata);
                if (wikidataId is not null && byWikidata.TryGetValue(wikidataId, out long tagId)) id = tagId;
            }

            if (id is not null)
            {
                long tagId = id.Value;
                // Each spelling the tag does not carry yet is queued as an alias, once.
                foreach (var (aliasName, key) in new[] { (name, nameKey), (alias, aliasKey) })
                {
                    // The key is queued only if no alias row has it. A queued key is looked up like
                    // an alias row, so it is queued once and a later candidate spelled that way
                    // folds into this tag.
                    if (key is not null && !aliases.ContainsKey(key))
                    {
                        pending.Add((tagId, aliasName!, key));
                        aliases[key] = tagId;
                    }
                }
                ids.Add(tagId);
                continue;
            }

            Tag tagEntity = new Tag
            {
                Name = name!,
                Kind = kind!.Value,
                WikidataId = CleanWikidata(entity.Wikidata),
                Status = TagStatus.Active,
                CreatedAt = DateTime.UtcNow,
            };
            // The tag's own name is always stored as an alias, so later lookups by name go through
            // the alias table alone.
            tagEntity.Aliases.Add(new TagAlias { Name = name!, Key = nameKey });
            // The alias row is added only when its key differs from the name key, e.g. "Merkel" vs
            // "Angela Merkel". Equal keys would give two rows with one key.
            if (aliasKey is not null && aliasKey != nameKey)
            {
                tagEntity.Aliases.Add(new TagAlias { Name = alias!, Key = aliasKey });
            }
            db.Tags.Add(tagEntity);
            created[nameKey] = tagEntity;
            // The alias key is registered too, so a later candidate spelled that way is folded
            // into this new tag.
            if (aliasKey is not null) created[aliasKey] = tagEntity;
        }

        // Second pass: the queued aliases of the existing tags, bar a key that a
        // tag created in this pass already carries.
        foreach (var (tagId, aliasName, key) in pending.Where(alias => !created.ContainsKey(alias.key)))
        {
            db.TagAliases.Add(new TagAlias { TagId = tagId, Name = aliasName, Key = key });
        }

        if (created.Count > 0 || pending.Count > 0) await db.SaveChangesAsync(cancellationToken);
        // Ids of new tags exist only after SaveChangesAsync, so they are appended here. Distinct
        // is needed because a tag sits in the dictionary under both its name key and its alias
        // key.
        ids.AddRange(created.Values.Distinct().Select(tag => tag.Id));

        // The topics: only a named topic already in the repository counts; none
        // is created here.
        var topicIds = namedTopics.Select(TagNames.Key).Where(aliases.ContainsKey)
            .Select(key => aliases[key!]).ToList();
        if (topicIds.Count > 0)
            ids.AddRange(await db.Tags.AsNoTracking()
                .Where(tag => topicIds.Contains(tag.Id) && tag.Kind == TagKind.Topic)
                .Select(tag => tag.Id)
                .ToListAsync(cancellationToken));

        // Resolved to their survivors: an alias may still point at a merged tag.
        return await ActiveIdsAsync(ids, cancellationToken);
    }

    /// <summary>
    /// The id now active for each id: the merge target a superseded tag points
    /// at, following the merge chain with a hop limit as a safeguard.
    /// De-duplicated.
    /// </summary>
    public async Task<List<long>> ActiveIdsAsync(
        IEnumerable<long> ids, CancellationToken cancellationToken)
    {
        // Input duplicates are removed first. Two ids merged into the same survivor are removed
        // again at the end.
        var distinct = ids.Distinct().ToList();
        // The whole merge graph: one query, however deep the chains reach.
        var merged = await db.Tags.AsNoTracking()
            .Where(tag => tag.Status == TagStatus.Merged && tag.MergedIntoId != null)
            .Select(tag => new { tag.Id, Target = tag.MergedIntoId!.Value })
            .ToDictionaryAsync(tag => tag.Id, tag => tag.Target, cancellationToken);

        var active = new List<long>();
        foreach (long id in distinct)
        {
            long target = id;
            // The hop cap ends the walk on a cycle. After 20 hops the id reached is returned, even
            // if it is itself merged.
            for (int hop = 0; hop < MaxMergeHops && merged.TryGetValue(target, out long next); hop++)
                target = next;
            active.Add(target);
        }
        return active.Distinct().ToList();
    }

    /// <summary>
    /// Records the given tags on a version as the model's, and stamps the
    /// version as tagged. Nothing is saved here.
    /// </summary>
    public void Store(
        ItemVersion version, IEnumerable<long> tagIds, string? model, string promptVersion)
    {
        // One timestamp is shared by every ItemTag row and TaggedAt, so they line up exactly.
        var now = DateTime.UtcNow;
        foreach (long tagId in tagIds.Distinct())
        {
            db.ItemTags.Add(new ItemTag
            {
                ItemVersionId = version.Id,
                TagId = tagId,
                Model = model,
                PromptVersion = promptVersion,
                CreatedAt = now,
            });
        }

        version.TaggedAt = now;
    }

    /// <summary>
    /// Proposes the tags of one version: if it is untagged, the LLM is asked,
    /// the resolved tags are stored on it, and TaggedAt is stamped.
    /// Failures propagate and leave the version untagged.
    /// </summary>
    public async Task TagVersionAsync(ItemVersion version, CancellationToken cancellationToken)
    {
        // An already tagged version costs no model call.
        if (version.TaggedAt is not null) return;

        var user = new StringBuilder();
        user.AppendLine($"Language of the canonical names: {settings.Get<string>("content.language")}");
        AppendVocabulary(user, await TopicVocabularyAsync(cancellationToken));
        user.AppendLine();
        AppendArticle(user, version);
        var result = await openRouter.CompleteAsync<TaggingAnswer>(new LlmRequest(
            "tagging", LlmModels.For(settings, "llm.model.extraction"), Prompts.Tagging, user.ToString()),
            cancellationToken);

        var tagIds = await ResolveAsync(result.Value.Entities, result.Value.Topics, cancellationToken);
        // The probe reads the database: a version that already has tags is only
        // stamped, never stored a second time.
        if (await db.ItemTags.AnyAsync(itemTag => itemTag.ItemVersionId == version.Id, cancellationToken))
        {
            version.TaggedAt ??= DateTime.UtcNow;
        }
        else
        {
            // Store only adds to the context. The SaveChangesAsync below persists the tags and
            // TaggedAt together.
            Store(version, tagIds, result.Model, Prompts.Tagging.Id);
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The article as the model reads it: title, lead, and body (capped).
    /// </summary>
    public static void AppendArticle(StringBuilder user, ItemVersion version)
    {
        user.AppendLine($"Title: {version.Title}");
        if (!string.IsNullOrEmpty(version.Lead)) user.AppendLine($"Lead: {version.Lead}");
        if (!string.IsNullOrEmpty(version.Body))
        {
            user.AppendLine();
            // Only the first 12000 characters are sent. A 15000-character body loses its last
            // 3000.
            user.AppendLine(version.Body.Length <= MaxArticleChars
                ? version.Body
                : version.Body[..MaxArticleChars]);
        }
    }

    /// <summary>
    /// Per item, the tag ids it carries now: the model's tags on its current
    /// versions, with the edits applied over them (an added tag switched on,
    /// any other edit switching it off). One batched query each.
    /// </summary>
    public async Task<Dictionary<long, HashSet<long>>> EffectiveTagsAsync(
        IReadOnlyCollection<long> itemIds, CancellationToken cancellationToken)
    {
        var ids = itemIds.Distinct().ToList();
        // Every requested item gets an entry, even one with no tags. The indexers below cannot
        // miss, since both queries filter on the same ids.
        var effective = itemIds.Distinct().ToDictionary(id => id, _ => new HashSet<long>());
        if (ids.Count is 0) return effective;

        // Only versions not superseded count. Tags on older versions of an item are ignored.
        var raw = await db.ItemTags.AsNoTracking()
            .Where(itemTag => ids.Contains(itemTag.ItemVersion.ItemId)
                && !itemTag.ItemVersion.Superseded)
            .Select(itemTag => new { ItemId = itemTag.ItemVersion.ItemId, itemTag.TagId })
            .ToListAsync(cancellationToken);
        foreach (var row in raw) effective[row.ItemId].Add(row.TagId);

        var edits = await db.ItemTagEdits.AsNoTracking()
            .Where(edit => ids.Contains(edit.ItemId))
            .Select(edit => new { edit.ItemId, edit.TagId, edit.Action })
            .ToListAsync(cancellationToken);
        foreach (var edit in edits)
        {
            // Edits apply in the order the query returns them. Any action other than Add removes
            // the tag, even one that was never present.
            if (edit.Action is TagEditAction.Add) effective[edit.ItemId].Add(edit.TagId);
            else effective[edit.ItemId].Remove(edit.TagId);
        }
        return effective;
    }

    /// <summary>
    /// Resolves a free name against the repository the way a proposed tag is:
    /// through the aliases, followed to the merge target. Null when nothing
    /// matches.
    /// </summary>
    public async Task<Tag?> FindByNameAsync(string name, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string key = TagNames.Key(name);

        long? id = await db.TagAliases.AsNoTracking().Where(alias => alias.Key == key)
            .Select(alias => (long?)alias.TagId)
            .SingleOrDefaultAsync(cancellationToken);
        if (id is null) return null;

        // ActiveIdsAsync returns one id for one input, so Single holds.
        long active = (await ActiveIdsAsync([id.Value], cancellationToken)).Single();
        return await db.Tags.AsNoTracking().SingleOrDefaultAsync(tag => tag.Id == active, cancellationToken);
    }

    /// <summary>
    /// Only person, place and organisation are accepted, in either spelling, ignoring case and
    /// surrounding spaces. A topic or any other kind yields null, and the candidate is dropped.
    /// </summary>
    private static TagKind? ParseKind(string? kind) => kind?.Trim().ToLowerInvariant() switch
    {
        "person" => TagKind.Person,
        "place" => TagKind.Place,
        "organization" or "organisation" => TagKind.Organization,
        _ => null,
    };

    // Only a bare Wikidata item id is kept; anything else yields nothing.
    private static string? CleanWikidata(string? id)
        => id is null ? null : id.Trim().ToUpperInvariant() is { Length: > 1 and <= 20 } clean
            && clean[0] == 'Q' && clean[1..].All(char.IsAsciiDigit)
            ? clean : null;
}
