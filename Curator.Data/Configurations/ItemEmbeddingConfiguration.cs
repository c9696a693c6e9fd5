/*
 * Maps embedding vectors, stored per item version and per model name.
 */
using Curator.Domain.Items;
using Curator.Domain.Stories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class ItemEmbeddingConfiguration : IEntityTypeConfiguration<ItemEmbedding>
{
    public void Configure(EntityTypeBuilder<ItemEmbedding> builder)
    {
        builder.Property(embedding => embedding.Model).IsRequired().HasMaxLength(200);
        builder.Property(embedding => embedding.Vector).IsRequired();

        // At most one vector per version and model, so embedding with another model adds a row
        // rather than replacing the existing one.
        builder.HasIndex(embedding => new { embedding.ItemVersionId, embedding.Model }).IsUnique();

        // Deleting an item version deletes its embeddings.
        builder.HasOne(embedding => embedding.ItemVersion)
            .WithMany()
            .HasForeignKey(embedding => embedding.ItemVersionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
