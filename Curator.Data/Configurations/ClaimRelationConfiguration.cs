using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="ClaimRelation"/> — the unique (ClaimId, OtherClaimId, Kind) constraint (the idempotency guarantee — one relation can't be recorded as two rows), plus an OtherClaimId index for the inverse lookup ("claims related TO this one"). Both parents are reference-only (no declared navigation property) and cascade, so a relation goes away with either of its claims.</summary>
public class ClaimRelationConfiguration : IEntityTypeConfiguration<ClaimRelation>
{
    /// <summary>
    /// Kind is part of the unique key, so the same pair of claims may hold one row per kind, and
    /// (A, B) and (B, A) count as two different rows.
    /// </summary>
    public void Configure(EntityTypeBuilder<ClaimRelation> builder)
    {
        builder.HasIndex(relation => new { relation.ClaimId, relation.OtherClaimId, relation.Kind }).IsUnique();
        // The composite index serves ClaimId lookups, and this one serves lookups from the other
        // side.
        builder.HasIndex(relation => relation.OtherClaimId);

        builder.Property(relation => relation.Kind).HasMaxLength(20);
        builder.Property(relation => relation.Model).HasMaxLength(200);
        builder.Property(relation => relation.PromptVersion).HasMaxLength(50);

        // Two cascade paths from Claim reach this table; some providers reject multiple cascade
        // paths, while SQLite accepts them.
        builder.HasOne<Claim>().WithMany().HasForeignKey(relation => relation.ClaimId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne<Claim>().WithMany().HasForeignKey(relation => relation.OtherClaimId).OnDelete(DeleteBehavior.Cascade);
    }
}
