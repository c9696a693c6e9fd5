/*
 * Maps the Setting entity for Entity Framework Core: the key and the value are both required, and
 * UpdatedBy is capped at 200 characters.
 */
using Curator.Domain.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class SettingConfiguration : IEntityTypeConfiguration<Setting>
{
    public void Configure(EntityTypeBuilder<Setting> builder)
    {
        builder.Property(setting => setting.Key).IsRequired().HasMaxLength(Setting.KeyMaxLength);
        // Keys are unique, so each setting name has exactly one row.
        builder.HasIndex(setting => setting.Key).IsUnique();

        // No maximum length is set, so a value of any size fits.
        builder.Property(setting => setting.Value).IsRequired();

        builder.Property(setting => setting.UpdatedBy).HasMaxLength(200);
    }
}
