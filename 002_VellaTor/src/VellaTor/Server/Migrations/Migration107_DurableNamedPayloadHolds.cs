/*
 * Adds a nullable payload_blob_name column to durable_upload_reservations, then an index on blob
 * name, status, scope and operation id. The column is added first because the index names it, and
 * rows that predate this migration keep NULL there.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration107_DurableNamedPayloadHolds : IMigration
{
    public int Version => 107;
    public string Description => "Durable named payload holds for one-shot uploads";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "durable_upload_reservations", "payload_blob_name", "TEXT NULL");
        await using var command = db.CreateCommand();
        command.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_durable_upload_reservations_named_blob_status
                ON durable_upload_reservations(payload_blob_name, status, scope, operation_id);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
