/*
 * Maps UserNewsThread rows to the user_thread table, each linking one user to one news thread
 * under a required, length-capped name. Both foreign keys cascade, so deleting either the user or
 * the thread removes the link.
 */
using Curator.Domain.Threads;
using Curator.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Configurations;

public class UserNewsThreadConfiguration : IEntityTypeConfiguration<UserNewsThread>
{
    public void Configure(EntityTypeBuilder<UserNewsThread> builder)
    {
        builder.ToTable("user_thread");

        // user_thread properties
        builder.Property(link => link.Name).IsRequired().HasMaxLength(UserNewsThread.NameMaxLength);

        // user_thread indexes
        builder.HasIndex(link => link.UserId);

        // UserId and ThreadId get separate single-column indexes; unlike thread_claim, no unique
        // pair index is declared here.
        builder.HasIndex(link => link.ThreadId);

        // user_thread → user (user_id, many-to-one)
        builder
            .HasOne<User>()
            .WithMany()
            .HasForeignKey(link => link.UserId)
            .OnDelete(DeleteBehavior.Cascade);

        // user_thread → news_thread (thread_id, many-to-one)
        builder
            .HasOne(link => link.Thread)
            .WithMany()
            .HasForeignKey(link => link.ThreadId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
