using Curator.Domain.Tags;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>EF Core Fluent API configuration for <see cref="Tag"/> — the (Kind, Status) index backs the lookup of an existing tag of a kind/status before a new one is created (the primary defense against near-duplicate tags); MergedInto Restrict (a tag that others were merged into cannot be deleted out from under them).</summary>
public class TagConfiguration : IEntityTypeConfiguration<Tag>
{
    /// <summary>
    /// The (Kind, Status) index is not unique, so duplicate tag names within a kind are not blocked
    /// by the database.
    /// </summary>
    public void Configure(EntityTypeBuilder<Tag> builder)
    {
        builder.Property(tag => tag.Name).IsRequired().HasMaxLength(TagNames.MaxLength);
        builder.Property(tag => tag.Kind).HasMaxLength(20);
        builder.Property(tag => tag.Status).HasMaxLength(20);
        builder.Property(tag => tag.WikidataId).HasMaxLength(Tag.WikidataIdMaxLength);
        builder.HasIndex(tag => new { tag.Kind, tag.Status });

        // A self-reference: a tag that other tags were merged into cannot be deleted until those
        // tags are repointed or removed.
        builder.HasOne<Tag>().WithMany().HasForeignKey(tag => tag.MergedIntoId).OnDelete(DeleteBehavior.Restrict);
    }
}
