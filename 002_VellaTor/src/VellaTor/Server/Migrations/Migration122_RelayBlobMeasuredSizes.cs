/*
 * Creates relay_blob_measured_sizes with one row per blob_name, holding a size, a presence flag
 * and a measurement time. Rollback does nothing.
 */
using System.Data.Common;
using VellaTor.Server.Data;
namespace VellaTor.Server.Migrations;
/// <summary>Adds the durable metadata for exact encrypted relay blob size checks.</summary>
public sealed class Migration122_RelayBlobMeasuredSizes : IMigration
{
    public int Version => 122;
    public string Description => "Durable relay blob size measurements for deletion holds";
    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        command.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS relay_blob_measured_sizes (
    blob_name TEXT PRIMARY KEY,
    size_bytes INTEGER NOT NULL CHECK(size_bytes >= 0),
    present INTEGER NOT NULL,
    measured_at_utc TEXT NOT NULL
);");
        await command.ExecuteNonQueryAsync();
    }
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
