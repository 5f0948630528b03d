using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Supports looking up device account history by user alone: the table's primary key
/// (device_id, user_id) has no user_id prefix, so a user_id-only lookup was not served
/// efficiently. A cheap additive index, following the idx_staged_blobs_expires repo precedent
/// for an additive index on a populated table.
/// </summary>
public sealed class Migration068_DeviceAccountHistoryUserIndex : IMigration
{
    public int Version => 68;
    public string Description => "Index device account history by user";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // The primary key leads with device_id, so lookups by user_id alone need this separate
        // index.
        command.CommandText = DbDialect.Ddl(
            "CREATE INDEX IF NOT EXISTS idx_device_account_history_user_id\n" +
            "ON device_account_history (user_id);");
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
