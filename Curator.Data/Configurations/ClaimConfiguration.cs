using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="Claim"/> — required Text, MaxLength 30 Status (the ClaimStatus enum it backs), the StoryId index for the per-story claim listing, and both parent FKs Restrict (a story or the statement a claim was created from cannot be deleted while the claim references it).</summary>
public class ClaimConfiguration : IEntityTypeConfiguration<Claim>
{
    /// <summary>
    /// Status holds the ClaimStatus value as text within 30 characters, so a new status name longer
    /// than that needs the limit raised.
    /// </summary>
    public void Configure(EntityTypeBuilder<Claim> builder)
    {
        builder.Property(claim => claim.Text).IsRequired();
        builder.Property(claim => claim.Status).HasMaxLength(30);
        builder.Property(claim => claim.EmbeddingModel).HasMaxLength(200);

        builder.HasIndex(claim => claim.StoryId);

        builder.HasOne(claim => claim.Story).WithMany().HasForeignKey(claim => claim.StoryId).OnDelete(DeleteBehavior.Restrict);
        // Restrict here means a statement that seeded a claim cannot be cascaded away with its
        // item version while the claim remains.
        builder.HasOne<Statement>().WithMany().HasForeignKey(claim => claim.CreatedFromStatementId).OnDelete(DeleteBehavior.Restrict);
    }
}
