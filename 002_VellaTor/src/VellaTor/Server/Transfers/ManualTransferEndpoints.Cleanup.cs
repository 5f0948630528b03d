namespace VellaTor.Server.Transfers;

using VellaTor.Core.Data;
using VellaTor.Server.Data;

// The maintenance sweep's expiry of single manual transfers (batch transfers end with their
// batch slots in ManualTransferBatchSlotStore).

internal static partial class ManualTransferEndpoints
{
    /// <summary>
    /// Removes manual transfers past their expiry that belong to no batch: in one transaction
    /// each, drops its note, queues its payload for deletion (a relay payload deletion receipt,
    /// so its bytes stay charged until the blob is gone) and deletes the row. Returns the stored
    /// blob names; the caller deletes the blobs after the write lock is released.
    /// </summary>
    internal static async Task<List<string>> CleanupExpiredAsync(string dbPath)
    {
        if (ServerDb.Backend != DbBackend.Postgres && !File.Exists(dbPath))
            return new List<string>();

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        if (!await DbDialect.TableExistsAsync(connection, "manual_transfers"))
            return new List<string>();

        bool hasBatchColumn = await DbDialect.ColumnExistsAsync(connection, "manual_transfers", "batch_id");
        var now = DateTimeOffset.UtcNow;
        var expired = new List<(string Id, string BlobName)>();
        await using (var query = connection.CreateCommand())
        {
            query.CommandText =
                "SELECT id, stored_file_name\nFROM manual_transfers\nWHERE expires_at_utc < @now" +
                (hasBatchColumn ? "\n  AND batch_id IS NULL" : "") + ";";
            query.AddParam("@now", now.UtcDateTime.ToString("O"));
            await using var reader = await query.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                expired.Add((reader.GetString(0), reader.GetString(1)));
        }

        var blobNames = new List<string>(expired.Count);
        foreach (var (id, blobName) in expired)
        {
            await using var transaction = await connection.BeginTransactionAsync();
            await FileTransferNotes.DeleteManualTransferNoteAsync(connection, id, transaction);
            await RelayPayloadDeletionStore.EnqueueTransferAsync(connection, transaction, id, blobName, now);
            await using (var delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM manual_transfers WHERE id = @id;";
                delete.AddParam("@id", id);
                await delete.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();
            blobNames.Add(blobName);
        }

        return blobNames;
    }
}
