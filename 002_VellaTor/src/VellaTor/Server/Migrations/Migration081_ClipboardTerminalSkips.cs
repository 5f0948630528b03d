/*
 * Creates the clipboard_skips table with indexes on event id and skip time, and DownAsync drops
 * all three again. Each index and table statement uses IF EXISTS or IF NOT EXISTS, so either
 * direction can be rerun.
 */
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 81: receivers record a terminal clipboard skip per event and
/// receiver device.
/// </summary>
public sealed class Migration081_ClipboardTerminalSkips : IMigration
{
    public int Version => 81;
    public string Description => "Persist terminal clipboard delivery skips";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // The composite key keeps one skip row per event and receiver device.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS clipboard_skips (
    event_id           INTEGER NOT NULL,
    receiver_platform  TEXT NOT NULL,
    receiver_device_id TEXT NOT NULL,
    reason             TEXT NOT NULL,
    skipped_at_utc     TEXT NOT NULL,
    PRIMARY KEY (event_id, receiver_device_id)
);
CREATE INDEX IF NOT EXISTS idx_clipboard_skips_event_id
    ON clipboard_skips(event_id);
CREATE INDEX IF NOT EXISTS idx_clipboard_skips_skipped_at
    ON clipboard_skips(skipped_at_utc);");
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(System.Data.Common.DbConnection db)
    {
        using var cmd = db.CreateCommand();
        // The indexes are dropped before their table, and IF EXISTS keeps a repeated rollback from
        // failing.
        cmd.CommandText = DbDialect.Ddl(
            "DROP INDEX IF EXISTS idx_clipboard_skips_event_id;\n" +
            "DROP INDEX IF EXISTS idx_clipboard_skips_skipped_at;\n" +
            "DROP TABLE IF EXISTS clipboard_skips;");
        await cmd.ExecuteNonQueryAsync();
    }
}
