using Curator.Data.Conventions;
using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="ClaimHistory"/> — reuses <see cref="JsonColumnExtensions.IsJson"/> on the Details column, same as <see cref="StoryHistoryConfiguration"/>; the ClaimId index backs per-claim history queries, and history rows are removed together with their claim.</summary>
public class ClaimHistoryConfiguration : IEntityTypeConfiguration<ClaimHistory>
{
    /// <summary>
    /// Mirrors story history: rows cascade with their claim, and Details is stored through the
    /// shared JSON column convention.
    /// </summary>
    public void Configure(EntityTypeBuilder<ClaimHistory> builder)
    {
        builder.Property(history => history.Action).IsRequired().HasMaxLength(30);

        builder.Property(history => history.Details).IsJson();

        builder.HasIndex(history => history.ClaimId);

        builder.HasOne<Claim>().WithMany().HasForeignKey(history => history.ClaimId).OnDelete(DeleteBehavior.Cascade);
    }
}
