namespace Curator.Server.Mcp;

/// <summary>
/// Index metadata for a database table.
/// </summary>
/// <param name="Name">The index name.</param>
/// <param name="Unique">Indicates whether the index enforces unique values.</param>
/// <param name="Columns">Comma-separated list of indexed columns.</param>
public record IndexInfo(string Name, bool Unique, string Columns);

/// <summary>
/// Table metadata including SQL schema, columns, relationships, and indexes.
/// </summary>
/// <param name="Name">The table name.</param>
/// <param name="Sql">The SQL definition for the table.</param>
/// <param name="Columns">All columns in the table.</param>
/// <param name="ForeignKeys">Foreign key relationships for the table.</param>
/// <param name="Indexes">Indexes defined on the table.</param>
public record TableDescription(
    string Name,
    string Sql,
    IReadOnlyList<ColumnInfo> Columns,
    IReadOnlyList<ForeignKeyInfo> ForeignKeys,
    IReadOnlyList<IndexInfo> Indexes);

/// <summary>
/// Result set from a read-only SQL query.
/// </summary>
/// <param name="Columns">The returned column names.</param>
/// <param name="Rows">The loaded rows.</param>
/// <param name="RowCount">The number of rows loaded.</param>
/// <param name="Truncated">Indicates whether rows were capped by the row limit.</param>
public record QueryResult(IReadOnlyList<string> Columns, IReadOnlyList<object?[]> Rows, int RowCount, bool Truncated);
