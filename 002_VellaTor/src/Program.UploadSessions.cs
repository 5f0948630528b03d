/*
 * Finds or creates the upload session for an operation id inside the caller's transaction, so a
 * repeated request with the same operation id gets the same session back. It reads the session row
 * and any recovery identity reserved under the 'sync-upload-session' scope. It then either checks
 * that the stored session matches the request or inserts a new 'open' session, and finally writes
 * the recovery identity if none was found. Every command uses the same connection and transaction,
 * so the reads and writes commit or roll back together.
 */
using System.Data.Common;
using VellaTor.Core.Data;

internal partial class Program {
    /// <summary>
    /// Returns the stored session when its payload matches. It throws InvalidOperationException
    /// when the operation id was used for a different payload, when the recovery identity points at
    /// another session, or when an identity exists without a session row. The sessionId argument is
    /// used only when a new row is inserted.
    /// </summary>
    private static async Task<UploadSessionRecord> GetOrCreateUploadSessionAsync(
        DbConnection connection, DbTransaction transaction, string sessionId, string operationId,
        string folderId, string relativePath, string originalFileName, string contentHash,
        long sizeBytes, long chunkSizeBytes, string transferType, string? baseBlobHash,
        long fullSizeBytes, string? userId, DateTimeOffset nowUtc, CancellationToken cancellationToken) {
        UploadSessionRecord? session;
        await using (var command = connection.CreateCommand()) {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT session_id, operation_id, relative_path, original_file_name, content_hash,
                       size_bytes, chunk_size_bytes, total_chunks, state, file_record_id,
                       created_at_utc, updated_at_utc, completed_at_utc, folder_id, transfer_type,
                       base_blob_hash, full_size_bytes, user_id
                FROM upload_sessions WHERE operation_id = @operation_id LIMIT 1;
                """;
            command.AddParam("@operation_id", operationId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Null columns fall back to defaults: folder_id becomes "default-folder",
            // transfer_type becomes "full", and full_size_bytes becomes 0. Timestamps are stored
            // as text and parsed back with DateTimeOffset.Parse.
            session = await reader.ReadAsync(cancellationToken)
                ? new UploadSessionRecord(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetI64(5),
                    reader.GetI64(6),
                    reader.GetI32(7),
                    ParseUploadSessionState(reader.GetString(8)),
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    DateTimeOffset.Parse(reader.GetString(10)),
                    DateTimeOffset.Parse(reader.GetString(11)),
                    reader.IsDBNull(12) ? (DateTimeOffset?)null : DateTimeOffset.Parse(reader.GetString(12)),
                    reader.IsDBNull(13) ? "default-folder" : reader.GetString(13),
                    reader.IsDBNull(14) ? "full" : reader.GetString(14),
                    reader.IsDBNull(15) ? null : reader.GetString(15),
                    reader.IsDBNull(16) ? 0L : reader.GetI64(16),
                    reader.IsDBNull(17) ? null : reader.GetString(17))
                : null;
        }

        string? recoverySessionId;
        await using (var command = connection.CreateCommand()) {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT session_id FROM upload_session_recovery_identities
                WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id;
                """;
            command.AddParam("@operation_id", operationId);
            // The cast gives null both when no row exists and when session_id is a database null,
            // and both cases count as no reservation.
            recoverySessionId = await command.ExecuteScalarAsync(cancellationToken) as string;
        }

        if (session is not null) {
            // FolderId is compared case-sensitively, while path, hash, transfer type and base blob
            // hash ignore case. string.Equals treats two null base blob hashes as equal.
            if (!session.FolderId.Equals(folderId, StringComparison.Ordinal)
                || !session.RelativePath.Equals(relativePath, StringComparison.OrdinalIgnoreCase)
                || !session.ContentHash.Equals(contentHash, StringComparison.OrdinalIgnoreCase)
                || session.SizeBytes != sizeBytes
                || session.ChunkSizeBytes != chunkSizeBytes
                || !string.Equals(session.TransferType, transferType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(session.BaseBlobHash, baseBlobHash, StringComparison.OrdinalIgnoreCase)
                || session.FullSizeBytes != fullSizeBytes)
                throw new InvalidOperationException("Upload session operation id was already used for different payload.");
            // A reservation that names a different session id means this operation id is bound
            // elsewhere, so the stored row is not returned.
            if (recoverySessionId is not null
                && !string.Equals(recoverySessionId, session.SessionId, StringComparison.Ordinal))
                throw new InvalidOperationException("upload_session_recovery_identity_conflict");
        } else {
            // A reservation with no session row is treated as an unfinished recovery, and no new
            // session is created over it.
            if (recoverySessionId is not null)
                throw new InvalidOperationException("upload_session_recovery_pending");
            // Ceiling division gives the chunk count: 10 bytes in 4-byte chunks gives (10 + 3) / 4
            // = 3, and a zero-byte file gives 0. A chunk size of 0 throws DivideByZeroException,
            // and a count above int.MaxValue throws OverflowException.
            var totalChunks = checked((int)((sizeBytes + chunkSizeBytes - 1L) / chunkSizeBytes));
            await using (var command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO upload_sessions (
                        session_id, operation_id, relative_path, original_file_name, content_hash,
                        size_bytes, chunk_size_bytes, total_chunks, state, file_record_id,
                        created_at_utc, updated_at_utc, completed_at_utc, folder_id, transfer_type,
                        base_blob_hash, full_size_bytes, user_id
                    ) VALUES (
                        @session_id, @operation_id, @relative_path, @original_file_name, @content_hash,
                        @size_bytes, @chunk_size_bytes, @total_chunks, 'open', NULL,
                        @created_at_utc, @updated_at_utc, NULL, @folder_id, @transfer_type,
                        @base_blob_hash, @full_size_bytes, @user_id
                    );
                    """;
                command.AddParam("@session_id", sessionId);
                command.AddParam("@operation_id", operationId);
                command.AddParam("@relative_path", relativePath);
                command.AddParam("@original_file_name", originalFileName);
                command.AddParam("@content_hash", contentHash);
                command.AddParam("@size_bytes", sizeBytes);
                command.AddParam("@chunk_size_bytes", chunkSizeBytes);
                command.AddParam("@total_chunks", totalChunks);
                // The round-trip "O" format keeps the UTC offset, which the DateTimeOffset.Parse
                // calls in the read above rely on.
                command.AddParam("@created_at_utc", nowUtc.UtcDateTime.ToString("O"));
                command.AddParam("@updated_at_utc", nowUtc.UtcDateTime.ToString("O"));
                command.AddParam("@folder_id", folderId);
                command.AddParam("@transfer_type", transferType);
                // Null optional values are written as DBNull, which the reader maps back to null.
                command.AddParam("@base_blob_hash", (object?)baseBlobHash ?? DBNull.Value);
                command.AddParam("@full_size_bytes", fullSizeBytes);
                command.AddParam("@user_id", (object?)userId ?? DBNull.Value);
                await command.ExecuteNonQueryAsync(cancellationToken);
                // The returned record is built from the inputs instead of being read back. Its
                // Open state matches the 'open' literal inserted above.
                session = new UploadSessionRecord(sessionId, operationId, relativePath, originalFileName,
                    contentHash, sizeBytes, chunkSizeBytes, totalChunks, UploadSessionState.Open, null,
                    nowUtc, nowUtc, null, folderId, transferType, baseBlobHash, fullSizeBytes, userId);
            }
        }

        // This runs for a new session and also for a matching stored session that has no
        // reservation yet, which fills in the missing identity row.
        if (recoverySessionId is null) {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO upload_session_recovery_identities(
                    reservation_scope, operation_id, session_id, created_at_utc)
                VALUES('sync-upload-session', @operation_id, @session_id, @created_at_utc);
                """;
            command.AddParam("@operation_id", operationId);
            command.AddParam("@session_id", session.SessionId);
            // The identity uses the session's creation time, so a filled-in row for an older
            // session gets that session's time instead of nowUtc.
            command.AddParam("@created_at_utc", session.CreatedAtUtc.UtcDateTime.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // After either branch, session is not null here: it was read and validated, or it was just
        // inserted.
        return session;
    }
}
