/*
 * Maps items, each identified by an external id within its source and carrying a required URL.
 */
using Curator.Domain.Items;
using Curator.Domain.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class ItemConfiguration : IEntityTypeConfiguration<Item>
{
    public void Configure(EntityTypeBuilder<Item> builder)
    {
        builder.Property(item => item.ExternalId).IsRequired().HasMaxLength(Item.ExternalIdMaxLength);
        builder.Property(item => item.Url).IsRequired().HasMaxLength(Item.UrlMaxLength);

        // External ids only need to be unique per source, so the same id from two different
        // sources is allowed.
        builder.HasIndex(item => new { item.SourceId, item.ExternalId }).IsUnique();

        // Restrict stops a source from being deleted while items still reference it.
        builder.HasOne<Source>(item => item.Source)
            .WithMany()
            .HasForeignKey(item => item.SourceId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
