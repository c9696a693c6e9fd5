using Curator.Data;
using Curator.Data.Search;
using Curator.Domain.Items;
using Curator.Domain.Sources;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Curator.Tests;

public class DatabaseTests : IDisposable {
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh file name and starts on
    /// an empty database.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"curator-{Guid.NewGuid():N}.db");

    private CuratorDbContext NewContext() {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> {
                ["ConnectionStrings:DataBase"] = $"Filename={_path}",
            })
            .Build();
        return new CuratorDbContext(configuration);
    }

    public void Dispose() {
        // Pooled connections keep the file open, so the pools are cleared before File.Delete
        // removes it.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public async Task FreshDatabaseMigratesAndIndexesVersionWithoutOptionalText() {
        await using var db = NewContext();
        await db.Database.MigrateAsync();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());

        var source = new Source { Key = "test", Kind = SourceKind.News, Fetcher = "rss", Config = "{}" };
        var item = new Item { Source = source, ExternalId = "a-1", Url = "http://localhost/a-1" };
        var version = new ItemVersion {
            Item = item,
            Title = "Harbour bridge reopens",
            ContentHash = new string('0', ItemVersion.ContentHashLength),
            Status = ItemVersionStatus.Pending,
        };
        db.ItemVersions.Add(version);
        await db.SaveChangesAsync();
        // Indexing comes after SaveChangesAsync so that version.Id is set; the search below
        // expects that Id.
        await ItemSearchIndex.AddAsync(db, version, CancellationToken.None);

        // A second context has none of the first one's tracked entities, so the nulls checked here
        // come from the stored row.
        await using var reader = NewContext();
        var stored = await reader.ItemVersions.SingleAsync();
        Assert.Null(stored.Lead);
        Assert.Null(stored.Body);
        Assert.Null(stored.Language);
        Assert.Equal([version.Id], await ItemSearchIndex.SearchAsync(reader, "bridge", 10, CancellationToken.None));
    }

    [Fact]
    public async Task MigratedColumnsAgreeWithTheModel() {
        await using var db = NewContext();
        await db.Database.MigrateAsync();
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        await connection.OpenAsync();
        var problems = new List<string>();
        foreach (var entity in db.Model.GetEntityTypes()) {
            var table = entity.GetTableName()!;
            var columns = new Dictionary<string, bool>();
            await using (var command = connection.CreateCommand()) {
                command.CommandText = "SELECT name, \"notnull\" FROM pragma_table_info($table)";
                command.Parameters.AddWithValue("$table", table);
                await using var rows = await command.ExecuteReaderAsync();
                while (await rows.ReadAsync()) {
                    columns[rows.GetString(0)] = rows.GetInt64(1) == 0;
                }
            }
            if (columns.Count == 0) {
                problems.Add($"{table}: missing");
                continue;
            }
            var store = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(table);
            foreach (var property in entity.GetProperties()) {
                var column = property.GetColumnName(store)!;
                if (!columns.TryGetValue(column, out var nullable)) {
                    problems.Add($"{table}.{column}: missing");
                } else if (nullable != property.IsColumnNullable(store)) {
                    problems.Add($"{table}.{column}: nullable {nullable} in the database");
                }
            }
        }
        // Every mismatch is collected before asserting, so one run reports all of them together.
        Assert.Empty(problems);
    }
}
