/*
 * Defines the single EF Core context through which the app reads and writes its tables, with one
 * DbSet per entity. The connection string is resolved only when EF configures options. It is read
 * from ConnectionStrings:DataBase and must be a Filename= SQLite string, and any {appDataPath}
 * token in it is replaced, creating that folder if needed. Conventions then store enums as text,
 * pass DateTime values through UtcDateTimeConverter and add EntityConventions. The entity mappings
 * come from configuration classes in this assembly.
 */
using System.Reflection;
using Curator.Data.Conventions;
using Curator.Domain.Items;
using Curator.Domain.Market;
using Curator.Domain.Settings;
using Curator.Domain.Sources;
using Curator.Domain.Stories;
using Curator.Domain.Tags;
using Curator.Domain.Threads;
using Curator.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Curator.Data;

/// <summary>
/// The EF Core database context for the whole app, backed by SQLite.
/// </summary>
public class CuratorDbContext : DbContext {
    /// <summary>
    /// Kept only so OnConfiguring can read the connection string; the constructor does no
    /// validation, so a missing or bad string surfaces on first database use.
    /// </summary>
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Each DbSet starts as null! only to quiet nullable warnings; EF Core assigns the sets when
    /// the context is constructed.
    /// </summary>
    public DbSet<User> Users { get; set; } = null!;

    public DbSet<UserPreference> UserPreferences { get; set; } = null!;

    public DbSet<Setting> Settings { get; set; } = null!;

    public DbSet<Source> Sources { get; set; } = null!;

    public DbSet<ApiKey> ApiKeys { get; set; } = null!;

    public DbSet<Item> Items { get; set; } = null!;

    public DbSet<ItemVersion> ItemVersions { get; set; } = null!;

    public DbSet<ItemEmbedding> ItemEmbeddings { get; set; } = null!;

    public DbSet<Story> Stories { get; set; } = null!;

    public DbSet<StoryItem> StoryItems { get; set; } = null!;

    public DbSet<StoryHistory> StoryHistory { get; set; } = null!;

    public DbSet<ManualMerge> ManualMerges { get; set; } = null!;

    public DbSet<Statement> Statements { get; set; } = null!;

    public DbSet<Claim> Claims { get; set; } = null!;

    public DbSet<ClaimStatement> ClaimStatements { get; set; } = null!;

    public DbSet<ClaimRelation> ClaimRelations { get; set; } = null!;

    public DbSet<ClaimHistory> ClaimHistory { get; set; } = null!;

    public DbSet<UserStory> UserStories { get; set; } = null!;

    public DbSet<Instrument> Instruments { get; set; } = null!;

    public DbSet<InstrumentSource> InstrumentSources { get; set; } = null!;

    public DbSet<Quote> Quotes { get; set; } = null!;

    public DbSet<UserInstrument> UserInstruments { get; set; } = null!;

    public DbSet<MarketTask> MarketTasks { get; set; } = null!;

    public DbSet<SourceState> SourceStates { get; set; } = null!;

    public DbSet<Tag> Tags { get; set; } = null!;

    public DbSet<TagAlias> TagAliases { get; set; } = null!;

    public DbSet<ItemTag> ItemTags { get; set; } = null!;

    public DbSet<ItemTagEdit> ItemTagEdits { get; set; } = null!;

    public DbSet<UserMutedTag> UserMutedTags { get; set; } = null!;

    public DbSet<NewsThread> Threads { get; set; } = null!;

    public DbSet<NewsThreadItem> ThreadItems { get; set; } = null!;

    public DbSet<NewsThreadClaim> ThreadClaims { get; set; } = null!;

    public DbSet<UserNewsThread> UserThreads { get; set; } = null!;

    public CuratorDbContext(IConfiguration configuration) {
        _configuration = configuration;
    }

    /// <summary>
    /// Curator's machine-wide folder (<c>%ProgramData%\Curator</c>). The {appDataPath} token in the
    /// connection string resolves to this path, which is created on demand.
    /// </summary>
    public static string AppDataPath { get {
        // Recomputed on every access and not cached; the folder is not created here, only by
        // ResolveAppDataPath.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Curator"
        );
    } }

    /// <summary>
    /// Point the DB and other app-data files at <see cref="AppDataPath"/>.
    ///
    /// Used with {appDataPath}.
    /// </summary>
    public static string ResolveAppDataPath(string value) {
        // Strings without the token, such as the design-time Filename=:memory:, come back
        // unchanged and no folder is created.
        if (!value.Contains("{appDataPath}")) {
            return value;
        }

        // The folder must exist before SQLite can open a file inside it; CreateDirectory does
        // nothing if it already exists.
        Directory.CreateDirectory(AppDataPath);
        // Every occurrence is replaced as plain text, e.g. Filename={appDataPath}/curator.db
        // becomes AppDataPath followed by /curator.db.
        return value.Replace("{appDataPath}", AppDataPath);
    }

    /// <summary>
    /// Resolve Curator's database connection string from configuration
    /// (<c>ConnectionStrings:DataBase</c>). Only SQLite connection strings
    /// are supported.
    /// </summary>
    /// <returns>The connection string, with {appDataPath} resolved</returns>
    public static string ResolveConnectionString(IConfiguration configuration) {
        // A null result means the ConnectionStrings:DataBase key is absent, which throws here.
        var connectionString = configuration.GetConnectionString("DataBase")
            ?? throw new InvalidOperationException(
                "Missing 'DataBase' connection string."
            );

        // The prefix check ignores case, so filename=a.db passes, while other SQLite forms such as
        // Data Source=a.db are rejected.
        if (!connectionString.StartsWith("Filename", StringComparison.InvariantCultureIgnoreCase)) {
            throw new InvalidOperationException(
                "Curator only supports SQLite ('Filename=...' connection strings)."
            );
        }

        return ResolveAppDataPath(connectionString);
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
        optionsBuilder
            .UseSqlite(ResolveConnectionString(_configuration))
            .AddInterceptors(SqlitePragmaInterceptor.Instance);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder) {
        // Enum columns hold member names, so renaming a member leaves existing rows holding a name
        // that no longer maps.
        configurationBuilder.Properties<Enum>().HaveConversion<string>();

        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();

        // The factory is called while the model is built, giving EntityConventions a fresh
        // instance for that build.
        configurationBuilder.Conventions.Add(_ => new EntityConventions());
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder) {
        // Applies every IEntityTypeConfiguration in the Curator.Data assembly, so a new mapping
        // class takes effect without being registered here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(CuratorDbContext).Assembly);
    }
}
