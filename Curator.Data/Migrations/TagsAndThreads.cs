/*
 * Creates the tag and thread schema and seeds the Topic taxonomy, with every step sent as raw SQL
 * through MigrationBuilder.Sql in a fixed order. Up first adds the tagged_at column, then creates
 * each parent table before the tables whose foreign keys point at it, then builds the indexes, and
 * finally inserts the seed tags and their aliases. The seed statements are assembled as text from
 * the _topics table, with Escape quoting the values and NewId supplying public ids. Down removes
 * everything in reverse dependency order, and BuildTargetModel records only a version annotation.
 */
using System;
using System.Linq;
using Curator.Domain.Tags;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Curator.Data.Migrations
{
    /// <summary>
    /// The tag layer and conversation threads.
    ///
    /// TAGS:
    ///  * tag_alias is the synonym dictionary: every surface form of a tag is kept
    ///    as an alias, with a normalised key.
    ///  * tag_alias.key is unique across tags: a key resolves to exactly one tag.
    ///  * item_tag links an item version to a tag; item_tag_edit records manual
    ///    tag edits on an item.
    ///
    /// THREADS:
    ///  * thread.rule holds the thread's rule as JSON (checked with json_valid).
    ///  * thread.status=Open with a unique rule_key: at most one open thread carries
    ///    a given rule; the partial unique index frees rule_key once it is closed.
    ///  * thread_item holds the thread's items; thread_claim holds its claims, each
    ///    with its canonical claim.
    ///  * user_thread records a user's named threads.
    ///
    /// The backfill seeds the Topic taxonomy with a fixed set of topics and writes
    /// their aliases.
    /// </summary>
    [DbContext(typeof(CuratorDbContext))]
    [Migration("20261110090000_TagsAndThreads")]
    public class TagsAndThreads : Migration
    {
        /// <summary>
        /// Seed taxonomy: display name → the English / Italian surface forms likely
        /// to be returned for it. Keys are normalised by
        /// <see cref="TagNames.Key(string)"/>, and every display name is itself
        /// registered as an alias.
        /// </summary>
        private static readonly (string Name, string[] Aliases)[] _topics =
        {
            ("sparatoria", ["shooting", "spari"]),
            ("terrorismo", ["terrorism", "attentato", "attacco terroristico"]),
            ("guerra", ["war", "conflitto armato"]),
            ("elezioni", ["election", "elections", "voto"]),
            ("governo", ["government"]),
            ("diplomazia", ["diplomacy", "negoziati"]),
            ("economia", ["economy"]),
            ("mercati finanziari", ["markets", "borsa"]),
            ("giustizia", ["justice", "processo", "tribunale"]),
            ("criminalità", ["crime"]),
            ("migrazioni", ["migration", "migranti"]),
            ("disastro naturale", ["natural disaster", "terremoto", "alluvione"]),
            ("clima", ["climate", "climate change"]),
            ("salute", ["health", "sanità"]),
            ("incidente", ["accident"]),
            ("proteste", ["protest", "protests", "manifestazione"]),
            ("energia", ["energy"]),
            ("tecnologia", ["technology"]),
            ("diritti umani", ["human rights"]),
            ("sport", []),
        };

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so every existing item_version row gets
            // NULL and needs no backfill.
            migrationBuilder.Sql("""
ALTER TABLE "item_version" ADD COLUMN "tagged_at" TEXT NULL;
""", suppressTransaction: false);

            // tag is created before tag_alias, item_tag and item_tag_edit because they reference
            // it. The merged_into_id self-reference is ON DELETE RESTRICT, so a tag cannot be
            // deleted while another tag's merged_into_id still points at it.
            migrationBuilder.Sql("""
CREATE TABLE "tag" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_tag" PRIMARY KEY AUTOINCREMENT,
    "name" TEXT NOT NULL,
    "kind" TEXT NOT NULL,
    "wikidata_id" TEXT NULL,
    "status" TEXT NOT NULL,
    "merged_into_id" INTEGER NULL,
    "created_at" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_tag_tag_merged_into_id" FOREIGN KEY ("merged_into_id") REFERENCES "tag" ("id") ON DELETE RESTRICT
);
""", suppressTransaction: false);

            // ON DELETE CASCADE on tag_id means that deleting a tag also deletes all of its
            // aliases. Keys are made unique across tags by IX_tag_alias_key further down.
            migrationBuilder.Sql("""
CREATE TABLE "tag_alias" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_tag_alias" PRIMARY KEY AUTOINCREMENT,
    "tag_id" INTEGER NOT NULL,
    "name" TEXT NOT NULL,
    "key" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_tag_alias_tag_tag_id" FOREIGN KEY ("tag_id") REFERENCES "tag" ("id") ON DELETE CASCADE
);
""", suppressTransaction: false);

            // If an item_version is deleted, its tag links go with it. The tag side is RESTRICT,
            // so a tag that any item_tag row still uses cannot be deleted until those rows are
            // removed.
            migrationBuilder.Sql("""
CREATE TABLE "item_tag" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_item_tag" PRIMARY KEY AUTOINCREMENT,
    "item_version_id" INTEGER NOT NULL,
    "tag_id" INTEGER NOT NULL,
    "model" TEXT NULL,
    "prompt_version" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_item_tag_item_version_item_version_id" FOREIGN KEY ("item_version_id") REFERENCES "item_version" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_item_tag_tag_tag_id" FOREIGN KEY ("tag_id") REFERENCES "tag" ("id") ON DELETE RESTRICT
);
""", suppressTransaction: false);

            // Edits hang off item rather than item_version, so they outlive individual versions.
            // The unique (item_id, tag_id) index allows at most one edit row per item and tag, so
            // a second insert for the same pair fails.
            migrationBuilder.Sql("""
CREATE TABLE "item_tag_edit" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_item_tag_edit" PRIMARY KEY AUTOINCREMENT,
    "item_id" INTEGER NOT NULL,
    "tag_id" INTEGER NOT NULL,
    "action" TEXT NOT NULL,
    "actor" TEXT NULL,
    "at" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_item_tag_edit_item_item_id" FOREIGN KEY ("item_id") REFERENCES "item" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_item_tag_edit_tag_tag_id" FOREIGN KEY ("tag_id") REFERENCES "tag" ("id") ON DELETE RESTRICT
);
""", suppressTransaction: false);

            // The CHECK rejects any insert or update whose rule is not valid JSON.
            // members_revision, claims_revision and summary_revision are NOT NULL with no DEFAULT,
            // so every insert has to supply them.
            migrationBuilder.Sql("""
CREATE TABLE "thread" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_thread" PRIMARY KEY AUTOINCREMENT,
    "rule_key" TEXT NOT NULL,
    "rule" TEXT NOT NULL,
    "status" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "last_member_at" TEXT NOT NULL,
    "closed_at" TEXT NULL,
    "members_revision" INTEGER NOT NULL,
    "claims_revision" INTEGER NOT NULL,
    "summary" TEXT NULL,
    "summary_model" TEXT NULL,
    "summary_prompt_version" TEXT NULL,
    "summarized_at" TEXT NULL,
    "summary_revision" INTEGER NOT NULL,
    "refresh_scheduled_for" TEXT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "CK_thread_rule_json" CHECK (json_valid("rule"))
);
""", suppressTransaction: false);

            // The row is removed when either its thread or its item is deleted. The unique
            // (thread_id, item_id) index stops the same item from joining a thread twice.
            migrationBuilder.Sql("""
CREATE TABLE "thread_item" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_thread_item" PRIMARY KEY AUTOINCREMENT,
    "thread_id" INTEGER NOT NULL,
    "item_id" INTEGER NOT NULL,
    "joined_at" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_thread_item_item_item_id" FOREIGN KEY ("item_id") REFERENCES "item" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_thread_item_thread_thread_id" FOREIGN KEY ("thread_id") REFERENCES "thread" ("id") ON DELETE CASCADE
);
""", suppressTransaction: false);

            // claim_id and canonical_claim_id both cascade from claim, so deleting either of the
            // two claims deletes the row.
            migrationBuilder.Sql("""
CREATE TABLE "thread_claim" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_thread_claim" PRIMARY KEY AUTOINCREMENT,
    "thread_id" INTEGER NOT NULL,
    "claim_id" INTEGER NOT NULL,
    "canonical_claim_id" INTEGER NOT NULL,
    "model" TEXT NULL,
    "prompt_version" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_thread_claim_claim_canonical_claim_id" FOREIGN KEY ("canonical_claim_id") REFERENCES "claim" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_thread_claim_claim_claim_id" FOREIGN KEY ("claim_id") REFERENCES "claim" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_thread_claim_thread_thread_id" FOREIGN KEY ("thread_id") REFERENCES "thread" ("id") ON DELETE CASCADE
);
""", suppressTransaction: false);

            // Deleting the user or the thread removes the user's named entry for it.
            migrationBuilder.Sql("""
CREATE TABLE "user_thread" (
    "id" INTEGER NOT NULL CONSTRAINT "PK_user_thread" PRIMARY KEY AUTOINCREMENT,
    "user_id" INTEGER NOT NULL,
    "thread_id" INTEGER NOT NULL,
    "name" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "public_id" TEXT NOT NULL,
    CONSTRAINT "FK_user_thread_thread_thread_id" FOREIGN KEY ("thread_id") REFERENCES "thread" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_user_thread_user_user_id" FOREIGN KEY ("user_id") REFERENCES "user" ("id") ON DELETE CASCADE
);
""", suppressTransaction: false);

            // kind is the leading column, so the backfill's lookup by kind = 'Topic' can use this
            // index even without a status filter.
            migrationBuilder.Sql("""
CREATE INDEX "IX_tag_kind_status" ON "tag" ("kind", "status");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_tag_merged_into_id" ON "tag" ("merged_into_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_tag_public_id" ON "tag" ("public_id");
""", suppressTransaction: false);

            // A key maps to one tag across the whole table. If TagNames.Key gives the same key for
            // two seed surface forms, the later alias insert violates this index and the migration
            // fails.
            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_tag_alias_key" ON "tag_alias" ("key");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_tag_alias_public_id" ON "tag_alias" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_tag_alias_tag_id" ON "tag_alias" ("tag_id");
""", suppressTransaction: false);

            // A given tag can be attached to an item version only once.
            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_item_tag_item_version_id_tag_id" ON "item_tag" ("item_version_id", "tag_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_item_tag_public_id" ON "item_tag" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_item_tag_tag_id" ON "item_tag" ("tag_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_item_tag_edit_item_id_tag_id" ON "item_tag_edit" ("item_id", "tag_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_item_tag_edit_public_id" ON "item_tag_edit" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_item_tag_edit_tag_id" ON "item_tag_edit" ("tag_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_thread_public_id" ON "thread" ("public_id");
""", suppressTransaction: false);

            // Only rows whose status is 'Open' enter this partial index. Two threads may share a
            // rule_key when one is 'Closed' and the other 'Open', but setting the closed one back
            // to 'Open' fails while the other stays open.
            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_thread_rule_key" ON "thread" ("rule_key") WHERE "status" = 'Open';
""", suppressTransaction: false);

            // This supports listing the threads with a given status ordered or ranged by
            // last_member_at.
            migrationBuilder.Sql("""
CREATE INDEX "IX_thread_status_last_member_at" ON "thread" ("status", "last_member_at");
""", suppressTransaction: false);

            // The unique (thread_id, item_id) index leads with thread_id, so lookups by item alone
            // need this separate index.
            migrationBuilder.Sql("""
CREATE INDEX "IX_thread_item_item_id" ON "thread_item" ("item_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_thread_item_public_id" ON "thread_item" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_thread_item_thread_id_item_id" ON "thread_item" ("thread_id", "item_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_thread_claim_canonical_claim_id" ON "thread_claim" ("canonical_claim_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_thread_claim_claim_id" ON "thread_claim" ("claim_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_thread_claim_public_id" ON "thread_claim" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_thread_claim_thread_id_claim_id" ON "thread_claim" ("thread_id", "claim_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE UNIQUE INDEX "IX_user_thread_public_id" ON "user_thread" ("public_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_user_thread_thread_id" ON "user_thread" ("thread_id");
""", suppressTransaction: false);

            migrationBuilder.Sql("""
CREATE INDEX "IX_user_thread_user_id" ON "user_thread" ("user_id");
""", suppressTransaction: false);

            /*
            Backfill the taxonomy. Every statement is inline SQL; every value is a
            constant from the seed table above, escaped, or a GUIDv7.
            */
            var now = "2026-11-10 09:00:00";

            // Each topic inserts its tag before its aliases. The alias statements find the tag's
            // id through a SELECT, so they depend on running after that tag insert.
            foreach (var topic in _topics)
            {
                // Values are spliced into the SQL text, not bound as parameters, so each string
                // passes through Escape. All seed rows share the single fixed created_at in now,
                // and each NewId call yields a distinct public_id for the unique index.
                migrationBuilder.Sql(
                    $"INSERT INTO \"tag\" (\"name\", \"kind\", \"status\", \"created_at\", \"public_id\") " +
                    $"VALUES ('{Escape(topic.Name)}', 'Topic', 'Active', '{now}', '{NewId()}');",
                    suppressTransaction: false);

                // Prepend places the display name first, so it also becomes an alias. For example,
                // "sport" with no aliases gives one row, "sport". "guerra" gives three rows:
                // "guerra", "war" and "conflitto armato".
                foreach (var surface in topic.Aliases.Prepend(topic.Name))
                {
                    // INSERT ... SELECT copies the tag's id from the row just inserted. It writes
                    // one alias per Topic tag whose name matches, and the seed names are distinct,
                    // so each surface form produces exactly one row. The key comes from
                    // TagNames.Key and is escaped like the other values.
                    migrationBuilder.Sql(
                        $"INSERT INTO \"tag_alias\" (\"tag_id\", \"name\", \"key\", \"public_id\") " +
                        $"SELECT \"id\", '{Escape(surface)}', '{Escape(TagNames.Key(surface))}', '{NewId()}' " +
                        $"FROM \"tag\" WHERE \"kind\" = 'Topic' AND \"name\" = '{Escape(topic.Name)}';",
                        suppressTransaction: false);
                }
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Children first: thread_item, thread_claim and user_thread reference
            // thread; item_tag, item_tag_edit and tag_alias reference tag.
            migrationBuilder.Sql("""
DROP TABLE "user_thread";
""", suppressTransaction: false);

            // thread_claim and thread_item must go before thread because they reference it.
            migrationBuilder.Sql("""
DROP TABLE "thread_claim";
""", suppressTransaction: false);

            migrationBuilder.Sql("""
DROP TABLE "thread_item";
""", suppressTransaction: false);

            // thread is dropped only once its three child tables are gone.
            migrationBuilder.Sql("""
DROP TABLE "thread";
""", suppressTransaction: false);

            // item_tag_edit, item_tag and tag_alias reference tag, so they are dropped before it.
            migrationBuilder.Sql("""
DROP TABLE "item_tag_edit";
""", suppressTransaction: false);

            migrationBuilder.Sql("""
DROP TABLE "item_tag";
""", suppressTransaction: false);

            migrationBuilder.Sql("""
DROP TABLE "tag_alias";
""", suppressTransaction: false);

            // tag is dropped after every table that references it, including its own
            // merged_into_id self-reference.
            migrationBuilder.Sql("""
DROP TABLE "tag";
""", suppressTransaction: false);

            // The column is removed last, mirroring the fact that Up added it first.
            migrationBuilder.Sql("""
ALTER TABLE "item_version" DROP COLUMN "tagged_at";
""", suppressTransaction: false);
        }

        /// <summary>
        /// Single quotes are doubled so the value stays inside a SQL string literal. For example,
        /// l'ora becomes l''ora, while accented text such as "criminalità" passes through
        /// unchanged.
        /// </summary>
        private static string Escape(string value) => value.Replace("'", "''");

        /// <summary>
        /// Version 7 GUIDs begin with a timestamp, so ids created one after another sort roughly by
        /// creation time. The default ToString format is the 36-character hyphenated form,
        /// converted to upper case here.
        /// </summary>
        private static string NewId() => Guid.CreateVersion7().ToString().ToUpperInvariant();

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Only the version annotation is set here; no entity mappings are built for this
            // migration's target model.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12")
                ;
#pragma warning restore 612, 618
        }
    }
}
