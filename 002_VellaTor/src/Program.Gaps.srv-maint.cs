using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Migrations;

// Members of the global Program that the start's maintenance (Program.27, Program.28, Program.45)
// reads (branch srv-maint).
internal partial class Program
{
    /// <summary>Live sidecar rows examined by one inventory batch.</summary>
    private const int PhysicalSidecarInventoryBatchSize = 200;

    /// <summary>
    /// Blobs younger than this are never treated as orphans: their metadata row may still be
    /// on its way (a blob is written before the row that names it is committed).
    /// </summary>
    private static readonly TimeSpan OrphanBlobMinimumAge = TimeSpan.FromHours(1);

    /// <summary>
    /// Every (table, column) that names a blob in the staged blob store. A stored blob that none
    /// of them names is an orphan.
    /// </summary>
    private static readonly (string Table, string Column)[] BlobReferenceColumns =
    [
        ("file_records", "stored_file_name"),
        ("file_records", "delta_stored_file_name"),
        ("staged_blobs", "stored_file_name"),
        ("staged_blob_physical_sidecars", "blob_name"),
        ("sync_package_objects", "stored_file_name"),
        ("manual_transfers", "stored_file_name"),
        ("manual_batch_blob_deletions", "stored_file_name"),
        ("manual_contact_batch_slots", "blob_name"),
        ("share_link_finalizations", "stored_file_name"),
        ("relay_payload_deletion_receipts", "stored_file_name"),
        ("contact_clipboard_offers", "blob_name"),
        ("contact_clipboard_offer_deletions", "blob_name"),
        ("upload_session_finalization_outputs", "final_blob_name"),
        ("upload_session_finalization_outputs", "delta_blob_name"),
        ("durable_upload_reservations", "payload_blob_name"),
    ];

    /// <summary>
    /// One pass of the physical sidecar inventory: live sidecar rows whose staged record is gone,
    /// or whose record's blob was already deleted, have their sidecar blob deleted and the row
    /// marked deleted (so it no longer counts against relay capacity). Sidecars waiting on a
    /// relay-payload deletion receipt are left to that drain, and those a live durable upload
    /// reservation (<paramref name="reservationStore"/>'s rows) holds as its payload stay. Returns how many rows this batch
    /// retired; callers repeat until it returns 0. When another pass holds the gate, returns 0.
    /// </summary>
    static async Task<int> SweepPhysicalSidecarInventoryBatchAsync(
        string dbPath,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        SemaphoreSlim sweepGate,
        CancellationToken cancellationToken)
    {
        if (!HasServerSchema(dbPath) || !await sweepGate.WaitAsync(0, cancellationToken))
            return 0;
        try
        {
            var candidates = new List<string>();
            await using (var db = ServerDb.Create(dbPath))
            {
                await db.OpenAsync(cancellationToken);
                if (!await MigrationRunner.ColumnExistsAsync(db, "staged_blob_physical_sidecars", "blob_name"))
                    return 0;
                bool hasBlobDeletedColumn = await MigrationRunner.ColumnExistsAsync(db, "staged_blobs", "blob_deleted_at_utc");
                bool hasReceipts = await MigrationRunner.ColumnExistsAsync(db, "relay_payload_deletion_receipts", "stored_file_name");
                bool hasPayloadHolds = await MigrationRunner.ColumnExistsAsync(db, "durable_upload_reservations", "payload_blob_name");
                await using var cmd = db.CreateCommand();
                cmd.CommandText =
                    "SELECT sc.blob_name\nFROM staged_blob_physical_sidecars sc\n" +
                    "LEFT JOIN staged_blobs sb ON sb.id = sc.record_id\n" +
                    "WHERE sc.deleted_at_utc IS NULL\n" +
                    "  AND (sb.id IS NULL" +
                    (hasBlobDeletedColumn ? " OR (sb.status IN ('acked', 'expired') AND sb.blob_deleted_at_utc IS NOT NULL)" : "") +
                    ")\n" +
                    (hasReceipts
                        ? "  AND NOT EXISTS (SELECT 1 FROM relay_payload_deletion_receipts receipt\n" +
                          "                  WHERE receipt.stored_file_name = sc.blob_name AND receipt.completed_at_utc IS NULL)\n"
                        : "") +
                    // A blob that a live durable reservation still holds as its named payload stays.
                    (hasPayloadHolds
                        ? "  AND NOT EXISTS (SELECT 1 FROM durable_upload_reservations r\n" +
                          "                  WHERE r.payload_blob_name = sc.blob_name AND r.status IN ('active', 'finalizing', 'cleanup_pending'))\n"
                        : "") +
                    "ORDER BY sc.created_at_utc, sc.blob_name\nLIMIT @limit;";
                cmd.AddParam("@limit", PhysicalSidecarInventoryBatchSize);
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    candidates.Add(reader.GetString(0));
            }

            int retired = 0;
            foreach (var blobName in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await blobStorage.DeleteIfExistsAsync(blobName, cancellationToken);
                await MarkStagedSidecarDeletedAsync(dbPath, blobName, cancellationToken);
                retired++;
            }

            return retired;
        }
        finally
        {
            sweepGate.Release();
        }
    }

    /// <summary>The physical sidecar inventory pass under the name the tunnel broker start (Program.27) uses.</summary>
    static Task<int> SweepPhysicalSidecarInventoryAsync(
        string dbPath,
        IBlobStorage blobStorage,
        DurableUploadReservationStore reservationStore,
        SemaphoreSlim sweepGate,
        CancellationToken cancellationToken)
        => SweepPhysicalSidecarInventoryBatchAsync(dbPath, blobStorage, reservationStore, sweepGate, cancellationToken);

    /// <summary>
    /// Deletes stored blobs that no metadata row names and that are older than
    /// <see cref="OrphanBlobMinimumAge"/>. Internal areas (names starting with '.', such as
    /// ".upload-sessions/") belong to their own sweeps and are skipped. Returns how many were deleted.
    /// </summary>
    static async Task<int> DeleteOrphanBlobFilesAsync(string dbPath, IBlobStorage blobStorage)
    {
        if (!HasServerSchema(dbPath))
            return 0;

        var referenced = new HashSet<string>(StringComparer.Ordinal);
        await using (var db = ServerDb.Create(dbPath))
        {
            await db.OpenAsync();
            foreach (var (table, column) in BlobReferenceColumns)
            {
                if (!await MigrationRunner.ColumnExistsAsync(db, table, column))
                    continue;
                await using var cmd = db.CreateCommand();
                // Table and column come from the fixed list above, never from input.
                cmd.CommandText = $"SELECT DISTINCT {column} FROM {table} WHERE {column} IS NOT NULL;";
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    referenced.Add(reader.GetString(0));
            }
        }

        var cutoff = DateTimeOffset.UtcNow - OrphanBlobMinimumAge;
        int deleted = 0;
        foreach (var blob in await blobStorage.ListAsync(null, CancellationToken.None))
        {
            string name = blob.BlobName;
            if (name.StartsWith('.') || name.Contains("/.", StringComparison.Ordinal))
                continue;
            if (blob.LastModifiedUtc > cutoff || referenced.Contains(name))
                continue;
            await blobStorage.DeleteIfExistsAsync(name, CancellationToken.None);
            deleted++;
        }

        return deleted;
    }

    /// <summary>The orphan blob deletion under the name the tunnel broker start (Program.27) uses.</summary>
    static Task<int> SweepOrphanedBlobsAsync(string dbPath, IBlobStorage blobStorage)
        => DeleteOrphanBlobFilesAsync(dbPath, blobStorage);
}
