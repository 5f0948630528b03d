/*
 * Decides, inside the caller's connection and transaction, whether a named payload blob can be
 * cleaned up. It reads every non-released reservation that points at the blob and reaps
 * proven-dead writer leases for each one. It then checks for live writers and for statuses before
 * it marks the remaining active rows cleanup_pending. Nothing here commits, so the caller's
 * transaction decides whether the reaping and the status change are kept.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;

namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    private sealed partial class NamedPayloadCleanupScope
    {
        /// <summary>
        /// Decides how the named payload blob may be cleaned up. Dead writer leases are reaped first;
        /// live writers or finalizing reservations block cleanup, and remaining active reservations
        /// are marked <c>cleanup_pending</c>.
        /// </summary>
        internal async Task<DurableNamedPayloadBlobCleanupDisposition> ResolveDispositionAsync(
            DbConnection connection,
            DbTransaction transaction,
            CancellationToken ct)
        {
            // Rows are buffered into a list so the reader is disposed before the reaping, counting
            // and update commands run on the same connection.
            var rows = new List<(string Scope, string OperationId, string Status)>();
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText =
                    "SELECT r.scope, r.operation_id, r.status\n" +
                    "FROM durable_upload_reservations r\n" +
                    "WHERE r.payload_blob_name = @blob_name AND r.status <> 'released';";
                cmd.AddParam("@blob_name", payloadBlobName);
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                while (await rdr.ReadAsync(ct))
                {
                    rows.Add((rdr.GetString(0), rdr.GetString(1), rdr.GetString(2)));
                }
            }

            // With no non-released rows, a count over all statuses separates a fully released blob
            // from one never referenced: two released rows give Released, and zero rows give
            // Unreferenced.
            if (rows.Count == 0)
            {
                await using var count = connection.CreateCommand();
                count.Transaction = transaction;
                count.CommandText = "SELECT COUNT(*) FROM durable_upload_reservations WHERE payload_blob_name = @blob_name;";
                count.AddParam("@blob_name", payloadBlobName);
                var result = await count.ExecuteScalarAsync(ct);
                return Convert.ToInt64(result) > 0
                    ? DurableNamedPayloadBlobCleanupDisposition.Released
                    : DurableNamedPayloadBlobCleanupDisposition.Unreferenced;
            }

            // All leases are reaped before any writer is counted, so the counts below reflect only
            // writers not proven dead.
            foreach (var row in rows)
            {
                await store.ReapProvenDeadWriterLeasesInTransactionAsync(connection, transaction, row.Scope, row.OperationId, ct);
            }

            foreach (var row in rows)
            {
                var writers = await CountWritersAsync(connection, transaction, row.Scope, row.OperationId, ct);
                // The first row with a writer ends the check, and no status is changed.
                if (writers != 0) return DurableNamedPayloadBlobCleanupDisposition.ActiveWriters;
            }

            // This is checked after writers, so a finalizing row that still has live writers
            // reports ActiveWriters.
            if (rows.Any(row => row.Status == "finalizing"))
                return DurableNamedPayloadBlobCleanupDisposition.InProgress;

            // Released rows were excluded by the query, so any status other than finalizing,
            // active or cleanup_pending throws before the update runs.
            if (rows.Any(row => row.Status is not ("active" or "cleanup_pending")))
                throw new InvalidOperationException("Unknown named payload reservation state.");

            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText =
                "UPDATE durable_upload_reservations\n" +
                "SET status = 'cleanup_pending', updated_at_utc = @now\n" +
                "WHERE payload_blob_name = @blob_name AND status = 'active';";
            update.AddParam("@blob_name", payloadBlobName);
            // The timestamp is stored as a round-trip ("O") ISO 8601 string.
            update.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            var n = await update.ExecuteNonQueryAsync(ct);
            // The count covers only rows switched from active, so rows that were all
            // cleanup_pending already give AlreadyCleanupPending.
            return n > 0
                ? DurableNamedPayloadBlobCleanupDisposition.CleanupPending
                : DurableNamedPayloadBlobCleanupDisposition.AlreadyCleanupPending;
        }
    }

    private sealed partial class NamedPayloadReleaseScope
    {
        public string payloadBlobName;
    }
}
