/*
 * Creates the writer lease table for durable upload reservations, with one row per scope,
 * operation id and writer id plus its start time, so one operation can hold several writers. An
 * index on scope and operation id covers reading all the writers of one operation.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration103_DurableUploadWriterLeases : IMigration
{
    public int Version => 103;
    public string Description => "Durable upload writer leases for finalization safety";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        command.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS durable_upload_reservation_writers (
    scope TEXT NOT NULL,
    operation_id TEXT NOT NULL,
    writer_id TEXT NOT NULL,
    started_at_utc TEXT NOT NULL,
    PRIMARY KEY(scope, operation_id, writer_id)
);
CREATE INDEX IF NOT EXISTS idx_durable_upload_reservation_writers_operation
    ON durable_upload_reservation_writers(scope, operation_id);");
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
