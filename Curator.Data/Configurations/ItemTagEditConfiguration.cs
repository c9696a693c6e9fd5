using Curator.Domain.Items;
using Curator.Domain.Tags;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>EF Core Fluent API configuration for <see cref="ItemTagEdit"/> — the (ItemId, TagId) unique constraint (exactly one current Added-or-Removed decision per (item, tag); a second edit is an upsert), TagId Restrict (a human's decision is never silently discarded by a tag delete), ItemId Cascade (an edit row can't outlive its item).</summary>
public class ItemTagEditConfiguration : IEntityTypeConfiguration<ItemTagEdit>
{
    /// <summary>
    /// Edits key on ItemId rather than ItemVersionId, so a decision carries across versions of the
    /// item, and a second edit for the same pair must update the row.
    /// </summary>
    public void Configure(EntityTypeBuilder<ItemTagEdit> builder)
    {
        builder.Property(edit => edit.Action).HasMaxLength(20);
        builder.Property(edit => edit.Actor).HasMaxLength(200);
        builder.HasIndex(edit => new { edit.ItemId, edit.TagId }).IsUnique();
        builder.HasIndex(edit => edit.TagId);

        builder.HasOne<Item>().WithMany().HasForeignKey(edit => edit.ItemId).OnDelete(DeleteBehavior.Cascade);
        // Restrict means a tag delete fails while any human edit still names that tag.
        builder.HasOne(edit => edit.Tag).WithMany().HasForeignKey(edit => edit.TagId).OnDelete(DeleteBehavior.Restrict);
    }
}
