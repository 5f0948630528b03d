/*
 * Brings a SQLite database schema up to the newest of 29 numbered versions, one step at a time.
 * MigrateSchemaAsync reads the stored version once and then walks an ascending chain of
 * `currentVersion < N` blocks. Each block creates tables, indexes or columns, or backfills rows,
 * and then calls CommitVersionAsync to persist N before the next block runs. The local helpers
 * share the one connection and the currentVersion variable. The steps guard their work with IF NOT
 * EXISTS, existence checks or row filters, so a step re-run after an interruption before its
 * commit does not fail on objects it already made.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;

internal partial class Program
{
    /// <summary>
    /// Runs every pending step in ascending order on the given open connection. For example, a
    /// database stored at version 13 skips blocks 1 through 13 and runs 14 through 29, persisting
    /// the version after each one. A fresh database, read as a version below 1, runs all 29 blocks.
    /// </summary>
    internal static async Task MigrateSchemaAsync(DbConnection connection)
    {
        // The invites table definition is kept in a constant because version 1 creates it and
        // version 3 creates it again when the table is absent; both paths then yield the same
        // columns.
        const string CreateInvitesSql =
            "CREATE TABLE IF NOT EXISTS invites (\n    id TEXT PRIMARY KEY,\n    folder_id TEXT NOT NULL,\n    created_by_device_id TEXT NOT NULL,\n    created_by_device_name TEXT NOT NULL,\n    invite_secret_hash TEXT NOT NULL,\n    expires_at_utc TEXT NOT NULL,\n    consumed_at_utc TEXT NULL\n);";
        // Shared by version 1 and by version 4, which recreates the table and its id index when
        // clipboard_events is missing.
        const string CreateClipboardEventsSql =
            "CREATE TABLE IF NOT EXISTS clipboard_events (\n    id INTEGER PRIMARY KEY AUTOINCREMENT,\n    origin_platform TEXT NOT NULL,\n    origin_device_id TEXT NOT NULL,\n    content_type TEXT NOT NULL DEFAULT 'text/plain',\n    text TEXT NOT NULL DEFAULT '',\n    payload_base64 TEXT NULL,\n    created_at_utc TEXT NOT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_clipboard_events_id\n    ON clipboard_events(id);";
        // This is appended to "ALTER TABLE <name>", so the leading space is required. SQLite only
        // accepts an added NOT NULL column when it has a non-null default, and existing rows
        // receive 'default-folder'.
        const string DefaultFolderColumn = " ADD COLUMN folder_id TEXT NOT NULL DEFAULT 'default-folder';";

        // Read once here; from then on, CommitVersionAsync keeps this variable in step with the
        // persisted value.
        int currentVersion = await GetSchemaVersionAsync(connection);

        // Runs one script as a non-query. Many of the scripts hold several semicolon-separated
        // statements, such as a CREATE TABLE followed by its CREATE INDEX lines, in a single
        // command text.
        async Task ExecuteAsync(string sql)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync();
        }

        // Issues the ALTER only when ColumnExistsAsync reports the column absent, so a repeated
        // step does not try to add a duplicate column. Unlike the next helper, it does not first
        // check that the table exists.
        async Task AddColumnIfMissingAsync(string table, string column, string alterSql)
        {
            if (!await ColumnExistsAsync(connection, table, column))
            {
                await ExecuteAsync(alterSql);
            }
        }

        // Skips the ALTER both when the table is missing and when the column is already there, for
        // steps whose target table may not exist in every database.
        async Task AddColumnIfTableExistsAsync(string table, string column, string alterSql)
        {
            if (await TableExistsAsync(connection, table) && !await ColumnExistsAsync(connection, table, column))
            {
                await ExecuteAsync(alterSql);
            }
        }

        // Updates the local counter before persisting it, so the later `<` checks see the new
        // value. If a step throws before reaching this call, the stored version stays put and the
        // whole step runs again next time.
        async Task CommitVersionAsync(int version)
        {
            currentVersion = version;
            await SetSchemaVersionAsync(connection, currentVersion);
        }

        // Baseline schema. Every statement uses IF NOT EXISTS, so tables that already exist are
        // left untouched.
        if (currentVersion < 1)
        {
            // The composite (relative_path, version) index serves lookups of a path's versions.
            // Version 14 later adds a folder-scoped variant of this index.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS file_records (\n    id TEXT PRIMARY KEY,\n    relative_path TEXT NOT NULL,\n    original_file_name TEXT NOT NULL,\n    stored_file_name TEXT NOT NULL,\n    size INTEGER NOT NULL,\n    content_hash TEXT NOT NULL,\n    version INTEGER NOT NULL,\n    uploaded_at_utc TEXT NOT NULL,\n    is_deleted INTEGER NOT NULL,\n    renamed_to_relative_path TEXT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_file_records_path_version\n    ON file_records(relative_path, version);");
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS users (\n    id TEXT PRIMARY KEY,\n    email TEXT NOT NULL,\n    display_name TEXT NOT NULL,\n    plan TEXT NOT NULL,\n    relay_quota_bytes INTEGER NOT NULL,\n    created_at_utc TEXT NOT NULL\n);");
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS devices (\n    id TEXT PRIMARY KEY,\n    user_id TEXT NOT NULL,\n    name TEXT NOT NULL,\n    platform TEXT NOT NULL,\n    public_key TEXT NOT NULL,\n    created_at_utc TEXT NOT NULL,\n    last_seen_utc TEXT NOT NULL,\n    revoked_at_utc TEXT NULL\n);");
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS folders (\n    id TEXT PRIMARY KEY,\n    user_id TEXT NOT NULL,\n    display_name TEXT NOT NULL,\n    created_at_utc TEXT NOT NULL\n);");
            await ExecuteAsync(CreateInvitesSql);
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS staged_blobs (\n    id TEXT PRIMARY KEY,\n    stored_file_name TEXT NOT NULL,\n    size_bytes INTEGER NOT NULL,\n    status TEXT NOT NULL,\n    staged_at_utc TEXT NOT NULL,\n    acked_at_utc TEXT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_staged_blobs_status\n    ON staged_blobs(status);");
            await ExecuteAsync(CreateClipboardEventsSql);
            // Persists version 1 only after all seven baseline tables exist.
            await CommitVersionAsync(1);
        }

        if (currentVersion < 2)
        {
            // Tracks upload operations by state, plus a nullable link to the file record that an
            // operation produced.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS upload_operations (\n    operation_id TEXT PRIMARY KEY,\n    relative_path TEXT NOT NULL,\n    content_hash TEXT NOT NULL,\n    size_bytes INTEGER NOT NULL,\n    state TEXT NOT NULL,\n    file_record_id TEXT NULL,\n    last_error TEXT NULL,\n    created_at_utc TEXT NOT NULL,\n    updated_at_utc TEXT NOT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_upload_operations_state\n    ON upload_operations(state);\nCREATE INDEX IF NOT EXISTS idx_upload_operations_file_record_id\n    ON upload_operations(file_record_id);");
            await CommitVersionAsync(2);
        }

        // Brings invites up to the baseline shape. The table is recreated if absent, and the two
        // columns are added with an empty-string default because SQLite requires a non-null
        // default for NOT NULL columns.
        if (currentVersion < 3)
        {
            if (!await TableExistsAsync(connection, "invites"))
            {
                await ExecuteAsync(CreateInvitesSql);
            }
            await AddColumnIfMissingAsync("invites", "created_by_device_name",
                "ALTER TABLE invites ADD COLUMN created_by_device_name TEXT NOT NULL DEFAULT '';");
            await AddColumnIfMissingAsync("invites", "invite_secret_hash",
                "ALTER TABLE invites ADD COLUMN invite_secret_hash TEXT NOT NULL DEFAULT '';");
            // The backfill only applies to an invites table that has a code column; tables built
            // from CreateInvitesSql have none.
            if (await ColumnExistsAsync(connection, "invites", "code"))
            {
                try
                {
                    // Fills only rows still holding the empty default, storing the lowercase hex
                    // digest of code. A re-run therefore leaves already hashed rows alone.
                    await ExecuteAsync("UPDATE invites\nSET invite_secret_hash = lower(hex(sha3_256(code)))\nWHERE invite_secret_hash = '' AND code IS NOT NULL;");
                }
                catch (Exception ex)
                {
                    // Any exception from the backfill is reported and swallowed. Version 3 is
                    // still committed, and the affected rows keep an empty invite_secret_hash.
                    Telemetry.CaptureError("invite secret-hash backfill UPDATE failed", ex);
                }
            }
            await CommitVersionAsync(3);
        }

        if (currentVersion < 4)
        {
            // The check is redundant with the IF NOT EXISTS inside the script, but it makes the
            // intent of this step explicit: restore a missing clipboard_events table.
            if (!await TableExistsAsync(connection, "clipboard_events"))
            {
                await ExecuteAsync(CreateClipboardEventsSql);
            }
            await CommitVersionAsync(4);
        }

        if (currentVersion < 5)
        {
            // event_id is AUTOINCREMENT, so ids only grow and are never reused. Readers can
            // therefore page forward through changes by event_id, alongside the per-path version
            // index.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS change_events (\n    event_id INTEGER PRIMARY KEY AUTOINCREMENT,\n    record_id TEXT NOT NULL,\n    relative_path TEXT NOT NULL,\n    version INTEGER NOT NULL,\n    operation TEXT NOT NULL,\n    is_deleted INTEGER NOT NULL,\n    renamed_to_relative_path TEXT NULL,\n    content_hash TEXT NULL,\n    size_bytes INTEGER NOT NULL,\n    upload_operation_id TEXT NULL,\n    created_at_utc TEXT NOT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_change_events_event_id\n    ON change_events(event_id);\nCREATE INDEX IF NOT EXISTS idx_change_events_relative_path_version\n    ON change_events(relative_path, version);");
            await CommitVersionAsync(5);
        }

        if (currentVersion < 6)
        {
            // Trash entries record which record and version were deleted. The expires_at_utc index
            // supports finding expired items.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS trash_items (\n    id TEXT PRIMARY KEY,\n    relative_path TEXT NOT NULL,\n    deleted_record_id TEXT NOT NULL,\n    deleted_version INTEGER NOT NULL,\n    deleted_at_utc TEXT NOT NULL,\n    expires_at_utc TEXT NOT NULL,\n    restored_at_utc TEXT NULL,\n    restore_record_id TEXT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_trash_items_relative_path\n    ON trash_items(relative_path);\nCREATE INDEX IF NOT EXISTS idx_trash_items_expires_at_utc\n    ON trash_items(expires_at_utc);");
            await CommitVersionAsync(6);
        }

        if (currentVersion < 7)
        {
            // Covers a clipboard_events table that lacks these columns. Tables created from
            // CreateClipboardEventsSql already have both, so nothing is altered for them.
            await AddColumnIfMissingAsync("clipboard_events", "content_type",
                "ALTER TABLE clipboard_events ADD COLUMN content_type TEXT NOT NULL DEFAULT 'text/plain';");
            await AddColumnIfMissingAsync("clipboard_events", "payload_base64",
                "ALTER TABLE clipboard_events ADD COLUMN payload_base64 TEXT NULL;");
            // Normalizes blank or whitespace-only content types to 'text/plain'. Running it a
            // second time changes nothing.
            await ExecuteAsync("UPDATE clipboard_events\nSET content_type = 'text/plain'\nWHERE content_type IS NULL OR trim(content_type) = '';");
            await CommitVersionAsync(7);
        }

        if (currentVersion < 8)
        {
            // The (event_id, receiver_device_id) primary key allows at most one apply row per
            // device for each clipboard event.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS clipboard_applies (\n    event_id INTEGER NOT NULL,\n    receiver_platform TEXT NOT NULL,\n    receiver_device_id TEXT NOT NULL,\n    content_type TEXT NOT NULL DEFAULT 'text/plain',\n    applied_at_utc TEXT NOT NULL,\n    PRIMARY KEY (event_id, receiver_device_id)\n);\nCREATE INDEX IF NOT EXISTS idx_clipboard_applies_event_id\n    ON clipboard_applies(event_id);\nCREATE INDEX IF NOT EXISTS idx_clipboard_applies_applied_at\n    ON clipboard_applies(applied_at_utc);");
            await CommitVersionAsync(8);
        }

        if (currentVersion < 9)
        {
            // One row per device, keyed by device_id, holding an integer change cursor.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS device_sync_cursors (\n    device_id TEXT PRIMARY KEY,\n    change_cursor INTEGER NOT NULL,\n    updated_at_utc TEXT NOT NULL\n);");
            await CommitVersionAsync(9);
        }

        if (currentVersion < 10)
        {
            // Created only when absent; version 11 then adds token columns to this table without
            // checking that it exists.
            if (!await TableExistsAsync(connection, "auth_sessions"))
            {
                await ExecuteAsync("CREATE TABLE IF NOT EXISTS auth_sessions (\n    session_id TEXT PRIMARY KEY,\n    device_id TEXT NOT NULL,\n    user_id TEXT NOT NULL,\n    issued_at_utc TEXT NOT NULL,\n    revoked_at_utc TEXT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_auth_sessions_device_id\n    ON auth_sessions(device_id);");
            }
            await CommitVersionAsync(10);
        }

        if (currentVersion < 11)
        {
            // All four token columns are nullable, so sessions that already exist stay valid
            // without values. The indexes are created after the columns because they reference
            // them.
            await AddColumnIfMissingAsync("auth_sessions", "access_token_hash",
                "ALTER TABLE auth_sessions ADD COLUMN access_token_hash TEXT NULL;");
            await AddColumnIfMissingAsync("auth_sessions", "access_expires_at_utc",
                "ALTER TABLE auth_sessions ADD COLUMN access_expires_at_utc TEXT NULL;");
            await AddColumnIfMissingAsync("auth_sessions", "refresh_token_hash",
                "ALTER TABLE auth_sessions ADD COLUMN refresh_token_hash TEXT NULL;");
            await AddColumnIfMissingAsync("auth_sessions", "refresh_expires_at_utc",
                "ALTER TABLE auth_sessions ADD COLUMN refresh_expires_at_utc TEXT NULL;");
            await ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_auth_sessions_access_token_hash\n    ON auth_sessions(access_token_hash);\nCREATE INDEX IF NOT EXISTS idx_auth_sessions_refresh_token_hash\n    ON auth_sessions(refresh_token_hash);");
            await CommitVersionAsync(11);
        }

        if (currentVersion < 12)
        {
            // origin_device_id is nullable, so blobs staged earlier carry NULL; version 19 relies
            // on this column for its backfill.
            await AddColumnIfMissingAsync("staged_blobs", "origin_device_id",
                "ALTER TABLE staged_blobs ADD COLUMN origin_device_id TEXT NULL;");
            // The composite key records at most one acknowledgement per (record, device) pair.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS staged_blob_acks (\n    record_id TEXT NOT NULL,\n    device_id TEXT NOT NULL,\n    acked_at_utc TEXT NOT NULL,\n    PRIMARY KEY (record_id, device_id)\n);\nCREATE INDEX IF NOT EXISTS idx_staged_blob_acks_record_id\n    ON staged_blob_acks(record_id);\nCREATE INDEX IF NOT EXISTS idx_staged_blob_acks_device_id\n    ON staged_blob_acks(device_id);");
            await CommitVersionAsync(12);
        }

        if (currentVersion < 13)
        {
            // operation_id has a unique index, so each operation maps to at most one upload
            // session. Chunks are keyed by (session_id, chunk_index), which rejects a second row
            // for the same chunk.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS upload_sessions (\n    session_id TEXT PRIMARY KEY,\n    operation_id TEXT NOT NULL,\n    relative_path TEXT NOT NULL,\n    original_file_name TEXT NOT NULL,\n    content_hash TEXT NOT NULL,\n    size_bytes INTEGER NOT NULL,\n    chunk_size_bytes INTEGER NOT NULL,\n    total_chunks INTEGER NOT NULL,\n    state TEXT NOT NULL,\n    file_record_id TEXT NULL,\n    created_at_utc TEXT NOT NULL,\n    updated_at_utc TEXT NOT NULL,\n    completed_at_utc TEXT NULL\n);\nCREATE UNIQUE INDEX IF NOT EXISTS idx_upload_sessions_operation_id\n    ON upload_sessions(operation_id);\nCREATE INDEX IF NOT EXISTS idx_upload_sessions_state\n    ON upload_sessions(state);\n\nCREATE TABLE IF NOT EXISTS upload_session_chunks (\n    session_id TEXT NOT NULL,\n    chunk_index INTEGER NOT NULL,\n    blob_name TEXT NOT NULL,\n    size_bytes INTEGER NOT NULL,\n    content_hash TEXT NOT NULL,\n    uploaded_at_utc TEXT NOT NULL,\n    PRIMARY KEY (session_id, chunk_index)\n);\nCREATE INDEX IF NOT EXISTS idx_upload_session_chunks_session_id\n    ON upload_session_chunks(session_id);");
            await CommitVersionAsync(13);
        }

        if (currentVersion < 14)
        {
            // Each table gets folder_id only if the table exists and lacks it. Existing rows
            // receive the 'default-folder' value from DefaultFolderColumn.
            await AddColumnIfTableExistsAsync("file_records", "folder_id", "ALTER TABLE file_records" + DefaultFolderColumn);
            await AddColumnIfTableExistsAsync("change_events", "folder_id", "ALTER TABLE change_events" + DefaultFolderColumn);
            await AddColumnIfTableExistsAsync("trash_items", "folder_id", "ALTER TABLE trash_items" + DefaultFolderColumn);
            await AddColumnIfTableExistsAsync("upload_sessions", "folder_id", "ALTER TABLE upload_sessions" + DefaultFolderColumn);
            // The folder-scoped composite indexes are ensured after the columns, so folder_id is
            // present before they reference it.
            await EnsureIndexAsync(connection, "file_records", "idx_file_records_folder_path_version", "folder_id, relative_path, version");
            await EnsureIndexAsync(connection, "change_events", "idx_change_events_folder_event_id", "folder_id, event_id");
            await EnsureIndexAsync(connection, "trash_items", "idx_trash_items_folder_relative_path", "folder_id, relative_path");
            await EnsureIndexAsync(connection, "upload_sessions", "idx_upload_sessions_folder_state", "folder_id, state");
            await CommitVersionAsync(14);
        }

        if (currentVersion < 15)
        {
            // Unlike version 3, this step skips a missing invites table instead of recreating it.
            if (await TableExistsAsync(connection, "invites"))
            {
                await AddColumnIfMissingAsync("invites", "revoked_at_utc",
                    "ALTER TABLE invites ADD COLUMN revoked_at_utc TEXT NULL;");
                await AddColumnIfMissingAsync("invites", "folder_display_name",
                    "ALTER TABLE invites ADD COLUMN folder_display_name TEXT NOT NULL DEFAULT '';");
            }
            await CommitVersionAsync(15);
        }

        if (currentVersion < 16)
        {
            // status defaults to 'pending'. The receiver index covers (receiver_device_id, status)
            // lookups, and expires_at_utc is indexed for expiry queries.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS manual_transfers (\n    id TEXT PRIMARY KEY,\n    sender_device_id TEXT NOT NULL,\n    sender_device_name TEXT NOT NULL,\n    receiver_device_id TEXT NOT NULL,\n    receiver_device_name TEXT NOT NULL,\n    user_id TEXT NOT NULL,\n    original_file_name TEXT NOT NULL,\n    stored_file_name TEXT NOT NULL,\n    size_bytes INTEGER NOT NULL,\n    content_hash TEXT NOT NULL,\n    status TEXT NOT NULL DEFAULT 'pending',\n    created_at_utc TEXT NOT NULL,\n    downloaded_at_utc TEXT,\n    expires_at_utc TEXT NOT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_manual_transfers_receiver ON manual_transfers(receiver_device_id, status);\nCREATE INDEX IF NOT EXISTS idx_manual_transfers_sender ON manual_transfers(sender_device_id);\nCREATE INDEX IF NOT EXISTS idx_manual_transfers_expires ON manual_transfers(expires_at_utc);");
            await CommitVersionAsync(16);
        }

        if (currentVersion < 17)
        {
            // UNIQUE(folder_id, user_id) keeps one membership row per user and folder.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS folder_members (\n    id TEXT PRIMARY KEY,\n    folder_id TEXT NOT NULL,\n    user_id TEXT NOT NULL,\n    role TEXT NOT NULL DEFAULT 'member',\n    invited_by_user_id TEXT,\n    joined_at_utc TEXT NOT NULL,\n    removed_at_utc TEXT,\n    UNIQUE(folder_id, user_id)\n);\nCREATE INDEX IF NOT EXISTS idx_folder_members_folder_id ON folder_members(folder_id);\nCREATE INDEX IF NOT EXISTS idx_folder_members_user_id ON folder_members(user_id);");
            if (await TableExistsAsync(connection, "folders"))
            {
                // Seeds an 'owner' membership for each folder's user_id, with a random
                // 32-character hex id. INSERT OR IGNORE drops rows that would break the unique
                // pair, so a re-run adds no duplicates.
                await ExecuteAsync("INSERT OR IGNORE INTO folder_members (id, folder_id, user_id, role, joined_at_utc)\nSELECT hex(randomblob(16)), id, user_id, 'owner', created_at_utc\nFROM folders;");
            }
            await CommitVersionAsync(17);
        }

        if (currentVersion < 18)
        {
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS contacts (\n    id TEXT PRIMARY KEY,\n    owner_user_id TEXT NOT NULL,\n    contact_user_id TEXT NOT NULL,\n    display_name TEXT NOT NULL,\n    email TEXT,\n    added_at_utc TEXT NOT NULL,\n    removed_at_utc TEXT,\n    UNIQUE(owner_user_id, contact_user_id)\n);\nCREATE INDEX IF NOT EXISTS idx_contacts_owner ON contacts(owner_user_id);");
            await CommitVersionAsync(18);
        }

        if (currentVersion < 19)
        {
            // Adds a nullable user_id; the backfill below derives it from the blob's origin
            // device.
            await AddColumnIfTableExistsAsync("staged_blobs", "user_id",
                "ALTER TABLE staged_blobs ADD COLUMN user_id TEXT NULL;");
            if (await TableExistsAsync(connection, "staged_blobs") && await TableExistsAsync(connection, "devices"))
            {
                // The correlated subquery takes the origin device's user_id. Blobs with no origin
                // device, or whose device is not in devices, keep NULL, and rows already filled
                // are skipped.
                await ExecuteAsync("UPDATE staged_blobs\nSET user_id = (SELECT d.user_id FROM devices d WHERE d.id = staged_blobs.origin_device_id LIMIT 1)\nWHERE origin_device_id IS NOT NULL AND user_id IS NULL;");
            }
            // Runs whether or not the backfill ran; a staged_blobs table without user_id would
            // make this statement fail.
            await ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_staged_blobs_user_status ON staged_blobs(user_id, status);");
            await CommitVersionAsync(19);
        }

        if (currentVersion < 20)
        {
            // token_hash is UNIQUE, so two links cannot share a hash. max_downloads is nullable,
            // while download_count starts at 0.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS share_links (\n    id TEXT PRIMARY KEY,\n    token_hash TEXT NOT NULL UNIQUE,\n    user_id TEXT NOT NULL,\n    device_id TEXT NOT NULL,\n    original_file_name TEXT NOT NULL,\n    stored_file_name TEXT NOT NULL,\n    size_bytes INTEGER NOT NULL,\n    content_hash TEXT NOT NULL,\n    max_downloads INTEGER,\n    download_count INTEGER NOT NULL DEFAULT 0,\n    created_at_utc TEXT NOT NULL,\n    expires_at_utc TEXT NOT NULL,\n    revoked_at_utc TEXT\n);");
            await ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_share_links_token_hash ON share_links(token_hash);\nCREATE INDEX IF NOT EXISTS idx_share_links_user ON share_links(user_id);\nCREATE INDEX IF NOT EXISTS idx_share_links_expires ON share_links(expires_at_utc);");
            await CommitVersionAsync(20);
        }

        if (currentVersion < 21)
        {
            // These columns describe full versus delta transfers. Existing rows become 'full' with
            // NULL delta fields, and existing upload sessions get full_size_bytes 0.
            await AddColumnIfMissingAsync("file_records", "transfer_type",
                "ALTER TABLE file_records ADD COLUMN transfer_type TEXT NOT NULL DEFAULT 'full';");
            await AddColumnIfMissingAsync("file_records", "base_blob_hash",
                "ALTER TABLE file_records ADD COLUMN base_blob_hash TEXT NULL;");
            await AddColumnIfMissingAsync("file_records", "delta_stored_file_name",
                "ALTER TABLE file_records ADD COLUMN delta_stored_file_name TEXT NULL;");
            await AddColumnIfMissingAsync("upload_sessions", "transfer_type",
                "ALTER TABLE upload_sessions ADD COLUMN transfer_type TEXT NOT NULL DEFAULT 'full';");
            await AddColumnIfMissingAsync("upload_sessions", "base_blob_hash",
                "ALTER TABLE upload_sessions ADD COLUMN base_blob_hash TEXT NULL;");
            await AddColumnIfMissingAsync("upload_sessions", "full_size_bytes",
                "ALTER TABLE upload_sessions ADD COLUMN full_size_bytes INTEGER NOT NULL DEFAULT 0;");
            await CommitVersionAsync(21);
        }

        if (currentVersion < 22)
        {
            if (await TableExistsAsync(connection, "clipboard_events"))
            {
                // Unlike the version 14 folder columns, this folder_id is nullable with no
                // default, so older clipboard events keep NULL.
                await AddColumnIfMissingAsync("clipboard_events", "folder_id",
                    "ALTER TABLE clipboard_events ADD COLUMN folder_id TEXT NULL;");
                await ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_clipboard_events_folder_id\n    ON clipboard_events(folder_id);");
            }
            await CommitVersionAsync(22);
        }

        if (currentVersion < 23)
        {
            if (await TableExistsAsync(connection, "auth_sessions"))
            {
                // Adds nullable columns for the previous token hashes and a rotation time; they
                // are added only when auth_sessions exists.
                await AddColumnIfMissingAsync("auth_sessions", "prev_access_token_hash",
                    "ALTER TABLE auth_sessions ADD COLUMN prev_access_token_hash TEXT NULL;");
                await AddColumnIfMissingAsync("auth_sessions", "prev_refresh_token_hash",
                    "ALTER TABLE auth_sessions ADD COLUMN prev_refresh_token_hash TEXT NULL;");
                await AddColumnIfMissingAsync("auth_sessions", "rotated_at_utc",
                    "ALTER TABLE auth_sessions ADD COLUMN rotated_at_utc TEXT NULL;");
            }
            await CommitVersionAsync(23);
        }

        if (currentVersion < 24)
        {
            // The index is created inside the same branch, so it is built only in the run that
            // adds user_id.
            if (await TableExistsAsync(connection, "clipboard_events")
                && !await ColumnExistsAsync(connection, "clipboard_events", "user_id"))
            {
                await ExecuteAsync("ALTER TABLE clipboard_events ADD COLUMN user_id TEXT NULL;");
                await ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_clipboard_events_user_id\n    ON clipboard_events(user_id);");
            }
            // Devices default to clipboard_enabled 0, so existing devices start with the flag off.
            await AddColumnIfTableExistsAsync("devices", "clipboard_enabled",
                "ALTER TABLE devices ADD COLUMN clipboard_enabled INTEGER NOT NULL DEFAULT 0;");
            await CommitVersionAsync(24);
        }

        if (currentVersion < 25)
        {
            // Keyed by access_token_hash, so each token hash maps to one row, indexed by session,
            // device and expiry.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS auth_access_tokens (\n    access_token_hash TEXT PRIMARY KEY,\n    session_id TEXT NOT NULL,\n    device_id TEXT NOT NULL,\n    user_id TEXT NOT NULL,\n    expires_at_utc TEXT NOT NULL\n);\nCREATE INDEX IF NOT EXISTS idx_auth_access_tokens_session\n    ON auth_access_tokens(session_id);\nCREATE INDEX IF NOT EXISTS idx_auth_access_tokens_device\n    ON auth_access_tokens(device_id);\nCREATE INDEX IF NOT EXISTS idx_auth_access_tokens_expires\n    ON auth_access_tokens(expires_at_utc);");
            await CommitVersionAsync(25);
        }

        if (currentVersion < 26)
        {
            // Existing folders start at reset_epoch 0.
            await AddColumnIfTableExistsAsync("folders", "reset_epoch",
                "ALTER TABLE folders ADD COLUMN reset_epoch INTEGER NOT NULL DEFAULT 0;");
            await CommitVersionAsync(26);
        }

        if (currentVersion < 27)
        {
            // Existing devices get 0 for this millisecond timestamp column.
            await AddColumnIfTableExistsAsync("devices", "clipboard_enabled_updated_ms",
                "ALTER TABLE devices ADD COLUMN clipboard_enabled_updated_ms INTEGER NOT NULL DEFAULT 0;");
            await CommitVersionAsync(27);
        }

        if (currentVersion < 28)
        {
            if (await TableExistsAsync(connection, "manual_transfers"))
            {
                await AddColumnIfMissingAsync("manual_transfers", "client_transfer_id",
                    "ALTER TABLE manual_transfers ADD COLUMN client_transfer_id TEXT NULL;");
                // A partial unique index allows one transfer per (sender_device_id,
                // client_transfer_id) pair when the id is set. Rows with a NULL client_transfer_id
                // are not constrained.
                await ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS idx_manual_transfers_client_id\n    ON manual_transfers(sender_device_id, client_transfer_id)\n    WHERE client_transfer_id IS NOT NULL;");
            }
            await CommitVersionAsync(28);
        }

        if (currentVersion < 29)
        {
            // The three-part primary key gives at most one receipt per folder, uploader device and
            // operation. The path index uses COLLATE NOCASE, so case-insensitive path lookups
            // within a folder can use it; SQLite's NOCASE folds only ASCII letters.
            await ExecuteAsync("CREATE TABLE IF NOT EXISTS sync_upload_receipts_v2 (\n    folder_id TEXT NOT NULL,\n    uploader_device_id TEXT NOT NULL,\n    operation_id TEXT NOT NULL,\n    relative_path TEXT NOT NULL,\n    logical_content_hash TEXT NOT NULL,\n    logical_size_bytes INTEGER NOT NULL,\n    base_version INTEGER NULL,\n    status TEXT NOT NULL,\n    result_kind TEXT NULL,\n    record_id TEXT NULL,\n    record_version INTEGER NULL,\n    error TEXT NULL,\n    created_at_utc TEXT NOT NULL,\n    updated_at_utc TEXT NOT NULL,\n    PRIMARY KEY(folder_id, uploader_device_id, operation_id)\n);\nCREATE INDEX IF NOT EXISTS idx_sync_upload_receipts_path\n    ON sync_upload_receipts_v2(folder_id, relative_path COLLATE NOCASE);");
            // Version 29 is the last step here; a database already at 29 or above runs no blocks.
            await CommitVersionAsync(29);
        }
    }
}
