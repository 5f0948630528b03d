/*
 * Maintains upload-session rows in the server database: reading sessions and their chunks,
 * recording chunks while extending the session's reservation lease, completing sessions, and
 * fencing every session of a folder before a folder lifecycle operation. Every method except the
 * inner completion overload opens its own connection from dbPath. The writers run in one
 * transaction that first takes the reservation store's gate, then confirm the session is still
 * 'open' before changing anything. A session that was fenced, completed or changed makes them
 * throw, so nothing is committed. The fencing method re-reads each session, sizes its payload and
 * asks the reservation store to begin cleanup, reporting every fence it placed even when it fails.
 */
using System.Text.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using FastRsync.Delta;
using FastRsync.Signature;
using Serilog;
using Serilog.Sinks.Grafana.Loki;
using VellaTor.Core.Data;
using VellaTor.Core.Sync;
using VellaTor.Core.Diagnostics;

using Core = VellaTor.Core;

internal partial class Program
{
    /// <summary>
    /// Returns Success with the folder's session keys only when every session was fenced or had no
    /// hold left. On failure Sessions is empty, but FencedOperations still lists each operation
    /// fenced before the stop, along with a reason code.
    /// </summary>
    internal static async Task<(bool Success, IReadOnlyList<(string SessionId, string OperationId)> Sessions, IReadOnlyList<string> FencedOperations, string? FailureReason)> TryFenceAndSnapshotUploadSessionsAsync(
        DurableUploadReservationStore reservationStore,
        string dbPath,
        Core.Storage.IBlobStorage blobStorage,
        string folderId,
        DateTimeOffset reservationExpiryUtc,
        IReadOnlyDictionary<string, UploadSessionFootprint>? preMeasuredFootprints = null)
    {
        // Declared outside the loop because TryGetValue writes it through an out argument; it is
        // reset to default after each session so a footprint is never reused for another session.
        UploadSessionFootprint cachedFootprint = default;
        await using var connection = Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // Without the recovery-identity table the method stops before reading any session, so
        // nothing is fenced.
        if (!await TableExistsAsync(connection, "upload_session_recovery_identities"))
            return (false, Array.Empty<(string, string)>(), Array.Empty<string>(), "upload_session_recovery_identity_table_missing");

        await using var cmd = connection.CreateCommand();
        // Ordering by operation_id makes sessions get fenced in the same order on every run.
        cmd.CommandText = """
SELECT session_id, operation_id
FROM upload_sessions
WHERE folder_id = @folder_id
ORDER BY operation_id;
""";
        cmd.AddParam("@folder_id", folderId);
        var sessionKeys = new List<(string SessionId, string OperationId)>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) sessionKeys.Add((reader.GetString(0), reader.GetString(1)));

