/*
 * Maps sources, each with a unique key, a kind, a fetcher name, a required JSON config and audit
 * fields.
 */
using Curator.Data.Conventions;
using Curator.Domain.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class SourceConfiguration : IEntityTypeConfiguration<Source>
{
    public void Configure(EntityTypeBuilder<Source> builder)
    {
        builder.Property(source => source.Key).IsRequired().HasMaxLength(Source.KeyMaxLength);
        builder.HasIndex(source => source.Key).IsUnique();

        builder.Property(source => source.Kind).HasMaxLength(20);

        builder.Property(source => source.Fetcher).IsRequired().HasMaxLength(Source.FetcherMaxLength);
        // The index is non-unique: several sources can share a fetcher and be looked up by it.
        builder.HasIndex(source => source.Fetcher);

        builder.Property(source => source.LastPollError).HasMaxLength(Source.LastPollErrorMaxLength);

        // Required and tagged as JSON, so EntityConventions adds a json_valid check constraint on
        // the config column.
        builder.Property(source => source.Config).IsRequired().IsJson();
        builder.Property(source => source.CreatedBy).HasMaxLength(200);
        builder.Property(source => source.UpdatedBy).HasMaxLength(200);
    }
}
