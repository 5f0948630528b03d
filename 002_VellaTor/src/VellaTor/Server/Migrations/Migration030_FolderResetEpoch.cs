using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Folder-scoped reset-for-everyone marker (plan-folder-reset-and-changes-
/// pagination §1). Adds <c>folders.reset_epoch</c>: a per-folder
/// monotonically increasing generation counter the server bumps in the
/// SAME conditional transaction as a server-instructed "wipe everyone's
/// sticky ignore state for this folder" reset. Devices stamp the epoch
/// they last successfully applied on their snapshot watermark record ride.
///
/// Additive only: one new column with a default, no behavior change for
/// any existing row until a folder owner actually triggers a reset.
/// </summary>
public sealed class Migration030_FolderResetEpoch : IMigration
{
    public int Version => 30;

    public string Description => "folders.reset_epoch (per-folder Reset-for-everyone generation)";

    public async Task UpAsync(DbConnection db)
    {
        // A present column means an earlier run already finished, so Up returns early. Unlike the
        // other files, nothing else follows this check.
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "folders", "reset_epoch");
        if (hasColumn)
        {
            // Column already present, so a re-run is a no-op.
            return;
        }

        await using var add = db.CreateCommand();
        add.CommandText = DbDialect.Ddl(
            "ALTER TABLE folders ADD COLUMN reset_epoch INTEGER NOT NULL DEFAULT 0;");
        await add.ExecuteNonQueryAsync();
    }

    // No-op Down: additive columns roll forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
