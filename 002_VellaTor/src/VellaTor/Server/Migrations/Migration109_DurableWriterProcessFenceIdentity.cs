/*
 * Adds machine_id, process_id and process_start_identity to the writer lease table as nullable
 * text, then one composite index over the three in that order. All three columns must exist before
 * the index is created, and writers recorded earlier keep NULL in each.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration109_DurableWriterProcessFenceIdentity : IMigration
{
    public int Version => 109;
    public string Description => "Durable upload writer machine and process fence identity";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "durable_upload_reservation_writers", "machine_id", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "durable_upload_reservation_writers", "process_id", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "durable_upload_reservation_writers", "process_start_identity", "TEXT NULL");
        await using var command = db.CreateCommand();
        // Because machine_id leads the index, it covers lookups by machine alone, by machine and
        // process, or by all three, but not by process id without a machine.
        command.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_durable_upload_reservation_writers_machine_process
                ON durable_upload_reservation_writers(machine_id, process_id, process_start_identity);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
