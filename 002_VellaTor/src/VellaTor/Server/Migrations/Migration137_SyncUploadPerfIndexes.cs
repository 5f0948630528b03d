/*
 * Registers schema version 137, whose up step builds case-insensitive path lookup indexes and
 * partial staged_blobs indexes. Each index is created only when a column it needs exists, and
 * every statement uses IF NOT EXISTS, so a rerun against a partly migrated schema adds only what
 * is missing. On PostgreSQL the collation has to exist before any index that names it. The down
 * step drops all four indexes in one batch.
 */
using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Performance indexes for sync upload and commit. It adds NOCASE path lookups on
/// file_records and change_events, and partial indexes over retained staged_blobs.
/// On PostgreSQL it first creates a case-insensitive ICU collation named nocase.
/// </summary>
public sealed class Migration137_SyncUploadPerfIndexes : IMigration
{
    public int Version => 137;
    public string Description => "Sync upload/commit NOCASE path indexes and partial retained staged_blobs indexes";

    public async Task UpAsync(DbConnection db)
    {
        // SQLite has NOCASE built in, but PostgreSQL does not, so its COLLATE NOCASE indexes would
        // fail without this step; level-2 ICU strength makes case differences compare equal while
        // accents still differ.
        if (db is Npgsql.NpgsqlConnection)
        {
            await using (var collationCmd = db.CreateCommand())
            {
                collationCmd.CommandText = """
                    CREATE COLLATION IF NOT EXISTS nocase (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
                    """;
                await collationCmd.ExecuteNonQueryAsync();
            }
        }

        // A schema whose file_records lacks folder_id skips this index instead of failing the
        // migration.
        if (await MigrationRunner.ColumnExistsAsync(db, "file_records", "folder_id"))
        {
            await using var cmd = db.CreateCommand();
            // The version DESC key order lets a folder-and-path lookup reach the newest version
            // first.
            cmd.CommandText = """
                CREATE INDEX IF NOT EXISTS idx_file_records_folder_path_nocase_version
                    ON file_records(folder_id, relative_path COLLATE NOCASE, version DESC);
                """;
            await cmd.ExecuteNonQueryAsync();
        }

        if (await MigrationRunner.ColumnExistsAsync(db, "change_events", "folder_id"))
        {
            await using var cmd = db.CreateCommand();
            cmd.CommandText = """
                CREATE INDEX IF NOT EXISTS idx_change_events_folder_path_nocase_event
                    ON change_events(folder_id, relative_path COLLATE NOCASE, event_id);
                """;
            await cmd.ExecuteNonQueryAsync();
        }

        if (await MigrationRunner.ColumnExistsAsync(db, "staged_blobs", "blob_deleted_at_utc"))
        {
            await using var cmd = db.CreateCommand();
            // The WHERE admits only rows whose blob is still stored: staged rows, and acked or
            // expired rows with no deletion time; all other rows stay out of the index.
            cmd.CommandText = """
                CREATE INDEX IF NOT EXISTS idx_staged_blobs_retained_physical
                    ON staged_blobs(stored_file_name, size_bytes)
                    WHERE status = 'staged' OR (status IN ('acked', 'expired') AND blob_deleted_at_utc IS NULL);
                """;
            await cmd.ExecuteNonQueryAsync();

            // The user-scoped variant needs both user_id and blob_deleted_at_utc, so it is checked
            // only inside the outer branch.
            if (await MigrationRunner.ColumnExistsAsync(db, "staged_blobs", "user_id"))
            {
                await using var userIdxCmd = db.CreateCommand();
                userIdxCmd.CommandText = """
                    CREATE INDEX IF NOT EXISTS idx_staged_blobs_user_retained_physical
                        ON staged_blobs(user_id, stored_file_name, size_bytes)
                        WHERE status = 'staged' OR (status IN ('acked', 'expired') AND blob_deleted_at_utc IS NULL);
                    """;
                await userIdxCmd.ExecuteNonQueryAsync();
            }
        }
    }

    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // IF EXISTS lets this run even when up skipped some indexes because a column was missing.
        cmd.CommandText = """
            DROP INDEX IF EXISTS idx_staged_blobs_user_retained_physical;
            DROP INDEX IF EXISTS idx_staged_blobs_retained_physical;
            DROP INDEX IF EXISTS idx_change_events_folder_path_nocase_event;
            DROP INDEX IF EXISTS idx_file_records_folder_path_nocase_version;
            """;
        await cmd.ExecuteNonQueryAsync();
    }
}
