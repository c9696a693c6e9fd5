/*
 * Creates the story, claim and market tables in a SQLite database as an Entity Framework Core
 * migration bound to CuratorDbContext. Up issues one raw CREATE TABLE per table and then one
 * CREATE INDEX per index. Every call passes suppressTransaction false, so all of them run inside
 * the migration's transaction. Each table comes after any table it references among those created
 * here. Down drops the same sixteen tables in exactly the reverse order. BuildTargetModel
 * describes the whole entity model the database should match after Up, including user, item and
 * source entities whose tables are neither created nor dropped here.
 */
using System;
using Curator.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Curator.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CuratorDbContext))]
    [Migration("20261107160000_StoriesAndMarket")]
    public class StoriesAndMarket : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Story rows. No CREATE TABLE or CREATE INDEX here uses IF NOT EXISTS, so Up fails at
            // the first object that already exists, and because the statements share one
            // transaction the earlier ones are rolled back with it. AUTOINCREMENT makes SQLite
            // issue ids above any ever used, so a deleted story's id is not handed out again. The
            // NOT NULL columns carry no DEFAULT, so every insert, from EF or from hand-written
            // SQL, must supply title, both timestamps, both revision counters, rebuild_pending,
            // status, item_count and public_id.
            migrationBuilder.Sql(@"CREATE TABLE ""story"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_story"" PRIMARY KEY AUTOINCREMENT,
    ""title"" TEXT NOT NULL,
    ""summary"" TEXT NULL,
    ""summary_model"" TEXT NULL,
    ""summary_prompt_version"" TEXT NULL,
    ""summarized_at"" TEXT NULL,
    ""created_at"" TEXT NOT NULL,
    ""last_activity_at"" TEXT NOT NULL,
    ""claims_revision"" INTEGER NOT NULL,
    ""summary_revision"" INTEGER NOT NULL,
    ""summary_scheduled_for"" TEXT NULL,
    ""rebuild_pending"" INTEGER NOT NULL,
    ""status"" TEXT NOT NULL,
    ""merged_into_id"" INTEGER NULL,
    ""vector_sum"" BLOB NULL,
    ""vector_model"" TEXT NULL,
    ""item_count"" INTEGER NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_story_story_merged_into_id"" FOREIGN KEY (""merged_into_id"") REFERENCES ""story"" (""id"") ON DELETE RESTRICT
);", suppressTransaction: false);

            // Instruments reference no other table, so their position in the creation order is
            // free. The boolean enabled is stored as INTEGER 0 or 1, and created_at as TEXT,
            // matching the bool and DateTime properties of the Instrument entity in
            // BuildTargetModel. symbol, name, kind and currency are all required, with no
            // defaults.
            migrationBuilder.Sql(@"CREATE TABLE ""instrument"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_instrument"" PRIMARY KEY AUTOINCREMENT,
    ""symbol"" TEXT NOT NULL,
    ""name"" TEXT NOT NULL,
    ""kind"" TEXT NOT NULL,
    ""currency"" TEXT NOT NULL,
    ""enabled"" INTEGER NOT NULL,
    ""created_at"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL
);", suppressTransaction: false);

            // The item_version table referenced here is not among the tables this Up creates;
            // BuildTargetModel describes it as the ItemVersion entity. ON DELETE CASCADE means
            // deleting an item version also deletes its embeddings, whenever SQLite foreign key
            // enforcement is on for the connection. vector is a required BLOB, and dimensions is a
            // required integer stored beside it. No constraint ties the two together.
            migrationBuilder.Sql(@"CREATE TABLE ""item_embedding"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_item_embedding"" PRIMARY KEY AUTOINCREMENT,
    ""item_version_id"" INTEGER NOT NULL,
    ""model"" TEXT NOT NULL,
    ""dimensions"" INTEGER NOT NULL,
    ""vector"" BLOB NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_item_embedding_item_version_item_version_id"" FOREIGN KEY (""item_version_id"") REFERENCES ""item_version"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Links an item to a story. Both foreign keys are RESTRICT. With enforcement on,
            // deleting a story, or an item from the item table, fails while any story_item row
            // still names it, so links must be removed or moved first. attached_at, effective_at
            // and method are required. similarity (REAL), model, prompt_version and reason may all
            // be NULL, so a link can be written without any of them.
            migrationBuilder.Sql(@"CREATE TABLE ""story_item"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_story_item"" PRIMARY KEY AUTOINCREMENT,
    ""story_id"" INTEGER NOT NULL,
    ""item_id"" INTEGER NOT NULL,
    ""attached_at"" TEXT NOT NULL,
    ""effective_at"" TEXT NOT NULL,
    ""method"" TEXT NOT NULL,
    ""similarity"" REAL NULL,
    ""model"" TEXT NULL,
    ""prompt_version"" TEXT NULL,
    ""reason"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_story_item_item_item_id"" FOREIGN KEY (""item_id"") REFERENCES ""item"" (""id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_story_item_story_story_id"" FOREIGN KEY (""story_id"") REFERENCES ""story"" (""id"") ON DELETE RESTRICT
);", suppressTransaction: false);

            // Audit rows for a story, removed together with their story through ON DELETE CASCADE.
            // The CHECK calls SQLite's json_valid on details. A JSON object such as {} passes, and
            // plain words that are not JSON make the insert fail. A NULL details makes json_valid
            // return NULL, which a CHECK treats as passing, so rows without details are allowed.
            // actor is optional.
            migrationBuilder.Sql(@"CREATE TABLE ""story_history"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_story_history"" PRIMARY KEY AUTOINCREMENT,
    ""story_id"" INTEGER NOT NULL,
    ""at"" TEXT NOT NULL,
    ""action"" TEXT NOT NULL,
    ""actor"" TEXT NULL,
    ""details"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""CK_story_history_details_json"" CHECK (json_valid(""details"")),
    CONSTRAINT ""FK_story_history_story_story_id"" FOREIGN KEY (""story_id"") REFERENCES ""story"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Statements drawn from one item version, numbered by ordinal. Deleting the version
            // cascades to its statements. claim.created_from_statement_id is RESTRICT, though, so
            // that cascade is refused as soon as any of the version's statements seeded a claim.
            // dimensions is NOT NULL while embedding and embedding_model are nullable, so a
            // statement with no vector still needs a dimensions value. superseded is an INTEGER
            // flag.
            migrationBuilder.Sql(@"CREATE TABLE ""statement"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_statement"" PRIMARY KEY AUTOINCREMENT,
    ""item_version_id"" INTEGER NOT NULL,
    ""ordinal"" INTEGER NOT NULL,
    ""text"" TEXT NOT NULL,
    ""model"" TEXT NULL,
    ""prompt_version"" TEXT NULL,
    ""created_at"" TEXT NOT NULL,
    ""embedding"" BLOB NULL,
    ""embedding_model"" TEXT NULL,
    ""dimensions"" INTEGER NOT NULL,
    ""superseded"" INTEGER NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_statement_item_version_item_version_id"" FOREIGN KEY (""item_version_id"") REFERENCES ""item_version"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Each claim belongs to a story and records the statement it was first created from.
            // Both references are RESTRICT, so neither that story nor that statement can be
            // deleted while the claim exists. Since statements cascade from item_version, an item
            // version whose statement seeded a claim cannot be deleted either. As with statement,
            // the embedding columns are optional but dimensions is required.
            migrationBuilder.Sql(@"CREATE TABLE ""claim"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_claim"" PRIMARY KEY AUTOINCREMENT,
    ""story_id"" INTEGER NOT NULL,
    ""text"" TEXT NOT NULL,
    ""created_from_statement_id"" INTEGER NOT NULL,
    ""created_at"" TEXT NOT NULL,
    ""status"" TEXT NOT NULL,
    ""embedding"" BLOB NULL,
    ""embedding_model"" TEXT NULL,
    ""dimensions"" INTEGER NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_claim_statement_created_from_statement_id"" FOREIGN KEY (""created_from_statement_id"") REFERENCES ""statement"" (""id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_claim_story_story_id"" FOREIGN KEY (""story_id"") REFERENCES ""story"" (""id"") ON DELETE RESTRICT
);", suppressTransaction: false);

            // Many-to-many link between claims and statements carrying a required relation label.
            // Both sides cascade, so removing either the claim or the statement drops the link
            // row. Cascades from item_version reach these rows through statement, and deleting a
            // claim reaches them directly.
            migrationBuilder.Sql(@"CREATE TABLE ""claim_statement"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_claim_statement"" PRIMARY KEY AUTOINCREMENT,
    ""claim_id"" INTEGER NOT NULL,
    ""statement_id"" INTEGER NOT NULL,
    ""relation"" TEXT NOT NULL,
    ""model"" TEXT NULL,
    ""prompt_version"" TEXT NULL,
    ""created_at"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_claim_statement_claim_claim_id"" FOREIGN KEY (""claim_id"") REFERENCES ""claim"" (""id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_claim_statement_statement_statement_id"" FOREIGN KEY (""statement_id"") REFERENCES ""statement"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Labelled links between two claims, stored with a direction: claim_id on one end and
            // other_claim_id on the other. Both foreign keys point at claim and both cascade, so
            // deleting a claim removes every row in which it appears at either end. model and
            // prompt_version are optional, and created_at is required.
            migrationBuilder.Sql(@"CREATE TABLE ""claim_relation"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_claim_relation"" PRIMARY KEY AUTOINCREMENT,
    ""claim_id"" INTEGER NOT NULL,
    ""other_claim_id"" INTEGER NOT NULL,
    ""kind"" TEXT NOT NULL,
    ""model"" TEXT NULL,
    ""prompt_version"" TEXT NULL,
    ""created_at"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_claim_relation_claim_claim_id"" FOREIGN KEY (""claim_id"") REFERENCES ""claim"" (""id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_claim_relation_claim_other_claim_id"" FOREIGN KEY (""other_claim_id"") REFERENCES ""claim"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Audit rows for a claim, deleted together with the claim. The json_valid rule is the
            // same as on story_history: NULL details passes and non-JSON text is rejected. Unlike
            // story_history, this table has no actor column.
            migrationBuilder.Sql(@"CREATE TABLE ""claim_history"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_claim_history"" PRIMARY KEY AUTOINCREMENT,
    ""claim_id"" INTEGER NOT NULL,
    ""at"" TEXT NOT NULL,
    ""action"" TEXT NOT NULL,
    ""details"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""CK_claim_history_details_json"" CHECK (json_valid(""details"")),
    CONSTRAINT ""FK_claim_history_claim_claim_id"" FOREIGN KEY (""claim_id"") REFERENCES ""claim"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Per-user flags on a story. Deleting either the user or the story removes the row.
            // followed and saved are required INTEGER flags, while followed_at and saved_at are
            // nullable. No constraint requires a timestamp to be set when its flag is 1, or
            // cleared when it is 0.
            migrationBuilder.Sql(@"CREATE TABLE ""user_story"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_user_story"" PRIMARY KEY AUTOINCREMENT,
    ""user_id"" INTEGER NOT NULL,
    ""story_id"" INTEGER NOT NULL,
    ""followed"" INTEGER NOT NULL,
    ""followed_at"" TEXT NULL,
    ""saved"" INTEGER NOT NULL,
    ""saved_at"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_user_story_story_story_id"" FOREIGN KEY (""story_id"") REFERENCES ""story"" (""id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_user_story_user_user_id"" FOREIGN KEY (""user_id"") REFERENCES ""user"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Maps an instrument to a source under a provider_symbol, with a priority and an
            // enabled flag. Deleting an instrument cascades here. A source cannot be deleted while
            // any row names it, because that reference is RESTRICT. flagged_at and flag_reason are
            // both nullable and independent of each other. priority is a required integer with no
            // default.
            migrationBuilder.Sql(@"CREATE TABLE ""instrument_source"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_instrument_source"" PRIMARY KEY AUTOINCREMENT,
    ""instrument_id"" INTEGER NOT NULL,
    ""source_id"" INTEGER NOT NULL,
    ""provider_symbol"" TEXT NOT NULL,
    ""priority"" INTEGER NOT NULL,
    ""enabled"" INTEGER NOT NULL,
    ""flagged_at"" TEXT NULL,
    ""flag_reason"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_instrument_source_instrument_instrument_id"" FOREIGN KEY (""instrument_id"") REFERENCES ""instrument"" (""id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_instrument_source_source_source_id"" FOREIGN KEY (""source_id"") REFERENCES ""source"" (""id"") ON DELETE RESTRICT
);", suppressTransaction: false);

            // Daily bars. open, high, low and close are required, and volume is optional. All five
            // are decimal properties stored as TEXT, so comparisons or ORDER BY written in SQL
            // against them compare strings, and '10.5' sorts before '9.2'. date is a DateOnly kept
            // as TEXT. source_id is RESTRICT, so a source with quotes cannot be deleted, while
            // deleting the instrument removes its quotes.
            migrationBuilder.Sql(@"CREATE TABLE ""quote"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_quote"" PRIMARY KEY AUTOINCREMENT,
    ""instrument_id"" INTEGER NOT NULL,
    ""date"" TEXT NOT NULL,
    ""open"" TEXT NOT NULL,
    ""high"" TEXT NOT NULL,
    ""low"" TEXT NOT NULL,
    ""close"" TEXT NOT NULL,
    ""volume"" TEXT NULL,
    ""source_id"" INTEGER NOT NULL,
    ""ingested_at"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_quote_instrument_instrument_id"" FOREIGN KEY (""instrument_id"") REFERENCES ""instrument"" (""id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_quote_source_source_id"" FOREIGN KEY (""source_id"") REFERENCES ""source"" (""id"") ON DELETE RESTRICT
);", suppressTransaction: false);

            // A user following an instrument. Both references cascade, so the row goes with either
            // the user or the instrument. Unlike user_story, there is no flag column and
            // followed_at is required, so the presence of a row is the only state kept.
            migrationBuilder.Sql(@"CREATE TABLE ""user_instrument"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_user_instrument"" PRIMARY KEY AUTOINCREMENT,
    ""user_id"" INTEGER NOT NULL,
    ""instrument_id"" INTEGER NOT NULL,
    ""followed_at"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_user_instrument_instrument_instrument_id"" FOREIGN KEY (""instrument_id"") REFERENCES ""instrument"" (""id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_user_instrument_user_user_id"" FOREIGN KEY (""user_id"") REFERENCES ""user"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Tasks tied to an instrument and a source, carrying the provider_symbol used and a
            // from/to date range. from and to are SQL keywords. They work as column names only
            // because every identifier in these statements is double-quoted, and hand-written SQL
            // must quote them the same way. lease_expires_at, cost and bars are required with no
            // default. completed_at, failure_reason and error may be NULL.
            migrationBuilder.Sql(@"CREATE TABLE ""market_task"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_market_task"" PRIMARY KEY AUTOINCREMENT,
    ""instrument_id"" INTEGER NOT NULL,
    ""source_id"" INTEGER NOT NULL,
    ""provider_symbol"" TEXT NOT NULL,
    ""from"" TEXT NOT NULL,
    ""to"" TEXT NOT NULL,
    ""cost"" INTEGER NOT NULL,
    ""status"" TEXT NOT NULL,
    ""failure_reason"" TEXT NULL,
    ""error"" TEXT NULL,
    ""issued_at"" TEXT NOT NULL,
    ""lease_expires_at"" TEXT NOT NULL,
    ""completed_at"" TEXT NULL,
    ""bars"" INTEGER NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_market_task_instrument_instrument_id"" FOREIGN KEY (""instrument_id"") REFERENCES ""instrument"" (""id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_market_task_source_source_id"" FOREIGN KEY (""source_id"") REFERENCES ""source"" (""id"") ON DELETE RESTRICT
);", suppressTransaction: false);

            // Per-source counters and cooldown. It is the only market table whose source reference
            // cascades, so the row disappears with its source. That source can be deleted only
            // after the RESTRICT references from instrument_source, quote, market_task and item
            // are gone. cooldown_until and last_error are nullable, and consecutive_errors is a
            // required integer.
            migrationBuilder.Sql(@"CREATE TABLE ""source_state"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_source_state"" PRIMARY KEY AUTOINCREMENT,
    ""source_id"" INTEGER NOT NULL,
    ""cooldown_until"" TEXT NULL,
    ""consecutive_errors"" INTEGER NOT NULL,
    ""last_error"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_source_state_source_source_id"" FOREIGN KEY (""source_id"") REFERENCES ""source"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // Across the indexes below, every foreign-key column created by this migration is the
            // leading column of at least one index. SQLite can therefore find child rows by index
            // when a parent row is deleted and a RESTRICT or CASCADE rule must be applied, rather
            // than scanning the child table.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_story_merged_into_id"" ON ""story"" (""merged_into_id"");", suppressTransaction: false);

            // Every table created here gets a unique index on public_id. With the column NOT NULL
            // everywhere, each insert must supply a value that no other row of that table already
            // holds, giving a second unique key beside the integer id.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_story_public_id"" ON ""story"" (""public_id"");", suppressTransaction: false);

            // The composite index puts status first. Through SQLite's leftmost-prefix use of
            // indexes, it serves queries that filter on status and then range over or order by
            // last_activity_at, and it also serves filters on status alone. It does not help a
            // filter on last_activity_at alone.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_story_status_last_activity_at"" ON ""story"" (""status"", ""last_activity_at"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_instrument_public_id"" ON ""instrument"" (""public_id"");", suppressTransaction: false);

            // Makes symbol unique across instruments, so inserting a second instrument with an
            // existing symbol fails. The column uses SQLite's default BINARY collation, so the
            // comparison is case-sensitive and two symbols that differ only in letter case can
            // coexist.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_instrument_symbol"" ON ""instrument"" (""symbol"");", suppressTransaction: false);

            // Allows one embedding per pair of version and model string. A second insert for the
            // same version and model fails, and replacing a vector means updating the existing
            // row. Because item_version_id leads, the index also finds all embeddings of a single
            // version.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_item_embedding_item_version_id_model"" ON ""item_embedding"" (""item_version_id"", ""model"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_item_embedding_public_id"" ON ""item_embedding"" (""public_id"");", suppressTransaction: false);

            // Unique on item_id, so an item can belong to at most one story at a time. Attaching
            // an already-attached item to another story fails as an insert and has to be done by
            // changing story_id on the existing row.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_story_item_item_id"" ON ""story_item"" (""item_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_story_item_public_id"" ON ""story_item"" (""public_id"");", suppressTransaction: false);

            // Non-unique index that lists a story's items. It also supports the RESTRICT check on
            // story deletion.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_story_item_story_id"" ON ""story_item"" (""story_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_story_history_public_id"" ON ""story_history"" (""public_id"");", suppressTransaction: false);

            // Finds a story's history rows, including when the cascade from a story deletion
            // removes them.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_story_history_story_id"" ON ""story_history"" (""story_id"");", suppressTransaction: false);

            // Keeps each ordinal single within one item version. For example, ordinals 0, 1 and 2
            // can each appear once for version 7, while version 8 may reuse the same numbers.
            // Writing a new set of statements for a version that already has them fails on the
            // first repeated ordinal.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_statement_item_version_id_ordinal"" ON ""statement"" (""item_version_id"", ""ordinal"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_statement_public_id"" ON ""statement"" (""public_id"");", suppressTransaction: false);

            // Lets SQLite find the claims created from a statement, which the RESTRICT rule needs
            // when that statement, or the item version owning it, is deleted.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_claim_created_from_statement_id"" ON ""claim"" (""created_from_statement_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_claim_public_id"" ON ""claim"" (""public_id"");", suppressTransaction: false);

            // Lists a story's claims and backs the RESTRICT check when a story is deleted.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_claim_story_id"" ON ""claim"" (""story_id"");", suppressTransaction: false);

            // Allows one row per claim and statement pair, so a statement holds a single relation
            // value toward a given claim. Recording a different relation for the same pair means
            // updating that row.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_claim_statement_claim_id_statement_id"" ON ""claim_statement"" (""claim_id"", ""statement_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_claim_statement_public_id"" ON ""claim_statement"" (""public_id"");", suppressTransaction: false);

            // The composite index above leads with claim_id, so this separate index on
            // statement_id serves lookups and cascades coming from the statement side.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_claim_statement_statement_id"" ON ""claim_statement"" (""statement_id"");", suppressTransaction: false);

            // Unique over claim_id, other_claim_id and kind, in that order, so direction matters.
            // For claims 3 and 5, the rows (3, 5, kind) and (5, 3, kind) are distinct and may both
            // exist, and the same ordered pair may hold several rows with different kinds.
            // Repeating an identical triple fails.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_claim_relation_claim_id_other_claim_id_kind"" ON ""claim_relation"" (""claim_id"", ""other_claim_id"", ""kind"");", suppressTransaction: false);

            // The triple index leads with claim_id, so other_claim_id needs its own index. Without
            // it, the cascade that fires when a claim is deleted would have no index for rows in
            // which that claim is the other end.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_claim_relation_other_claim_id"" ON ""claim_relation"" (""other_claim_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_claim_relation_public_id"" ON ""claim_relation"" (""public_id"");", suppressTransaction: false);

            // Finds a claim's history rows, including when they are removed by the cascade from a
            // claim deletion.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_claim_history_claim_id"" ON ""claim_history"" (""claim_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_claim_history_public_id"" ON ""claim_history"" (""public_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_story_public_id"" ON ""user_story"" (""public_id"");", suppressTransaction: false);

            // The composite below leads with user_id, so this index serves the story side: listing
            // who follows or saved a story, and the cascade when a story is deleted.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_user_story_story_id"" ON ""user_story"" (""story_id"");", suppressTransaction: false);

            // One row per user and story, holding both the followed and saved flags. Setting a
            // second flag for a pair that already has a row must update that row, since a new
            // insert fails.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_story_user_id_story_id"" ON ""user_story"" (""user_id"", ""story_id"");", suppressTransaction: false);

            // One mapping per instrument and source, so a source offers a single provider_symbol
            // and priority for a given instrument. provider_symbol itself is not unique, so two
            // instruments may share one.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_instrument_source_instrument_id_source_id"" ON ""instrument_source"" (""instrument_id"", ""source_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_instrument_source_public_id"" ON ""instrument_source"" (""public_id"");", suppressTransaction: false);

            // Indexes source_id alone for the RESTRICT check when a source is deleted and for
            // listing the instruments a source serves.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_instrument_source_source_id"" ON ""instrument_source"" (""source_id"");", suppressTransaction: false);

            // Allows one bar per instrument per date across all sources. A bar for the same
            // instrument and day from a second source cannot be inserted as a new row, and
            // source_id records which source supplied the stored bar.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_quote_instrument_id_date"" ON ""quote"" (""instrument_id"", ""date"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_quote_public_id"" ON ""quote"" (""public_id"");", suppressTransaction: false);

            // Supports the RESTRICT check on source deletion and lookups of bars by source.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_quote_source_id"" ON ""quote"" (""source_id"");", suppressTransaction: false);

            // The composite below leads with user_id, so instrument_id gets its own index for
            // listing followers and for the cascade when an instrument is deleted.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_user_instrument_instrument_id"" ON ""user_instrument"" (""instrument_id"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_instrument_public_id"" ON ""user_instrument"" (""public_id"");", suppressTransaction: false);

            // A user can follow an instrument once, so a repeated follow must check for the
            // existing row, because a second insert fails.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_instrument_user_id_instrument_id"" ON ""user_instrument"" (""user_id"", ""instrument_id"");", suppressTransaction: false);

            // Serves filters on instrument and status together, and on instrument alone through
            // the leading column, which also covers the cascade from instrument deletion. There is
            // no separate index on instrument_id for this table.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_market_task_instrument_id_status"" ON ""market_task"" (""instrument_id"", ""status"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_market_task_public_id"" ON ""market_task"" (""public_id"");", suppressTransaction: false);

            // Serves queries that take one source's tasks in issued_at order or over an issued_at
            // range. Its leading source_id column also backs the RESTRICT check on source
            // deletion.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_market_task_source_id_issued_at"" ON ""market_task"" (""source_id"", ""issued_at"");", suppressTransaction: false);

            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_source_state_public_id"" ON ""source_state"" (""public_id"");", suppressTransaction: false);

            // Unique on source_id, so a source has at most one state row. Updates must find and
            // change that row rather than append, and a second insert for the same source fails.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_source_state_source_id"" ON ""source_state"" (""source_id"");", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the sixteen tables in exactly the reverse of Up's creation order, so each
            // table goes before any table it references. SQLite drops a table's indexes along with
            // it, so the indexes need no separate calls. item, item_version, user and source are
            // left in place. Every row held in the dropped tables is lost.
            migrationBuilder.DropTable(
                name: "source_state");

            migrationBuilder.DropTable(
                name: "market_task");

            migrationBuilder.DropTable(
                name: "user_instrument");

            migrationBuilder.DropTable(
                name: "quote");

            migrationBuilder.DropTable(
                name: "instrument_source");

            migrationBuilder.DropTable(
                name: "user_story");

            migrationBuilder.DropTable(
                name: "claim_history");

            migrationBuilder.DropTable(
                name: "claim_relation");

            migrationBuilder.DropTable(
                name: "claim_statement");

            // claim is dropped only after claim_history, claim_relation and claim_statement, which
            // all reference it.
            migrationBuilder.DropTable(
                name: "claim");

            // statement follows claim and claim_statement, which were its only referencing tables.
            migrationBuilder.DropTable(
                name: "statement");

            migrationBuilder.DropTable(
                name: "story_history");

            migrationBuilder.DropTable(
                name: "story_item");

            migrationBuilder.DropTable(
                name: "item_embedding");

            // instrument comes after instrument_source, quote, user_instrument and market_task,
            // all of which point at it.
            migrationBuilder.DropTable(
                name: "instrument");

            // story is dropped last because story_item, story_history, claim and user_story
            // reference it, and its own merged_into_id refers back to story.
            migrationBuilder.DropTable(
                name: "story");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Warnings 612 and 618, the C# warnings for use of obsolete members, are silenced
            // across the model body and restored after its last statement. The version annotation
            // is metadata for the migrations tooling and changes no schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            // Entities are named by string rather than by CLR type, so this model does not depend
            // on the current shape of the domain classes. None of the entities from here up to
            // ItemEmbedding has a table created or dropped in this migration. They are described
            // so the model is complete. HasMaxLength values are model metadata only, because
            // SQLite does not enforce TEXT lengths.
            modelBuilder.Entity("Curator.Domain.Settings.Setting", b =>
                {
                    // ValueGeneratedOnAdd on a long key means EF inserts without an Id and reads
                    // back the value the database assigns. This matches the AUTOINCREMENT keys in
                    // the CREATE TABLE statements of Up.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<bool>("IsSecret")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_secret");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    // Guid stored as TEXT. The unique index declared below makes it a second key
                    // beside Id, the same pattern as the public_id column on every table created
                    // in Up.
                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_by");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("value");

                    b.HasKey("Id");

                    // Key is unique, so each setting name appears once. Changing a setting means
                    // updating its row rather than inserting a second one.
                    b.HasIndex("Key")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("setting");
                });

            // Subject is required, capped at 200 characters in the model and unique, alongside
            // PublicId. user_story and user_instrument reference this entity's key with cascading
            // deletes, so removing a user removes those rows too.
            modelBuilder.Entity("Curator.Domain.Users.User", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("DisplayName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("display_name");

                    b.Property<DateTime>("FirstSeenAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("first_seen_at");

                    b.Property<DateTime>("LastSeenAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_seen_at");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("subject");

                    b.HasKey("Id");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.HasIndex("Subject")
                        .IsUnique();

                    b.ToTable("user");
                });

            modelBuilder.Entity("Curator.Domain.Users.UserPreference", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("UserId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("user_id");

                    // Value is required and carries the Curator:Json annotation. In this model,
                    // every property with that annotation sits on a table that also has a
                    // json_valid check constraint on the same column, as this one does below.
                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("value")
                        .HasAnnotation("Curator:Json", true);

                    b.HasKey("Id");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    // One value per key per user, while different users may store the same key. A
                    // second insert for an existing user and key fails.
                    b.HasIndex("UserId", "Key")
                        .IsUnique();

                    // The check constraint is declared inside ToTable so the model knows about it.
                    // Value is required and never NULL, so every stored preference must be valid
                    // JSON.
                    b.ToTable("user_preference", t =>
                        {
                            t.HasCheckConstraint("CK_user_preference_value_json", "json_valid(\"value\")");
                        });
                });

            // A second Entity call for the same type adds its relationships. EF merges repeated
            // Entity blocks, so splitting properties from relationships does not change the
            // resulting model.
            modelBuilder.Entity("Curator.Domain.Users.UserPreference", b =>
                {
                    // Required and cascading: deleting a user deletes their preferences. The
                    // Preferences collection on User, declared in the next block, is the other
                    // side of this same relationship.
                    b.HasOne("Curator.Domain.Users.User", "User")
                        .WithMany("Preferences")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("User");
                });

            modelBuilder.Entity("Curator.Domain.Users.User", b =>
                {
                    b.Navigation("Preferences");
                });

            // Item has no table change here. It is modelled because story_item refers to it, and
            // that RESTRICT reference blocks deleting an item still attached to a story.
            modelBuilder.Entity("Curator.Domain.Items.Item", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("ExternalId")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT")
                        .HasColumnName("external_id");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("SourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("source_id");

                    b.Property<string>("Url")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("url");

                    b.HasKey("Id");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    // The source and external id pair is unique, so an external id may recur
                    // across sources but only once within one source.
                    b.HasIndex("SourceId", "ExternalId")
                        .IsUnique();

                    b.ToTable("item");
                });

            modelBuilder.Entity("Curator.Domain.Items.ItemVersion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER")
                        .HasColumnName("attempts");

                    b.Property<string>("Author")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("author");

                    b.Property<string>("Body")
                        .HasColumnType("TEXT")
                        .HasColumnName("body");

                    // ContentHash is required. Together with ItemId it forms the unique index
                    // further down, so one item cannot hold two versions with the same hash.
                    b.Property<string>("ContentHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_hash");

                    b.Property<DateTime>("IngestedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("ingested_at");

                    b.Property<long>("ItemId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("item_id");

                    b.Property<string>("Language")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("language");

                    b.Property<DateTime?>("LastEnqueuedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_enqueued_at");

                    b.Property<string>("LastError")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_error");

                    b.Property<string>("Lead")
                        .HasColumnType("TEXT")
                        .HasColumnName("lead");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<DateTime?>("PublishedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("published_at");

                    b.Property<string>("Raw")
                        .HasColumnType("TEXT")
                        .HasColumnName("raw")
                        .HasAnnotation("Curator:Json", true);

                    // Status is a required string capped at 20 characters in the model. It is
                    // indexed on its own below, next to IngestedAt, for filtering.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<bool>("Superseded")
                        .HasColumnType("INTEGER")
                        .HasColumnName("superseded");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<bool>("Truncated")
                        .HasColumnType("INTEGER")
                        .HasColumnName("truncated");

                    b.HasKey("Id");

                    b.HasIndex("IngestedAt");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.HasIndex("Status");

                    // Unique per item and content hash. Storing an unchanged version again fails
                    // as an insert rather than creating a duplicate row.
                    b.HasIndex("ItemId", "ContentHash")
                        .IsUnique();

                    // Raw is optional. A NULL raw passes json_valid's check, while any non-NULL
                    // raw text must be valid JSON.
                    b.ToTable("item_version", t =>
                        {
                            t.HasCheckConstraint("CK_item_version_raw_json", "json_valid(\"raw\")");
                        });
                });

            // ApiKey appears only as part of the complete model. KeyHash is required and unique,
            // so no two keys may share a stored hash, and RevokedAt is an optional timestamp with
            // no index.
            modelBuilder.Entity("Curator.Domain.Sources.ApiKey", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    b.Property<string>("KeyHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("key_hash");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("Prefix")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT")
                        .HasColumnName("prefix");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<DateTime?>("RevokedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("revoked_at");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("scope");

                    b.HasKey("Id");

                    b.HasIndex("KeyHash")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("api_key");
                });

            // Source is the parent of instrument_source, quote, market_task, source_state and
            // item. Only source_state cascades from it, so a source with any of the other child
            // rows cannot be deleted.
            modelBuilder.Entity("Curator.Domain.Sources.Source", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Config")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("config")
                        .HasAnnotation("Curator:Json", true);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    b.Property<string>("Fetcher")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("fetcher");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<string>("LastPollError")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_poll_error");

                    b.Property<DateTime?>("LastPolledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_polled_at");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_by");

                    b.HasKey("Id");

                    b.HasIndex("Fetcher");

                    b.HasIndex("Key")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    // Config is required, so json_valid always sees text here and every source
                    // configuration must be valid JSON.
                    b.ToTable("source", t =>
                        {
                            t.HasCheckConstraint("CK_source_config_json", "json_valid(\"config\")");
                        });
                });

            // Restrict means a source with items cannot be deleted. WithMany with no name means
            // Source has no collection navigation back to its items, and only Item.Source is
            // navigable.
            modelBuilder.Entity("Curator.Domain.Items.Item", b =>
                {
                    b.HasOne("Curator.Domain.Sources.Source", "Source")
                        .WithMany()
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Source");
                });

            modelBuilder.Entity("Curator.Domain.Items.ItemVersion", b =>
                {
                    // Deleting an item cascades to its versions and from there to item_embedding
                    // and statement rows. The cascade is refused if a statement seeded a claim,
                    // and before that an item still linked in story_item cannot be deleted at all.
                    b.HasOne("Curator.Domain.Items.Item", "Item")
                        .WithMany("Versions")
                        .HasForeignKey("ItemId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Item");
                });

            modelBuilder.Entity("Curator.Domain.Items.Item", b =>
                {
                    b.Navigation("Versions");
                });

            // Entities from here to SourceState correspond to the tables Up creates. Up uses raw
            // SQL rather than CreateTable, so column names, types and nullability here and in
            // those CREATE TABLE texts are kept in step only by matching them. A change to one has
            // to be mirrored in the other.
            modelBuilder.Entity("Curator.Domain.Stories.ItemEmbedding", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<int>("Dimensions")
                        .HasColumnType("INTEGER")
                        .HasColumnName("dimensions");

                    b.Property<long>("ItemVersionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("item_version_id");

                    b.Property<string>("Model")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("model");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    // Vector is a required byte array, which is why the column is BLOB NOT NULL.
                    b.Property<byte[]>("Vector")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("vector");

                    b.HasKey("Id");

                    // The index name EF derives from table and column names,
                    // IX_item_embedding_item_version_id_model, is the same name Up uses, so the
                    // model and the database agree on the index.
                    b.HasIndex("ItemVersionId", "Model")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("item_embedding");
                });

            // Title is capped at 1000 characters and Status at 20 in the model. The database
            // enforces neither limit. ClaimsRevision, SummaryRevision and ItemCount are
            // non-nullable ints, so EF always sends a value for the NOT NULL columns that have no
            // default.
            modelBuilder.Entity("Curator.Domain.Stories.Story", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<int>("ClaimsRevision")
                        .HasColumnType("INTEGER")
                        .HasColumnName("claims_revision");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<int>("ItemCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("item_count");

                    b.Property<DateTime>("LastActivityAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_activity_at");

                    // A nullable long, so a story may have no merge target. The self-reference
                    // that uses it is configured further down as optional and RESTRICT.
                    b.Property<long?>("MergedIntoId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("merged_into_id");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<bool>("RebuildPending")
                        .HasColumnType("INTEGER")
                        .HasColumnName("rebuild_pending");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<DateTime?>("SummarizedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("summarized_at");

                    b.Property<string>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    b.Property<string>("SummaryModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("summary_model");

                    b.Property<string>("SummaryPromptVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("summary_prompt_version");

                    b.Property<int>("SummaryRevision")
                        .HasColumnType("INTEGER")
                        .HasColumnName("summary_revision");

                    b.Property<DateTime?>("SummaryScheduledFor")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary_scheduled_for");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<string>("VectorModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("vector_model");

                    // VectorSum and VectorModel are both nullable, so a story can exist with no
                    // stored vector.
                    b.Property<byte[]>("VectorSum")
                        .HasColumnType("BLOB")
                        .HasColumnName("vector_sum");

                    b.HasKey("Id");

                    b.HasIndex("MergedIntoId");

                    // Declared as a composite with Status first, matching the column order in Up's
                    // CREATE INDEX. Swapping the order here without changing Up would make the
                    // model and database disagree.
                    b.HasIndex("Status", "LastActivityAt");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("story");
                });

            modelBuilder.Entity("Curator.Domain.Stories.StoryItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("AttachedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("attached_at");

                    b.Property<DateTime>("EffectiveAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("effective_at");

                    b.Property<long>("ItemId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("item_id");

                    b.Property<string>("Method")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("method");

                    b.Property<string>("Model")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("model");

                    b.Property<string>("PromptVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("prompt_version");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<string>("Reason")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("reason");

                    // Similarity is a nullable double mapped to REAL, so a link can carry no
                    // score.
                    b.Property<double?>("Similarity")
                        .HasColumnType("REAL")
                        .HasColumnName("similarity");

                    b.Property<long>("StoryId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("story_id");

                    b.HasKey("Id");

                    // Mirrors Up's unique index on item_id: an item may sit in only one story.
                    b.HasIndex("ItemId")
                        .IsUnique();

                    b.HasIndex("StoryId");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("story_item");
                });

            modelBuilder.Entity("Curator.Domain.Stories.StoryHistory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    b.Property<string>("Actor")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor");

                    b.Property<DateTime>("At")
                        .HasColumnType("TEXT")
                        .HasColumnName("at");

                    // Details is optional, so the json_valid check declared below lets NULL
                    // through and rejects only non-JSON text.
                    b.Property<string>("Details")
                        .HasColumnType("TEXT")
                        .HasColumnName("details")
                        .HasAnnotation("Curator:Json", true);

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("StoryId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("story_id");

                    b.HasKey("Id");

                    b.HasIndex("StoryId");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("story_history", t =>
                        {
                            // The check constraint name matches the one written in Up's
                            // story_history CREATE TABLE. Renaming it in only one place would
                            // leave the model and database describing different constraints.
                            t.HasCheckConstraint("CK_story_history_details_json", "json_valid(\"details\")");
                        });
                });

            modelBuilder.Entity("Curator.Domain.Stories.Statement", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    // Dimensions is a non-nullable int even though Embedding and EmbeddingModel
                    // are nullable, matching the NOT NULL dimensions column in Up.
                    b.Property<int>("Dimensions")
                        .HasColumnType("INTEGER")
                        .HasColumnName("dimensions");

                    b.Property<byte[]>("Embedding")
                        .HasColumnType("BLOB")
                        .HasColumnName("embedding");

                    b.Property<string>("EmbeddingModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding_model");

                    b.Property<long>("ItemVersionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("item_version_id");

                    b.Property<string>("Model")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("model");

                    b.Property<int>("Ordinal")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ordinal");

                    b.Property<string>("PromptVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("prompt_version");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<bool>("Superseded")
                        .HasColumnType("INTEGER")
                        .HasColumnName("superseded");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("text");

                    b.HasKey("Id");

                    // Ordinal uniqueness per item version, as created in Up under the same name.
                    b.HasIndex("ItemVersionId", "Ordinal")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("statement");
                });

            modelBuilder.Entity("Curator.Domain.Stories.Claim", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<long>("CreatedFromStatementId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_from_statement_id");

                    b.Property<int>("Dimensions")
                        .HasColumnType("INTEGER")
                        .HasColumnName("dimensions");

                    b.Property<byte[]>("Embedding")
                        .HasColumnType("BLOB")
                        .HasColumnName("embedding");

                    b.Property<string>("EmbeddingModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding_model");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    // Status is required and capped at 30 characters, wider than the 20-character
                    // status on Story.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<long>("StoryId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("story_id");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("text");

                    b.HasKey("Id");

                    b.HasIndex("CreatedFromStatementId");

                    b.HasIndex("StoryId");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("claim");
                });

            modelBuilder.Entity("Curator.Domain.Stories.ClaimStatement", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<long>("ClaimId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("claim_id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Model")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("model");

                    b.Property<string>("PromptVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("prompt_version");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    // Relation is required, 20 characters at most in the model. Only one relation
                    // value can exist per claim and statement pair.
                    b.Property<string>("Relation")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("relation");

                    b.Property<long>("StatementId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("statement_id");

                    b.HasKey("Id");

                    b.HasIndex("StatementId");

                    b.HasIndex("ClaimId", "StatementId")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("claim_statement");
                });

            modelBuilder.Entity("Curator.Domain.Stories.ClaimRelation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<long>("ClaimId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("claim_id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<string>("Model")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("model");

                    b.Property<long>("OtherClaimId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("other_claim_id");

                    b.Property<string>("PromptVersion")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("prompt_version");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.HasKey("Id");

                    b.HasIndex("OtherClaimId");

                    // The three-column unique index is declared in the same order as in Up:
                    // ClaimId, OtherClaimId, Kind.
                    b.HasIndex("ClaimId", "OtherClaimId", "Kind")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("claim_relation");
                });

            modelBuilder.Entity("Curator.Domain.Stories.ClaimHistory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    b.Property<DateTime>("At")
                        .HasColumnType("TEXT")
                        .HasColumnName("at");

                    b.Property<long>("ClaimId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("claim_id");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT")
                        .HasColumnName("details")
                        .HasAnnotation("Curator:Json", true);

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.HasKey("Id");

                    b.HasIndex("ClaimId");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("claim_history", t =>
                        {
                            t.HasCheckConstraint("CK_claim_history_details_json", "json_valid(\"details\")");
                        });
                });

            modelBuilder.Entity("Curator.Domain.Stories.UserStory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    // Followed and Saved are non-nullable bools stored as INTEGER, and FollowedAt
                    // and SavedAt are nullable DateTimes.
                    b.Property<bool>("Followed")
                        .HasColumnType("INTEGER")
                        .HasColumnName("followed");

                    b.Property<DateTime?>("FollowedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("followed_at");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<bool>("Saved")
                        .HasColumnType("INTEGER")
                        .HasColumnName("saved");

                    b.Property<DateTime?>("SavedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("saved_at");

                    b.Property<long>("StoryId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("story_id");

                    b.Property<long>("UserId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("user_id");

                    b.HasKey("Id");

                    b.HasIndex("StoryId");

                    b.HasIndex("UserId", "StoryId")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("user_story");
                });

            modelBuilder.Entity("Curator.Domain.Market.Instrument", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    // Currency is required, capped at 10 characters in the model.
                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT")
                        .HasColumnName("currency");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<string>("Symbol")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasColumnName("symbol");

                    b.HasKey("Id");

                    b.HasIndex("Symbol")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("instrument");
                });

            modelBuilder.Entity("Curator.Domain.Market.InstrumentSource", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    b.Property<string>("FlagReason")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT")
                        .HasColumnName("flag_reason");

                    b.Property<DateTime?>("FlaggedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("flagged_at");

                    b.Property<long>("InstrumentId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("instrument_id");

                    // Priority is a required int with no default in Up, so EF sends it on every
                    // insert.
                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER")
                        .HasColumnName("priority");

                    b.Property<string>("ProviderSymbol")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("provider_symbol");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("SourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("source_id");

                    b.HasKey("Id");

                    b.HasIndex("SourceId");

                    b.HasIndex("InstrumentId", "SourceId")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("instrument_source");
                });

            modelBuilder.Entity("Curator.Domain.Market.Quote", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    // Decimal mapped to TEXT, so exact digits are stored as text and SQL-side
                    // comparison of Close is by string.
                    b.Property<decimal>("Close")
                        .HasColumnType("TEXT")
                        .HasColumnName("close");

                    // DateOnly mapped to TEXT. With InstrumentId, it forms the unique
                    // one-bar-per-day index below.
                    b.Property<DateOnly>("Date")
                        .HasColumnType("TEXT")
                        .HasColumnName("date");

                    b.Property<decimal>("High")
                        .HasColumnType("TEXT")
                        .HasColumnName("high");

                    b.Property<DateTime>("IngestedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("ingested_at");

                    b.Property<long>("InstrumentId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("instrument_id");

                    b.Property<decimal>("Low")
                        .HasColumnType("TEXT")
                        .HasColumnName("low");

                    b.Property<decimal>("Open")
                        .HasColumnType("TEXT")
                        .HasColumnName("open");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("SourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("source_id");

                    b.Property<decimal?>("Volume")
                        .HasColumnType("TEXT")
                        .HasColumnName("volume");

                    b.HasKey("Id");

                    b.HasIndex("SourceId");

                    b.HasIndex("InstrumentId", "Date")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("quote");
                });

            modelBuilder.Entity("Curator.Domain.Market.UserInstrument", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("FollowedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("followed_at");

                    b.Property<long>("InstrumentId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("instrument_id");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("UserId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("user_id");

                    b.HasKey("Id");

                    b.HasIndex("InstrumentId");

                    b.HasIndex("UserId", "InstrumentId")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("user_instrument");
                });

            modelBuilder.Entity("Curator.Domain.Market.MarketTask", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<int>("Bars")
                        .HasColumnType("INTEGER")
                        .HasColumnName("bars");

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("completed_at");

                    b.Property<int>("Cost")
                        .HasColumnType("INTEGER")
                        .HasColumnName("cost");

                    b.Property<string>("Error")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("error");

                    b.Property<string>("FailureReason")
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasColumnName("failure_reason");

                    // From and To are DateOnly values. Their column names are SQL keywords, and
                    // the quoted names in Up's CREATE TABLE are what make them usable.
                    b.Property<DateOnly>("From")
                        .HasColumnType("TEXT")
                        .HasColumnName("from");

                    b.Property<long>("InstrumentId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("instrument_id");

                    b.Property<DateTime>("IssuedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("issued_at");

                    // LeaseExpiresAt is required while CompletedAt is nullable, matching
                    // lease_expires_at NOT NULL and completed_at NULL in Up.
                    b.Property<DateTime>("LeaseExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("lease_expires_at");

                    b.Property<string>("ProviderSymbol")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("provider_symbol");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("SourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("source_id");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<DateOnly>("To")
                        .HasColumnType("TEXT")
                        .HasColumnName("to");

                    b.HasKey("Id");

                    b.HasIndex("InstrumentId", "Status");

                    b.HasIndex("SourceId", "IssuedAt");

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("market_task");
                });

            modelBuilder.Entity("Curator.Domain.Market.SourceState", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    // ConsecutiveErrors is a required int. CooldownUntil and LastError may be
                    // NULL.
                    b.Property<int>("ConsecutiveErrors")
                        .HasColumnType("INTEGER")
                        .HasColumnName("consecutive_errors");

                    b.Property<DateTime?>("CooldownUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("cooldown_until");

                    b.Property<string>("LastError")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_error");

                    b.Property<Guid>("PublicId")
                        .HasColumnType("TEXT")
                        .HasColumnName("public_id");

                    b.Property<long>("SourceId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("source_id");

                    b.HasKey("Id");

                    b.HasIndex("SourceId")
                        .IsUnique();

                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("source_state");
                });

            // Relationship blocks for the new entities. ItemEmbedding requires an ItemVersion and
            // cascades from it. WithMany with no name leaves ItemVersion without a collection of
            // embeddings.
            modelBuilder.Entity("Curator.Domain.Stories.ItemEmbedding", b =>
                {
                    b.HasOne("Curator.Domain.Items.ItemVersion", "ItemVersion")
                        .WithMany()
                        .HasForeignKey("ItemVersionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ItemVersion");
                });

            modelBuilder.Entity("Curator.Domain.Stories.Story", b =>
                {
                    // The self-reference has no navigation on either side and is not marked
                    // required, so MergedIntoId stays optional. Restrict blocks deleting a story
                    // that another story's MergedIntoId still points to.
                    b.HasOne("Curator.Domain.Stories.Story", null)
                        .WithMany()
                        .HasForeignKey("MergedIntoId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // Both references are required and Restrict, matching the RESTRICT clauses in Up.
            // Story.Items is the collection side of the story reference.
            modelBuilder.Entity("Curator.Domain.Stories.StoryItem", b =>
                {
                    b.HasOne("Curator.Domain.Items.Item", "Item")
                        .WithMany()
                        .HasForeignKey("ItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Stories.Story", "Story")
                        .WithMany("Items")
                        .HasForeignKey("StoryId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Item");

                    b.Navigation("Story");
                });

            // History rows require a story and cascade with it. No navigation is declared on
            // either side, so queries reach them through StoryId.
            modelBuilder.Entity("Curator.Domain.Stories.StoryHistory", b =>
                {
                    b.HasOne("Curator.Domain.Stories.Story", null)
                        .WithMany()
                        .HasForeignKey("StoryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Curator.Domain.Stories.Statement", b =>
                {
                    b.HasOne("Curator.Domain.Items.ItemVersion", "ItemVersion")
                        .WithMany()
                        .HasForeignKey("ItemVersionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ItemVersion");
                });

            // CreatedFromStatementId has no navigation but is Restrict. Claim.Story is navigable,
            // while Story has no Claims collection here because WithMany is unnamed.
            modelBuilder.Entity("Curator.Domain.Stories.Claim", b =>
                {
                    b.HasOne("Curator.Domain.Stories.Statement", null)
                        .WithMany()
                        .HasForeignKey("CreatedFromStatementId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Stories.Story", "Story")
                        .WithMany()
                        .HasForeignKey("StoryId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Story");
                });

            // Both sides cascade. Claim.Statements lists a claim's links, and each link navigates
            // to its Statement.
            modelBuilder.Entity("Curator.Domain.Stories.ClaimStatement", b =>
                {
                    b.HasOne("Curator.Domain.Stories.Claim", "Claim")
                        .WithMany("Statements")
                        .HasForeignKey("ClaimId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Stories.Statement", "Statement")
                        .WithMany()
                        .HasForeignKey("StatementId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Claim");

                    b.Navigation("Statement");
                });

            // Two required references to Claim, both cascading, with no navigations. A claim's
            // relations are reached through ClaimId or OtherClaimId.
            modelBuilder.Entity("Curator.Domain.Stories.ClaimRelation", b =>
                {
                    b.HasOne("Curator.Domain.Stories.Claim", null)
                        .WithMany()
                        .HasForeignKey("ClaimId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Stories.Claim", null)
                        .WithMany()
                        .HasForeignKey("OtherClaimId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Curator.Domain.Stories.ClaimHistory", b =>
                {
                    b.HasOne("Curator.Domain.Stories.Claim", null)
                        .WithMany()
                        .HasForeignKey("ClaimId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // UserStory cascades from both Story and User and exposes no navigations, matching the
            // two CASCADE clauses in Up.
            modelBuilder.Entity("Curator.Domain.Stories.UserStory", b =>
                {
                    b.HasOne("Curator.Domain.Stories.Story", null)
                        .WithMany()
                        .HasForeignKey("StoryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Users.User", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Instrument.Sources collects the mappings. The instrument side cascades, while the
            // source side is Restrict, as in Up.
            modelBuilder.Entity("Curator.Domain.Market.InstrumentSource", b =>
                {
                    b.HasOne("Curator.Domain.Market.Instrument", "Instrument")
                        .WithMany("Sources")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Sources.Source", "Source")
                        .WithMany()
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Instrument");

                    b.Navigation("Source");
                });

            // Quote cascades from Instrument but is Restrict toward Source, with no navigations on
            // either.
            modelBuilder.Entity("Curator.Domain.Market.Quote", b =>
                {
                    b.HasOne("Curator.Domain.Market.Instrument", null)
                        .WithMany()
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Sources.Source", null)
                        .WithMany()
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Curator.Domain.Market.UserInstrument", b =>
                {
                    b.HasOne("Curator.Domain.Market.Instrument", null)
                        .WithMany()
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Users.User", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // MarketTask uses the same delete rules as Quote: removed with its instrument, and
            // blocking deletion of its source.
            modelBuilder.Entity("Curator.Domain.Market.MarketTask", b =>
                {
                    b.HasOne("Curator.Domain.Market.Instrument", null)
                        .WithMany()
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Curator.Domain.Sources.Source", null)
                        .WithMany()
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // SourceState is the one dependent of Source that cascades.
            modelBuilder.Entity("Curator.Domain.Market.SourceState", b =>
                {
                    b.HasOne("Curator.Domain.Sources.Source", null)
                        .WithMany()
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // These final blocks declare the collection navigations after all relationships:
            // Story.Items is tied to StoryItem.StoryId, Claim.Statements to
            // ClaimStatement.ClaimId, and Instrument.Sources to InstrumentSource.InstrumentId.
            modelBuilder.Entity("Curator.Domain.Stories.Story", b =>
                {
                    b.Navigation("Items");
                });

            modelBuilder.Entity("Curator.Domain.Stories.Claim", b =>
                {
                    b.Navigation("Statements");
                });

            modelBuilder.Entity("Curator.Domain.Market.Instrument", b =>
                {
                    b.Navigation("Sources");
                });
#pragma warning restore 612, 618
        }
    }
}
