using Curator.Domain.Stories;
using Curator.Domain.Threads;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

/// <summary>
/// Each row links one thread to one extracted claim; the unique (ThreadId, ClaimId) index allows a
/// claim only once per thread, and deleting the thread or either claim removes the row.
/// </summary>
public class NewsThreadClaimConfiguration : IEntityTypeConfiguration<NewsThreadClaim>
{
    public void Configure(EntityTypeBuilder<NewsThreadClaim> builder)
    {
        builder.ToTable("thread_claim");

        // thread_claim properties
        builder.Property(link => link.Model).HasMaxLength(200);
        builder.Property(link => link.PromptVersion).HasMaxLength(50);

        // thread_claim indexes
        builder
            .HasIndex(link => new { link.ThreadId, link.ClaimId })
            .IsUnique();

        // ClaimId gets its own index because the unique composite index leads with ThreadId and
        // cannot serve lookups by claim alone.
        builder.HasIndex(link => link.ClaimId);

        builder.HasIndex(link => link.CanonicalClaimId);

        // thread_claim → news_thread (thread_id, many-to-one)
        builder
            .HasOne<NewsThread>()
            .WithMany()
            .HasForeignKey(link => link.ThreadId)
            .OnDelete(DeleteBehavior.Cascade);

        // thread_claim → claim (claim_id, many-to-one to extraction)
        builder
            .HasOne(link => link.Claim)
            .WithMany()
            .HasForeignKey(link => link.ClaimId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting the canonical claim cascades here too, so a link disappears when either its
        // extracted or its canonical claim is deleted.
        // thread_claim → claim (canonical_claim_id, many-to-one to canonical) — EF
        // nav property intentionally absent; FK-only edge preserves CanonicalClaimId.
        builder
            .HasOne<Claim>()
            .WithMany()
            .HasForeignKey(link => link.CanonicalClaimId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
