/*
 * Serves MCP tools with read access to the app's SQLite database: a list of tables and views with
 * row counts, one table's schema, and ad-hoc queries. Each public method opens its own connection
 * from a connection string forced to Mode=ReadOnly and disposes it when done. QueryAsync first
 * passes the SQL through SingleStatement, which accepts one statement whose first word is SELECT,
 * WITH, EXPLAIN or VALUES. It then reads at most maxRows rows within a 30-second limit, shortening
 * long text cells and replacing blobs with their size.
 */
using System.Data;
using Curator.Data;
using Microsoft.Data.Sqlite;

namespace Curator.Server.Mcp;

/// <summary>A table or view with its row count.</summary>
public record TableInfo(string Name, string Type, long Rows);

/// <summary>A column of a table: its declared type, nullability, default and place in the primary key (0 = none).</summary>
public record ColumnInfo(string Name, string Type, bool Nullable, string? Default, int PrimaryKey);

/// <summary>A foreign key: the column, the table and column it references, and its delete rule.</summary>
public record ForeignKeyInfo(string Column, string Table, string ToColumn, string OnDelete);

/// <summary>
/// Read-only access to the app's SQLite database for the MCP tools: every call opens its own
/// connection with Mode=ReadOnly, so no statement can write.
/// </summary>
public class ReadOnlyDatabase(IConfiguration configuration)
{
	/// <summary>
	/// Upper bound on rows per query whatever the caller asks; a maxRows of 5000 becomes 2000.
	/// </summary>
	public const int MaxRows = 2000;
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
	private static readonly string[] Allowed = ["SELECT", "WITH", "EXPLAIN", "VALUES"];

	/// <summary>
	/// Built once; setting Mode overrides any mode in the configured connection string.
	/// </summary>
	private readonly string _connectionString = new SqliteConnectionStringBuilder(CuratorDbContext.ResolveConnectionString(configuration))
	{
		Mode = SqliteOpenMode.ReadOnly
	}.ToString();

	public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync(cancellationToken);
		var tables = new List<(string Name, string Type)>();
		// The inner block disposes the name reader before the count commands run on the same
		// connection.
		await using (var command = connection.CreateCommand())
		{
			// Names starting with sqlite_ are SQLite's own internal tables.
			command.CommandText = "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%' ORDER BY name";
			await using var reader = await command.ExecuteReaderAsync(cancellationToken);
			while (await reader.ReadAsync(cancellationToken))
				tables.Add((reader.GetString(0), reader.GetString(1)));
		}

