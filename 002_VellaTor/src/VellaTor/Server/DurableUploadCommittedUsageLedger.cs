using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Reads the relay's committed (already stored) bytes for a durable hold's global cap check, inside
/// the reservation's own transaction.
/// </summary>
internal static class DurableUploadCommittedUsageLedger
{
    /// <summary>
    /// No per-user usage (callers that load it this way hold under no per-user limit) and, as
    /// global usage, the physical staged bytes: each stored file once (the package payload size
    /// over the row size), acked and expired rows until their blob is deleted, plus live physical
    /// sidecars not waiting on a deletion receipt.
    /// </summary>
    internal static DurableUploadCommittedUsage Load(DbConnection connection, DbTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            WITH physical_staged AS (
                SELECT sb.stored_file_name,
                       COALESCE(MAX(po.payload_size_bytes), MAX(sb.size_bytes)) AS physical_bytes
                FROM staged_blobs sb
                LEFT JOIN sync_package_objects po ON po.stored_file_name = sb.stored_file_name
                WHERE sb.status = 'staged' OR
                      (sb.status IN ('acked', 'expired') AND sb.blob_deleted_at_utc IS NULL)
                GROUP BY sb.stored_file_name
            )
            SELECT COALESCE((SELECT SUM(physical_bytes) FROM physical_staged), 0)
                 + COALESCE((
                     SELECT SUM(size_bytes)
                     FROM staged_blob_physical_sidecars
                     WHERE deleted_at_utc IS NULL
                       AND NOT EXISTS (
                           SELECT 1 FROM relay_payload_deletion_receipts receipt
                           WHERE receipt.stored_file_name = staged_blob_physical_sidecars.blob_name
                             AND receipt.completed_at_utc IS NULL
                       )
                 ), 0);
            """;
        var global = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        return new DurableUploadCommittedUsage(0L, Math.Max(0L, global));
    }
}
