/*
 * Exposes three read-only MCP tools over the Curator database: list the tables, describe one
 * table, and run a single query. Each tool first logs the call with the caller's name, then hands
 * the work to the injected ReadOnlyDatabase through Run. Run turns argument, timeout and SQLite
 * errors into McpException, so the client gets the message back as a tool error. The Instructions
 * text gives clients the schema conventions they need before they write queries.
 */
using System.ComponentModel;
using System.Security.Claims;

using Cloud.Dralenex.Shared.Web.Services;

using Microsoft.AspNetCore.Http;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Curator.Server.Mcp;

/// <summary>
/// Read-only access to the Curator database for AI tools.
/// </summary>
[McpServerToolType]
public class DatabaseTools(
	ReadOnlyDatabase _database,
	IHttpContextAccessor _httpContext,
	ILogger<DatabaseTools> _logger)
{
	/// <summary>
	/// Nothing checks this text against the schema, so it must be kept in step by hand when tables,
	/// enums or storage conventions change.
	/// </summary>
	public const String Instructions =
		"""
		Read-only access to Curator's SQLite database (curator.db). Curator is a self-hosted news and market
		aggregator: items (articles) and their versions are clustered into stories, statements are extracted
		from item versions and consolidated into claims; instruments get daily quotes from market sources.

		Conventions:
		- Tables and columns are snake_case, tables singular (story, story_item, item_version, claim, ...).
		- Every table has an INTEGER rowid "id" (internal) and a TEXT "public_id" (GUID, used by the API).
		- Times are UTC, stored as ISO-8601 TEXT; dates (quote.date) as yyyy-MM-dd.
		- Enums are stored by name ('Active', 'Merged', 'Pending', 'Enriched', ...).
		- JSON columns are TEXT (use json_extract). Vectors are float32 BLOBs and are shown as size only.
		- quote prices are decimals stored as TEXT.
		- item_fts is an FTS5 index over current item versions (use MATCH).
		- story_history and claim_history are append-only audit logs; manual_merge records every manual
		  merge made by an administrator, with similarity and settings at merge time, to investigate
		  clustering misses.
		- Settings flagged is_secret hold encrypted values; api_key holds only hashes.
		- Tags: tag (kind Person/Place/Organization/Topic; topics are a closed vocabulary; status Merged
		  with merged_into_id), tag_alias (unique "key" = lowercase name without diacritics), item_tag
		  (tags extracted for an item version; only current versions count), item_tag_edit (manual
		  Add/Remove per item, applied over the extracted tags).
		- Threads: thread is a container defined by a tag rule (rule JSON {"all":[[tag ids OR]...],
		  "none":[tag ids]}, AND between groups), shared by users with the same rule while Open; Closed
		  threads are read-only. thread_item = member items, thread_claim = story claims supported by the
		  members (canonical_claim_id groups duplicates across stories), user_thread = a user's link and name.

		Start with list_tables and describe_table; query accepts one SELECT/WITH statement at a time.
		""";

	/// <summary>
	/// The Description text and the ReadOnly, Idempotent and OpenWorld flags are published to MCP
	/// clients as the tool's metadata. They are hints only and restrict nothing here.
	/// </summary>
	[Description("Lists every table and view of the Curator database with its row count.")]
	[McpServerTool(Name = "list_tables", Title = "List tables",
		ReadOnly = true, Idempotent = true, OpenWorld = false)]
	public async Task<IReadOnlyList<TableInfo>> ListTables(CancellationToken cancellationToken)
	{
		// Logging happens before the call, so rejected and failing calls are recorded too. The
		// argument is null because this tool takes none.
		this.Log("list_tables", null);
		return await Run(() => _database.ListTablesAsync(cancellationToken));
	}

	[Description("Describes a table or view: columns (type, nullability, default, primary key), foreign keys, indexes and the CREATE statement.")]
	[McpServerTool(Name = "describe_table", Title = "Describe table",
		ReadOnly = true, Idempotent = true, OpenWorld = false)]
	public async Task<TableDescription> DescribeTable(
		[Description("Table or view name, as returned by list_tables (e.g. story, item_version).")] String table,
		CancellationToken cancellationToken)
	{
		// The table name is logged and forwarded unchanged. Any validation of it is left to
		// DescribeTableAsync.
		this.Log("describe_table", table);
		return await Run(() => _database.DescribeTableAsync(table, cancellationToken));
	}

	/// <summary>
	/// The limits and rejections this text promises are enforced by QueryAsync, not here. maxRows
	/// and maxCellLength are passed through exactly as the client sent them.
	/// </summary>
	[Description(
		"Runs one read-only SQL statement (SELECT, WITH, EXPLAIN or VALUES) on the Curator SQLite database and " +
		"returns columns and rows. BLOBs are returned as '<blob N bytes>', long texts are truncated. Write " +
		"statements, PRAGMA, ATTACH and multiple statements are rejected; the connection itself is read-only.")]
	[McpServerTool(Name = "query", Title = "Run a read-only query",
		ReadOnly = true, Idempotent = true, OpenWorld = false)]
	public async Task<QueryResult> Query(
		[Description("A single SQLite SELECT/WITH/EXPLAIN/VALUES statement.")]
		String sql,
		[Description("Maximum rows to return (default 200, at most 2000). The result says whether rows were cut.")]
		Int32 maxRows = 200,
		[Description("Maximum characters per text cell (default 2000).")]
		Int32 maxCellLength = 2000,
		CancellationToken cancellationToken = default)
	{
		// The full SQL text is logged at Information level, together with the caller, for every
		// query.
		this.Log("query", sql);
		return await Run(() => _database.QueryAsync(sql, maxRows, maxCellLength, cancellationToken));
	}

	/// <summary>
	/// Only the three listed exception families are wrapped. Subclasses also match, because the
	/// filter uses "is"; for example, an ArgumentNullException becomes an McpException carrying its
	/// message. Any other exception propagates unchanged, and the original is kept as the inner
	/// exception.
	/// </summary>
	private static async Task<T> Run<T>(Func<Task<T>> action)
	{
		try
		{
			return await action();
		}
		catch (Exception exception) when (exception is ArgumentException or TimeoutException or Microsoft.Data.Sqlite.SqliteException)
		{
			throw new McpException(exception.Message, exception);
		}
	}

	/// <summary>
	/// The caller is the "name" claim of the current HTTP user. When there is no HttpContext or no
	/// such claim, "?" is logged instead.
	/// </summary>
	private void Log(String tool, String? argument) =>
		_logger.LogInformation("MCP {Tool} by API key {Key}: {Argument}", tool, _httpContext.HttpContext?.User.FindFirstValue("name") ?? "?", argument);
}
