using Curator.Domain.Tags;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>EF Core Fluent API configuration for <see cref="TagAlias"/> — a plain unique index on Key (a lookup key resolves to exactly one tag), a TagId index, and TagId Cascade (an alias is a pure surface form of its tag; deleting a tag removes its names too).</summary>
public class TagAliasConfiguration : IEntityTypeConfiguration<TagAlias>
{
    /// <summary>
    /// Key is unique across all tags, so one key can name only one tag, and an alias must be moved,
    /// not copied, when tags are merged.
    /// </summary>
    public void Configure(EntityTypeBuilder<TagAlias> builder)
    {
        builder.Property(alias => alias.Name).IsRequired().HasMaxLength(200);
        builder.Property(alias => alias.Key).IsRequired().HasMaxLength(200);
        builder.HasIndex(alias => alias.Key).IsUnique();
        builder.HasIndex(alias => alias.TagId);

        // Deleting a tag deletes its aliases, which frees their keys for reuse.
        builder.HasOne(alias => alias.Tag).WithMany(tag => tag.Aliases).HasForeignKey(alias => alias.TagId).OnDelete(DeleteBehavior.Cascade);
    }
}
