using Curator.Domain.Tags;
using Curator.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>
/// No table name is set here, so the table takes the snake_case name that EntityConventions gives
/// it (user_muted_tag).
/// </summary>
public class UserMutedTagConfiguration : IEntityTypeConfiguration<UserMutedTag>
{
    public void Configure(EntityTypeBuilder<UserMutedTag> builder)
    {
        // The unique pair lets a user mute a tag only once; inserting a duplicate fails at the
        // database.
        builder.HasIndex(muted => new { muted.UserId, muted.TagId }).IsUnique();

        // This index serves lookups by tag, which the UserId-first index cannot.
        builder.HasIndex(muted => muted.TagId);

        builder
            .HasOne<User>()
            .WithMany()
            .HasForeignKey(muted => muted.UserId)
            .OnDelete(DeleteBehavior.Cascade);

        builder
            .HasOne(muted => muted.Tag)
            .WithMany()
            .HasForeignKey(muted => muted.TagId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
