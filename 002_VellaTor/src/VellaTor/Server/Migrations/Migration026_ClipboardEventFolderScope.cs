using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Folder-scoped clipboard — adds the nullable
/// <c>clipboard_events.folder_id</c> column. One additive
/// NULLABLE column + a companion index for the scoped sync queries;
/// server queries filter on
/// <c>(folder_id = ? OR folder_id IS NULL)</c> so legacy
/// account-wide rows stay visible to every device.
/// </summary>
public sealed class Migration026_ClipboardEventFolderScope : IMigration
{
    public int Version => 26;
    public string Description => "clipboard_events.folder_id (folder-scoped clipboard)";

    public async Task UpAsync(DbConnection db)
    {
        // Additive nullable column, added only when missing — safe on
        // SQLite and Postgres alike, matching the Migration021/025 pattern.
        if (!await DbDialect.ColumnExistsAsync(db, "clipboard_events", "folder_id"))
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE clipboard_events ADD COLUMN folder_id TEXT NULL;");
            await add.ExecuteNonQueryAsync();
        }

        await using var index = db.CreateCommand();
        // This runs on every Up; IF NOT EXISTS makes the repeat a no-op.
        index.CommandText = DbDialect.Ddl(
            "CREATE INDEX IF NOT EXISTS idx_clipboard_events_folder_id "
            + "ON clipboard_events(folder_id);");
        await index.ExecuteNonQueryAsync();
    }

    // No-op Down: additive columns roll forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
