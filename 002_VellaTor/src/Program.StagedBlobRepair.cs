/*
 * Finds staged blob rows whose stored file no longer exists in blob storage and marks them
 * expired. It reads every row with status 'staged', checks each file through the storage, then
 * updates the missing ones inside one transaction. Each successful update also records an Expired
 * upload operation state in the same transaction.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;

internal partial class Program
{
    internal static async Task<StagedRepairResult> RepairMissingStagedBlobsAsync(string dbPath, IBlobStorage blobStorage)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var staged = new List<(string Id, string StoredFileName)>();
        var select = connection.CreateCommand();
        select.CommandText = "SELECT id, stored_file_name\nFROM staged_blobs\nWHERE status = 'staged';";
        // The reader is disposed here, before the storage checks and updates run on the same
        // connection.
        await using (var reader = await select.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                staged.Add((reader.GetString(0), reader.GetString(1)));
            }
        }

        if (staged.Count == 0)
        {
            return new StagedRepairResult(0, 0);
        }

        var missing = new List<(string Id, string StoredFileName)>();
        foreach (var entry in staged)
        {
            // This makes one storage call per staged row, made outside any transaction.
            if (!await blobStorage.ExistsAsync(entry.StoredFileName, CancellationToken.None))
            {
                missing.Add(entry);
            }
        }

        if (missing.Count == 0)
        {
            return new StagedRepairResult(staged.Count, 0);
        }

        var expired = 0;
        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var (id, storedFileName) in missing)
        {
            var update = connection.CreateCommand();
            update.Transaction = transaction;
            // Matching on status and stored_file_name skips rows changed since the select; with
            // three missing rows and one already expired, two are updated.
            update.CommandText = "UPDATE staged_blobs SET status = 'expired' WHERE id = @id AND status = 'staged' AND stored_file_name = @storedFileName;";
            update.AddParam("@id", id);
            update.AddParam("@storedFileName", storedFileName);

            // The state is recorded only for rows this update actually changed, so both writes
            // commit or roll back together.
            if (await update.ExecuteNonQueryAsync() > 0)
            {
                expired++;
                await RecordUploadOperationStateAsync(
                    connection,
                    transaction,
                    id,
                    UploadOperationState.Expired,
                    "expired due to missing staged blob file");
            }
        }

        await transaction.CommitAsync();
        // With five staged rows, two of them missing and both updated, this returns (5, 2).
        return new StagedRepairResult(staged.Count, expired);
    }
}
