using Curator.Data.Conventions;
using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="StoryHistory"/> — reuses <see cref="JsonColumnExtensions.IsJson"/> on the Details column; the StoryId index backs the per-story history queries, and history rows are removed together with their story.</summary>
public class StoryHistoryConfiguration : IEntityTypeConfiguration<StoryHistory>
{
    /// <summary>
    /// Cascade here means deleting a story also deletes its history rows, unlike merge records,
    /// which block the delete.
    /// </summary>
    public void Configure(EntityTypeBuilder<StoryHistory> builder)
    {
        // Action is required and capped at 30 characters; a longer action name fails on providers
        // that enforce the length.
        builder.Property(history => history.Action).IsRequired().HasMaxLength(30);
        builder.Property(history => history.Actor).HasMaxLength(200);
        builder.Property(history => history.Details).IsJson();
        builder.HasIndex(history => history.StoryId);

        // Plain reference-only FK (no declared navigation property), DeleteBehavior.Cascade.
        builder.HasOne<Story>().WithMany().HasForeignKey(history => history.StoryId).OnDelete(DeleteBehavior.Cascade);
    }
}
