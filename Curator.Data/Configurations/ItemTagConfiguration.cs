using Curator.Domain.Items;
using Curator.Domain.Tags;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>EF Core Fluent API configuration for <see cref="ItemTag"/> — the (ItemVersionId, TagId) unique constraint is the extraction worker's per-version idempotency guarantee (a re-run must collide, not duplicate); ItemVersionId Cascade (a version's tags go with it); TagId Restrict (a tag that is still attached to a version cannot be hard-deleted, so nothing silently vanishes from a version).</summary>
public class ItemTagConfiguration : IEntityTypeConfiguration<ItemTag>
{
    /// <summary>
    /// The unique (ItemVersionId, TagId) pair means a re-run that tags the same version with the
    /// same tag fails instead of adding a second row.
    /// </summary>
    public void Configure(EntityTypeBuilder<ItemTag> builder)
    {
        builder.Property(itemTag => itemTag.Model).HasMaxLength(200);
        builder.Property(itemTag => itemTag.PromptVersion).HasMaxLength(50);
        builder.HasIndex(itemTag => new { itemTag.ItemVersionId, itemTag.TagId }).IsUnique();
        builder.HasIndex(itemTag => itemTag.TagId);

        builder.HasOne(itemTag => itemTag.ItemVersion).WithMany().HasForeignKey(itemTag => itemTag.ItemVersionId).OnDelete(DeleteBehavior.Cascade);
        // Restrict means a tag that is still attached to any version blocks deletion until those
        // rows are removed or repointed.
        builder.HasOne(itemTag => itemTag.Tag).WithMany().HasForeignKey(itemTag => itemTag.TagId).OnDelete(DeleteBehavior.Restrict);
    }
}
