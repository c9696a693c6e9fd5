/*
 * Maps User so that each Subject value is required, length-capped and unique, so at most one user
 * row exists per subject.
 */
using Curator.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class UserConfiguration : IEntityTypeConfiguration<User>
{
    public void Configure(EntityTypeBuilder<User> builder)
    {
        // user properties
        builder.Property(user => user.Subject).IsRequired().HasMaxLength(User.SubjectMaxLength);

        // user indexes
        builder.HasIndex(user => user.Subject).IsUnique();

        // DisplayName is only length-capped; no index or IsRequired call is set for it.
        builder.Property(user => user.DisplayName).HasMaxLength(User.DisplayNameMaxLength);
    }
}
