/*
 * Maps item versions, which are content snapshots of an item keyed by a content hash, with title,
 * language, author, a raw JSON payload, and a processing status with its last error. Deleting an
 * item removes all of its versions.
 */
using Curator.Data.Conventions;
using Curator.Domain.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class ItemVersionConfiguration : IEntityTypeConfiguration<ItemVersion>
{
    public void Configure(EntityTypeBuilder<ItemVersion> builder)
    {
        builder.Property(version => version.ContentHash).IsRequired().HasMaxLength(ItemVersion.ContentHashLength);
        // Storing identical content for the same item twice is rejected.
        builder.HasIndex(version => new { version.ItemId, version.ContentHash }).IsUnique();

        builder.Property(version => version.Title).IsRequired();
        builder.Property(version => version.Language).HasMaxLength(ItemVersion.LanguageMaxLength);
        builder.Property(version => version.Author).HasMaxLength(ItemVersion.AuthorMaxLength);

        // IsJson only tags the property; EntityConventions turns that tag into a json_valid check
        // constraint on the column.
        builder.Property(version => version.Raw).IsJson();

        builder.Property(version => version.Status).HasMaxLength(20);
        builder.Property(version => version.LastError).HasMaxLength(ItemVersion.LastErrorMaxLength);
        // Status and IngestedAt are indexed for queries that filter or sort on them.
        builder.HasIndex(version => version.Status);
        builder.HasIndex(version => version.IngestedAt);

        builder.HasOne(version => version.Item)
            .WithMany(item => item.Versions)
            .HasForeignKey(version => version.ItemId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
