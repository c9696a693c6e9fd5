/*
 * Maps a user following an instrument, at most once per user and instrument pair.
 */
using Curator.Domain.Market;
using Curator.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class UserInstrumentConfiguration : IEntityTypeConfiguration<UserInstrument>
{
    public void Configure(EntityTypeBuilder<UserInstrument> builder)
    {
        // The unique index leads with UserId, so lookups by instrument need the separate index
        // below.
        builder.HasIndex(follow => new { follow.UserId, follow.InstrumentId }).IsUnique();
        builder.HasIndex(follow => follow.InstrumentId);

        // Removing either the user or the instrument removes the follow row.
        builder.HasOne<User>()
            .WithMany()
            .HasForeignKey(follow => follow.UserId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne<Instrument>()
            .WithMany()
            .HasForeignKey(follow => follow.InstrumentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
