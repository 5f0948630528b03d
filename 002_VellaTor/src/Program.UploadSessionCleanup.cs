/*
 * Finishes cleanup of one sync upload session once its blobs are gone. It gathers every blob name
 * the database still records for the session and stops while any of them, or anything under the
 * session's storage prefix, still exists. Only then does it clear the session's chunk,
 * finalization-output and recovery-identity rows and release its durable reservation. The work
 * uses three separate connections: the first two only read, and the last does every check and
 * write inside one transaction that commits at the end, so a thrown check leaves the rows
 * untouched. A reservation already marked released goes straight to the commit, so a repeated call
 * still succeeds as long as the checks pass.
 */
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server;

internal partial class Program
{
    private static async Task CompleteUploadSessionCleanupAsync(
        string dbPath,
        string sessionId,
        string operationId,
        IBlobStorage blobStorage,
        CancellationToken cancellationToken)
    {
        // Ordinal set, so a name found by both queries, or a final and delta name that are equal,
        // is checked in storage only once.
        var blobNames = new HashSet<string>(StringComparer.Ordinal);

        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT final_blob_name, delta_blob_name\nFROM upload_session_finalization_outputs\nWHERE reservation_scope = 'sync-upload-session'\n  AND session_id = @session_id AND operation_id = @operation_id;";
            command.AddParam("@session_id", sessionId);
            command.AddParam("@operation_id", operationId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Only the first matching row is read; when there is no row, this source adds no
            // names.
            if (await reader.ReadAsync(cancellationToken))
            {
                // Null, empty or whitespace-only names are skipped rather than looked up in
                // storage.
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                    blobNames.Add(reader.GetString(0));
                if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                    blobNames.Add(reader.GetString(1));
            }
        }

        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // The blank-name filter runs in SQL here, so every returned name is added without a
            // further check.
            command.CommandText = "SELECT blob_name FROM upload_session_chunks\nWHERE session_id = @session_id AND blob_name IS NOT NULL AND trim(blob_name) <> '';";
            command.AddParam("@session_id", sessionId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                blobNames.Add(reader.GetString(0));
        }

        foreach (var blobName in blobNames)
        {
            // Deleting the blobs is a precondition. The rows naming them are removed only after
            // storage confirms every one is gone, so a failure here keeps the record needed to
            // retry.
            if (await blobStorage.ExistsAsync(blobName, cancellationToken))
                throw new InvalidOperationException("upload_session_cleanup_blob_still_exists");
        }

        // Catches leftovers that no row names; for session id abc the listed prefix is
        // .upload-sessions/abc/.
        var remaining = await blobStorage.ListAsync(".upload-sessions/" + sessionId + "/", cancellationToken);
        if (remaining.Count != 0)
            throw new InvalidOperationException("upload_session_cleanup_prefix_not_empty");

        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync(cancellationToken);
            // For SQLite the transaction is opened non-deferred, so the write lock is taken at
            // BEGIN rather than at the first write, before any of the checks below read.
            await using var transaction = connection is SqliteConnection sqlite
                ? sqlite.BeginTransaction(false)
                : await connection.BeginTransactionAsync(cancellationToken);

            // Called inside the transaction, before the status, writer and identity reads that
            // decide whether cleanup may proceed.
            await DurableUploadReservationStore.AcquireGateInTransactionAsync(connection, transaction, cancellationToken);

            string? status;
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT status FROM durable_upload_reservations\nWHERE scope = 'sync-upload-session' AND operation_id = @operation_id;";
                command.AddParam("@operation_id", operationId);
                // The as cast yields null both when no row exists and when the column is not a
                // string; either case stops cleanup.
                status = await command.ExecuteScalarAsync(cancellationToken) as string;
            }
            if (status == null)
                throw new InvalidOperationException("upload_session_cleanup_reservation_missing");

            // Both the session scope and its finalizer scope must have zero registered writers for
            // this operation.
            foreach (var scope in new[] { "sync-upload-session", "sync-upload-session:finalizer" })
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "SELECT COUNT(*) FROM durable_upload_reservation_writers\nWHERE scope = @scope AND operation_id = @operation_id;";
                command.AddParam("@scope", scope);
                command.AddParam("@operation_id", operationId);
                if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) != 0L)
                    throw new InvalidOperationException("Cannot complete upload-session cleanup while a writer is active.");
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT session_id FROM upload_session_recovery_identities\nWHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id;";
                command.AddParam("@operation_id", operationId);
                // A missing identity row passes; only a row bound to a different session blocks
                // cleanup.
                if (await command.ExecuteScalarAsync(cancellationToken) is string recoveredSessionId
                    && !string.Equals(recoveredSessionId, sessionId, StringComparison.Ordinal))
                    throw new InvalidOperationException("upload_session_recovery_identity_conflict");
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // All three deletes run before the status change. If the status check below
                // throws, the uncommitted transaction is disposed and the deletes are rolled back
                // with it.
                command.CommandText = "DELETE FROM upload_session_chunks WHERE session_id = @session_id;";
                command.AddParam("@session_id", sessionId);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM upload_session_finalization_outputs\nWHERE reservation_scope = 'sync-upload-session'\n  AND session_id = @session_id AND operation_id = @operation_id;";
                command.AddParam("@session_id", sessionId);
                command.AddParam("@operation_id", operationId);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM upload_session_recovery_identities\nWHERE reservation_scope = 'sync-upload-session'\n  AND session_id = @session_id AND operation_id = @operation_id;";
                command.AddParam("@session_id", sessionId);
                command.AddParam("@operation_id", operationId);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // released counts as done and skips the update, cleanup_pending moves to released, and
            // any other status aborts the transaction.
            if (!string.Equals(status, "released", StringComparison.Ordinal))
            {
                if (!string.Equals(status, "cleanup_pending", StringComparison.Ordinal))
                    throw new InvalidOperationException("upload_session_cleanup_reservation_not_pending");

                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The status condition in the WHERE clause repeats the check against the row
                // itself, and both hold byte counters are zeroed on release.
                command.CommandText = "UPDATE durable_upload_reservations\nSET user_hold_bytes = 0, global_hold_bytes = 0, status = 'released',\n    updated_at_utc = @now, released_at_utc = @now\nWHERE scope = 'sync-upload-session' AND operation_id = @operation_id\n  AND status = 'cleanup_pending';";
                command.AddParam("@operation_id", operationId);
                // A single round-trip ("O") UTC timestamp string is used for both updated_at_utc
                // and released_at_utc.
                command.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                // Any affected-row count other than one means the row no longer matched, so the
                // whole transaction, deletes included, is abandoned.
                if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                    throw new InvalidOperationException("upload_session_cleanup_reservation_not_pending");
            }

            // Commit is reached only after every check above has passed; until then nothing
            // written in this transaction is kept.
            await transaction.CommitAsync(cancellationToken);
        }
    }
}
