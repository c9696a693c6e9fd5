/*
 * Manages users' news threads, where each user link points at a shared thread keyed by a canonical
 * rule key, so users whose rules resolve to the same key share one open thread. Rule text is
 * parsed, its tag names are resolved to ids, and the rule is formatted back into canonical text.
 * Opening a thread reuses the open thread with that key or inserts one and enqueues a population
 * job. Updating, closing and deleting a link repoint or remove it and delete threads that no link
 * references any more, then publish live notifications. Rule text can also be proposed from the
 * tags of a story's items.
 */
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Data;
using Curator.Domain.Tags;
using Curator.Domain.Threads;
using Curator.Server.Live;
using Curator.Server.Tags;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Threads
{
    public class ThreadService(
        CuratorDbContext _db,
        TagStore _tags,
        IBackgroundJobClient _jobs,
        ILiveNotifier _live,
        ILogger<ThreadService> _logger
    )
    {
        /// <summary>
        /// Pairs the resolved rule with its canonical text, which CreateAsync also uses as the
        /// default thread name.
        /// </summary>
        public sealed record ResolvedRule(ThreadRule Rule, string Text);

        /// <summary>
        /// Parse problems and unknown tag names both surface as HTTP 400. Each included term
        /// becomes one id group, while all excluded ids go into one flat list; for example, an
        /// included term naming two tags plus an excluded term naming a third gives All [[a, b]]
        /// and None [c].
        /// </summary>
        public async Task<ResolvedRule> ResolveRuleAsync(string text, CancellationToken cancellationToken)
        {
            var terms = ThreadRuleSyntax.Parse(text, out var problem);
            if (problem != null)
                throw new HttpException(400, problem);

            var all = new List<List<long>>();
            var none = new List<long>();
            foreach (var term in terms)
            {
                var ids = new List<long>();
                foreach (var name in term.Names)
                {
                    var tag = await _tags.FindByNameAsync(name, cancellationToken) ?? throw new HttpException(400, $"Unknown tag '{name}'.");
                    ids.Add(tag.Id);
                }
                if (term.Exclude)
                    none.AddRange(ids);
                else
                    all.Add(ids);
            }

            var rule = ThreadRule.Create(all, none);
            // The overlap check runs on the created rule, so it sees the same groups and
            // exclusions that the key and the stored JSON are built from.
            if (rule.All.Any(group => group.Any(rule.None.Contains)))
                throw new HttpException(400, "A tag cannot be both included and excluded.");

            return new ResolvedRule(rule, await FormatAsync(rule, cancellationToken));
        }

        public async Task<string> FormatAsync(ThreadRule rule, CancellationToken cancellationToken)
        {
            var ids = rule.TagIds.ToList();
            var names = await _db.Tags.AsNoTracking()
                .Where(tag => ids.Contains(tag.Id))
                .ToDictionaryAsync(tag => tag.Id, tag => tag.Name, cancellationToken);
            // Ids without a tag row render as "#id" instead of failing. Names inside each included
            // group are sorted case-insensitively in the current culture, and each excluded id
            // becomes its own single-name term, placed after the included terms.
            var all = rule.All.Select(group => new RuleTerm(false, group.Select(id => names.GetValueOrDefault(id, $"#{id}")).Order(StringComparer.CurrentCultureIgnoreCase).ToList()));
            var none = rule.None.Select(id => new RuleTerm(true, new[] { names.GetValueOrDefault(id, $"#{id}") }));
            return ThreadRuleSyntax.Format(all.Concat(none));
        }

        public async Task<UserNewsThread> CreateAsync(long userId, string name, string ruleText, CancellationToken cancellationToken)
        {
            // Resolving first means invalid text throws before any thread is opened or inserted.
            var resolved = await ResolveRuleAsync(ruleText, cancellationToken);
            var thread = await OpenThreadAsync(resolved.Rule, cancellationToken);
            var link = new UserNewsThread { UserId = userId, ThreadId = thread.Id, Name = CleanName(name, resolved.Text), CreatedAt = DateTime.UtcNow };
            _db.UserThreads.Add(link);
            await _db.SaveChangesAsync(cancellationToken);
            link.Thread = thread;
            _live.Publish("threads");
            return link;
        }

        public async Task UpdateAsync(UserNewsThread link, string? name, string? ruleText, CancellationToken cancellationToken)
        {
            // The topic is read before the link can be repointed, so the notification goes to the
            // thread the link held on entry.
            var topic = await TopicAsync(link.ThreadId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(ruleText))
            {
                var resolved = await ResolveRuleAsync(ruleText, cancellationToken);
                var previous = await _db.Threads.SingleAsync(t => t.Id == link.ThreadId, cancellationToken);
                // A new thread is opened when the key changed or when the current thread is no
                // longer open, even if the key matches.
                if (resolved.Rule.Key != previous.RuleKey || previous.Status != ThreadStatus.Open)
                {
                    var thread = await OpenThreadAsync(resolved.Rule, cancellationToken);
                    var oldThreadId = link.ThreadId;
                    link.ThreadId = thread.Id;
                    link.Thread = thread;
                    // The repoint is saved before the orphan check, because that check queries the
                    // database and would still see the old ThreadId on this link.
                    await _db.SaveChangesAsync(cancellationToken);
                    await DeleteIfOrphanAsync(oldThreadId, cancellationToken);
                }
            }
            // A null name leaves the name unchanged, and a blank name keeps the current name.
            if (name != null)
                link.Name = CleanName(name, link.Name);
            await _db.SaveChangesAsync(cancellationToken);
            _live.Publish(topic, "threads");
        }

        public async Task CloseAsync(UserNewsThread link, CancellationToken cancellationToken)
        {
            var thread = await _db.Threads.SingleAsync(t => t.Id == link.ThreadId, cancellationToken);
            // Closing an already closed thread returns without publishing anything.
            if (thread.Status == ThreadStatus.Closed)
                return;
            var now = DateTime.UtcNow;
            var topic = LiveTopics.Thread(thread.PublicId);
            var shared = await _db.UserThreads.AnyAsync(other => other.ThreadId == thread.Id && other.Id != link.Id, cancellationToken);
            // When no other link uses the thread, it is closed in place and its scheduled refresh
            // is cleared.
            if (!shared)
            {
                thread.Status = ThreadStatus.Closed;
                thread.ClosedAt = now;
                thread.RefreshScheduledFor = null;
                await _db.SaveChangesAsync(cancellationToken);
                _live.Publish(topic, "threads");
                return;
            }

            // Otherwise this link gets a closed snapshot, and the shared thread stays open for the
            // other links. The transaction commits the copy, its member and claim rows, and the
            // repoint together.
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
            var copy = new NewsThread
            {
                RuleKey = thread.RuleKey,
                Rule = thread.Rule,
                Status = ThreadStatus.Closed,
                CreatedAt = thread.CreatedAt,
                LastMemberAt = thread.LastMemberAt,
                ClosedAt = now,
                MembersRevision = thread.MembersRevision,
                ClaimsRevision = thread.ClaimsRevision,
                Summary = thread.Summary,
                SummaryModel = thread.SummaryModel,
                SummaryPromptVersion = thread.SummaryPromptVersion,
                SummarizedAt = thread.SummarizedAt,
                SummaryRevision = thread.SummaryRevision
            };
            _db.Threads.Add(copy);
            // The copy is saved first so that its generated Id exists for the copied member and
            // claim rows.
            await _db.SaveChangesAsync(cancellationToken);
            var members = await _db.ThreadItems.AsNoTracking().Where(member => member.ThreadId == thread.Id).ToListAsync(cancellationToken);
            _db.ThreadItems.AddRange(members.Select(member => new NewsThreadItem
            {
                ThreadId = copy.Id,
                ItemId = member.ItemId,
                JoinedAt = member.JoinedAt
            }));
            var claims = await _db.ThreadClaims.AsNoTracking().Where(claim => claim.ThreadId == thread.Id).ToListAsync(cancellationToken);
            _db.ThreadClaims.AddRange(claims.Select(claim => new NewsThreadClaim
            {
                ThreadId = copy.Id,
                ClaimId = claim.ClaimId,
                CanonicalClaimId = claim.CanonicalClaimId,
                Model = claim.Model,
                PromptVersion = claim.PromptVersion,
                CreatedAt = claim.CreatedAt
            }));
            link.ThreadId = copy.Id;
            await _db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // The topic belongs to the original thread's public id, not the copy's.
            _live.Publish(topic, "threads");
        }

        public async Task DeleteAsync(UserNewsThread link, CancellationToken cancellationToken)
        {
            var topic = await TopicAsync(link.ThreadId, cancellationToken);
            _db.UserThreads.Remove(link);
            await _db.SaveChangesAsync(cancellationToken);
            // The orphan check runs after the removal is saved, so the deleted link no longer
            // counts as a reference.
            await DeleteIfOrphanAsync(link.ThreadId, cancellationToken);
            _live.Publish(topic, "threads");
        }

        /// <summary>
        /// SingleAsync throws when the thread row does not exist.
        /// </summary>
        private async Task<string> TopicAsync(long threadId, CancellationToken cancellationToken)
            => LiveTopics.Thread(await _db.Threads.AsNoTracking().Where(thread => thread.Id == threadId).Select(thread => thread.PublicId).SingleAsync(cancellationToken));

        public async Task<string?> ProposeAsync(long storyId, CancellationToken cancellationToken)
        {
            var itemIds = await _db.StoryItems.AsNoTracking().Where(storyItem => storyItem.StoryId == storyId).Select(storyItem => storyItem.ItemId).ToListAsync(cancellationToken);
            var effective = await _tags.EffectiveTagsAsync(itemIds, cancellationToken);
            // Counts, for each tag, how many of the story's items carry it among their effective
            // tags.
            var counts = effective.Values.SelectMany(set => set).GroupBy(id => id).ToDictionary(group => group.Key, group => group.Count());
            if (counts.Count == 0)
                return null;

            var ids = counts.Keys.ToList();
            var kinds = await _db.Tags.AsNoTracking()
                .Where(tag => ids.Contains(tag.Id) && tag.Status == TagStatus.Active)
                .ToDictionaryAsync(tag => tag.Id, tag => tag.Kind, cancellationToken);
            // A tag must appear on at least a third of the items, rounded up and never below 1;
            // for example, 7 items give ceil(2.33) = 3.
            var minimum = Math.Max(1, (int)Math.Ceiling(itemIds.Count / 3.0));

            // Only active tags of the wanted kinds qualify; the highest count wins, and ties go to
            // the smaller id.
            long? Pick(params TagKind[] wanted) => counts
                .Where(pair => kinds.TryGetValue(pair.Key, out var kind) && wanted.Contains(kind) && pair.Value >= minimum)
                .OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key)
                .Select(pair => (long?)pair.Key)
                .FirstOrDefault();

            // Up to three tags are chosen, one place, one organization, and one topic or person,
            // and each becomes its own single-id group. The result is null when none reaches the
            // minimum.
            var selected = new[] { Pick(TagKind.Place), Pick(TagKind.Organization), Pick(TagKind.Topic, TagKind.Person) }.OfType<long>().ToList();
            if (selected.Count == 0)
                return null;
            return await FormatAsync(ThreadRule.Create(selected.Select(id => new[] { id }), Array.Empty<long>()), cancellationToken);
        }

        private async Task<NewsThread> OpenThreadAsync(ThreadRule rule, CancellationToken cancellationToken)
        {
            var key = rule.Key;
            var existing = await _db.Threads.SingleOrDefaultAsync(thread => thread.RuleKey == key && thread.Status == ThreadStatus.Open, cancellationToken);
            if (existing != null)
                return existing;

            var now = DateTime.UtcNow;
            var thread = new NewsThread { RuleKey = key, Rule = rule.ToJson(), Status = ThreadStatus.Open, CreatedAt = now, LastMemberAt = now };
            _db.Threads.Add(thread);
            try
            {
                // A failed insert is handled by detaching the pending entity, so later SaveChanges
                // calls on this context do not retry it. The open thread with the same key is then
                // re-read, and SingleAsync throws if none exists.
                await _db.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException)
            {
                _db.Entry(thread).State = EntityState.Detached;
                return await _db.Threads.SingleAsync(t => t.RuleKey == key && t.Status == ThreadStatus.Open, cancellationToken);
            }
            // Only newly inserted threads are queued for population. The job gets
            // CancellationToken.None because it runs outside this request.
            _jobs.Enqueue<PopulateThreadJob>(job => job.ExecuteAsync(thread.Id, CancellationToken.None));
            _logger.LogInformation("Thread {Thread} created for rule {Rule}.", thread.PublicId, key);
            return thread;
        }

        private async Task DeleteIfOrphanAsync(long threadId, CancellationToken cancellationToken)
        {
            var shared = await _db.UserThreads.AnyAsync(link => link.ThreadId == threadId, cancellationToken);
            if (!shared)
                await _db.Threads.Where(thread => thread.Id == threadId).ExecuteDeleteAsync(cancellationToken);
        }

        private static string CleanName(string name, string fallback)
        {
            // A whitespace-only name takes the fallback without trimming it. Either way, the
            // result is cut to NameMaxLength characters.
            var clean = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
            return clean.Length <= UserNewsThread.NameMaxLength ? clean : clean[..UserNewsThread.NameMaxLength];
        }
    }
}
