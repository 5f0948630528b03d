/*
 * Adds full_folder_sync_supported to devices with a default of 1, then sets it to 0 for devices
 * whose lower-cased platform is android or ios, so 'Android' also counts. A NULL platform keeps 1,
 * and each re-run sets matching devices back to 0.
 */
using System.Data.Common;

namespace VellaTor.Server.Migrations;

public sealed class Migration046_FullFolderSyncCapability : IMigration
{
    public int Version => 46;
    public string Description => "Device full-folder sync capability";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "devices",
            "full_folder_sync_supported",
            "INTEGER NOT NULL DEFAULT 1");

        await using var backfill = db.CreateCommand();
        backfill.CommandText = """
            UPDATE devices
            SET full_folder_sync_supported = 0
            WHERE lower(platform) IN ('android', 'ios');
            """;
        await backfill.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