        var newlyFenced = new List<string>();
        try
        {
            foreach (var key in sessionKeys)
            {
                // Each key is re-read by session id on a new connection; a row that vanished or
                // now carries another operation id ends the run with nothing more fenced.
                var session = await GetUploadSessionAsync(dbPath, key.SessionId);
                if (session is null || !string.Equals(session.OperationId, key.OperationId, StringComparison.Ordinal))
                    return (false, Array.Empty<(string, string)>(), newlyFenced, "upload_session_changed_during_folder_lifecycle");
                await MarkAbandonedAsync(dbPath, session);
                var snapshot = await reservationStore.GetSnapshotAsync("sync-upload-session", session.OperationId);
                // Delta sessions are charged their full file size, and others their transferred
                // size, with negatives clamped to 0. For example, a delta with SizeBytes 4096 and
                // FullSizeBytes 1048576 charges 1048576.
                var userBytes = string.Equals(session.TransferType, "delta", StringComparison.OrdinalIgnoreCase)
                    ? Math.Max(0L, session.FullSizeBytes)
                    : Math.Max(0L, session.SizeBytes);
                // Stays 0 when a snapshot exists with any status other than "released"; the
                // payload is only measured when no hold is present or the hold was already
                // released.
                var physicalBytes = 0L;
                if (snapshot is null || string.Equals(snapshot.Status, "released", StringComparison.Ordinal))
                {
                    try
                    {
                        // A pre-measured footprint is used only if the row's UpdatedAtUtc and
                        // State still equal the ones it was measured under.
                        var cachedReadIdentityValid = preMeasuredFootprints is not null
                            && preMeasuredFootprints.TryGetValue(session.SessionId, out cachedFootprint)
                            && cachedFootprint.UpdatedAtUtc == session.UpdatedAtUtc
                            && cachedFootprint.State == session.State;
                        // The cached footprint must also match the current output count, and a
                        // null outputs result counts as 0. For example, a cached count of 3
                        // against 4 blob names now listed forces a fresh measurement.
                        if (cachedReadIdentityValid
                            && cachedFootprint.OutputCount == ((await GetLoggableUploadOutputsAsync(dbPath, session.OperationId))?.BlobNames.Count() ?? 0))
                        {
                            physicalBytes = cachedFootprint.PhysicalBytes;
                        }
                        else
                        {
                            var measured = await TryMeasureUploadSessionFootprintAsync(dbPath, blobStorage, session);
                            // A null measurement means the session's footprint could not be tied
                            // to this row, so the run stops as a conflict.
                            if (measured is null) return (false, Array.Empty<(string, string)>(), newlyFenced, "upload_session_recovery_identity_conflict");
                            physicalBytes = measured.Value.PhysicalBytes;
                        }
                        // Consumed only while holding this exact existing-row read identity. The writer-state
                        // transition below continues to revalidate the mutable row before any lifecycle mutation.
                        cachedFootprint = default;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Could not measure legacy upload-session footprint before folder lifecycle operation sessionId={SessionId}", session.SessionId);
                        return (false, Array.Empty<(string, string)>(), newlyFenced, "upload_session_cleanup_footprint_unavailable");
                    }
                }
                // A released hold with bytes still on storage leaves a payload that nothing
                // accounts for; cleanup is refused rather than fenced.
                if (string.Equals(snapshot?.Status, "released", StringComparison.Ordinal) && physicalBytes > 0)
                    return (false, Array.Empty<(string, string)>(), newlyFenced, "upload_session_payload_exists_without_active_hold");

                // Sessions without a user id are charged to "anonymous-relay"; the clamped user
                // bytes and the measured physical bytes go to the store with the fence request.
                var cleanup = await reservationStore.TryBeginCleanupWithKnownFootprintAsync("sync-upload-session", session.OperationId, session.UserId ?? "anonymous-relay", userBytes, physicalBytes);
                // The store answers CleanupPending once the fence stands (it can't tell a fence this
                // call placed from one already there, so both are recorded as this call's),
                // Released or Missing when no hold is left to fence, ActiveWriters for a writer and
                // InProgress for a finalizer.
                if (cleanup == DurableUploadCleanupDisposition.CleanupPending) newlyFenced.Add(session.OperationId);
                if (cleanup is DurableUploadCleanupDisposition.ActiveWriters or DurableUploadCleanupDisposition.InProgress)
                    return (false, Array.Empty<(string, string)>(), newlyFenced, "upload_session_writer_or_finalizer_active");
                // Any other disposition stops the loop. Fences already placed stay listed in
                // newlyFenced.
                if (cleanup is not DurableUploadCleanupDisposition.CleanupPending and not DurableUploadCleanupDisposition.Released and not DurableUploadCleanupDisposition.Missing)
                    return (false, Array.Empty<(string, string)>(), newlyFenced, "upload_session_cleanup_fence_unavailable");
            }
            // Success returns every key read, including sessions whose hold was Released or
            // Missing and so were not added to the fenced list.
            return (true, sessionKeys, newlyFenced, null);
        }
        catch (Exception ex)
        {
            // Any exception from the loop, including a failed re-read or cleanup call, becomes a
            // preparation failure that still reports the fences placed so far.
            Log.Warning(ex, "Could not prepare upload-session recovery before folder lifecycle operation folderId={FolderId}", folderId);
            return (false, Array.Empty<(string, string)>(), newlyFenced, "upload_session_cleanup_preparation_failed");
        }
    }

    /// <summary>
    /// Produces a fingerprint of a base-signature request, so two requests that differ in any
    /// listed field get different hashes.
    /// </summary>
    internal static string BuildBaseSignatureRequestHash(string userId, string folderId, string relativePath, string contentHash, long sizeBytes, long chunkSizeBytes, string transferType, string? baseBlobHash, long fullSizeBytes)
    {
        // Fields are joined with '\n'. Path and content hash are upper-cased invariantly, so
        // "a/B.txt" and "A/b.TXT" hash the same. Numbers use the invariant culture so the text
        // does not vary with server locale. A null base hash joins as an empty field.
        var material = string.Join('\n', userId, folderId, relativePath.ToUpperInvariant(), contentHash.ToUpperInvariant(),
            sizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture), chunkSizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture), transferType, baseBlobHash ?? string.Empty, fullSizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // SHA-256 over the UTF-8 bytes, rendered by Convert.ToHexString as 64 upper-case hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
    }

    internal static async Task<UploadSessionRecord?> GetUploadSessionAsync(string dbPath, string sessionId)
        => await GetUploadSessionByColumnAsync(dbPath, "session_id", sessionId);

    internal static async Task<UploadSessionRecord?> GetUploadSessionByOperationIdAsync(string dbPath, string operationId)
        => await GetUploadSessionByColumnAsync(dbPath, "operation_id", operationId);

    /// <summary>
    /// The column name is placed into the SQL text itself, while the value is bound as a parameter.
    /// The two wrappers above pass "session_id" and "operation_id". The result is null when no row
    /// matches.
    /// </summary>
    internal static async Task<UploadSessionRecord?> GetUploadSessionByColumnAsync(string dbPath, string columnName, string value)
    {
        await using var connection = Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = $"""
SELECT session_id, operation_id, relative_path, original_file_name, content_hash, size_bytes, chunk_size_bytes, total_chunks, state, file_record_id, created_at_utc, updated_at_utc, completed_at_utc, folder_id, transfer_type, base_blob_hash, full_size_bytes, user_id
FROM upload_sessions
WHERE {columnName} = @value
LIMIT 1;
""";
        cmd.AddParam("@value", value);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Nullable columns fall back to defaults: folder "default-folder", transfer type "full",
        // full size 0, and null for file record, completion time, base hash and user. Timestamps
        // are parsed from their stored text.
        return await reader.ReadAsync()
            ? new UploadSessionRecord(
                SessionId: reader.GetString(0),
                OperationId: reader.GetString(1),
                RelativePath: reader.GetString(2),
                OriginalFileName: reader.GetString(3),
                ContentHash: reader.GetString(4),
                SizeBytes: reader.GetI64(5),
                ChunkSizeBytes: reader.GetI64(6),
                TotalChunks: reader.GetI32(7),
                State: MapUploadSessionState(reader.GetString(8)),
                FileRecordId: reader.IsDBNull(9) ? null : reader.GetString(9),
                CreatedAtUtc: DateTimeOffset.Parse(reader.GetString(10)),
                UpdatedAtUtc: DateTimeOffset.Parse(reader.GetString(11)),
                CompletedAtUtc: reader.IsDBNull(12) ? null : DateTimeOffset.Parse(reader.GetString(12)),
                FolderId: reader.IsDBNull(13) ? "default-folder" : reader.GetString(13),
                TransferType: reader.IsDBNull(14) ? "full" : reader.GetString(14),
                BaseBlobHash: reader.IsDBNull(15) ? null : reader.GetString(15),
                FullSizeBytes: reader.IsDBNull(16) ? 0 : reader.GetI64(16),
                UserId: reader.IsDBNull(17) ? null : reader.GetString(17))
            : null;
    }

    /// <summary>
    /// Returns the session's chunks sorted by chunk_index, or an empty list when none have been
    /// recorded.
    /// </summary>
    internal static async Task<List<UploadSessionChunkRecord>> ListUploadSessionChunksAsync(string dbPath, string sessionId)
    {
        await using var connection = Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();

        var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT session_id, chunk_index, blob_name, size_bytes, content_hash, uploaded_at_utc
FROM upload_session_chunks
WHERE session_id = @session_id
ORDER BY chunk_index;
""";
        cmd.AddParam("@session_id", sessionId);

        var result = new List<UploadSessionChunkRecord>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new UploadSessionChunkRecord(
                SessionId: reader.GetString(0),
                ChunkIndex: reader.GetI32(1),
                BlobName: reader.GetString(2),
                SizeBytes: reader.GetI64(3),
                ContentHash: reader.GetString(4),
                UploadedAtUtc: DateTimeOffset.Parse(reader.GetString(5))));
        }

        return result;
    }

    /// <summary>
    /// Records one chunk under optimistic concurrency. It must observe expectedPreviousBlobName as
    /// the chunk's current blob, or null when no chunk is expected yet. Any throw leaves the
    /// transaction uncommitted, so the chunk, session and reservation updates are applied together
    /// or not at all.
    /// </summary>
    internal static async Task SaveUploadSessionChunkAsync(string dbPath, string sessionId, int chunkIndex, string blobName, long sizeBytes, string contentHash, string? expectedPreviousBlobName, string? attemptReservationOperationId, string? attemptReservationWriterId, string? retainedPreviousBlobName, string operationId, TimeSpan sessionTtl)
    {
        // Attempt operation id and writer id must both be given or both be null; a lone one is
        // rejected before any database work.
        if ((attemptReservationOperationId == null) != (attemptReservationWriterId == null))
            throw new ArgumentException("A named attempt reservation and writer lease must be supplied together.");
        await using var connection = Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();

        // On SQLite a non-deferred transaction takes the write lock at once, so the reads that
        // follow cannot be invalidated by another writer before the updates run.
        await using var transaction = connection is Microsoft.Data.Sqlite.SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();

        // The gate is taken before the state check, so the 'open' state read below still holds
        // when the chunk is written.
        await DurableUploadReservationStore.AcquireGateInTransactionAsync(connection, transaction);

        await using (var sessionState = connection.CreateCommand())
        {
            sessionState.Transaction = transaction;
            sessionState.CommandText = "SELECT state FROM upload_sessions WHERE session_id = @session_id;";
            sessionState.AddParam("@session_id", sessionId);
            // A missing row yields null rather than a string and is reported the same way as a
            // session that is no longer open.
            if (await sessionState.ExecuteScalarAsync() is not string state ||
                !string.Equals(state, "open", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("upload_session_not_open");
            }
        }

        UploadSessionChunkRecord? previousChunk = null;
        await using (var sessionState = connection.CreateCommand())
        {
            sessionState.Transaction = transaction;
            sessionState.CommandText = """
SELECT blob_name, size_bytes, content_hash, uploaded_at_utc
FROM upload_session_chunks
WHERE session_id = @session_id AND chunk_index = @chunk_index;
""";
            sessionState.AddParam("@session_id", sessionId);
            sessionState.AddParam("@chunk_index", chunkIndex);
            await using var reader = await sessionState.ExecuteReaderAsync();
            if (await reader.ReadAsync())
                previousChunk = new UploadSessionChunkRecord(sessionId, chunkIndex, reader.GetString(0), reader.GetI64(1), reader.GetString(2), DateTimeOffset.Parse(reader.GetString(3)));
        }
        // Both null means the caller expected no chunk and none exists. Any other mismatch means
        // another attempt replaced this chunk after the caller read it.
        if (!string.Equals(previousChunk?.BlobName, expectedPreviousBlobName, StringComparison.Ordinal))
            throw new InvalidOperationException("upload_chunk_changed_during_attempt");

        var activityAtUtc = DateTimeOffset.UtcNow;
        var nowUtc = activityAtUtc.UtcDateTime.ToString("O");
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Re-uploading an index replaces the stored blob name, size, hash and time rather than
        // adding a second row.
        cmd.CommandText = """
INSERT INTO upload_session_chunks(session_id, chunk_index, blob_name, size_bytes, content_hash, uploaded_at_utc)
VALUES(@session_id, @chunk_index, @blob_name, @size_bytes, @content_hash, @uploaded_at_utc)
ON CONFLICT(session_id, chunk_index) DO UPDATE SET
    blob_name = excluded.blob_name,
    size_bytes = excluded.size_bytes,
    content_hash = excluded.content_hash,
    uploaded_at_utc = excluded.uploaded_at_utc;
""";
        cmd.AddParam("@session_id", sessionId);
        cmd.AddParam("@chunk_index", chunkIndex);
        cmd.AddParam("@blob_name", blobName);
        cmd.AddParam("@size_bytes", sizeBytes);
        cmd.AddParam("@content_hash", contentHash);
        cmd.AddParam("@uploaded_at_utc", nowUtc);
        await cmd.ExecuteNonQueryAsync();

        var touchSession = connection.CreateCommand();
        touchSession.Transaction = transaction;
        touchSession.CommandText = "UPDATE upload_sessions SET updated_at_utc = @updated_at_utc WHERE session_id = @session_id AND state = 'open';";
        touchSession.AddParam("@session_id", sessionId);
        touchSession.AddParam("@updated_at_utc", nowUtc);
        // Re-checks 'open' in the UPDATE itself; a row count other than 1 aborts the chunk write
        // as well.
        var openUpdatedRows = await touchSession.ExecuteNonQueryAsync();
        if (openUpdatedRows != 1) throw new InvalidOperationException("upload_session_not_open");

        await using (var touchReservation = connection.CreateCommand())
        {
            touchReservation.Transaction = transaction;
            touchReservation.CommandText = """
UPDATE durable_upload_reservations
SET expires_at_utc = @expires_at_utc, updated_at_utc = @updated_at_utc
WHERE scope = 'sync-upload-session' AND operation_id = @operation_id AND status = 'active';
""";
            touchReservation.AddParam("@operation_id", operationId);
            // The lease is extended from this write's timestamp. For example, with a 30-minute TTL
            // a chunk saved at time T keeps the active reservation until T + 30 minutes. A missing
            // or non-active reservation throws.
            touchReservation.AddParam("@expires_at_utc", activityAtUtc.Add(sessionTtl).UtcDateTime.ToString("O"));
            touchReservation.AddParam("@updated_at_utc", nowUtc);
            var reservationRows = await touchReservation.ExecuteNonQueryAsync();
            if (reservationRows != 1) throw new InvalidOperationException("upload_session_reservation_not_active");
        }

        // Only when a named attempt was supplied: the attempt's payload hold is retargeted to the
        // retained previous blob with a fresh TTL expiry, or given a null expiry when no previous
        // blob is retained. The expiry is computed from a new UtcNow, not activityAtUtc.
        if (attemptReservationOperationId != null && attemptReservationWriterId != null)
            await DurableUploadReservationStore.RetargetOrReleaseNamedPayloadInTransactionAsync(connection, transaction, "sync-upload-session-chunk-attempt", attemptReservationOperationId, attemptReservationWriterId, retainedPreviousBlobName, CancellationToken.None, retainedPreviousBlobName is null ? null : DateTimeOffset.UtcNow.Add(sessionTtl));
        // Nothing becomes visible until this commit, after the session, chunk and both reservation
        // checks have passed.
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Keeps an open session and its active reservation alive without writing a chunk. It applies
    /// the same gate, open-state check and TTL extension as the chunk save, and throws if either
    /// row does not match.
    /// </summary>
    internal static async Task TouchUploadSessionAsync(string dbPath, string sessionId, string operationId, TimeSpan sessionTtl)
    {
        await using var connection = Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();

        await using var transaction = connection is Microsoft.Data.Sqlite.SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();

        await DurableUploadReservationStore.AcquireGateInTransactionAsync(connection, transaction);
        var activityAtUtc = DateTimeOffset.UtcNow;
        var nowUtc = activityAtUtc.UtcDateTime.ToString("O");
        await using var touchSession = connection.CreateCommand();
        touchSession.Transaction = transaction;
        touchSession.CommandText = "UPDATE upload_sessions SET updated_at_utc = @updated_at_utc WHERE session_id = @session_id AND state = 'open';";
        touchSession.AddParam("@session_id", sessionId);
        touchSession.AddParam("@updated_at_utc", nowUtc);
        var openUpdatedRows = await touchSession.ExecuteNonQueryAsync();
        // Zero rows means the session is missing or no longer open, and the transaction is never
        // committed.
        if (openUpdatedRows != 1) throw new InvalidOperationException("upload_session_not_open");

        await using var touchReservation = connection.CreateCommand();
        touchReservation.Transaction = transaction;
        touchReservation.CommandText = """
UPDATE durable_upload_reservations
SET expires_at_utc = @expires_at_utc, updated_at_utc = @updated_at_utc
WHERE scope = 'sync-upload-session' AND operation_id = @operation_id AND status = 'active';
""";
        touchReservation.AddParam("@operation_id", operationId);
        touchReservation.AddParam("@expires_at_utc", activityAtUtc.Add(sessionTtl).UtcDateTime.ToString("O"));
        touchReservation.AddParam("@updated_at_utc", nowUtc);
        var reservationRows = await touchReservation.ExecuteNonQueryAsync();
        // The session timestamp update above is discarded with the transaction when the
        // reservation is not active.
        if (reservationRows != 1) throw new InvalidOperationException("upload_session_reservation_not_active");

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Standalone form that owns its transaction; when the inner overload throws, the transaction
    /// is disposed without commit.
    /// </summary>
    internal static async Task MarkUploadSessionCompletedAsync(string dbPath, string sessionId, string fileRecordId)
    {
        await using var connection = Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();

        await using var transaction = connection is Microsoft.Data.Sqlite.SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();

        await MarkUploadSessionCompletedAsync(connection, transaction, sessionId, fileRecordId);
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Joins the caller's connection and transaction and does not commit, so the caller decides
    /// whether the completion lands together with its own writes.
    /// </summary>
    internal static async Task MarkUploadSessionCompletedAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string sessionId,
        string fileRecordId)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
UPDATE upload_sessions
SET state = 'completed',
    file_record_id = @file_record_id,
    updated_at_utc = @updated_at_utc,
    completed_at_utc = @completed_at_utc
WHERE session_id = @session_id AND state = 'open';
""";
        var nowUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
        cmd.AddParam("@session_id", sessionId);
        cmd.AddParam("@file_record_id", fileRecordId);
        cmd.AddParam("@updated_at_utc", nowUtc);
        cmd.AddParam("@completed_at_utc", nowUtc);
        // Completion and updated times share one timestamp, and the WHERE clause lets only a
        // session still 'open' move to 'completed'.
        var rows = await cmd.ExecuteNonQueryAsync();
        // A post-fence writer can still find this session active. Never let its payload
        // become live merely because a terminal status UPDATE matched zero rows.
        if (rows != 1)
        {
            // The conflict is reported to telemetry before the throw, so the lost transition is
            // recorded even though the caller's transaction rolls back.
            Core.Diagnostics.Telemetry.CaptureNotice(
                "Upload session terminal transition lost to another writer; publication rolled back.",
                "server-upload",
                new[] { "upload-session-transition-conflict" });
            throw new InvalidOperationException("upload_session_not_open");
        }
    }

}
