using Curator.Domain.Items;
using Microsoft.EntityFrameworkCore;

namespace Curator.Data.Search;

/// <summary>
/// Keyword search over item versions: the FTS5 index item_fts, kept by AddAsync and RemoveAsync
/// and queried by SearchAsync.
/// </summary>
public static class ItemSearchIndex {
    public const string TableName = "item_fts";

    /// <summary>
    /// This is an external-content table: FTS5 keeps only the index and reads text from
    /// item_version by id. It never syncs by itself, so callers must call AddAsync and RemoveAsync.
    /// </summary>
    public const string CreateTableSql =
        "CREATE VIRTUAL TABLE item_fts USING fts5(" +
        "title, lead, body, " +
        "content='item_version', " +
        "content_rowid='id', " +
        "tokenize='unicode61 remove_diacritics 2'" +
        ");";

    /// <summary>
    /// Add a version document to the index
    /// </summary>
    public static Task AddAsync(
        CuratorDbContext db,
        ItemVersion version,
        CancellationToken cancellationToken
    ) {
        return db.Database.ExecuteSqlInterpolatedAsync(
            $"INSERT INTO item_fts(rowid, title, lead, body) VALUES ({version.Id}, {version.Title}, {version.Lead}, {version.Body})",
            cancellationToken
        );
    }

    /// <summary>
    /// Remove a version document from the index
    /// </summary>
    public static Task RemoveAsync(
        CuratorDbContext db,
        ItemVersion version,
        CancellationToken cancellationToken
    ) {
        // The FTS5 'delete' command needs exactly the values that were indexed. Call this before
        // the version's text changes, or stale tokens remain.
        return db.Database.ExecuteSqlInterpolatedAsync(
            $"INSERT INTO item_fts(item_fts, rowid, title, lead, body) VALUES ('delete', {version.Id}, {version.Title}, {version.Lead}, {version.Body})",
            cancellationToken
        );
    }

    /// <summary>
    /// Search for item_versions matching the text.
    ///
    /// The query is sanitised into quoted terms, so syntax errors in the query do not matter.
    /// </summary>
    public static async Task<IReadOnlyList<long>> SearchAsync(
        CuratorDbContext db,
        string text,
        int limit,
        CancellationToken cancellationToken
    ) {
        // Example: foo "bar becomes "foo"* "bar"*, which are quoted prefix terms that must all
        // match.
        var terms = text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(term => term.Replace("\"", ""))
            .Where(term => term.Length > 0)
            .Select(term => "\"" + term + "\"*")
            .ToList();

        // Input that is only whitespace or quotes returns no results without running a query.
        if (terms.Count == 0) {
            return Array.Empty<long>();
        }

        var query = string.Join(" ", terms);

        return await db.Database
            .SqlQuery<long>(
                $"SELECT rowid AS \"Value\" FROM item_fts WHERE item_fts MATCH {query} ORDER BY rank LIMIT {limit}"
            )
            .ToListAsync(cancellationToken);
    }
}
