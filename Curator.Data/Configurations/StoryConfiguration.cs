/*
 * Maps stories, with a title, summary and vector model metadata, and a status.
 */
using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class StoryConfiguration : IEntityTypeConfiguration<Story>
{
    public void Configure(EntityTypeBuilder<Story> builder)
    {
        builder.Property(story => story.Title).IsRequired().HasMaxLength(Story.TitleMaxLength);
        builder.Property(story => story.SummaryModel).HasMaxLength(Story.ModelMaxLength);
        builder.Property(story => story.SummaryPromptVersion).HasMaxLength(Story.PromptVersionMaxLength);
        builder.Property(story => story.VectorModel).HasMaxLength(Story.ModelMaxLength);
        builder.Property(story => story.Status).HasMaxLength(20);

        // The index leads with Status and then LastActivityAt, serving queries for stories of one
        // status ordered by activity.
        builder.HasIndex(story => new { story.Status, story.LastActivityAt });

        // Self-reference: MergedIntoId points at another story, and Restrict stops deleting a
        // story that others were merged into.
        builder.HasOne<Story>()
            .WithMany()
            .HasForeignKey(story => story.MergedIntoId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
