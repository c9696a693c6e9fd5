/*
 * Maps per-source state, with at most one row per source.
 */
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class SourceStateConfiguration : IEntityTypeConfiguration<SourceState>
{
    public void Configure(EntityTypeBuilder<SourceState> builder)
    {
        // A unique SourceId makes this a one-to-one companion of Source, and deleting the source
        // also deletes its state row.
        builder.HasIndex(state => state.SourceId).IsUnique();
        builder.Property(state => state.LastError).HasMaxLength(2000);

        builder.HasOne<Source>()
            .WithMany()
            .HasForeignKey(state => state.SourceId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
