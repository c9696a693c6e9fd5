/*
 * Maps market tasks, which are per-instrument, per-source records carrying a provider symbol,
 * status, failure reason and error text. Both relations are declared without navigation properties
 * and only add foreign keys.
 */
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class MarketTaskConfiguration : IEntityTypeConfiguration<MarketTask>
{
    public void Configure(EntityTypeBuilder<MarketTask> builder)
    {
        builder.Property(task => task.ProviderSymbol).IsRequired().HasMaxLength(100);
        builder.Property(task => task.Status).HasMaxLength(20);
        builder.Property(task => task.FailureReason).HasMaxLength(30);
        builder.Property(task => task.Error).HasMaxLength(2000);

        // These composite indexes serve two lookups: a source's tasks by issue time, and an
        // instrument's tasks by status.
        builder.HasIndex(task => new { task.SourceId, task.IssuedAt });
        builder.HasIndex(task => new { task.InstrumentId, task.Status });

        // Deleting an instrument deletes its tasks, but a source that still has tasks cannot be
        // deleted.
        builder.HasOne<Instrument>()
            .WithMany()
            .HasForeignKey(task => task.InstrumentId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne<Source>()
            .WithMany()
            .HasForeignKey(task => task.SourceId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
