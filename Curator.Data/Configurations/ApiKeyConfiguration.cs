/*
 * Maps the ApiKey entity: required, length-capped name, hash and prefix columns, plus optional
 * capped scope and creator columns.
 */
using Curator.Domain.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class ApiKeyConfiguration : IEntityTypeConfiguration<ApiKey>
{
    public void Configure(EntityTypeBuilder<ApiKey> builder)
    {
        builder.Property(key => key.Name).IsRequired().HasMaxLength(ApiKey.NameMaxLength);
        builder.Property(key => key.KeyHash).IsRequired().HasMaxLength(64);
        // The unique index resolves a hash to at most one key row and rejects inserting a second
        // key with the same hash.
        builder.HasIndex(key => key.KeyHash).IsUnique();
        builder.Property(key => key.Prefix).IsRequired().HasMaxLength(ApiKey.PrefixLength);
        builder.Property(key => key.Scope).HasMaxLength(20);
        builder.Property(key => key.CreatedBy).HasMaxLength(200);
    }
}