		var result = new List<TableInfo>();
		foreach (var (name, type) in tables)
		{
			await using var count = connection.CreateCommand();
			// A table name cannot be a parameter in FROM, so it is quoted into the text instead.
			count.CommandText = $"SELECT COUNT(*) FROM {Quote(name)}";
			result.Add(new TableInfo(name, type, Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken))));
		}
		return result;
	}

	public async Task<TableDescription> DescribeTableAsync(string table, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync(cancellationToken);
		// sqlite_master has no row for an unknown name, so the scalar is null and the method
		// throws ArgumentException.
		var sql = (string?)await ScalarAsync(connection, "SELECT sql FROM sqlite_master WHERE type IN ('table', 'view') AND name = $name", table, cancellationToken)
			?? throw new ArgumentException($"Unknown table or view '{table}'.", nameof(table));

		// notnull 0 means Nullable is true; pk is the column's 1-based position in the primary
		// key, or 0.
		var columns = await RowsAsync(connection, "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info($name)", table,
			row => new ColumnInfo(row.GetString(0), row.GetString(1), row.GetInt64(2) == 0, row.IsDBNull(3) ? null : row.GetString(3), row.GetInt32(4)), cancellationToken);
		// to is NULL when the key points at the parent's primary key implicitly, and is stored as
		// "".
		var foreignKeys = await RowsAsync(connection, "SELECT \"from\", \"table\", \"to\", on_delete FROM pragma_foreign_key_list($name)", table,
			row => new ForeignKeyInfo(row.GetString(0), row.GetString(1), row.IsDBNull(2) ? "" : row.GetString(2), row.GetString(3)), cancellationToken);
		// Each index's columns are joined into one string, e.g. "feed_id, published"; unique 1
		// means a unique index.
		var indexes = await RowsAsync(connection,
			"SELECT l.name, l.\"unique\", (SELECT group_concat(i.name, ', ') FROM pragma_index_info(l.name) i) FROM pragma_index_list($name) l ORDER BY l.name", table,
			row => new IndexInfo(row.GetString(0), row.GetInt64(1) == 1, row.IsDBNull(2) ? "" : row.GetString(2)), cancellationToken);
		return new TableDescription(table, sql, columns, foreignKeys, indexes);
	}

	public async Task<QueryResult> QueryAsync(string sql, int maxRows, int maxCellLength, CancellationToken cancellationToken)
	{
		if (maxRows < 1)
			throw new ArgumentException("maxRows must be at least 1.", nameof(maxRows));
		if (maxCellLength < 1)
			throw new ArgumentException("maxCellLength must be at least 1.", nameof(maxCellLength));
		maxRows = Math.Min(maxRows, MaxRows);
		sql = SingleStatement(sql);

		// The linked token ends the query on either the caller's cancellation or the timeout.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(Timeout);
		try
		{
			await using var connection = await OpenAsync(timeout.Token);
			await using var command = connection.CreateCommand();
			command.CommandText = sql;
			await using var reader = await command.ExecuteReaderAsync(timeout.Token);
			var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
			var rows = new List<object?[]>();
			var truncated = false;
			while (await reader.ReadAsync(timeout.Token))
			{
				// One row past the limit is read just to learn that more exist. With maxRows 2, a
				// third successful read sets truncated and stops at 2 rows.
				if (rows.Count == maxRows)
				{
					truncated = true;
					break;
				}
				var row = new object?[reader.FieldCount];
				// With maxCellLength 3, "abcdef" becomes "abc…". Non-text values pass through
				// unchanged.
				for (var i = 0; i < row.Length; i++)
					row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i) switch
					{
						byte[] blob => $"<blob {blob.Length} bytes>",
						string text when text.Length > maxCellLength => text[..maxCellLength] + "…",
						var value => value
					};
				rows.Add(row);
			}
			return new QueryResult(columns, rows, rows.Count, truncated);
		}
		catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
		{
			// Only a cancellation caused by the timeout becomes a TimeoutException; a caller's own
			// cancellation propagates as OperationCanceledException.
			throw new TimeoutException($"The query ran longer than {Timeout.TotalSeconds:0} seconds.");
		}
	}

	/// <summary>
	/// Checks that the text is one statement starting with an allowed keyword and returns it
	/// without its trailing semicolon. Quoted text and comments are skipped while looking for a
	/// second statement.
	/// </summary>
	private static string SingleStatement(string sql)
	{
		if (string.IsNullOrWhiteSpace(sql))
			throw new ArgumentException("The query is empty.", nameof(sql));

		// end holds the index of the first ';' found outside quotes and comments.
		var end = -1;
		for (var i = 0; i < sql.Length; i++)
		{
			var c = sql[i];
			if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
				i = IndexOrEnd(sql, "\n", i);
			else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
				i = IndexOrEnd(sql, "*/", i + 2) + 1;
			else if (char.IsWhiteSpace(c))
				continue;
			else if (end >= 0)
				throw new ArgumentException("Only one statement is allowed.", nameof(sql));
			else if (c is '\'' or '"' or '`')
				i = IndexOrEnd(sql, c.ToString(), i + 1);
			else if (c == '[')
				i = IndexOrEnd(sql, "]", i + 1);
			else if (c == ';')
				end = i;
		}

		// Comments are not stripped here, so text that starts with a comment yields an empty
		// keyword and is rejected. "SELECT 1; -- note" passes, while "SELECT 1;;" and "SELECT 1;
		// SELECT 2" throw on the character after the first ';'.
		var statement = (end >= 0 ? sql[..end] : sql).Trim();
		// Only the leading letters count, so "select*" gives SELECT.
		var keyword = new string(statement.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
		if (!Allowed.Contains(keyword))
			throw new ArgumentException("Only SELECT, WITH, EXPLAIN and VALUES statements are allowed.", nameof(sql));
		return statement;
	}

	private static int IndexOrEnd(string text, string value, int start)
	{
		var index = text.IndexOf(value, start, StringComparison.Ordinal);
		return index < 0 ? text.Length : index;
	}

	/// <summary>
	/// Embedded double quotes are doubled, so a name like a"b becomes "a""b".
	/// </summary>
	private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

	/// <summary>
	/// The caller owns the returned open connection and must dispose it.
	/// </summary>
	private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
	{
		var connection = new SqliteConnection(_connectionString);
		await connection.OpenAsync(cancellationToken);
		return connection;
	}

	/// <summary>
	/// The name is bound as $name, so any table string is compared as a value, not as SQL.
	/// </summary>
	private static async Task<object?> ScalarAsync(SqliteConnection connection, string sql, string name, CancellationToken cancellationToken)
	{
		await using var command = connection.CreateCommand();
		command.CommandText = sql;
		command.Parameters.AddWithValue("$name", name);
		return await command.ExecuteScalarAsync(cancellationToken);
	}

	private static async Task<List<T>> RowsAsync<T>(SqliteConnection connection, string sql, string name, Func<IDataRecord, T> map, CancellationToken cancellationToken)
	{
		await using var command = connection.CreateCommand();
		command.CommandText = sql;
		command.Parameters.AddWithValue("$name", name);
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		var rows = new List<T>();
		while (await reader.ReadAsync(cancellationToken))
			rows.Add(map(reader));
		return rows;
	}
}
