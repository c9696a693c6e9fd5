/*
 * Maps the link between an instrument and a source, storing the symbol that source uses for the
 * instrument and an optional flag reason. Each instrument has at most one mapping per source.
 */
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class InstrumentSourceConfiguration : IEntityTypeConfiguration<InstrumentSource>
{
    public void Configure(EntityTypeBuilder<InstrumentSource> builder)
    {
        builder.Property(mapping => mapping.ProviderSymbol).IsRequired().HasMaxLength(InstrumentSource.ProviderSymbolMaxLength);
        builder.Property(mapping => mapping.FlagReason).HasMaxLength(500);

        // Inserting a second mapping for the same instrument and source pair fails.
        builder.HasIndex(mapping => new { mapping.InstrumentId, mapping.SourceId }).IsUnique();
        // Separate index on SourceId, because the composite index leads with InstrumentId and
        // cannot serve lookups by source alone.
        builder.HasIndex(mapping => mapping.SourceId);

        builder.HasOne(mapping => mapping.Instrument)
            .WithMany(instrument => instrument.Sources)
            .HasForeignKey(mapping => mapping.InstrumentId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict: a source that still has mappings cannot be deleted, while deleting an
        // instrument removes its mappings by cascade.
        builder.HasOne<Source>(mapping => mapping.Source)
            .WithMany()
            .HasForeignKey(mapping => mapping.SourceId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
