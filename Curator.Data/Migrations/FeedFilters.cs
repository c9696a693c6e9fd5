using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Curator.Data.Migrations
{
    /// <summary>
    /// Feed filtering: per-user hides and per-user topic mutes.
    ///
    /// SCHEMA NOTES
    ///
    /// user_story.hidden / hidden_at / hidden_source_count
    ///   Hidden defaults to 0: every existing row is "shown", so the migration
    ///   changes nothing visibly. hidden_source_count is nullable; NULL means it
    ///   was not recorded.
    ///
    /// user_muted_tag
    ///   A mute is a per-user record keyed on the tag's integer PK, never its name.
    ///   UNIQUE (user_id, tag_id): a tag is muted once per user. Deleting the user
    ///   or the tag deletes the mute.
    /// </summary>
    [DbContext(typeof(CuratorDbContext))]
    [Migration("20261111100000_FeedFilters")]
    public class FeedFilters : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL needs the DEFAULT 0 here, because SQLite cannot add a NOT NULL column
            // without a default. Existing rows all become not hidden.
            migrationBuilder.Sql("""
ALTER TABLE "user_story" ADD COLUMN "hidden" INTEGER NOT NULL DEFAULT 0;
""", suppressTransaction: false);

            migrationBuilder.Sql("""
ALTER TABLE "user_story" ADD COLUMN "hidden_at" TEXT NULL;
""", suppressTransaction: false);

            // NULL means the count was not recorded, which is different from a count of zero.
            migrationBuilder.Sql("""
ALTER TABLE "user_story" ADD COLUMN "hidden_source_count" INTEGER NULL;
""", suppressTransaction: false);

            // The mute references the tag by id, so renaming a tag or adding an alias keeps the
            // mute. The mute cascades with either the user or the tag.
            migrationBuilder.Sql("""
CREATE TABLE "user_muted_tag" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_user_muted_tag" PRIMARY KEY AUTOINCREMENT,
    "user_id" INTEGER NOT NULL,
    "tag_id" INTEGER NOT NULL,
    "created_at" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_user_muted_tag_tag_tag_id" FOREIGN KEY ("tag_id") REFERENCES "tag" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_user_muted_tag_user_user_id" FOREIGN KEY ("user_id") REFERENCES "user" ("id") ON DELETE CASCADE
);
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_user_muted_tag_public_id" ON "user_muted_tag" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_user_muted_tag_tag_id" ON "user_muted_tag" ("tag_id");
""", suppressTransaction: false);

            // A user can mute a given tag only once, so a second mute of the same tag violates
            // this index.
            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_user_muted_tag_user_id_tag_id" ON "user_muted_tag" ("user_id", "tag_id");
""", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table is dropped before the column removals, reversing Up in full. Removing the
            // columns needs SQLite's DROP COLUMN support.
            migrationBuilder.Sql("""
DROP TABLE "user_muted_tag";
""", suppressTransaction: false);

            migrationBuilder.Sql("""
ALTER TABLE "user_story" DROP COLUMN "hidden_source_count";
""", suppressTransaction: false);

            migrationBuilder.Sql("""
ALTER TABLE "user_story" DROP COLUMN "hidden_at";
""", suppressTransaction: false);

            migrationBuilder.Sql("""
ALTER TABLE "user_story" DROP COLUMN "hidden";
""", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12")
                ;
#pragma warning restore 612, 618
        }
    }
}
