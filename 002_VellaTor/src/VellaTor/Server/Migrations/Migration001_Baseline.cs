/*
 * Builds the initial database schema, taking one of two paths depending on whether the
 * file_records table is already present. On a fresh database, UpAsync creates twenty tables and
 * their indexes, one command per table group, in a fixed order. On a database that already has
 * file_records, it only provisions the thirteen tables created by
 * EnsureVersionedMigrationDependencyTablesAsync, in one batched command, and returns. Every SQL
 * text passes through DbDialect.Ddl before it runs. DownAsync drops the same twenty tables in the
 * exact reverse of the fresh creation order. The class does not open or close the connection and
 * begins no transaction of its own.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

// ==========================================================================================
// Migration001_Baseline — canonical CREATE TABLE statements, dialect-aware.
//
// This migration is the canonical source of truth for the schema. Every statement is passed
// through DbDialect.Ddl, which rewrites the engine-specific syntax for the active dialect.
// ==========================================================================================
public sealed class Migration001_Baseline : IMigration
{
    // Keep a literal here instead of referencing FolderRoutes to avoid dependency tangles in the migrations project.
    private const string DefaultFolderId = "00000000000000000000000000000000";

    /// <summary>
    /// Fixed at 1 and shared by both UpAsync paths, so the existing-database branch and the fresh
    /// branch report the same version.
    /// </summary>
    public int Version => 1;
    public string Description => "Baseline schema (all tables up to pragma v21)";

    /// <summary>
    /// Every statement on both paths uses IF NOT EXISTS. Re-running this method on a partly built
    /// schema therefore creates only the absent tables and indexes. It never adds, drops or changes
    /// columns of a table that is already there.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        // Guard against double-firing on an existing populated deployment.
        // If `file_records` already exists, we're past the bootstrap point. Throwing here
        // would stop boot; instead only the tables that later migrations depend on are
        // provisioned and we return, so the runner can record the version as applied.
        if (await DbDialect.TableExistsAsync(db, "file_records"))
        {
            // This branch leaves file_records untouched. It also does not create staged_blobs,
            // trash_items, upload_operations, staged_blob_acks, device_sync_cursors or
            // manual_transfers, so on this path those tables exist only if something else made
            // them.
            await EnsureVersionedMigrationDependencyTablesAsync(db);
            // Returning normally, not throwing, lets UpAsync complete as a success even though
            // most of the fresh-path DDL was skipped.
            return;
        }

        // Each table group gets its own command object. Because every one is declared with await
        // using, all of them stay alive until UpAsync returns and are then disposed in reverse
        // declaration order.
        await using var cmd = db.CreateCommand();

        // The table and its two indexes share one command text, so they are sent together in a
        // single ExecuteNonQueryAsync call. The defaults on folder_id and transfer_type let
        // inserts that omit those columns still satisfy NOT NULL. The two indexes serve
        // path-plus-version lookups both without and with a leading folder_id.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS file_records (
    id                        TEXT PRIMARY KEY,
    relative_path             TEXT NOT NULL,
    original_file_name        TEXT NOT NULL,
    stored_file_name          TEXT NOT NULL,
    size                      INTEGER NOT NULL,
    content_hash              TEXT NOT NULL,
    version                   INTEGER NOT NULL,
    uploaded_at_utc           TEXT NOT NULL,
    is_deleted                INTEGER NOT NULL,
    renamed_to_relative_path  TEXT NULL,
    folder_id                 TEXT NOT NULL DEFAULT '00000000000000000000000000000000',
    transfer_type             TEXT NOT NULL DEFAULT 'full',
    base_blob_hash            TEXT NULL,
    delta_stored_file_name    TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_file_records_path_version
    ON file_records(relative_path, version);
CREATE INDEX IF NOT EXISTS idx_file_records_folder_path_version
    ON file_records(folder_id, relative_path, version);");

        // No statement in this migration declares a foreign key, so the database does not enforce
        // this creation order. The order matters only because DownAsync walks it backwards.
        await cmd.ExecuteNonQueryAsync();
        // users is created as its own statement. On the existing-database path the same shape is
        // produced inside the batched helper.
        await using DbCommand users = db.CreateCommand();
        // Timestamps throughout the schema are TEXT columns, so any ORDER BY or index range on
        // them compares strings, not dates. relay_quota_bytes is a plain INTEGER with no default,
        // so every insert must supply it.
        users.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS users (
    id                 TEXT PRIMARY KEY,
    email              TEXT NOT NULL,
    display_name       TEXT NOT NULL,
    plan               TEXT NOT NULL,
    relay_quota_bytes  INTEGER NOT NULL,
    created_at_utc     TEXT NOT NULL
);");
        // Runs the users DDL before the devices command is created. If it throws, no later table
        // in this branch is attempted.
        await users.ExecuteNonQueryAsync();
        await using DbCommand devices = db.CreateCommand();
        // revoked_at_utc is the only nullable column in devices. Every other column, including
        // public_key and last_seen_utc, must be provided on insert.
        devices.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS devices (
    id              TEXT PRIMARY KEY,
    user_id         TEXT NOT NULL,
    name            TEXT NOT NULL,
    platform        TEXT NOT NULL,
    public_key      TEXT NOT NULL,
    created_at_utc  TEXT NOT NULL,
    last_seen_utc   TEXT NOT NULL,
    revoked_at_utc  TEXT NULL
);");
        // Creates devices. No index is declared here, so lookups by user_id on this table scan the
        // whole table.
        await devices.ExecuteNonQueryAsync();
        await using DbCommand folders = db.CreateCommand();
        // folders carries only an owner, a name and a creation time. Membership lives in
        // folder_members, created further down.
        folders.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS folders (
    id              TEXT PRIMARY KEY,
    user_id         TEXT NOT NULL,
    display_name    TEXT NOT NULL,
    created_at_utc  TEXT NOT NULL
);");
        // Runs the folders DDL. This table is also provisioned on the existing-database path.
        await folders.ExecuteNonQueryAsync();
        await using DbCommand invites = db.CreateCommand();
        // Four text columns default to an empty string. Inserts that omit created_by_device_name,
        // invite_secret_hash or folder_display_name therefore still pass NOT NULL. consumed_at_utc
        // and revoked_at_utc are nullable.
        invites.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS invites (
    id                      TEXT PRIMARY KEY,
    folder_id               TEXT NOT NULL,
    created_by_device_id    TEXT NOT NULL,
    created_by_device_name  TEXT NOT NULL DEFAULT '',
    invite_secret_hash      TEXT NOT NULL DEFAULT '',
    expires_at_utc          TEXT NOT NULL,
    consumed_at_utc         TEXT NULL,
    revoked_at_utc          TEXT NULL,
    folder_display_name     TEXT NOT NULL DEFAULT ''
);");
        // Runs the invites DDL. No index is declared for invites, so any lookup other than by id
        // is a full scan.
        await invites.ExecuteNonQueryAsync();
        await using DbCommand stagedBlobs = db.CreateCommand();
        // origin_device_id and user_id are nullable, so a staged blob can exist without an owner.
        // The (user_id, status) index serves per-user status queries. The status-only index serves
        // status queries that span all users.
        stagedBlobs.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS staged_blobs (
    id                TEXT PRIMARY KEY,
    stored_file_name  TEXT NOT NULL,
    size_bytes        INTEGER NOT NULL,
    status            TEXT NOT NULL,
    staged_at_utc     TEXT NOT NULL,
    acked_at_utc      TEXT NULL,
    origin_device_id  TEXT NULL,
    user_id           TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_staged_blobs_status
    ON staged_blobs(status);
CREATE INDEX IF NOT EXISTS idx_staged_blobs_user_status
    ON staged_blobs(user_id, status);");
        // Runs staged_blobs and its two indexes in one call. This table is created only on the
        // fresh path.
        await stagedBlobs.ExecuteNonQueryAsync();
        await using DbCommand clipboardEvents = db.CreateCommand();
        // AUTOINCREMENT on an INTEGER PRIMARY KEY gives rows ids that only grow, even after
        // deletes; the dialect rewrite adapts this syntax to other engines. content_type defaults
        // to text/plain and text defaults to an empty string, so a row may carry only
        // payload_base64.
        clipboardEvents.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS clipboard_events (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    origin_platform   TEXT NOT NULL,
    origin_device_id  TEXT NOT NULL,
    content_type      TEXT NOT NULL DEFAULT 'text/plain',
    text              TEXT NOT NULL DEFAULT '',
    payload_base64    TEXT NULL,
    created_at_utc    TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_clipboard_events_id
    ON clipboard_events(id);");
        // Runs clipboard_events. The existing-database batch creates the same shape, so later
        // changes see identical columns on both paths.
        await clipboardEvents.ExecuteNonQueryAsync();
        await using DbCommand clipboardApplies = db.CreateCommand();
        // The composite primary key allows one apply row per event per receiving device. Inserting
        // the same event_id and receiver_device_id pair again violates the key. The applied_at_utc
        // index supports time-range scans, which compare as text.
        clipboardApplies.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS clipboard_applies (
    event_id           INTEGER NOT NULL,
    receiver_platform  TEXT NOT NULL,
    receiver_device_id TEXT NOT NULL,
    content_type       TEXT NOT NULL DEFAULT 'text/plain',
    applied_at_utc     TEXT NOT NULL,
    PRIMARY KEY (event_id, receiver_device_id)
);
CREATE INDEX IF NOT EXISTS idx_clipboard_applies_event_id
    ON clipboard_applies(event_id);
CREATE INDEX IF NOT EXISTS idx_clipboard_applies_applied_at
    ON clipboard_applies(applied_at_utc);");
        // Runs clipboard_applies with its two indexes in one call.
        await clipboardApplies.ExecuteNonQueryAsync();
        // change_events is created after the clipboard tables. Nothing in the schema requires this
        // order; it only has to stay the mirror of DownAsync.
        await using DbCommand changeEvents = db.CreateCommand();
        // event_id is an ever-increasing AUTOINCREMENT key. The (folder_id, event_id) index lets a
        // query read one folder's events in id order without sorting. content_hash is nullable
        // here, unlike in file_records.
        changeEvents.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS change_events (
    event_id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    record_id                 TEXT NOT NULL,
    relative_path             TEXT NOT NULL,
    version                   INTEGER NOT NULL,
    operation                 TEXT NOT NULL,
    is_deleted                INTEGER NOT NULL,
    renamed_to_relative_path  TEXT NULL,
    content_hash              TEXT NULL,
    size_bytes                INTEGER NOT NULL,
    upload_operation_id       TEXT NULL,
    created_at_utc            TEXT NOT NULL,
    folder_id                 TEXT NOT NULL DEFAULT '00000000000000000000000000000000'
);
CREATE INDEX IF NOT EXISTS idx_change_events_event_id
    ON change_events(event_id);
CREATE INDEX IF NOT EXISTS idx_change_events_relative_path_version
    ON change_events(relative_path, version);
CREATE INDEX IF NOT EXISTS idx_change_events_folder_event_id
    ON change_events(folder_id, event_id);");
        // Runs change_events and its three indexes together.
        await changeEvents.ExecuteNonQueryAsync();
        await using DbCommand trashItems = db.CreateCommand();
        // expires_at_utc is indexed for range scans over the expiry time. restored_at_utc and
        // restore_record_id stay nullable until a restore fills them. folder_id uses the same
        // default literal as file_records and change_events.
        trashItems.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS trash_items (
    id                TEXT PRIMARY KEY,
    relative_path     TEXT NOT NULL,
    deleted_record_id TEXT NOT NULL,
    deleted_version   INTEGER NOT NULL,
    deleted_at_utc    TEXT NOT NULL,
    expires_at_utc    TEXT NOT NULL,
    restored_at_utc   TEXT NULL,
    restore_record_id TEXT NULL,
    folder_id         TEXT NOT NULL DEFAULT '00000000000000000000000000000000'
);
CREATE INDEX IF NOT EXISTS idx_trash_items_relative_path
    ON trash_items(relative_path);
CREATE INDEX IF NOT EXISTS idx_trash_items_expires_at_utc
    ON trash_items(expires_at_utc);
CREATE INDEX IF NOT EXISTS idx_trash_items_folder_relative_path
    ON trash_items(folder_id, relative_path);");
        // Runs trash_items. It is not provisioned on the existing-database path.
        await trashItems.ExecuteNonQueryAsync();
        await using DbCommand uploadOperations = db.CreateCommand();
        // state is indexed so rows in a given state can be found without a full scan.
        // file_record_id and last_error are nullable, so an operation row can exist before it is
        // linked to a file record or records a failure.
        uploadOperations.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS upload_operations (
    operation_id    TEXT PRIMARY KEY,
    relative_path   TEXT NOT NULL,
    content_hash    TEXT NOT NULL,
    size_bytes      INTEGER NOT NULL,
    state           TEXT NOT NULL,
    file_record_id  TEXT NULL,
    last_error      TEXT NULL,
    created_at_utc  TEXT NOT NULL,
    updated_at_utc  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_upload_operations_state
    ON upload_operations(state);
CREATE INDEX IF NOT EXISTS idx_upload_operations_file_record_id
    ON upload_operations(file_record_id);");
        // Runs upload_operations with its two indexes.
        await uploadOperations.ExecuteNonQueryAsync();
        await using DbCommand uploadSessions = db.CreateCommand();
        // Two tables go in one command text. The unique index on operation_id allows at most one
        // upload session per operation, so a second insert with the same operation_id fails.
        // upload_session_chunks keys on (session_id, chunk_index), so re-inserting an already
        // recorded chunk index for the same session conflicts. full_size_bytes defaults to 0.
        uploadSessions.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS upload_sessions (
    session_id          TEXT PRIMARY KEY,
    operation_id        TEXT NOT NULL,
    relative_path       TEXT NOT NULL,
    original_file_name  TEXT NOT NULL,
    content_hash        TEXT NOT NULL,
    size_bytes          INTEGER NOT NULL,
    chunk_size_bytes    INTEGER NOT NULL,
    total_chunks        INTEGER NOT NULL,
    state               TEXT NOT NULL,
    file_record_id      TEXT NULL,
    created_at_utc      TEXT NOT NULL,
    updated_at_utc      TEXT NOT NULL,
    completed_at_utc    TEXT NULL,
    folder_id           TEXT NOT NULL DEFAULT '00000000000000000000000000000000',
    transfer_type       TEXT NOT NULL DEFAULT 'full',
    base_blob_hash      TEXT NULL,
    full_size_bytes     INTEGER NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_upload_sessions_operation_id
    ON upload_sessions(operation_id);
CREATE INDEX IF NOT EXISTS idx_upload_sessions_state
    ON upload_sessions(state);
CREATE INDEX IF NOT EXISTS idx_upload_sessions_folder_state
    ON upload_sessions(folder_id, state);

CREATE TABLE IF NOT EXISTS upload_session_chunks (
    session_id      TEXT NOT NULL,
    chunk_index     INTEGER NOT NULL,
    blob_name       TEXT NOT NULL,
    size_bytes      INTEGER NOT NULL,
    content_hash    TEXT NOT NULL,
    uploaded_at_utc TEXT NOT NULL,
    PRIMARY KEY (session_id, chunk_index)
);
CREATE INDEX IF NOT EXISTS idx_upload_session_chunks_session_id
    ON upload_session_chunks(session_id);");
        // A single call creates both upload tables and their four indexes.
        await uploadSessions.ExecuteNonQueryAsync();
        await using DbCommand authSessions = db.CreateCommand();
        // The token-hash columns are nullable and indexed without UNIQUE. Lookups by hash are
        // therefore fast, but the schema does not stop two sessions from holding the same hash.
        authSessions.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS auth_sessions (
    session_id              TEXT PRIMARY KEY,
    device_id               TEXT NOT NULL,
    user_id                 TEXT NOT NULL,
    issued_at_utc           TEXT NOT NULL,
    revoked_at_utc          TEXT NULL,
    access_token_hash       TEXT NULL,
    access_expires_at_utc   TEXT NULL,
    refresh_token_hash      TEXT NULL,
    refresh_expires_at_utc  TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_auth_sessions_device_id
    ON auth_sessions(device_id);
CREATE INDEX IF NOT EXISTS idx_auth_sessions_access_token_hash
    ON auth_sessions(access_token_hash);
CREATE INDEX IF NOT EXISTS idx_auth_sessions_refresh_token_hash
    ON auth_sessions(refresh_token_hash);");
        // Runs auth_sessions and its three indexes together.
        await authSessions.ExecuteNonQueryAsync();
        await using DbCommand stagedBlobAcks = db.CreateCommand();
        // The primary key allows one acknowledgement row per record per device. Separate indexes
        // support lookups from either side: all devices for a record, or all records for a device.
        stagedBlobAcks.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS staged_blob_acks (
    record_id     TEXT NOT NULL,
    device_id     TEXT NOT NULL,
    acked_at_utc  TEXT NOT NULL,
    PRIMARY KEY (record_id, device_id)
);
CREATE INDEX IF NOT EXISTS idx_staged_blob_acks_record_id
    ON staged_blob_acks(record_id);
CREATE INDEX IF NOT EXISTS idx_staged_blob_acks_device_id
    ON staged_blob_acks(device_id);");
        // Runs staged_blob_acks. It is not created on the existing-database path.
        await stagedBlobAcks.ExecuteNonQueryAsync();
        await using DbCommand deviceSyncCursors = db.CreateCommand();
        // device_id is the primary key, so each device holds exactly one cursor row. Moving the
        // cursor means updating that row, because a second insert for the same device is rejected.
        deviceSyncCursors.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS device_sync_cursors (
    device_id     TEXT PRIMARY KEY,
    change_cursor INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL
);");
        // Runs device_sync_cursors, which declares no secondary index.
        await deviceSyncCursors.ExecuteNonQueryAsync();
        await using DbCommand manualTransfers = db.CreateCommand();
        // The partial unique index rejects a second transfer from the same sender with the same
        // non-null client_transfer_id. Rows whose client_transfer_id is NULL are excluded from
        // that uniqueness check. status defaults to pending. The SQL comment lines inside this
        // text are passed to DbDialect.Ddl along with the statements.
        manualTransfers.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS manual_transfers (
    id                    TEXT PRIMARY KEY,
    client_transfer_id    TEXT,
    sender_device_id      TEXT NOT NULL,
    sender_device_name    TEXT NOT NULL,
    receiver_device_id    TEXT NOT NULL,
    receiver_device_name  TEXT NOT NULL,
    user_id               TEXT NOT NULL,
    original_file_name    TEXT NOT NULL,
    stored_file_name      TEXT NOT NULL,
    size_bytes            INTEGER NOT NULL,
    content_hash          TEXT NOT NULL,
    status                TEXT NOT NULL DEFAULT 'pending',
    created_at_utc        TEXT NOT NULL,
    downloaded_at_utc     TEXT,
    expires_at_utc        TEXT NOT NULL,
    -- Plan 062. NULL = the legacy device-addressed transfer; non-NULL = a contact
    -- offer, whose receiver_device_id stays '' until one of the recipient's devices
    -- claims it. Mirrored by Migration070 for databases created before it.
    recipient_user_id     TEXT,
    sender_display_name   TEXT,
    recipient_display_name TEXT,
    offer_accepted_at_utc TEXT,
    offer_declined_at_utc TEXT
);
CREATE INDEX IF NOT EXISTS idx_manual_transfers_receiver
    ON manual_transfers(receiver_device_id, status);
CREATE INDEX IF NOT EXISTS idx_manual_transfers_sender
    ON manual_transfers(sender_device_id);
CREATE INDEX IF NOT EXISTS idx_manual_transfers_expires
    ON manual_transfers(expires_at_utc);
CREATE UNIQUE INDEX IF NOT EXISTS idx_manual_transfers_client_id
    ON manual_transfers(sender_device_id, client_transfer_id)
    WHERE client_transfer_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS idx_manual_transfers_recipient
    ON manual_transfers(recipient_user_id, status);");
        // Runs manual_transfers with all five of its indexes in one call.
        await manualTransfers.ExecuteNonQueryAsync();
        await using DbCommand folderMembers = db.CreateCommand();
        // UNIQUE(folder_id, user_id) holds even for rows whose removed_at_utc is set. A removed
        // member therefore still occupies that pair, and adding the same user back requires
        // reusing the existing row rather than inserting a new one.
        folderMembers.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS folder_members (
    id                  TEXT PRIMARY KEY,
    folder_id           TEXT NOT NULL,
    user_id             TEXT NOT NULL,
    role                TEXT NOT NULL DEFAULT 'member',
    invited_by_user_id  TEXT,
    joined_at_utc       TEXT NOT NULL,
    removed_at_utc      TEXT,
    UNIQUE(folder_id, user_id)
);
CREATE INDEX IF NOT EXISTS idx_folder_members_folder_id
    ON folder_members(folder_id);
CREATE INDEX IF NOT EXISTS idx_folder_members_user_id
    ON folder_members(user_id);");
        // Runs folder_members and its two indexes.
        await folderMembers.ExecuteNonQueryAsync();
        await using DbCommand contacts = db.CreateCommand();
        // The same pattern applies here as in folder_members. A soft-removed contact keeps its
        // (owner_user_id, contact_user_id) pair, so re-adding that contact conflicts with any
        // fresh insert.
        contacts.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS contacts (
    id               TEXT PRIMARY KEY,
    owner_user_id    TEXT NOT NULL,
    contact_user_id  TEXT NOT NULL,
    display_name     TEXT NOT NULL,
    email            TEXT,
    added_at_utc     TEXT NOT NULL,
    removed_at_utc   TEXT,
    UNIQUE(owner_user_id, contact_user_id)
);
CREATE INDEX IF NOT EXISTS idx_contacts_owner
    ON contacts(owner_user_id);");
        // Runs contacts, which has a single index on the owner column.
        await contacts.ExecuteNonQueryAsync();
        await using DbCommand shareLinks = db.CreateCommand();
        // token_hash is declared UNIQUE, so a duplicate hash is rejected on insert. max_downloads
        // is nullable, while download_count starts at 0 when the insert omits it.
        shareLinks.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS share_links (
    id                  TEXT PRIMARY KEY,
    token_hash          TEXT NOT NULL UNIQUE,
    user_id             TEXT NOT NULL,
    device_id           TEXT NOT NULL,
    original_file_name  TEXT NOT NULL,
    stored_file_name    TEXT NOT NULL,
    size_bytes          INTEGER NOT NULL,
    content_hash        TEXT NOT NULL,
    max_downloads       INTEGER,
    download_count      INTEGER NOT NULL DEFAULT 0,
    created_at_utc      TEXT NOT NULL,
    expires_at_utc      TEXT NOT NULL,
    revoked_at_utc      TEXT
);
CREATE INDEX IF NOT EXISTS idx_share_links_token_hash
    ON share_links(token_hash);
CREATE INDEX IF NOT EXISTS idx_share_links_user
    ON share_links(user_id);
CREATE INDEX IF NOT EXISTS idx_share_links_expires
    ON share_links(expires_at_utc);");
        // This is the last statement on the fresh path. Once it succeeds, all twenty tables listed
        // in DownAsync exist.
        await shareLinks.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Sends one batch that creates thirteen tables with the same column lists and indexes as the
    /// fresh path. Tables that already exist are left exactly as they are because of IF NOT EXISTS.
    /// Their CREATE INDEX statements still run, though, so any such table must already have every
    /// indexed column, such as folder_id on change_events.
    /// </summary>
    private static async Task EnsureVersionedMigrationDependencyTablesAsync(DbConnection db)
    {
        // A single command carries the whole batch, so the thirteen tables are created in one
        // ExecuteNonQueryAsync call.
        await using var cmd = db.CreateCommand();
        // The column lists here must stay identical to the fresh-path definitions. That way a
        // later ALTER or CREATE INDEX sees the same table shape whichever UpAsync branch ran.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS users (
    id                 TEXT PRIMARY KEY,
    email              TEXT NOT NULL,
    display_name       TEXT NOT NULL,
    plan               TEXT NOT NULL,
    relay_quota_bytes  INTEGER NOT NULL,
    created_at_utc     TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS devices (
    id              TEXT PRIMARY KEY,
    user_id         TEXT NOT NULL,
    name            TEXT NOT NULL,
    platform        TEXT NOT NULL,
    public_key      TEXT NOT NULL,
    created_at_utc  TEXT NOT NULL,
    last_seen_utc   TEXT NOT NULL,
    revoked_at_utc  TEXT NULL
);

CREATE TABLE IF NOT EXISTS folders (
    id              TEXT PRIMARY KEY,
    user_id         TEXT NOT NULL,
    display_name    TEXT NOT NULL,
    created_at_utc  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS invites (
    id                      TEXT PRIMARY KEY,
    folder_id               TEXT NOT NULL,
    created_by_device_id    TEXT NOT NULL,
    created_by_device_name  TEXT NOT NULL DEFAULT '',
    invite_secret_hash      TEXT NOT NULL DEFAULT '',
    expires_at_utc          TEXT NOT NULL,
    consumed_at_utc         TEXT NULL,
    revoked_at_utc          TEXT NULL,
    folder_display_name     TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS share_links (
    id                  TEXT PRIMARY KEY,
    token_hash          TEXT NOT NULL UNIQUE,
    user_id             TEXT NOT NULL,
    device_id           TEXT NOT NULL,
    original_file_name  TEXT NOT NULL,
    stored_file_name    TEXT NOT NULL,
    size_bytes          INTEGER NOT NULL,
    content_hash        TEXT NOT NULL,
    max_downloads       INTEGER,
    download_count      INTEGER NOT NULL DEFAULT 0,
    created_at_utc      TEXT NOT NULL,
    expires_at_utc      TEXT NOT NULL,
    revoked_at_utc      TEXT
);

-- Migration102 adds upload_sessions.user_id. Old relay-only databases never had the
-- baseline upload-session tables, so provision their canonical v1 shapes before that ALTER.
CREATE TABLE IF NOT EXISTS upload_sessions (
    session_id          TEXT PRIMARY KEY,
    operation_id        TEXT NOT NULL,
    relative_path       TEXT NOT NULL,
    original_file_name  TEXT NOT NULL,
    content_hash        TEXT NOT NULL,
    size_bytes          INTEGER NOT NULL,
    chunk_size_bytes    INTEGER NOT NULL,
    total_chunks        INTEGER NOT NULL,
    state               TEXT NOT NULL,
    file_record_id      TEXT NULL,
    created_at_utc      TEXT NOT NULL,
    updated_at_utc      TEXT NOT NULL,
    completed_at_utc    TEXT NULL,
    folder_id           TEXT NOT NULL DEFAULT '00000000000000000000000000000000',
    transfer_type       TEXT NOT NULL DEFAULT 'full',
    base_blob_hash      TEXT NULL,
    full_size_bytes     INTEGER NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_upload_sessions_operation_id
    ON upload_sessions(operation_id);
CREATE INDEX IF NOT EXISTS idx_upload_sessions_state
    ON upload_sessions(state);
CREATE INDEX IF NOT EXISTS idx_upload_sessions_folder_state
    ON upload_sessions(folder_id, state);

CREATE TABLE IF NOT EXISTS upload_session_chunks (
    session_id      TEXT NOT NULL,
    chunk_index     INTEGER NOT NULL,
    blob_name       TEXT NOT NULL,
    size_bytes      INTEGER NOT NULL,
    content_hash    TEXT NOT NULL,
    uploaded_at_utc TEXT NOT NULL,
    PRIMARY KEY (session_id, chunk_index)
);
CREATE INDEX IF NOT EXISTS idx_upload_session_chunks_session_id
    ON upload_session_chunks(session_id);

-- clipboard_events / clipboard_applies: a legacy pragma-based DB never created these,
-- yet Migration016 (Clipboard E2E) ALTERs clipboard_events. Without them here the v16
-- ALTER fails with ""no such table: clipboard_events"" and the whole startup migration
-- rolls back — crashing the server on any upgrade of a pre-clipboard DB. Canonical
-- shape mirrors the fresh-DB branch above (see clipboard_events at the top of UpAsync).
CREATE TABLE IF NOT EXISTS clipboard_events (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    origin_platform   TEXT NOT NULL,
    origin_device_id  TEXT NOT NULL,
    content_type      TEXT NOT NULL DEFAULT 'text/plain',
    text              TEXT NOT NULL DEFAULT '',
    payload_base64    TEXT NULL,
    created_at_utc    TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_clipboard_events_id
    ON clipboard_events(id);

CREATE TABLE IF NOT EXISTS clipboard_applies (
    event_id           INTEGER NOT NULL,
    receiver_platform  TEXT NOT NULL,
    receiver_device_id TEXT NOT NULL,
    content_type       TEXT NOT NULL DEFAULT 'text/plain',
    applied_at_utc     TEXT NOT NULL,
    PRIMARY KEY (event_id, receiver_device_id)
);
CREATE INDEX IF NOT EXISTS idx_clipboard_applies_event_id
    ON clipboard_applies(event_id);
CREATE INDEX IF NOT EXISTS idx_clipboard_applies_applied_at
    ON clipboard_applies(applied_at_utc);

-- auth_sessions: Migration027 ALTERs it (prev token hashes + rotated_at_utc). A
-- pre-auth-session pragma DB lacks it -> v27 ""no such table: auth_sessions"" crash.
CREATE TABLE IF NOT EXISTS auth_sessions (
    session_id              TEXT PRIMARY KEY,
    device_id               TEXT NOT NULL,
    user_id                 TEXT NOT NULL,
    issued_at_utc           TEXT NOT NULL,
    revoked_at_utc          TEXT NULL,
    access_token_hash       TEXT NULL,
    access_expires_at_utc   TEXT NULL,
    refresh_token_hash      TEXT NULL,
    refresh_expires_at_utc  TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_auth_sessions_device_id
    ON auth_sessions(device_id);
CREATE INDEX IF NOT EXISTS idx_auth_sessions_access_token_hash
    ON auth_sessions(access_token_hash);
CREATE INDEX IF NOT EXISTS idx_auth_sessions_refresh_token_hash
    ON auth_sessions(refresh_token_hash);

-- folder_members: Migration020 (ADD source) and Migration022 (ADD status) ALTER it —
-- the exact table that shipped the ""no such table: folder_members"" boot crash at v20.
CREATE TABLE IF NOT EXISTS folder_members (
    id                  TEXT PRIMARY KEY,
    folder_id           TEXT NOT NULL,
    user_id             TEXT NOT NULL,
    role                TEXT NOT NULL DEFAULT 'member',
    invited_by_user_id  TEXT,
    joined_at_utc       TEXT NOT NULL,
    removed_at_utc      TEXT,
    UNIQUE(folder_id, user_id)
);
CREATE INDEX IF NOT EXISTS idx_folder_members_folder_id
    ON folder_members(folder_id);
CREATE INDEX IF NOT EXISTS idx_folder_members_user_id
    ON folder_members(user_id);

-- contacts: Migration024 ALTERs it (nickname). Absent on a pre-contacts pragma DB.
CREATE TABLE IF NOT EXISTS contacts (
    id               TEXT PRIMARY KEY,
    owner_user_id    TEXT NOT NULL,
    contact_user_id  TEXT NOT NULL,
    display_name     TEXT NOT NULL,
    email            TEXT,
    added_at_utc     TEXT NOT NULL,
    removed_at_utc   TEXT,
    UNIQUE(owner_user_id, contact_user_id)
);
CREATE INDEX IF NOT EXISTS idx_contacts_owner
    ON contacts(owner_user_id);

-- change_events: Migration034 CREATEs an index on it (record_id). Absent on an old DB
-- -> v34 ""no such table: change_events"". Shape (incl. folder_id default) mirrors above.
CREATE TABLE IF NOT EXISTS change_events (
    event_id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    record_id                 TEXT NOT NULL,
    relative_path             TEXT NOT NULL,
    version                   INTEGER NOT NULL,
    operation                 TEXT NOT NULL,
    is_deleted                INTEGER NOT NULL,
    renamed_to_relative_path  TEXT NULL,
    content_hash              TEXT NULL,
    size_bytes                INTEGER NOT NULL,
    upload_operation_id       TEXT NULL,
    created_at_utc            TEXT NOT NULL,
    folder_id                 TEXT NOT NULL DEFAULT '00000000000000000000000000000000'
);
CREATE INDEX IF NOT EXISTS idx_change_events_event_id
    ON change_events(event_id);
CREATE INDEX IF NOT EXISTS idx_change_events_relative_path_version
    ON change_events(relative_path, version);
CREATE INDEX IF NOT EXISTS idx_change_events_folder_event_id
    ON change_events(folder_id, event_id);");
        // Executes the batch. This is the method's only database call; the command is disposed
        // when the method ends.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Each drop uses IF EXISTS. This lets the method succeed on a database that came through the
    /// existing-database branch and never received tables such as staged_blobs or manual_transfers.
    /// Dropping a table also removes its indexes, so no index is dropped separately.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        // Drop in reverse dependency order.
        string[] tables =
        [
            "share_links",
            "contacts",
            "folder_members",
            "manual_transfers",
            "device_sync_cursors",
            "staged_blob_acks",
            "auth_sessions",
            "upload_session_chunks",
            "upload_sessions",
            "upload_operations",
            "trash_items",
            "change_events",
            "clipboard_applies",
            "clipboard_events",
            "staged_blobs",
            "invites",
            "folders",
            "devices",
            "users",
            "file_records"
        ];

        // The drops run one at a time. If one throws, the tables later in the array are left in
        // place.
        foreach (var table in tables)
        {
            // A plain using disposes each command at the end of its loop iteration, before the
            // next table's command is created.
            using var cmd = db.CreateCommand();
            // The interpolated name comes only from the fixed array above. The text goes through
            // DbDialect.Ddl just like the creation statements do.
            cmd.CommandText = DbDialect.Ddl($"DROP TABLE IF EXISTS {table};");
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
