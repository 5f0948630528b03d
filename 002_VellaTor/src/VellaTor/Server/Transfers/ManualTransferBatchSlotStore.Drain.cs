namespace VellaTor.Server.Transfers;

using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server.Data;
using VellaTor.Server.Migrations;

// The maintenance drain of manual_batch_blob_deletions: pending obligations are handed to relay
// payload deletion receipts (the same carry-over migration 105 made), marked handed over, and the
// receipt drain then deletes the blobs.

internal static partial class ManualTransferBatchSlotStore
{
    /// <summary>
    /// Hands every pending batch blob deletion to the relay payload deletion receipts and drains
    /// the due receipts; returns how many receipts the drain completed. Safe to rerun: a name
    /// already carried is skipped, and a row is only marked done once its receipt exists.
    /// </summary>
    internal static async Task<int> DrainDeletionsAsync(
        string dbPath,
        IBlobStorage storage,
        CancellationToken cancellationToken = default,
        DateTimeOffset? nowUtc = null)
    {
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        await using (var db = ServerDb.Create(dbPath))
        {
            await db.OpenAsync(cancellationToken);
            if (!await DbDialect.TableExistsAsync(db, "manual_batch_blob_deletions")
                || !await DbDialect.TableExistsAsync(db, "relay_payload_deletion_receipts"))
            {
                return 0;
            }

            await Migration105_RelayPayloadDeletionReceipts.ImportLegacyAsync(db, null);
            await using var handed = db.CreateCommand();
            handed.CommandText = """
                UPDATE manual_batch_blob_deletions
                SET completed_at_utc = @now
                WHERE completed_at_utc IS NULL
                  AND EXISTS (SELECT 1 FROM relay_payload_deletion_receipts receipt
                              WHERE receipt.stored_file_name = manual_batch_blob_deletions.stored_file_name);
                """;
            handed.AddParam("@now", now.UtcDateTime.ToString("O"));
            await handed.ExecuteNonQueryAsync(cancellationToken);
        }

        return await RelayPayloadDeletionStore.DrainAsync(dbPath, storage, cancellationToken, now);
    }
}
