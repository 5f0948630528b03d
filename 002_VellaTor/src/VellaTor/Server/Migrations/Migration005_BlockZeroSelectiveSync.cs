using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Block-zero F3: selective sync + default_scope on folders.
///
/// Per the brief §F3: add `folder_device_subs` (folder_id, device_id,
/// enabled, updated_at_utc) as PK + two indexes, and the `default_scope`
/// column on `folders` (TEXT NOT NULL DEFAULT 'all_devices').
/// </summary>
public sealed class Migration005_BlockZeroSelectiveSync : IMigration
{
    public int Version => 5;
    public string Description => "Block-zero F3: folder_device_subs + folders.default_scope";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // The composite key keeps one subscription row per folder and device; enabled defaults to
        // 1, so a new row means subscribed.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS folder_device_subs (
    folder_id      TEXT NOT NULL,
    device_id      TEXT NOT NULL,
    enabled        INTEGER NOT NULL DEFAULT 1,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY (folder_id, device_id)
);

CREATE INDEX IF NOT EXISTS ix_folder_device_subs_folder
    ON folder_device_subs(folder_id);
CREATE INDEX IF NOT EXISTS ix_folder_device_subs_device
    ON folder_device_subs(device_id);");
        await cmd.ExecuteNonQueryAsync();

        // The column is added after the table is created, and its default fills existing folders
        // with 'all_devices'.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "folders", "default_scope", "TEXT NOT NULL DEFAULT 'all_devices'");
    }

    /// <summary>
    /// Rollback leaves folders.default_scope in place and removes only the subscription table and
    /// its indexes.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = DbDialect.Ddl(@"DROP INDEX IF EXISTS ix_folder_device_subs_device;
DROP INDEX IF EXISTS ix_folder_device_subs_folder;
DROP TABLE IF EXISTS folder_device_subs;");
        await cmd.ExecuteNonQueryAsync();
    }
}
