using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Records a guest-created folder an account merge retired, so an identical verify replay after a response
/// loss can re-answer "this folder was retired" instead of failing once the folder is no longer live. Additive;
/// a Down is refused because replayed verifies still read it.
/// </summary>
public sealed class Migration130_GhostFolderRetirements : IMigration
{
    public int Version => 130;
    public string Description => "ghost_folder_retirements: guest folders an account merge retired, for idempotent verify replays";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // folder_id is the primary key, so each retired folder has at most one record. The user_id
        // and device_id index serves lookups by the account and device that replay a verify.
        cmd.CommandText =
            "CREATE TABLE IF NOT EXISTS ghost_folder_retirements (\n" +
            "    folder_id TEXT PRIMARY KEY,\n" +
            "    ghost_user_id TEXT NOT NULL,\n" +
            "    user_id TEXT NOT NULL,\n" +
            "    device_id TEXT NOT NULL,\n" +
            "    replaced_by_folder_id TEXT NOT NULL,\n" +
            "    display_name TEXT NOT NULL,\n" +
            "    retired_at_utc TEXT NOT NULL\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS ix_ghost_folder_retirements_user_device\n" +
            "    ON ghost_folder_retirements(user_id, device_id);";
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) =>
        throw new NotSupportedException("ghost_folder_retirements answers replayed verifies; keep it.");
}
