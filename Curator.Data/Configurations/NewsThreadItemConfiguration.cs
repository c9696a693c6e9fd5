using Curator.Domain.Items;
using Curator.Domain.Threads;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>EF Core Fluent API configuration for <see cref="NewsThreadItem"/> — explicit table name `thread_item`; the (ThreadId, ItemId) unique index is the membership table's natural key, and the ItemId index backs the reverse lookup from an item to its thread. Both parent FKs cascade: a membership row goes away with its thread or its item.</summary>
public class NewsThreadItemConfiguration : IEntityTypeConfiguration<NewsThreadItem>
{
    /// <summary>
    /// Only (ThreadId, ItemId) is unique, so the database lets an item belong to several threads,
    /// and the ItemId index serves the lookup from item to threads.
    /// </summary>
    public void Configure(EntityTypeBuilder<NewsThreadItem> builder)
    {
        builder.ToTable("thread_item");

        builder.HasIndex(member => new { member.ThreadId, member.ItemId }).IsUnique();
        builder.HasIndex(member => member.ItemId);

        // Deleting a thread or an item removes the membership rows with it.
        builder.HasOne(member => member.Thread).WithMany().HasForeignKey(member => member.ThreadId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(member => member.Item).WithMany().HasForeignKey(member => member.ItemId).OnDelete(DeleteBehavior.Cascade);
    }
}
