using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds the <c>folders.source_device_id</c> column — the immutable record
/// of which user-enrolled device created the folder and is its source of
/// truth. Nullable: rows minted before this migration carry no recorded
/// creator; the backfill below takes the earliest
/// <c>folder_device_subs</c> row whose device belongs to the folder's
/// own user.
/// </summary>
public sealed class Migration035_FolderSourceDevice : IMigration
{
    public int Version => 35;

    public string Description => "folders.source_device_id (immutable folder creator device)";

    public async Task UpAsync(DbConnection db)
    {
        // 1. Add the nullable column (idempotent — only when missing).
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "folders", "source_device_id");
        if (!hasColumn)
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE folders ADD COLUMN source_device_id TEXT NULL;");
            await add.ExecuteNonQueryAsync();
        }

        // 2. Backfill from the earliest subs row (then lowest device id)
        //    of a device owned by the folder's user. Folders without such
        //    a row stay NULL.
        await using var backfill = db.CreateCommand();
        // The backfill picks the earliest updated_at_utc and breaks ties by the lower device_id.
        // For example, subs (dev-b, 10:00) and (dev-a, 10:00) choose dev-a.
        backfill.CommandText = DbDialect.Ddl(@"UPDATE folders
SET source_device_id = (
    SELECT s.device_id
    FROM folder_device_subs s
    INNER JOIN devices d ON d.id = s.device_id
    WHERE s.folder_id = folders.id
      AND d.user_id = folders.user_id
    ORDER BY s.updated_at_utc ASC, s.device_id ASC
    LIMIT 1
)
WHERE source_device_id IS NULL;");
        await backfill.ExecuteNonQueryAsync();
    }

    // No-op Down — additive column rolls forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
