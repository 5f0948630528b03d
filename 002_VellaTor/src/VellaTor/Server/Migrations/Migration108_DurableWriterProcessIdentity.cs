/*
 * Adds a nullable process_instance_id column to the writer lease table and indexes it together
 * with started_at_utc, which covers finding the writers one process instance started, in start
 * order. The column is created before the index that needs it, and existing writers keep NULL.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration108_DurableWriterProcessIdentity : IMigration
{
    public int Version => 108;
    public string Description => "Durable upload writer process identity for recovery";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "durable_upload_reservation_writers",
            "process_instance_id",
            "TEXT NULL");
        await using var command = db.CreateCommand();
        command.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_durable_upload_reservation_writers_process
                ON durable_upload_reservation_writers(process_instance_id, started_at_utc);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
