/*
 * Builds the initial SQLite schema with hand-written DDL: users and their preferences, settings,
 * API keys, sources, items, item versions, their indexes and the item_fts full-text table. Each
 * statement passes suppressTransaction: false, so it runs inside the migration's transaction and a
 * failure rolls the whole step back. Down drops the same tables in reverse dependency order.
 * Columns are snake_case, with timestamps stored as TEXT and booleans as INTEGER. Each of the
 * seven ordinary tables carries a public_id with its own unique index.
 */
using Curator.Data.Search;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Curator.Data.Migrations {
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <summary>
        /// Creates the base tables that the later migrations build on (users, settings, API keys,
        /// sources, items and their versions) and the full-text index over item_version.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // subject has a unique index, so no two users share a subject; id is the key that
            // user_preference references.
            migrationBuilder.Sql(@"CREATE TABLE ""user"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_user"" PRIMARY KEY AUTOINCREMENT,
    ""subject"" TEXT NOT NULL,
    ""display_name"" TEXT NULL,
    ""first_seen_at"" TEXT NOT NULL,
    ""last_seen_at"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL
);", suppressTransaction: false);

            // Deleting a user cascades to their preferences, and value must parse as JSON, so a
            // bare word has to be stored quoted, e.g. "dark" rather than dark.
            migrationBuilder.Sql(@"CREATE TABLE ""user_preference"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_user_preference"" PRIMARY KEY AUTOINCREMENT,
    ""user_id"" INTEGER NOT NULL,
    ""key"" TEXT NOT NULL,
    ""value"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""CK_user_preference_value_json"" CHECK (json_valid(""value"")),
    CONSTRAINT ""FK_user_preference_user_user_id"" FOREIGN KEY (""user_id"") REFERENCES ""user"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // is_secret is a 0/1 INTEGER, the usual EF Core SQLite mapping for bool; key is
            // unique, so each setting exists at most once.
            migrationBuilder.Sql(@"CREATE TABLE ""setting"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_setting"" PRIMARY KEY AUTOINCREMENT,
    ""key"" TEXT NOT NULL,
    ""value"" TEXT NOT NULL,
    ""is_secret"" INTEGER NOT NULL,
    ""updated_at"" TEXT NOT NULL,
    ""updated_by"" TEXT NULL,
    ""public_id"" TEXT NOT NULL
);", suppressTransaction: false);

            // Only a hash of each key is kept in this table, and it is unique, so lookups by hash
            // go through IX_api_key_key_hash and return at most one row.
            migrationBuilder.Sql(@"CREATE TABLE ""api_key"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_api_key"" PRIMARY KEY AUTOINCREMENT,
    ""name"" TEXT NOT NULL,
    ""prefix"" TEXT NOT NULL,
    ""key_hash"" TEXT NOT NULL,
    ""scope"" TEXT NOT NULL,
    ""created_at"" TEXT NOT NULL,
    ""created_by"" TEXT NULL,
    ""revoked_at"" TEXT NULL,
    ""public_id"" TEXT NOT NULL
);", suppressTransaction: false);

            // config must be valid JSON; key is unique, while fetcher gets a plain index, so many
            // sources can share a fetcher.
            migrationBuilder.Sql(@"CREATE TABLE ""source"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_source"" PRIMARY KEY AUTOINCREMENT,
    ""key"" TEXT NOT NULL,
    ""kind"" TEXT NOT NULL,
    ""fetcher"" TEXT NOT NULL,
    ""config"" TEXT NOT NULL,
    ""enabled"" INTEGER NOT NULL,
    ""last_polled_at"" TEXT NULL,
    ""last_poll_error"" TEXT NULL,
    ""created_at"" TEXT NOT NULL,
    ""created_by"" TEXT NULL,
    ""updated_at"" TEXT NOT NULL,
    ""updated_by"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""CK_source_config_json"" CHECK (json_valid(""config""))
);", suppressTransaction: false);

            // ON DELETE RESTRICT blocks deleting a source while any item still points at it;
            // (source_id, external_id) is unique, so the same external id cannot give a source a
            // second item.
            migrationBuilder.Sql(@"CREATE TABLE ""item"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_item"" PRIMARY KEY AUTOINCREMENT,
    ""source_id"" INTEGER NOT NULL,
    ""external_id"" TEXT NOT NULL,
    ""url"" TEXT NOT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""FK_item_source_source_id"" FOREIGN KEY (""source_id"") REFERENCES ""source"" (""id"") ON DELETE RESTRICT
);", suppressTransaction: false);

            // Versions cascade away with their item. The raw CHECK still allows NULL, because
            // json_valid(NULL) yields NULL and SQLite treats a NULL check result as passing.
            migrationBuilder.Sql(@"CREATE TABLE ""item_version"" (
    ""id"" INTEGER NOT NULL CONSTRAINT ""PK_item_version"" PRIMARY KEY AUTOINCREMENT,
    ""item_id"" INTEGER NOT NULL,
    ""title"" TEXT NOT NULL,
    ""lead"" TEXT NULL,
    ""body"" TEXT NULL,
    ""author"" TEXT NULL,
    ""language"" TEXT NULL,
    ""published_at"" TEXT NULL,
    ""ingested_at"" TEXT NOT NULL,
    ""content_hash"" TEXT NOT NULL,
    ""raw"" TEXT NULL,
    ""truncated"" INTEGER NOT NULL,
    ""superseded"" INTEGER NOT NULL,
    ""status"" TEXT NOT NULL,
    ""attempts"" INTEGER NOT NULL,
    ""last_error"" TEXT NULL,
    ""last_enqueued_at"" TEXT NULL,
    ""public_id"" TEXT NOT NULL,
    CONSTRAINT ""CK_item_version_raw_json"" CHECK (json_valid(""raw"")),
    CONSTRAINT ""FK_item_version_item_item_id"" FOREIGN KEY (""item_id"") REFERENCES ""item"" (""id"") ON DELETE CASCADE
);", suppressTransaction: false);

            // The unique public_id indexes let rows be looked up by public_id and reject any
            // duplicate value.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_public_id"" ON ""user"" (""public_id"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_subject"" ON ""user"" (""subject"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_preference_public_id"" ON ""user_preference"" (""public_id"");", suppressTransaction: false);
            // One row per user per key: writing a second value for the same key has to update the
            // row, since a second insert fails.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_user_preference_user_id_key"" ON ""user_preference"" (""user_id"", ""key"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_setting_key"" ON ""setting"" (""key"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_setting_public_id"" ON ""setting"" (""public_id"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_api_key_key_hash"" ON ""api_key"" (""key_hash"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_api_key_public_id"" ON ""api_key"" (""public_id"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE INDEX ""IX_source_fetcher"" ON ""source"" (""fetcher"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_source_key"" ON ""source"" (""key"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_source_public_id"" ON ""source"" (""public_id"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_item_public_id"" ON ""item"" (""public_id"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_item_source_id_external_id"" ON ""item"" (""source_id"", ""external_id"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE INDEX ""IX_item_version_ingested_at"" ON ""item_version"" (""ingested_at"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_item_version_public_id"" ON ""item_version"" (""public_id"");", suppressTransaction: false);
            migrationBuilder.Sql(@"CREATE INDEX ""IX_item_version_status"" ON ""item_version"" (""status"");", suppressTransaction: false);
            // An item cannot hold two versions with the same content_hash, so an unchanged
            // re-fetch cannot add a duplicate version.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_item_version_item_id_content_hash"" ON ""item_version"" (""item_id"", ""content_hash"");", suppressTransaction: false);

            // External-content FTS5 table: it stores only the index and reads title, lead and body
            // from item_version by id. No triggers are created, so entries change only through
            // ItemSearchIndex.AddAsync and RemoveAsync. remove_diacritics 2 lets é match e.
            migrationBuilder.Sql(ItemSearchIndex.CreateTableSql, suppressTransaction: false);
        }

        /// <summary>
        /// Tables are dropped children first: when foreign keys are enforced, SQLite's implicit
        /// delete on DROP TABLE would fail on source while item rows still reference it under
        /// RESTRICT.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // item_fts goes first because its content is read from item_version.
            migrationBuilder.Sql(@"DROP TABLE ""item_fts"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TABLE ""item_version"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TABLE ""item"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TABLE ""source"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TABLE ""api_key"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TABLE ""setting"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TABLE ""user_preference"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TABLE ""user"";", suppressTransaction: false);
        }
    }
}
