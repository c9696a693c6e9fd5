/*
 * Maps UserPreference as a per-user key/value setting. The unique (UserId, Key) index allows one
 * row per key for each user, and deleting the user cascades to all of their preference rows, which
 * are also reachable through User.Preferences.
 */
using Curator.Data.Conventions;
using Curator.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class UserPreferenceConfiguration : IEntityTypeConfiguration<UserPreference>
{
    public void Configure(EntityTypeBuilder<UserPreference> builder)
    {
        // user_preference properties
        builder.Property(preference => preference.Key).IsRequired().HasMaxLength(UserPreference.KeyMaxLength);

        // Value is required, and the IsJson extension imported from Curator.Data.Conventions is
        // applied to its mapping.
        builder.Property(preference => preference.Value).IsRequired().IsJson();

        // user_preference indexes
        builder.HasIndex(preference => new { preference.UserId, preference.Key }).IsUnique();

        // user_preference → user (user_id)
        builder
            .HasOne(preference => preference.User)
            .WithMany(user => user.Preferences)
            .HasForeignKey(preference => preference.UserId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
