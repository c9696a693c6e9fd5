using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Curator.Domain.Users;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="UserStory"/> — the (UserId, StoryId) unique constraint (one acknowledgment per user per story), plus a StoryId index backing the "which users acknowledged this story" join.</summary>
public class UserStoryConfiguration : IEntityTypeConfiguration<UserStory>
{
    /// <summary>
    /// A second acknowledgment of the same story by the same user violates the unique index, so
    /// writers must check for an existing row or upsert.
    /// </summary>
    public void Configure(EntityTypeBuilder<UserStory> builder)
    {
        builder.HasIndex(userStory => new { userStory.UserId, userStory.StoryId }).IsUnique();
        builder.HasIndex(userStory => userStory.StoryId);

        // Plain reference-only FKs (no declared navigation property on either side), DeleteBehavior.Cascade —
        // an acknowledgment goes away with its user or its story.
        builder.HasOne<User>().WithMany().HasForeignKey(userStory => userStory.UserId).OnDelete(DeleteBehavior.Cascade);
        // Cascade from both parents means deleting a user or a story silently clears its
        // acknowledgments.
        builder.HasOne<Story>().WithMany().HasForeignKey(userStory => userStory.StoryId).OnDelete(DeleteBehavior.Cascade);
    }
}
