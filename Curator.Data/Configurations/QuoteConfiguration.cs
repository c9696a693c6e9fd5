/*
 * Maps quotes, one per instrument per date, each tagged with the source it came from.
 */
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class QuoteConfiguration : IEntityTypeConfiguration<Quote>
{
    public void Configure(EntityTypeBuilder<Quote> builder)
    {
        // A second quote for the same instrument and date is rejected.
        builder.HasIndex(quote => new { quote.InstrumentId, quote.Date }).IsUnique();

        // Deleting an instrument cascades to its quotes, while a source referenced by quotes
        // cannot be deleted.
        builder.HasOne<Instrument>()
            .WithMany()
            .HasForeignKey(quote => quote.InstrumentId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne<Source>()
            .WithMany()
            .HasForeignKey(quote => quote.SourceId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
