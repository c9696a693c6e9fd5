using Curator.Data.Conventions;
using Curator.Domain.Threads;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>EF Core Fluent API configuration for <see cref="NewsThread"/> — explicit table name `thread` instead of one derived from the CLR type name; reuses <see cref="JsonColumnExtensions.IsJson"/> on the required Rule column. The (Status, LastMemberAt) composite index backs the thread listing's primary scan. The RuleKey unique index, filtered to open threads, is the idempotency backstop against two open threads for the same rule.</summary>
public class NewsThreadConfiguration : IEntityTypeConfiguration<NewsThread>
{
    /// <summary>
    /// Both the table name and the index filter use literal snake_case names, so renaming the
    /// Status column or table also means changing the filter string.
    /// </summary>
    public void Configure(EntityTypeBuilder<NewsThread> builder)
    {
        builder.ToTable("thread");

        builder.Property(thread => thread.RuleKey).IsRequired().HasMaxLength(2000);
        builder.Property(thread => thread.Rule).IsRequired().IsJson();
        builder.Property(thread => thread.Status).HasMaxLength(20);
        builder.Property(thread => thread.SummaryModel).HasMaxLength(200);
        builder.Property(thread => thread.SummaryPromptVersion).HasMaxLength(50);

        // The unique index covers only rows whose status is 'Open', so any number of non-open
        // threads may share a RuleKey, and reopening one fails while another open thread holds
        // that key.
        builder.HasIndex(thread => thread.RuleKey).IsUnique().HasFilter("\"status\" = 'Open'");
        builder.HasIndex(thread => new { thread.Status, thread.LastMemberAt });
    }
}
