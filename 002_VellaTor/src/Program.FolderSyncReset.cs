/*
 * Resets a folder's server-side sync state in one transaction and returns the blob names that
 * belong to it. Relay payloads are gathered first. A transaction then confirms the actor is an
 * active owner, collects blob names from several tables, queues relay payload deletions, and
 * deletes the folder's rows table by table. Tables that may be absent are probed up front, and
 * statements against them run only when they exist. The folder's reset_epoch is incremented last,
 * before commit; a null result means the ownership check found no matching row.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.Transfers;

internal partial class Program
{
    private static async Task<IReadOnlyList<string>?> ResetFolderSyncStateCoreAsync(
        string dbPath,
        string blobStorage,
        string folderId,
        string actorUserId,
        IReadOnlyDictionary<string, long>? preMeasured,
        long? leasedBudget)
    {
        // The payloads are fetched before the connection opens. Their stored file names seed the
        // returned set, and each entry is enqueued for deletion inside the transaction.
        var folderPayloads = await CollectFolderRelayPayloadsAsync(dbPath, blobStorage, folderId, preMeasured, leasedBudget);
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();

        // Each flag gates both the name collection and the delete for its table, so the reset
        // still runs on databases that lack some of these tables.
        var hasAuthoritativePackageItems = await TableExistsAsync(conn, "sync_package_items");
        var hasPackageEvidence = await TableExistsAsync(conn, "sync_package_objects");
        var hasUploadReceipts = await TableExistsAsync(conn, "sync_upload_receipts_v2");
        var hasFolderFileEvents = await TableExistsAsync(conn, "folder_file_events");
        var hasSessionChunks = await TableExistsAsync(conn, "upload_session_chunks");
        var hasMeasuredPayloads = await TableExistsAsync(conn, "relay_blob_measured_sizes");
        // For SQLite, deferred: false starts the transaction immediately rather than deferring it
        // until the first statement; other providers use their default transaction.
        DbTransaction sqliteTransaction = conn is SqliteConnection primary
            ? primary.BeginTransaction(deferred: false)
            : await conn.BeginTransactionAsync();
        await using var deleteTx = sqliteTransaction;

        await using (var folderLockCommand = conn.CreateCommand())
        {
            folderLockCommand.Transaction = deleteTx;
            folderLockCommand.CommandText =
                """
                SELECT 1 FROM folder_members fm
                INNER JOIN folders f ON f.id = fm.folder_id
                WHERE fm.folder_id = @folder_id AND fm.user_id = @actor_user_id
                  AND fm.role = 'owner' AND fm.status = 'active' AND fm.removed_at_utc IS NULL
                LIMIT 1
                """ + (conn is SqliteConnection ? ";" : " FOR UPDATE OF fm;");
            folderLockCommand.AddParam("@folder_id", folderId);
            folderLockCommand.AddParam("@actor_user_id", actorUserId);
            if (await folderLockCommand.ExecuteScalarAsync() is null)
            {
                return null;
            }
        }

        // Ordinal comparison removes duplicates, so a name found both in folderPayloads and in
        // file_records is returned once.
        var blobsToDelete = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (storedFileName, _, _) in folderPayloads)
        {
            blobsToDelete.Add(storedFileName);
        }

        // Names are read before the deletes below, which remove the rows that carry them within
        // this same transaction.
        await CollectBlobNamesAsync(
            """
            SELECT stored_file_name, delta_stored_file_name FROM file_records
            WHERE folder_id = @folder_id;
            """);

        if (hasSessionChunks)
        {
            await CollectBlobNamesAsync(
                """
                SELECT usc.blob_name FROM upload_session_chunks usc
                INNER JOIN upload_sessions us ON us.session_id = usc.session_id
                WHERE us.folder_id = @folder_id;
                """);
        }

        if (hasPackageEvidence)
        {
            await CollectBlobNamesAsync("SELECT stored_file_name FROM sync_package_objects WHERE folder_id = @folder_id;");
        }

        foreach (var (storedFileName, payloadKey, measuredSizeBytes) in folderPayloads)
        {
            await RelayPayloadDeletionStore.EnqueueAsync(
                conn,
                deleteTx,
                storedFileName,
                payloadKey,
                measuredSizeBytes,
                DateTimeOffset.UtcNow);
        }

        if (hasMeasuredPayloads)
        {
            await FolderPayloadDeletionSizing.ForgetFolderMeasurementsAsync(
                conn,
                deleteTx,
                folderId,
                hasPackageEvidence);
        }

        await StagedLedger.DeleteFolderStagedLedgerAsync(conn, deleteTx, folderId);
        // Items are found through sync_package_objects, so this delete must run before those rows
        // are removed, and it needs both tables to exist.
        if (hasAuthoritativePackageItems && hasPackageEvidence)
        {
            await ExecuteFolderCommandAsync("DELETE FROM sync_package_items WHERE package_id IN (SELECT package_id FROM sync_package_objects WHERE folder_id = @folder_id);");
        }

        if (hasPackageEvidence)
        {
            await ExecuteFolderCommandAsync("DELETE FROM sync_package_objects WHERE folder_id = @folder_id;");
        }
        if (hasUploadReceipts)
        {
            await ExecuteFolderCommandAsync("DELETE FROM sync_upload_receipts_v2 WHERE folder_id = @folder_id;");
        }

        await ExecuteFolderCommandAsync("DELETE FROM file_records WHERE folder_id = @folder_id;");
        await ExecuteFolderCommandAsync("DELETE FROM change_events WHERE folder_id = @folder_id;");
        await ExecuteFolderCommandAsync("DELETE FROM trash_items WHERE folder_id = @folder_id;");

        // Chunks are matched through upload_sessions, so this delete must come before the sessions
        // delete.
        if (hasSessionChunks)
        {
            await ExecuteFolderCommandAsync("DELETE FROM upload_session_chunks WHERE session_id IN (SELECT session_id FROM upload_sessions WHERE folder_id = @folder_id);");
        }

        await ExecuteFolderCommandAsync("DELETE FROM upload_sessions WHERE folder_id = @folder_id;");

        if (hasFolderFileEvents)
        {
            await ExecuteFolderCommandAsync("DELETE FROM folder_file_events WHERE folder_id = @folder_id;");
        }
        // A null epoch counts as 0, so the first reset stores 1. Any row count other than 1
        // throws, and because the transaction is never committed, every earlier delete is rolled
        // back.
        if (await ExecuteFolderCommandAsync("UPDATE folders SET reset_epoch = COALESCE(reset_epoch, 0) + 1 WHERE id = @folder_id;") != 1)
        {
            throw new InvalidOperationException("Folder disappeared during its sync-state reset.");
        }
        await deleteTx.CommitAsync();

        return blobsToDelete.ToList();

        // Reads every column of every row and keeps the non-null values. A file_records row with a
        // null delta_stored_file_name therefore adds only its stored name.
        async Task CollectBlobNamesAsync(string sql)
        {
            await using var selectCommand = conn.CreateCommand();
            selectCommand.Transaction = deleteTx;
            selectCommand.CommandText = sql;
            selectCommand.AddParam("@folder_id", folderId);

            await using var reader = await selectCommand.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                for (var ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                {
                    if (!reader.IsDBNull(ordinal))
                    {
                        blobsToDelete.Add(reader.GetString(ordinal));
                    }
                }
            }
        }

        // Each command joins deleteTx. The affected-row count is checked only for the epoch
        // update.
        async Task<int> ExecuteFolderCommandAsync(string sql)
        {
            await using var folderCommand = conn.CreateCommand();
            folderCommand.Transaction = deleteTx;
            folderCommand.CommandText = sql;
            folderCommand.AddParam("@folder_id", folderId);
            return await folderCommand.ExecuteNonQueryAsync();
        }
    }
}
