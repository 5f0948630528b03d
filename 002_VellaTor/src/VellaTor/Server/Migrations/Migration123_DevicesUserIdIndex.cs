using System.Data.Common;
namespace VellaTor.Server.Migrations;
/// <summary>
/// Adds a devices(user_id) index. Every endpoint that finds the registered devices of an
/// account (the ack audience, the roster, /me/devices) joined devices on user_id with no
/// index, so each lookup scanned the whole devices table. Purely additive, so no row or
/// existing query changes and rolling back is just the DROP INDEX in Down.
/// </summary>
public sealed class Migration123_DevicesUserIdIndex : IMigration
{
    public int Version => 123;
    public string Description => "devices(user_id) index for ack audience, roster and /me/devices joins";

    /// <summary>
    /// IF NOT EXISTS makes a rerun harmless. The index changes no rows or query results, only
    /// lookup cost.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_devices_user_id ON devices(user_id);";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Dropping the index only removes the speedup. IF EXISTS keeps the step safe to run when the
    /// index is already gone.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = "DROP INDEX IF EXISTS idx_devices_user_id;";
        await cmd.ExecuteNonQueryAsync();
    }
}
