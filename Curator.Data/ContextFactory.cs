/*
 * Gives EF Core design-time tools a CuratorDbContext built from an in-memory configuration holding
 * only a SQLite in-memory connection string, so no app settings are read.
 */
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace Curator.Data;

public class ContextFactory : IDesignTimeDbContextFactory<CuratorDbContext> {
    public CuratorDbContext CreateDbContext(string[] args) {
        var builder = new ConfigurationBuilder();
        builder.AddInMemoryCollection(new Dictionary<string, string?> {
            { "ConnectionStrings:DataBase", "Filename=:memory:" },
        });

        return new CuratorDbContext(builder.Build());
    }
}
