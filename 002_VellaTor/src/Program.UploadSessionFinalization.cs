/*
 * Records, clears and reads the database state that ties an upload session to its finalized blobs,
 * and deletes session blobs once cleanup may begin. It also writes uploads to hashed temporary
 * files. Finalization inserts an output row only under the reservation gate and after three
 * checks, all inside one transaction. Abort reads chunk rows and output names, marks the session
 * aborted, drops its chunk rows and returns every name it gathered. Cleanup deletes those names
 * plus everything listed under the session's blob prefix, lists again, and clears the output rows
 * only when nothing remains. Sweeps and orphan reconciliation go ahead only when the reservation
 * store returns AlreadyClean or CleanupPending.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Serilog;
using VellaTor.Server;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;

internal partial class Program
{
    /// <summary>Records the finalized blob names of an upload session while its finalization fence is held.</summary>
    internal static async Task RecordUploadSessionFinalizationOutputsAsync(
        string dbPath,
        string sessionId,
        string operationId,
        string finalBlobName,
        string? deltaBlobName,
        string finalizerWriterId,
        string finalizerWriterScope,
        CancellationToken cancellationToken)
    {
        // Each call opens its own connection from the database path, so the gate, the checks and
        // the insert below share only this one transaction.
        await using var connection = VellaTor.Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        // A Sqlite connection starts its transaction through the synchronous BeginTransaction, and
        // other providers use the async DbConnection call. Every command below must be bound to
        // this transaction.
        await using var transaction = connection is SqliteConnection sqliteTransactionConnection
            ? sqliteTransactionConnection.BeginTransaction()
            : await connection.BeginTransactionAsync(cancellationToken);
        // The gate is taken before any read, so callers that also hold it are serialized with this
        // method until commit or rollback. The three checks below therefore still hold when the
        // insert commits.
        await DurableUploadReservationStore
            .AcquireGateInTransactionAsync(connection, transaction, cancellationToken);
        await using (var fence = connection.CreateCommand())
        {
            fence.Transaction = transaction;
            // Fence check: the reservation for this operation in the 'sync-upload-session' scope
            // must still be in status 'finalizing'.
            fence.CommandText = """
SELECT status FROM durable_upload_reservations
WHERE scope = 'sync-upload-session' AND operation_id = @operation_id;
""";
            fence.AddParam("@operation_id", operationId);
            var status = await fence.ExecuteScalarAsync(cancellationToken) as string;
            // A missing reservation row makes ExecuteScalarAsync return null, and `as string`
            // turns a non-string value into null. Both then fail this ordinal comparison and throw
            // like any other status.
            if (!string.Equals(status, "finalizing", StringComparison.Ordinal))
                throw new InvalidOperationException("upload_session_finalization_fence_lost");
        }
        await using (var writer = connection.CreateCommand())
        {
            writer.Transaction = transaction;
            // The finalizer must still hold its writer row under the scope the caller passes in,
            // matched on scope, operation id and writer id.
            writer.CommandText = """
SELECT COUNT(*) FROM durable_upload_reservation_writers
WHERE scope = @writer_scope AND operation_id = @operation_id AND writer_id = @writer_id;
""";
            writer.AddParam("@writer_scope", finalizerWriterScope);
            writer.AddParam("@operation_id", operationId);
            writer.AddParam("@writer_id", finalizerWriterId);
            // Only a count of exactly 1 passes, so zero rows throws. Convert.ToInt64 accepts
            // whatever boxed integer type the provider returns for COUNT(*).
            var claimedByFinalizer = Convert.ToInt64(
                await writer.ExecuteScalarAsync(cancellationToken)) == 1;
            if (!claimedByFinalizer)
                throw new InvalidOperationException("upload_session_finalizer_writer_missing");
        }
        await using (var selected = connection.CreateCommand())
        {
            selected.Transaction = transaction;
            // The session must still be 'open' and bound to this same operation id. A completed or
            // aborted session, or one bound to another operation, is reported as an identity
            // conflict.
            selected.CommandText = """
SELECT COUNT(*) FROM upload_sessions
WHERE session_id = @session_id AND operation_id = @operation_id AND state = 'open';
""";
            selected.AddParam("@session_id", sessionId);
            selected.AddParam("@operation_id", operationId);
            var candidateSelected = Convert.ToInt64(
                await selected.ExecuteScalarAsync(cancellationToken)) == 1;
            if (!candidateSelected)
                throw new InvalidOperationException("upload_session_finalization_output_identity_conflict");
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The reservation scope column is always written with the literal
            // 'sync-upload-session', the same scope that the fence, the clear and the recovery
            // reads filter on.
            command.CommandText = """
INSERT INTO upload_session_finalization_outputs(
    reservation_scope, operation_id, session_id, final_blob_name,
    delta_blob_name, created_at_utc)
VALUES('sync-upload-session', @operation_id, @session_id, @final_blob_name,
    @delta_blob_name, @created_at_utc);
""";
            command.AddParam("@operation_id", operationId);
            command.AddParam("@session_id", sessionId);
            command.AddParam("@final_blob_name", finalBlobName);
            // A null delta name is stored as SQL NULL. The cast to object? is what lets the
            // null-coalesce produce DBNull.Value.
            command.AddParam("@delta_blob_name", (object?)deltaBlobName ?? DBNull.Value);
            // Timestamps in this file are UTC round-trip "O" strings. Those written here sort as
            // text in time order.
            command.AddParam("@created_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // If any check throws, the transaction is disposed without a commit, so the output row is
        // written only when all three checks pass.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>Deletes the recorded finalization outputs of an upload session inside the caller's transaction.</summary>
    internal static async Task DeleteUploadSessionFinalizationOutputsInTransactionAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string sessionId,
        string operationId,
        CancellationToken cancellationToken)
    {
        // No gate is taken here. The delete runs only on the connection and transaction the caller
        // passes in, and matching no rows is not an error.
        await using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = """
DELETE FROM upload_session_finalization_outputs
WHERE reservation_scope = 'sync-upload-session'
  AND operation_id = @operation_id AND session_id = @session_id;
""";
        delete.AddParam("@operation_id", operationId);
        delete.AddParam("@session_id", sessionId);
        await delete.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Clears the recorded finalization outputs of an upload session under the reservation gate.</summary>
    internal static async Task ClearUploadSessionFinalizationOutputsAsync(
        string dbPath,
        string sessionId,
        string operationId,
        CancellationToken cancellationToken,
        bool allowMissingSession = false)
    {
        await using var connection = VellaTor.Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection is SqliteConnection sqliteTransactionConnection
            ? sqliteTransactionConnection.BeginTransaction()
            : await connection.BeginTransactionAsync(cancellationToken);
        await DurableUploadReservationStore
            .AcquireGateInTransactionAsync(connection, transaction, cancellationToken);
        await using var clear = connection.CreateCommand();
        clear.Transaction = transaction;
        // When allowMissingSession is false, rows are deleted only while a matching session exists
        // that is not 'completed', so a completed session keeps its outputs. When it is true, the
        // fragment is empty and the rows go regardless of the session row.
        var sessionConstraint = allowMissingSession
            ? string.Empty
            : """
AND EXISTS (
    SELECT 1 FROM upload_sessions us
    WHERE us.session_id = @session_id AND us.operation_id = @operation_id
      AND us.state <> 'completed'
)
""";
        // The interpolation only splices in one of two constant SQL fragments. Every value
        // supplied by the caller still travels as a parameter.
        clear.CommandText = $"""
DELETE FROM upload_session_finalization_outputs
WHERE reservation_scope = 'sync-upload-session'
  AND session_id = @session_id AND operation_id = @operation_id
  {sessionConstraint};
""";
        clear.AddParam("@session_id", sessionId);
        clear.AddParam("@operation_id", operationId);
        // The number of rows affected is ignored, so clearing outputs that were never recorded
        // succeeds silently.
        await clear.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>Reads the retained recovery identity of an upload operation.</summary>
    internal static async Task<(string BlobName, List<string> ChunkBlobNames)?> TryGetUploadSessionRecoveryIdentityAsync(
        string dbPath,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var connection = VellaTor.Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // Returns the retained blob name together with a JSON array of chunk blob names for the
        // operation.
        command.CommandText = """
SELECT blob_name, chunk_blob_paths_json
FROM upload_session_recovery_identities
WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id;
""";
        command.AddParam("@operation_id", operationId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // A missing identity row returns null, which callers keep apart from an identity whose
        // chunk list is empty.
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        List<string> chunkPaths;
        try
        {
            // The JSON literal `null` deserializes to null and becomes an empty list. Malformed
            // JSON throws JsonException, which is wrapped below.
            chunkPaths = JsonSerializer.Deserialize<List<string>>(reader.GetString(1)) ?? new List<string>();
        }
        catch (Exception ex) when (
            ex is JsonException or ArgumentNullException or InvalidOperationException
            or SqliteException or DbException or TimeoutException)
        {
            // Only the listed exception types are wrapped, with the original kept as the inner
            // exception. Any other exception propagates unchanged.
            throw new UploadSessionRecoveryFieldsLostException(
                "upload_session_recovery_identity_invalid",
                ex);
        }
        // The blob name is read outside the try, so a failure while reading it is not wrapped.
        return (reader.GetString(0), chunkPaths);
    }

    /// <summary>Reads the session id retained in the recovery identity of an upload operation.</summary>
    internal static async Task<string?> TryGetUploadSessionRecoverySessionIdAsync(
        string dbPath,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var connection = VellaTor.Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT session_id FROM upload_session_recovery_identities
WHERE reservation_scope = 'sync-upload-session' AND operation_id = @operation_id;
""";
        command.AddParam("@operation_id", operationId);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        // `as string` maps both a missing row and a NULL session id to null.
        return value as string;
    }

    /// <summary>Completes the cleanup of an upload session once its blobs are gone.</summary>
    internal static async Task CompleteUploadSessionCleanupAsync(
        string dbPath,
        IBlobStorage blobStorage,
        string sessionId,
        string operationId,
        CancellationToken cancellationToken)
    {
        // Without a recovery identity there are no recorded chunk names, and the method goes
        // straight on to the prefix listing.
        var cleanup = await TryGetUploadSessionRecoveryIdentityAsync(dbPath, operationId, cancellationToken);
        var existing = new List<string>();
        // Duplicate names are collapsed with an ordinal comparison, so each blob is checked and
        // deleted at most once.
        foreach (var blobName in (cleanup?.ChunkBlobNames ?? []).Distinct(StringComparer.Ordinal))
        {
            // Each name is checked, deleted if present, and checked again. Only names that still
            // exist after the delete attempt are counted as remaining.
            if (await blobStorage.ExistsAsync(blobName, cancellationToken))
                await DeleteBlobWithRetryAsync(blobStorage, blobName);
            if (await blobStorage.ExistsAsync(blobName, cancellationToken))
                existing.Add(blobName);
        }

        // Session chunks live under this per-session prefix, so the listing also catches blobs
        // that the recovery identity never recorded.
        var prefix = $".upload-sessions/{sessionId}/";
        var chunksAfter = await blobStorage.ListAsync(prefix, cancellationToken);

        // Any leftover keeps the finalization outputs in place and only logs a warning. For
        // example, one chunk that survives its delete gives `existing.Count` 1, and the method
        // returns.
        if (existing.Count != 0 || chunksAfter.Count != 0)
        {
            Log.Warning(
                "Folder lifecycle upload-session cleanup remains pending sessionId={SessionId}; durable quota hold retained",
                sessionId);
            return;
        }

        // allowMissingSession is true, so the outputs are cleared even when the session row is
        // gone or already completed.
        await ClearUploadSessionFinalizationOutputsAsync(dbPath, sessionId, operationId, cancellationToken, allowMissingSession: true);
    }

    /// <summary>Cleans up the blobs of upload operations whose session row no longer exists.</summary>
    internal static async Task ReconcileOrphanedUploadSessionsAsync(
        DurableUploadReservationStore reservationStore,
        string dbPath,
        IBlobStorage blobStorage,
        IReadOnlyList<(string SessionId, string OperationId)> identities)
    {
        // Each identity is handled inside its own try, so a failure for one operation is logged
        // and the loop moves on to the next.
        foreach (var (sessionId, operationId) in identities)
        {
            try
            {
                // An operation that still has a session row is not orphaned and is skipped.
                var session = await GetUploadSessionByOperationIdAsync(dbPath, operationId);
                if (session is not null)
                    continue;

                // CancellationToken.None is used throughout the loop, so once started each step
                // runs to completion.
                var disposition = await reservationStore.TryBeginCleanupAsync(
                    "sync-upload-session",
                    operationId,
                    CancellationToken.None);
                // Only AlreadyClean, CleanupPending and CleanupFailed go ahead. Every other
                // disposition skips the operation without touching blobs.
                if (disposition is not (
                    DurableUploadCleanupDisposition.AlreadyClean
                    or DurableUploadCleanupDisposition.CleanupPending
                    or DurableUploadCleanupDisposition.CleanupFailed))
                    continue;

                var cleanup = await TryGetUploadSessionRecoveryIdentityAsync(
                    dbPath,
                    operationId,
                    CancellationToken.None);
                // A retained identity whose blob name differs from the session id throws. The
                // catch below logs it and the blobs are left alone.
                if (cleanup is not null &&
                    !string.Equals(cleanup.Value.BlobName, sessionId, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "upload_session_recovery_identity_conflict");

                var prefix = $".upload-sessions/{sessionId}/";
                // The names to delete are the recorded chunk names united with everything
                // currently listed under the session prefix, deduplicated with an ordinal
                // comparison.
                var namespaceBeforeDelete = cleanup?.ChunkBlobNames ?? [];
                var namespaceBefore = await blobStorage.ListAsync(prefix, CancellationToken.None);
                var blobNames = namespaceBeforeDelete
                    .Concat(namespaceBefore.Select(item => item.BlobName))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // Stays true only while every name is absent after its delete attempt. One
                // survivor marks the whole operation as still pending.
                var allKnownNamesAbsent = true;
                foreach (var blobName in blobNames)
                {
                    if (await blobStorage.ExistsAsync(blobName, CancellationToken.None))
                        await DeleteBlobWithRetryAsync(blobStorage, blobName);
                    if (await blobStorage.ExistsAsync(blobName, CancellationToken.None))
                        allKnownNamesAbsent = false;
                }

                // When every known name is gone, the prefix is listed again, and any entry it
                // still holds keeps the cleanup pending.
                var pendingAfter = !allKnownNamesAbsent;
                if (!pendingAfter)
                {
                    var namespaceAfter = await blobStorage.ListAsync(prefix, CancellationToken.None);
                    pendingAfter = namespaceAfter.Count != 0;
                }
                if (pendingAfter)
                {
                    Log.Warning(
                        "Folder lifecycle upload-session cleanup remains pending sessionId={SessionId}; durable quota hold retained",
                        sessionId);
                    continue;
                }

                // The completion step repeats its own existence checks and list before clearing
                // the outputs, so it can still decline to finish.
                await CompleteUploadSessionCleanupAsync(dbPath, blobStorage, sessionId, operationId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A deferred operation is only logged, with the exception attached. The
                // reservation is left as it is for a later pass.
                Log.Warning(
                    ex,
                    "Folder lifecycle upload-session cleanup deferred sessionId={SessionId}; durable quota hold retained",
                    sessionId);
            }
        }
    }

    /// <summary>Aborts an upload session, detaches its chunk rows and returns every blob name it referenced.</summary>
    internal static async Task<List<string>> AbortUploadSessionAndDetachBlobsAsync(
        string dbPath,
        string sessionId,
        string operationId)
    {
        // Chunk names are read by a separate helper before this connection opens, and the
        // finalization output names are then appended to that list.
        var chunks = await ListUploadSessionChunksAsync(dbPath, sessionId);
        var chunkBlobNames = chunks.Select(c => c.BlobName).ToList();
        await using var connection = VellaTor.Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using (var outputs = connection.CreateCommand())
        {
            outputs.CommandText = """
SELECT final_blob_name, delta_blob_name
FROM upload_session_finalization_outputs
WHERE reservation_scope = 'sync-upload-session'
  AND session_id = @session_id AND operation_id = @operation_id;
""";
            outputs.AddParam("@session_id", sessionId);
            outputs.AddParam("@operation_id", operationId);
            await using var reader = await outputs.ExecuteReaderAsync();
            // Only the first output row is read. NULL and blank final or delta names are skipped,
            // so the list holds only usable names.
            if (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                    chunkBlobNames.Add(reader.GetString(0));
                if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                    chunkBlobNames.Add(reader.GetString(1));
            }
        }
        // One timestamp serves both updated_at_utc and, if it is still empty, completed_at_utc.
        var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");

        await using var abort = connection.CreateCommand();
        // Completed sessions are left untouched, and COALESCE keeps any earlier completed_at_utc.
        // The update and the delete below run as separate statements with no shared transaction.
        abort.CommandText = """
UPDATE upload_sessions
SET state = 'aborted',
    updated_at_utc = @updated_at_utc,
    completed_at_utc = COALESCE(completed_at_utc, @updated_at_utc)
WHERE session_id = @session_id AND operation_id = @operation_id
  AND state <> 'completed';
""";
        abort.AddParam("@session_id", sessionId);
        abort.AddParam("@operation_id", operationId);
        abort.AddParam("@updated_at_utc", now);
        await abort.ExecuteNonQueryAsync();

        await using var clean = connection.CreateCommand();
        // Chunk rows are removed by session id alone, whether or not the update above matched a
        // row.
        clean.CommandText = "DELETE FROM upload_session_chunks WHERE session_id = @session_id;";
        clean.AddParam("@session_id", sessionId);
        await clean.ExecuteNonQueryAsync();

        // Duplicates are not removed here. CleanupUploadSessionAsync applies Distinct before
        // deleting.
        return chunkBlobNames;
    }

    /// <summary>Begins the cleanup of a stale upload session and returns the blob names to delete.</summary>
    internal static async Task<List<string>> TryBeginStaleUploadSessionCleanupAsync(
        string dbPath,
        string sessionId,
        string operationId,
        TimeSpan ttl,
        bool forceAbortAfterProvenDeadFinalizer = false)
    {
        await using var connection = VellaTor.Core.Data.ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // The cutoff is compared as text against updated_at_utc in the same "O" format. For
        // example, a one-hour TTL at 12:00 UTC selects sessions last updated before 11:00 UTC.
        var cutoffUtc = DateTimeOffset.UtcNow.Subtract(ttl).UtcDateTime.ToString("O");
        var reservationStore = new DurableUploadReservationStore(dbPath);
        var reservationSnapshot = await reservationStore.GetSnapshotAsync(
            "sync-upload-session", operationId);
        // A finalizing reservation has its dead leases reaped in the finalizer writer scope, and
        // any other status uses the plain session scope. The count of reaped leases feeds the
        // fallback below.
        var wasFinalizing = reservationSnapshot?.Status == "finalizing";
        var deadRecovery = wasFinalizing
            ? await reservationStore.ReapProvenDeadWriterLeasesAsync(
                "sync-upload-session:finalizer", operationId)
            : await reservationStore.ReapProvenDeadWriterLeasesAsync(
                "sync-upload-session", operationId);

        await using var select = connection.CreateCommand();
        select.CommandText = """
SELECT session_id, operation_id, user_id, size_bytes
FROM upload_sessions
WHERE session_id = @session_id
  AND operation_id = @operation_id
  AND state <> 'completed'
  AND updated_at_utc < @cutoff_utc;
""";
        select.AddParam("@session_id", sessionId);
        select.AddParam("@operation_id", operationId);
        select.AddParam("@cutoff_utc", cutoffUtc);

        // These defaults apply when no stale, non-completed session row matches: an anonymous user
        // and a zero footprint.
        var reservationUserId = "anonymous-relay";
        var legacyFootprint = 0L;
        await using (var reader = await select.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                reservationUserId = reader.IsDBNull(2) || string.IsNullOrWhiteSpace(reader.GetString(2))
                    ? "anonymous-relay"
                    : reader.GetString(2);
                // A negative stored size is clamped to 0, so the footprint passed to the
                // reservation store is never negative.
                legacyFootprint = Math.Max(0L, reader.GetI64(3));
            }
        }

        var disposition = await reservationStore.TryBeginCleanupWithKnownFootprintAsync(
            "sync-upload-session",
            operationId,
            reservationUserId,
            legacyFootprint,
            legacyFootprint);
        // Cleanup is still InProgress only because a finalizer holds it. If the reservation was
        // finalizing and at least one dead finalizer lease was reaped, the abandoned-finalization
        // path is tried instead.
        if (disposition == DurableUploadCleanupDisposition.InProgress &&
            wasFinalizing && deadRecovery > 0)
        {
            disposition = await reservationStore.TryBeginAbandonedFinalizationCleanupAsync(
                "sync-upload-session",
                operationId,
                finalizerLeaseProvenDead: true);
        }
        // Every disposition other than AlreadyClean or CleanupPending returns an empty list,
        // meaning nothing is deleted for this session.
        if (disposition != DurableUploadCleanupDisposition.AlreadyClean &&
            disposition != DurableUploadCleanupDisposition.CleanupPending)
            return [];

        // A reservation is the durable cleanup coordinator. Blob names from a
        // pre-attach session row are merely a retained best-effort capability.
        return await AbortUploadSessionAndDetachBlobsAsync(
            dbPath,
            sessionId,
            operationId)
            ?? [];
    }

    /// <summary>Deletes every blob of an upload session and completes its cleanup once nothing remains.</summary>
    internal static async Task<UploadSessionCleanupResult> CleanupUploadSessionAsync(
        string dbPath,
        IBlobStorage blobStorage,
        string sessionId,
        string operationId)
    {
        // The session is aborted and its chunk rows detached before any blob is deleted, and the
        // names come back from that step.
        var chunkBlobNames = await AbortUploadSessionAndDetachBlobsAsync(dbPath, sessionId, operationId);
        var deletedChunks = 0;
        var prefix = $".upload-sessions/{sessionId}/";
        // The prefix is listed before deletion so that blobs with no chunk row are also deleted.
        var namespaceBefore = await blobStorage.ListAsync(prefix, CancellationToken.None);
        var blobNames = chunkBlobNames
            .Concat(namespaceBefore.Select(item => item.BlobName))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var cleanupComplete = true;

        foreach (var blobName in blobNames)
        {
            try
            {
                // Each blob is checked, deleted if present, and checked again. A blob that
                // survives marks the cleanup incomplete and is not counted.
                var existed = await blobStorage.ExistsAsync(blobName);
                if (existed)
                    await DeleteBlobWithRetryAsync(blobStorage, blobName);
                var stillExists = await blobStorage.ExistsAsync(blobName);
                if (stillExists)
                {
                    cleanupComplete = false;
                    continue;
                }
                // Only names under the session prefix that existed and are now gone are counted.
                // Final and delta blobs outside the prefix are deleted but never counted, so three
                // chunks plus one final blob give at most 3.
                if (existed && blobName.StartsWith(
                        prefix,
                        StringComparison.Ordinal))
                    deletedChunks++;
            }
            catch
            {
                // The durable cleanup_pending reservation already bounds the
                // still-unreconciled bytes; transient object-store errors are
                // retried rather than terminalized as an unbounded orphan.
                cleanupComplete = false;
            }
        }

        // Every row and retained identity that referenced the deterministic
        // prefix has been detached by `AbortUploadSessionAndDetachBlobsAsync`.
        // Re-listing after delete proves the whole namespace has been reconciled.
        var remaining = await blobStorage.ListAsync(prefix, CancellationToken.None);

        // Completion needs both conditions: no blob survived its delete, and the second listing of
        // the prefix is empty.
        cleanupComplete = cleanupComplete && remaining.Count == 0;
        if (cleanupComplete)
            await CompleteUploadSessionCleanupAsync(dbPath, sessionId, operationId, blobStorage, CancellationToken.None);

        // The first value is always 1, the number of sessions this call handled.
        return new UploadSessionCleanupResult(1, deletedChunks, cleanupComplete);
    }

    /// <summary>Finds open upload sessions older than the TTL and begins their cleanup.</summary>
    internal static async Task<StaleUploadSessionSweepPlan> PlanStaleUploadSessionSweepAsync(
        string dbPath,
        TimeSpan ttl,
        DurableUploadReservationStore reservationStore)
    {
        // A missing database file gives an empty plan, and the method opens no connection.
        if (!DatabaseFileExists(dbPath))
            return new StaleUploadSessionSweepPlan(0, []);

        var cutoffUtc = DateTimeOffset.UtcNow.Subtract(ttl).UtcDateTime.ToString("O");

        var staleSessions = new List<(string SessionId, string OperationId, string? UserId, long SizeBytes)>();
        await using (var connection = VellaTor.Core.Data.ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // Only 'open' sessions are selected here, while TryBeginStaleUploadSessionCleanupAsync
            // accepts any session that is not 'completed'.
            command.CommandText = """
SELECT session_id, operation_id, user_id, size_bytes
FROM upload_sessions
WHERE state = 'open'
  AND updated_at_utc < @cutoff_utc;
""";
            command.AddParam("@cutoff_utc", cutoffUtc);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // All rows are gathered into memory and the connection is closed at the end of the
                // using block, before any reservation store call.
                staleSessions.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    VellaTor.Core.Data.DbExtensions.GetI64(reader, 3)));
            }
        }

        var aborted = 0;
        var cleanupItems = new List<StaleUploadSessionCleanupItem>();
        foreach (var (sessionId, operationId, reservationUserId, legacyFootprint) in staleSessions)
        {
            // A null or blank user id is replaced with "anonymous-relay", the same default the
            // per-session path uses.
            var normalizedUserId = string.IsNullOrWhiteSpace(reservationUserId)
                ? "anonymous-relay"
                : reservationUserId;
            var boundedLegacyFootprint = Math.Max(0L, legacyFootprint);
            var reservationSnapshot = await reservationStore.GetSnapshotAsync(
                "sync-upload-session", operationId);
            var wasFinalizing = reservationSnapshot?.Status == "finalizing";
            var deadRecovery = wasFinalizing
                ? await reservationStore.ReapProvenDeadWriterLeasesAsync(
                    "sync-upload-session:finalizer", operationId)
                : await reservationStore.ReapProvenDeadWriterLeasesAsync(
                    "sync-upload-session", operationId);
            // Each session's disposition is decided by the reservation store from its operation
            // id, user and non-negative footprint.
            var disposition = await reservationStore.TryBeginCleanupWithKnownFootprintAsync(
                "sync-upload-session",
                operationId,
                normalizedUserId,
                boundedLegacyFootprint,
                boundedLegacyFootprint);
            var forcedAfterLeaseFence = false;
            if (disposition == DurableUploadCleanupDisposition.InProgress &&
                wasFinalizing && deadRecovery > 0)
            {
                disposition =
                    await reservationStore.TryBeginAbandonedFinalizationCleanupAsync(
                        "sync-upload-session",
                        operationId,
                        finalizerLeaseProvenDead: true);
                // The flag is set only when the abandoned-finalization path itself produced a
                // disposition that lets cleanup go ahead.
                forcedAfterLeaseFence =
                    disposition == DurableUploadCleanupDisposition.AlreadyClean ||
                    disposition == DurableUploadCleanupDisposition.CleanupPending;
            }
            if (disposition != DurableUploadCleanupDisposition.AlreadyClean &&
                disposition != DurableUploadCleanupDisposition.CleanupPending)
                continue;

            // The per-session step reads the session again, re-reaps leases, asks the reservation
            // store again, and then aborts the session and returns its blob names.
            var chunkBlobNames = await TryBeginStaleUploadSessionCleanupAsync(
                dbPath,
                sessionId,
                operationId,
                ttl,
                forcedAfterLeaseFence);
            if (chunkBlobNames is null)
                continue;

            cleanupItems.Add(new StaleUploadSessionCleanupItem(
                sessionId,
                operationId,
                chunkBlobNames));
            // `aborted` counts the cleanup items added to the plan, so it always equals the number
            // of items.
            aborted++;
        }

        return new StaleUploadSessionSweepPlan(aborted, cleanupItems);
    }

    /// <summary>Assembles the verified chunks of an upload session into a temporary file and hashes it.</summary>
    internal static async Task<AssembledUploadTempFile> AssembleUploadSessionToTempFileAsync(
        string storageRoot,
        IBlobStorage blobStorage,
        UploadSessionRecord session,
        IReadOnlyCollection<UploadSessionChunkRecord> chunks,
        CancellationToken cancellationToken)
    {
        var tempRoot = GetStorageTempDirectory(storageRoot, "upload-assembly");
        Directory.CreateDirectory(tempRoot);
        // The session id plus a fresh GUID names the file. FileMode.CreateNew throws rather than
        // overwrite a file that already exists.
        var tempPath = Path.Combine(tempRoot, $"{session.SessionId}-{Guid.NewGuid():N}.tmp");
        var totalBytes = 0L;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        try
        {
            await using var output = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81_920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // Chunks are written in ascending ChunkIndex order, whatever order the collection
            // holds them in. The helper writes each one to the file, feeds the same hash, and
            // returns its byte count.
            foreach (var chunk in chunks.OrderBy(x => x.ChunkIndex))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // `checked` throws OverflowException instead of wrapping when the running total
                // overflows a long.
                totalBytes = checked(totalBytes + await UploadChunkIntegrity.CopyVerifiedAsync(
                    blobStorage,
                    chunk,
                    output,
                    hash,
                    cancellationToken));
            }

            // The file is flushed before its path is returned, so callers read the whole assembled
            // content.
            await output.FlushAsync(cancellationToken);

            return new AssembledUploadTempFile(
                tempPath,
                totalBytes,
                Convert.ToHexString(hash.GetHashAndReset()));
        }
        catch
        {
            // The stream is declared inside the try and is already disposed when this runs. The
            // partial file is deleted and the original exception, cancellation included, is
            // rethrown.
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>Buffers a single-request upload into a temporary file, enforcing the size limit and hashing it.</summary>
    internal static async Task<AssembledUploadTempFile> BufferLegacyUploadToTempFileAsync(
        string storageRoot,
        Stream uploadStream,
        long maxUploadBytes,
        CancellationToken cancellationToken)
    {
        var tempRoot = GetStorageTempDirectory(storageRoot, "legacy-upload");
        Directory.CreateDirectory(tempRoot);
        var tempPath = Path.Combine(tempRoot, $"{Guid.NewGuid():N}.tmp");
        var totalBytes = 0L;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        try
        {
            await using var output = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81_920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // The read buffer is the same 81,920 bytes as the file stream buffer.
            var buffer = new byte[81_920];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read = await uploadStream.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                    break;

                // The limit is checked before the bytes are written, so bytes past the limit are
                // never written. With a limit of 100, reads of 80 and then 30 throw on the second
                // read, while exactly 100 bytes pass.
                totalBytes += read;
                if (totalBytes > maxUploadBytes)
                    throw new InvalidOperationException("Uploaded file exceeds configured limit.");

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // The hash takes the same slice that was just written, so the digest matches the
                // file contents.
                hash.AppendData(buffer.AsSpan(0, read));
            }

            await output.FlushAsync(cancellationToken);

            return new AssembledUploadTempFile(
                tempPath,
                totalBytes,
                Convert.ToHexString(hash.GetHashAndReset()));
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>Returns the decompressed length of a gzip file, or null when it cannot be read.</summary>
    internal static async Task<long?> TryGetGzipDecompressedLengthAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // FileShare.ReadWrite | Delete lets other handles keep writing to or deleting the file
            // while it is measured.
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 81_920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // leaveOpen is true, so the file stream is disposed by its own using declaration
            // rather than by the gzip stream.
            using var gzip = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
            // The rented memory may be larger than requested, and it goes back to the shared pool
            // when disposed.
            using var buffer = MemoryPool<byte>.Shared.Rent(81_920);
            long total = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The file is fully decompressed only to count bytes, and nothing is kept.
                var read = await gzip.ReadAsync(buffer.Memory, cancellationToken);
                if (read == 0)
                    return total;
                // The count grows only by decompressed bytes, and an overflowing total throws and
                // is caught as a failure.
                total = checked(total + read);
            }
        }
        catch (InvalidDataException)
        {
            // Corrupt gzip data returns null.
            return null;
        }
        catch
        {
            // Every other failure returns null too, including a missing file, overflow and
            // cancellation. The caller cannot tell these cases apart.
            return null;
        }
    }

    /// <summary>Returns the temporary directory for an area below the storage root.</summary>
    internal static string GetStorageTempDirectory(string storageRoot, string area)
    {
        // A relative storage root resolves against the process's current directory. For example,
        // "data" with area "upload-assembly" gives <current directory>/data/tmp/upload-assembly.
        var root = Path.GetFullPath(storageRoot);
        return Path.Combine(root, "tmp", area);
    }

}
