using Curator.Domain.Items;
using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="StoryItem"/> — the ItemId unique constraint is the load-bearing invariant (an item is attached to at most one story), the StoryId non-unique index backs the member listing, and both parent FKs Restrict so a story or item with membership rows is never removed by a silent cascade.</summary>
public class StoryItemConfiguration : IEntityTypeConfiguration<StoryItem>
{
    /// <summary>
    /// The unique ItemId index turns a second attach of an attached item into a constraint
    /// violation at SaveChanges, so moving an item between stories means updating its row, not
    /// inserting another.
    /// </summary>
    public void Configure(EntityTypeBuilder<StoryItem> builder)
    {
        // ItemId unique — an item belongs to at most one story; backstops concurrent attaches of the same item.
        builder.HasIndex(storyItem => storyItem.ItemId).IsUnique();
        // StoryId non-unique — the member listing/hydration path (one story at a time, then a join to Item).
        builder.HasIndex(storyItem => storyItem.StoryId);

        builder.Property(storyItem => storyItem.Method).HasMaxLength(20);
        builder.Property(storyItem => storyItem.Model).HasMaxLength(200);
        builder.Property(storyItem => storyItem.PromptVersion).HasMaxLength(50);
        builder.Property(storyItem => storyItem.Reason).HasMaxLength(2000);

        // Restrict on both sides: a story or item can only be deleted after its membership rows
        // are removed explicitly.
        builder.HasOne(storyItem => storyItem.Story).WithMany(story => story.Items).HasForeignKey(storyItem => storyItem.StoryId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(storyItem => storyItem.Item).WithMany().HasForeignKey(storyItem => storyItem.ItemId).OnDelete(DeleteBehavior.Restrict);
    }
}
