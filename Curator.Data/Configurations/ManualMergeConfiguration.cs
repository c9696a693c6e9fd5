using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="ManualMerge"/> — length limits: actor 200 / origin 20 / note 2000 / title 1000 / embedding model 200, required survivor/absorbed Title, At/BatchId indexes, and reference-only Story FKs with DeleteBehavior.Restrict so a story a merge record points at cannot be deleted out from under that record.</summary>
public class ManualMergeConfiguration : IEntityTypeConfiguration<ManualMerge>
{
    /// <summary>
    /// Called once by EF Core while the model is built. Restrict on both story keys means deleting
    /// a story that any merge row names fails until the merge rows are removed first, so purge code
    /// must clear merges before stories.
    /// </summary>
    public void Configure(EntityTypeBuilder<ManualMerge> builder)
    {
        builder.Property(merge => merge.Actor).HasMaxLength(200);
        builder.Property(merge => merge.Origin).HasMaxLength(20);
        builder.Property(merge => merge.Note).HasMaxLength(ManualMerge.NoteMaxLength);
        builder.Property(merge => merge.SurvivorTitle).IsRequired().HasMaxLength(Story.TitleMaxLength);
        builder.Property(merge => merge.AbsorbedTitle).IsRequired().HasMaxLength(Story.TitleMaxLength);
        builder.Property(merge => merge.EmbeddingModel).HasMaxLength(200);
        // "every merge in this batch" and a recent-merges listing need BatchId and At — index both.
        builder.HasIndex(merge => merge.At);
        // Non-unique index: many merges share one BatchId.
        builder.HasIndex(merge => merge.BatchId);
        // Both FKs are reference-only (no declared navigation property on either side) and use
        // DeleteBehavior.Restrict, so deleting a story never silently erases the audit record of a merge.
        builder.HasOne<Story>().WithMany().HasForeignKey(merge => merge.SurvivorStoryId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Story>().WithMany().HasForeignKey(merge => merge.AbsorbedStoryId).OnDelete(DeleteBehavior.Restrict);
    }
}
