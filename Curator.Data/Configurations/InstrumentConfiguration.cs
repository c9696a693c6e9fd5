/*
 * Maps the Instrument entity for Entity Framework Core: symbol, name and currency are required and
 * capped by length constants on Instrument, and the kind column is capped at 20 characters.
 */
using Curator.Domain.Market;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class InstrumentConfiguration : IEntityTypeConfiguration<Instrument>
{
    public void Configure(EntityTypeBuilder<Instrument> builder)
    {
        builder.Property(instrument => instrument.Symbol).IsRequired().HasMaxLength(Instrument.SymbolMaxLength);
        // Symbol is unique across all instruments, whatever their kind or currency.
        builder.HasIndex(instrument => instrument.Symbol).IsUnique();
        builder.Property(instrument => instrument.Name).IsRequired().HasMaxLength(Instrument.NameMaxLength);
        // Kind has no IsRequired call, so whether it may be null follows the property's own type.
        builder.Property(instrument => instrument.Kind).HasMaxLength(20);
        builder.Property(instrument => instrument.Currency).IsRequired().HasMaxLength(Instrument.CurrencyMaxLength);
    }
}
