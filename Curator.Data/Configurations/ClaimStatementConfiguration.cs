using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="ClaimStatement"/> — the (ClaimId, StatementId) unique constraint (a re-run must update an existing link or insert a new one, never duplicate one), plus a non-unique StatementId index for StatementId-first lookups, which the composite index's leftmost ClaimId column cannot serve. Both parent FKs cascade: a link goes away with its claim or its statement.</summary>
public class ClaimStatementConfiguration : IEntityTypeConfiguration<ClaimStatement>
{
    /// <summary>
    /// The composite index leads with ClaimId, so lookups by StatementId alone need the separate
    /// index below.
    /// </summary>
    public void Configure(EntityTypeBuilder<ClaimStatement> builder)
    {
        builder.HasIndex(link => new { link.ClaimId, link.StatementId }).IsUnique();
        builder.HasIndex(link => link.StatementId);

        builder.Property(link => link.Relation).HasMaxLength(20);
        builder.Property(link => link.Model).HasMaxLength(200);
        builder.Property(link => link.PromptVersion).HasMaxLength(50);

        // Both links cascade, so removing a claim or a statement drops the link rows without extra
        // cleanup.
        builder.HasOne(link => link.Claim).WithMany(claim => claim.Statements).HasForeignKey(link => link.ClaimId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(link => link.Statement).WithMany().HasForeignKey(link => link.StatementId).OnDelete(DeleteBehavior.Cascade);
    }
}
