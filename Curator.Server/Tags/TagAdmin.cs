using Cloud.Dralenex.Shared.Web.Exceptions;

using Curator.Data;
using Curator.Domain.Tags;
using Curator.Domain.Threads;
using Curator.Server.Threads;

using Hangfire;

using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Tags
{
    /// <summary>
    /// The curation actions on tags: creation, rename, aliases, merging and the per-item corrections.
    /// Threads and the muted tags reference their tags by id, never by name, so a rename needs
    /// nothing in either of them; on a merge, a rule's literal tag id is rewritten by hand.
    /// </summary>
    public class TagAdmin(
        CuratorDbContext _db, ThreadMembership _membership, IBackgroundJobClient _jobs, ILogger<TagAdmin> _logger)
    {
        /// <summary>
        /// Create a tag, optionally with aliases.
        /// </summary>
        public async Task<Tag> CreateAsync(
            string name, TagKind kind, IEnumerable<string> aliases, CancellationToken cancellationToken)
        {
            var tag = new Tag { Name = ValidName(name), Kind = kind, Status = TagStatus.Active, CreatedAt = DateTime.UtcNow };

            await SetAliasesAsync(tag, aliases, cancellationToken);
            // Added after the aliases pass the check, so a refused name leaves nothing tracked in
            // the context.
            _db.Tags.Add(tag);

            await _db.SaveChangesAsync(cancellationToken);

            return tag;
        }

        /// <summary>Rename a tag and/or replace its aliases.</summary>
        public async Task UpdateAsync(
            Tag tag, string? name, IEnumerable<string>? aliases, CancellationToken cancellationToken)
        {
            // A merged tag only points at its target and takes no further edits.
            if(tag.Status != TagStatus.Active)
                throw new HttpException(400, "A merged tag cannot be edited.");

            if(name != null)
                tag.Name = ValidName(name);

            // An updated set arrives without the canonical name; the name is an alias in its own right.
            await _db.Entry(tag).Collection(t => t.Aliases).LoadAsync(cancellationToken);
            // With no new set, the existing names are kept and the possibly renamed canonical name
            // is added to them.
            await SetAliasesAsync(tag, aliases ?? tag.Aliases.Select(alias => alias.Name), cancellationToken);

            await _db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Merge <paramref name="source"/> into <paramref name="target"/>: its aliases, item links, edits,
        /// muted tags and thread rule literals move across, and the source survives as an inactive tag
        /// pointing at the target.  Atomic, in one transaction.
        /// </summary>
        public async Task MergeAsync(Tag source, Tag target, CancellationToken cancellationToken)
        {
            if(source.Id == target.Id || source.Status != TagStatus.Active || target.Status != TagStatus.Active)
                throw new HttpException(400, "Both tags must be active and different.");

            var from = source.Id;
            var to = target.Id;
            // A set, so a twin that absorbs several threads is queued only once.
            var repopulate = new HashSet<long>();

            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

            // The bulk updates execute as they are issued, and commit or roll back with the transaction.
            await _db.TagAliases.Where(alias => alias.TagId == from).ExecuteUpdateAsync(
                setters => setters.SetProperty(alias => alias.TagId, to), cancellationToken);

            // An item linked under both tags keeps one link: the target's own.
            await _db.ItemTags.Where(
                itemTag => itemTag.TagId == from
                    && _db.ItemTags.Any(other => other.ItemVersionId == itemTag.ItemVersionId && other.TagId == to)).ExecuteDeleteAsync(cancellationToken);

            // Runs only after the duplicates are deleted, otherwise an item linked under both tags
            // would end up with two links to the target.
            await _db.ItemTags.Where(
                itemTag => itemTag.TagId == from).ExecuteUpdateAsync(
                setters => setters.SetProperty(itemTag => itemTag.TagId, to), cancellationToken);

            // Keyed by item rather than item version: an item with a manual edit on both tags
            // keeps the target's edit.
            await _db.ItemTagEdits.Where(
                edit => edit.TagId == from
                    && _db.ItemTagEdits.Any(other => other.ItemId == edit.ItemId && other.TagId == to)).ExecuteDeleteAsync(cancellationToken);

            await _db.ItemTagEdits.Where(
                edit => edit.TagId == from).ExecuteUpdateAsync(
                setters => setters.SetProperty(edit => edit.TagId, to), cancellationToken);

            // A user who muted both tags keeps a single mute, on the target.
            await _db.UserMutedTags.Where(
                muted => muted.TagId == from
                    && _db.UserMutedTags.Any(other => other.UserId == muted.UserId && other.TagId == to)).ExecuteDeleteAsync(cancellationToken);

            await _db.UserMutedTags.Where(
                muted => muted.TagId == from).ExecuteUpdateAsync(
                setters => setters.SetProperty(muted => muted.TagId, to), cancellationToken);

            source.Status = TagStatus.Merged;
            source.MergedIntoId = to;

            // An external id survives the merge.
            if(target.WikidataId == null && source.WikidataId != null)
                target.WikidataId = source.WikidataId;

            // Writes the source's merged status and the inherited external id inside the
            // transaction, before the threads are touched.
            await _db.SaveChangesAsync(cancellationToken);

            // A literal reference to the source's id, anywhere in a rule tree, is rewritten by hand.
            // The candidates are testable with Contains(); the rewrite itself is not, so it is done in
            // memory, and only for the threads whose rule text can hold either id at all.
            var threads = await _db.Threads.Where(
                thread => thread.Rule.Contains(from.ToString())
                    || thread.Rule.Contains(to.ToString())).ToListAsync(cancellationToken);

            foreach(var thread in threads)
            {
                var parsed = thread.GetRule();

                // Contains() on the rule text also matches an id embedded in a longer number (12
                // inside 112), so the parsed rule decides whether the thread really references
                // either tag.
                if(!parsed.TagIds.Contains(from) && !parsed.TagIds.Contains(to))
                    continue;

                var rewritten = parsed.Replace(from, to);

                thread.Rule = rewritten.ToJson();

                // An inactive thread gets no twin check and is not repopulated.
                if(thread.Status != ThreadStatus.Open)
                {
                    // An inactive thread is only re-keyed; its key must not be left naming its old definition.
                    thread.RuleKey = rewritten.Key;

                    continue;
                }

                // The twin is another active thread whose rewritten definition is now identical. A
                // rule that already held the target's id can collapse onto another thread's
                // definition after the replacement.
                var twin = await _db.Threads.SingleOrDefaultAsync(
                    other => other.Id != thread.Id && other.Status == ThreadStatus.Open
                        && other.RuleKey == rewritten.Key, cancellationToken);

                if(twin == null)
                {
                    thread.RuleKey = rewritten.Key;

                    // Saved per thread so that a later thread's twin lookup in the database sees
                    // this thread's new RuleKey rather than its old one.
                    await _db.SaveChangesAsync(cancellationToken);
                    repopulate.Add(thread.Id);

                    continue;
                }

                // The rewritten rule has a twin: this thread becomes redundant.  Followers move to the
                // twin, and a follower the twin already has keeps the twin's link.
                await _db.UserThreads.Where(
                    link => link.ThreadId == thread.Id && _db.UserThreads.Any(other => other.ThreadId == twin.Id && other.UserId == link.UserId))
                    .ExecuteDeleteAsync(cancellationToken);

                await _db.UserThreads.Where(
                    link => link.ThreadId == thread.Id)
                    .ExecuteUpdateAsync(
                        setters => setters.SetProperty(link => link.ThreadId, twin.Id), cancellationToken);

                // The followers have already been moved by the bulk update, so removing the thread
                // leaves no user link behind.
                _db.Threads.Remove(thread);
                repopulate.Add(twin.Id);
                // This thread may already have been queued as the twin of an earlier thread in
                // this loop. A removed thread must not be repopulated.
                repopulate.Remove(thread.Id);
            }

            await _db.SaveChangesAsync(cancellationToken);

            // The jobs are enqueued after this, so they read the merged state and never a
            // rolled-back one.
            await transaction.CommitAsync(cancellationToken);

            // The threads are repopulated only after the transaction above commits.
            foreach(var threadId in repopulate)
                _jobs.Enqueue<PopulateThreadJob>(job => job.ExecuteAsync(threadId, CancellationToken.None));

            _logger.LogInformation("Tag {Source} merged into {Target}; {Threads} threads to repopulate.",
                source.PublicId, target.PublicId, repopulate.Count);
        }

        /// <summary>Record a manual yes or no on a tag against an item.</summary>
        public async Task SetItemTagAsync(
            long itemId, Tag tag, TagEditAction action, string actor, CancellationToken cancellationToken)
        {
            if(tag.Status != TagStatus.Active)
                throw new HttpException(400, "A merged tag cannot be assigned.");

            var edit = await _db.ItemTagEdits.SingleOrDefaultAsync(
                entity => entity.ItemId == itemId && entity.TagId == tag.Id, cancellationToken);

            // One edit per item and tag. A repeated call overwrites the action, the actor and the
            // time.
            if(edit == null)
            {
                edit = new ItemTagEdit { ItemId = itemId, TagId = tag.Id };
                _db.ItemTagEdits.Add(edit);
            }

            edit.Action = action;
            edit.Actor = actor;
            edit.At = DateTime.UtcNow;

            await _db.SaveChangesAsync(cancellationToken);

            // The threads re-evaluate the item with the edit applied.
            await _membership.EvaluateItemsAsync([itemId], cancellationToken);
        }

        /// <summary>Replace a tag's names, refusing any that another tag already uses.</summary>
        async Task SetAliasesAsync(Tag tag, IEnumerable<string> aliases, CancellationToken cancellationToken)
        {
            // Keyed: SPORT and Sport are the same alias, and the first spelling wins.
            var wanted = new Dictionary<string, string>();

            // The canonical name is prepended, so it always wins over an alias with the same key
            // and always stays among the aliases. Blank entries are skipped. An empty list leaves
            // only the name.
            foreach(var name in aliases.Prepend(tag.Name).Where(name => !string.IsNullOrWhiteSpace(name)))
            {
                var valid = ValidName(name);

                wanted.TryAdd(TagNames.Key(valid), valid);
            }

            var keys = wanted.Keys.ToList();
            // For a new tag the id is still zero, so any existing alias with one of these keys
            // counts as taken.
            var taken = await _db.TagAliases.AsNoTracking()
                .Where(alias => keys.Contains(alias.Key) && alias.TagId != tag.Id)
                .Select(alias => alias.Name).FirstOrDefaultAsync(cancellationToken);

            if(taken != null)
                throw new HttpException(400, $"The name '{taken}' is already used by another tag: merge the tags instead.");

            // Names no longer wanted leave both the tag and the context.
            foreach(var alias in tag.Aliases.Where(alias => !wanted.ContainsKey(alias.Key)).ToList())
            {
                tag.Aliases.Remove(alias);
                _db.TagAliases.Remove(alias);
            }

            // An alias whose key already exists is kept as it is, so a spelling change alone does
            // not replace a stored alias.
            foreach(var pair in wanted.Where(pair => tag.Aliases.All(alias => alias.Key != pair.Key)))
                tag.Aliases.Add(new TagAlias { Name = pair.Value, Key = pair.Key });
        }

        /// <summary>
        /// A tag's name, trimmed and checked against the accepted characters.
        /// </summary>
        static string ValidName(string? name)
        {
            var trimmed = name?.Trim();

            if(!TagNames.IsValid(trimmed))
                throw new HttpException(400, $"'{name}' is not a valid tag name: letters, digits, spaces, inner hyphens and apostrophes only.");

            return trimmed!;
        }
    }
}
