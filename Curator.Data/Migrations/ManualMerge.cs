using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Curator.Data.Migrations
{
    /// <summary>
    /// Adds the manual-merge ledger — one row per user-authored do-merge, recording
    /// the similarity evidence the operator saw when they confirmed.
    ///
    /// Each row records both stories: ids, titles, item counts and creation times,
    /// the activity gap between them, the centroid and best item similarity, the
    /// embedding model, and the thresholds and story lifetime in force at the time.
    /// Both story ids reference "story" with ON DELETE RESTRICT.
    /// </summary>
    [DbContext(typeof(CuratorDbContext))]
    [Migration("20261109120000_ManualMerge")]
    public class ManualMerge : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The story foreign keys use RESTRICT, so a story named in any merge row, as survivor
            // or absorbed, cannot be deleted while the row exists. The titles, counts and creation
            // times are copied in so the record still reads on its own.
            migrationBuilder.Sql("""
CREATE TABLE "manual_merge" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_manual_merge" PRIMARY KEY AUTOINCREMENT,
    "at" TEXT NOT NULL,
    "actor" TEXT NULL,
    "origin" TEXT NOT NULL,
    "batch_id" TEXT NOT NULL,
    "note" TEXT NULL,
    "survivor_story_id" INTEGER NOT NULL,
    "absorbed_story_id" INTEGER NOT NULL,
    "survivor_title" TEXT NOT NULL,
    "absorbed_title" TEXT NOT NULL,
    "survivor_item_count" INTEGER NOT NULL,
    "absorbed_item_count" INTEGER NOT NULL,
    "survivor_created_at" TEXT NOT NULL,
    "absorbed_created_at" TEXT NOT NULL,
    "activity_gap_hours" REAL NOT NULL,
    "centroid_similarity" REAL NULL,
    "max_item_similarity" REAL NULL,
    "embedding_model" TEXT NULL,
    "auto_merge_threshold" REAL NOT NULL,
    "adjudication_threshold" REAL NOT NULL,
    "story_lifetime" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_manual_merge_story_absorbed_story_id" FOREIGN KEY ("absorbed_story_id") REFERENCES "story" ("id") ON DELETE RESTRICT,
    CONSTRAINT "FK_manual_merge_story_survivor_story_id" FOREIGN KEY ("survivor_story_id") REFERENCES "story" ("id") ON DELETE RESTRICT
);
""", suppressTransaction: false);

            // The survivor and absorbed ids each get their own index, so either side can be looked
            // up without scanning the ledger.
            migrationBuilder.Sql("""
CREATE INDEX "IX_manual_merge_absorbed_story_id" ON "manual_merge" ("absorbed_story_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_manual_merge_at" ON "manual_merge" ("at");
""", suppressTransaction: false);

            // batch_id is indexed for fetching every merge confirmed together. Many rows may share
            // one batch_id.
            migrationBuilder.Sql("""
CREATE INDEX "IX_manual_merge_batch_id" ON "manual_merge" ("batch_id");
""", suppressTransaction: false);

            // public_id is unique per row, so it can name a single merge on its own.
            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_manual_merge_public_id" ON "manual_merge" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_manual_merge_survivor_story_id" ON "manual_merge" ("survivor_story_id");
""", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its indexes and removes the RESTRICT hold on the
            // referenced stories.
            migrationBuilder.Sql("""
DROP TABLE "manual_merge";
""", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // BuildTargetModel records only the product version, so it gives no model snapshot to
            // compare against.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12")
                ;
#pragma warning restore 612, 618
        }
    }
}
