/*
 * For each operation id, reopens the upload-session cleanup fence by moving its
 * 'sync-upload-session' reservations from cleanup_pending back to active, but only when the
 * operation still has an upload session and no writer row in the session or finalizer scope. Each
 * id is handled in its own connection and transaction, so one failure is logged and the loop goes
 * on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Server;

internal partial class Program
{
    static async Task RestoreUploadSessionCleanupFencesAsync(IReadOnlyList<string> operationIds, string dbPath)
    {
        foreach (var operationId in operationIds)
        {
            try
            {
                await using var connection = ServerDb.Create(dbPath);
                await connection.OpenAsync();
                // On SQLite, deferred: false begins an immediate transaction, taking the write
                // lock before the reads so the checks and the update see one consistent state.
                await using var transaction = connection is SqliteConnection sqliteConnection ? sqliteConnection.BeginTransaction(deferred: false) : await connection.BeginTransactionAsync();

                // The gate is taken inside this transaction, before any check runs.
                await DurableUploadReservationStore.AcquireGateInTransactionAsync(connection, transaction);

                await using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "SELECT COUNT(*) FROM upload_sessions WHERE operation_id = @operation_id;";
                    command.AddParam("@operation_id", operationId);
                    // No session row means nothing to restore; committing ends the transaction
                    // before moving on.
                    if (Convert.ToInt64(await command.ExecuteScalarAsync()) == 0)
                    {
                        await transaction.CommitAsync();
                        continue;
                    }
                }

                await using (var clearMutation = connection.CreateCommand())
                {
                    clearMutation.Transaction = transaction;
                    clearMutation.CommandText = """
SELECT COUNT(*) FROM durable_upload_reservation_writers
WHERE scope IN ('sync-upload-session', 'sync-upload-session:finalizer')
  AND operation_id = @operation_id;
""";
                    clearMutation.AddParam("@operation_id", operationId);
                    // Any writer row in either scope leaves the fence unchanged.
                    if (Convert.ToInt64(await clearMutation.ExecuteScalarAsync()) != 0)
                    {
                        await transaction.CommitAsync();
                        continue;
                    }
                }

                await using (var fenceUpdate = connection.CreateCommand())
                {
                    fenceUpdate.Transaction = transaction;
                    // Only rows still cleanup_pending change, so a repeat run alters nothing and
                    // zero matches is not an error.
                    fenceUpdate.CommandText = """
UPDATE durable_upload_reservations
SET status = 'active', updated_at_utc = @now
WHERE scope = 'sync-upload-session' AND operation_id = @operation_id
  AND status = 'cleanup_pending';
""";
                    fenceUpdate.AddParam("@operation_id", operationId);
                    // The timestamp is stored as UTC round-trip ("O") text.
                    fenceUpdate.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                    await fenceUpdate.ExecuteNonQueryAsync();
                }
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not restore upload-session cleanup fence after folder lifecycle was not committed operationId={OperationId}", operationId);
            }
        }
    }
}
