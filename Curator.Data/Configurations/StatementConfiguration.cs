using Curator.Domain.Items;
using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;
/// <summary>EF Core Fluent API configuration for <see cref="Statement"/> — the unique (ItemVersionId, Ordinal) index is the hard idempotency guarantee against a re-run double-decomposing a version, and the ItemVersion parent FK cascades so a version's statements go with it.</summary>
public class StatementConfiguration : IEntityTypeConfiguration<Statement>
{
    /// <summary>
    /// The unique (ItemVersionId, Ordinal) index makes a second insert of the same ordinal for a
    /// version fail, so a re-run must reuse or replace the existing rows, not append to them.
    /// </summary>
    public void Configure(EntityTypeBuilder<Statement> builder)
    {
        builder.Property(statement => statement.Text).IsRequired();
        builder.Property(statement => statement.Model).HasMaxLength(200);
        builder.Property(statement => statement.PromptVersion).HasMaxLength(50);
        builder.Property(statement => statement.EmbeddingModel).HasMaxLength(200);

        builder.HasIndex(statement => new { statement.ItemVersionId, statement.Ordinal }).IsUnique();

        // Deleting an item version removes its statements, which in turn cascade to their claim
        // links.
        builder.HasOne(statement => statement.ItemVersion).WithMany().HasForeignKey(statement => statement.ItemVersionId).OnDelete(DeleteBehavior.Cascade);
    }
}
