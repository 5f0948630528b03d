using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Block-zero F6: per-user content telemetry inside synced folders.
///
/// New table `folder_file_events` records "opened this file" / "downloaded this
/// specific file" events on device B without uploading any of the file's
/// bytes. Per FOUND-DECISION §8 card 1 (minimum-useful product slice B),
/// this is the second user-visible telemetry surface after share-link
/// events; both surfaces are scoped to the minimum that's worth shipping
/// before the user inevitably asks "but who is seeing my files?".
///
/// Schema contract per brief §D6:
///   - folder_id    TEXT NOT NULL
///   - device_id    TEXT NOT NULL
///   - user_id      TEXT NULL
///   - relative_path TEXT NOT NULL
///   - type         TEXT NOT NULL  -- opened|seen|downloaded
///   - at_utc       TEXT NOT NULL
/// with a single folder-side index to back the dashboard query path.
///
/// Reserved type values: 'opened', 'seen', 'downloaded'. Other values
/// must be rejected at the endpoint layer.
/// </summary>
public sealed class Migration007_BlockZeroFolderFileEvents : IMigration
{
    public int Version => 7;
    public string Description =>
        "Block-zero F6: folder_file_events (file-open telemetry inside synced folders)";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // The table has no primary key and no CHECK on type, so duplicate rows are accepted and
        // allowed values are kept only by the comment.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS folder_file_events (
    folder_id     TEXT NOT NULL,
    device_id     TEXT NOT NULL,
    user_id       TEXT NULL,
    relative_path TEXT NOT NULL,
    type          TEXT NOT NULL,   -- opened|seen|downloaded
    at_utc        TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_folder_file_events_folder
    ON folder_file_events(folder_id);");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The index is dropped before its table, and IF EXISTS lets a repeated rollback finish.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = DbDialect.Ddl(@"DROP INDEX IF EXISTS ix_folder_file_events_folder;
DROP TABLE IF EXISTS folder_file_events;");
        await cmd.ExecuteNonQueryAsync();
    }
}
