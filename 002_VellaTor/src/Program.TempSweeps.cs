/*
 * Runs the server's maintenance sweeps and a few upload-session helpers. The sweeps delete
 * abandoned local temp files and stale storage blobs, and they release durable upload quota holds
 * only after checking that the data behind each hold is gone. For each reservation candidate or
 * payload hold, the code reaps dead writer leases, tries to move the hold into cleanup, checks
 * database metadata for owners, deletes blobs through DeleteWithRetryAsync and then re-checks
 * existence or re-lists before releasing. An exception while handling one candidate is logged and
 * sent to telemetry, the hold stays reserved, and the loop continues so a later maintenance pass
 * can retry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.ShareLinks;
using VellaTor.Server.Transfers;

internal partial class Program
{
    /// <summary>
    /// Runs synchronously and returns an already completed task whose value is the total number of
    /// files removed by three sweeps: delta scratch streams, stale put temps under the "files"
    /// directory, and chunk ".tmp" files.
    /// </summary>
    internal static Task<int> SweepAbandonedTempFilesAsync(string storageRoot, TimeSpan minimumAge)
    {
        var deleted = ServerDeltaScratchStream.SweepAbandoned(storageRoot);
        // A zero or negative minimumAge limits put temps to those older than this process's start,
        // so a running upload's temp is not swept; otherwise the age is floored at 30 minutes,
        // e.g. 10 minutes gives now minus 30 minutes and 2 hours gives now minus 2 hours.
        var filesTempCutoffUtc = minimumAge <= TimeSpan.Zero
            ? Process.GetCurrentProcess().StartTime.ToUniversalTime()
            : DateTime.UtcNow.Subtract(
                minimumAge < TimeSpan.FromMinutes(30) ? TimeSpan.FromMinutes(30) : minimumAge);
        // The count from this sweep is added to the scratch-stream count, and the root is made
        // absolute before "files" is appended.
        deleted += global::VellaTor.Core.Storage.LocalFileBlobStorage.SweepStalePutTemps(
            Path.Combine(Path.GetFullPath(storageRoot), "files"), filesTempCutoffUtc);

        // The chunk temp directory for an empty identifier is the root searched below; when it
        // does not exist, only the first two sweeps' count is returned.
        var chunksRoot = UploadChunkTempDirectory(storageRoot, string.Empty);
        if (!Directory.Exists(chunksRoot)) return Task.FromResult(deleted);
        // Unlike the put-temp cutoff, this one has no 30-minute floor, so a zero minimumAge makes
        // every chunk temp last written up to now eligible.
        var cutoffUtc = DateTime.UtcNow.Subtract(minimumAge);
        foreach (var path in Directory.EnumerateFiles(chunksRoot, "*.tmp", SearchOption.AllDirectories))
        {
            // A file that is locked or has already vanished is skipped without being counted, so
            // one failure does not stop the sweep.
            try
            {
                var file = new FileInfo(path);
                if (file.LastWriteTimeUtc > cutoffUtc) continue;
                file.Delete();
                deleted++;
            }
            catch
            {
            }
        }

        return Task.FromResult(deleted);
    }

    /// <summary>
    /// Hands the shared-link upload sweep to StaleShareUploadSweep with the ".share-uploads/"
    /// prefix, this class's directory and meta-blob helpers, its byte reader, and a delete callback
    /// that passes 3 to DeleteWithRetryAsync.
    /// </summary>
    internal static Task<int> SweepAbandonedShareUploadsAsync(
        IBlobStorage blobStorage,
        TimeSpan ttl,
        DurableUploadReservationStore reservationStore,
        ShareLinkFinalizationCoordinator finalizationCoordinator)
    {
        const string shareUploadPrefix = ".share-uploads/";
        return StaleShareUploadSweep.RunAsync(
            blobStorage,
            ttl,
            reservationStore,
            finalizationCoordinator,
            shareUploadPrefix,
            ShareUploadDirectoryPrefix,
            ShareUploadMetaBlob,
            ReadAllBytesAsync,
            (storage, blobName) => DeleteWithRetryAsync(storage, blobName, 3));
    }

    /// <summary>
    /// Walks expired holds whose scope is "manual-batch-item:" plus a batch id and whose operation
    /// id is "index:transferId", and releases each one only once the transfer's blob is gone or is
    /// owned by its stored transfer row.
    /// </summary>
    internal static async Task SweepExpiredManualBatchItemHoldsAsync(
        DurableUploadReservationStore reservationStore,
        string dbPath,
        IBlobStorage blobStorage)
    {
        const string manualBatchItemPrefix = "manual-batch-item:";
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync();
        await foreach (var page in ManualContactBatchMaintenance.CleanupCandidatePagesAsync(
            db, manualBatchItemPrefix, DateTimeOffset.UtcNow, false))
        {
            foreach (var candidate in page)
            {
                // Example: scope "manual-batch-item:b1" with operation id "2:t9" gives batchId
                // "b1", index 2 and transferId "t9".
                var batchId = candidate.Scope[manualBatchItemPrefix.Length..];
                var separator = candidate.OperationId.IndexOf(':');
                // A separator of -1 (no colon) or 0 (empty index) is rejected; malformed or unsafe
                // ids are skipped and their holds stay in place.
                if (!ManualTransferBatchEndpoints.IsSafeId(batchId) || separator <= 0
                    || !int.TryParse(candidate.OperationId[..separator], out var index) || index < 0)
                    continue;
                var transferId = candidate.OperationId[(separator + 1)..];
                if (!ManualTransferBatchEndpoints.IsSafeId(transferId)) continue;
                try
                {
                    // Dead writer leases are reaped first so that TryBeginCleanupAsync is not
                    // blocked by writers that can no longer finish.
                    await reservationStore.ReapProvenDeadWriterLeasesAsync(candidate.Scope, candidate.OperationId);
                    var disposition = await reservationStore.TryBeginCleanupAsync(candidate.Scope, candidate.OperationId);
                    // AlreadyCleaned is accepted here so that a hold whose blob was already
                    // removed can still be released.
                    if (disposition is not (DurableUploadCleanupDisposition.Begun
                        or DurableUploadCleanupDisposition.CleanupPending
                        or DurableUploadCleanupDisposition.AlreadyCleaned)) continue;
                    var storedFileName = await ReadBatchItemStoredFileNameAsync(dbPath, batchId, index, transferId);
                    var expectedBlobName = "manual_" + transferId;
                    // A row whose stored name is "manual_" plus the transfer id belongs to a
                    // committed transfer, so the hold is released without deleting anything; a row
                    // with any other name keeps the hold.
                    if (storedFileName != null)
                    {
                        if (!string.Equals(storedFileName, expectedBlobName, StringComparison.Ordinal)) continue;
                        await reservationStore.ReleaseAfterCleanupAsync(candidate.Scope, candidate.OperationId);
                        continue;
                    }
                    // With no row, the expected blob is deleted, and the second existence check
                    // keeps the hold if the blob is still there.
                    if (await blobStorage.ExistsAsync(expectedBlobName)) await DeleteWithRetryAsync(blobStorage, expectedBlobName, 3);
                    if (await blobStorage.ExistsAsync(expectedBlobName)) continue;
                    await reservationStore.ReleaseAfterCleanupAsync(candidate.Scope, candidate.OperationId);
                }
                catch (Exception ex)
                {
                    // The hold is not released on error, so the reserved bytes stay held until a
                    // later pass gets through.
                    Log.Warning(ex, "Expired manual batch item cleanup remains pending batchId={BatchId} transferId={TransferId}",
                        batchId, transferId);
                    Telemetry.CaptureNotice(
                        $"Expired manual batch item cleanup deferred ({ex.GetType().Name}: {ex.Message}); reserved bytes remain held.",
                        "server-upload", "manual-batch-item-cleanup-deferred");
                }
            }
        }
    }

    /// <summary>
    /// Releases expired resumable-upload reservations. Chunk bytes can already have been written, so
    /// the durable hold is released only after the session's stored objects are verified gone.
    /// </summary>
    internal static async Task<int> ReapExpiredUploadSessionReservationsAsync(
        DurableUploadReservationStore reservationStore, string dbPath,
        IBlobStorage blobStorage, TimeSpan sessionTtl)
    {
        // Takes at most 1000 expired candidates per call, filtered by "sync-upload-session"; the
        // rest wait for the next call.
        var candidates = await reservationStore.GetExpiredCandidatesAsync(
            DateTimeOffset.UtcNow, 1000, "sync-upload-session");
        var deleted = 0;
        foreach (var candidate in candidates)
        {
            try
            {
                var abandonedFinalizationRecovered = false;
                DurableUploadCleanupDisposition cleanupBegin;
                // For a session stuck finalizing, dead finalizer leases are reaped under the
                // ":finalizer" scope, and recovery is flagged only when at least one lease was
                // reaped and cleanup actually began or was already pending.
                if (candidate.Status == "finalizing")
                {
                    var reaped = await reservationStore.ReapProvenDeadWriterLeasesAsync(
                        "sync-upload-session:finalizer", candidate.OperationId);
                    cleanupBegin = await reservationStore.TryBeginAbandonedFinalizationCleanupAsync(
                        candidate.Scope, candidate.OperationId, reaped > 0);
                    abandonedFinalizationRecovered = reaped > 0 && cleanupBegin is DurableUploadCleanupDisposition.Begun
                        or DurableUploadCleanupDisposition.CleanupPending;
                }
                else
                {
                    await reservationStore.ReapProvenDeadWriterLeasesAsync(
                        "sync-upload-session", candidate.OperationId);
                    cleanupBegin = await reservationStore.TryBeginCleanupAsync(
                        candidate.Scope, candidate.OperationId);
                }
                // Unlike the manual batch sweep, AlreadyCleaned does not continue here; only Begun
                // and CleanupPending go on to blob deletion.
                if (cleanupBegin is not (DurableUploadCleanupDisposition.Begun
                    or DurableUploadCleanupDisposition.CleanupPending)) continue;
                var session = await ReadUploadSessionAsync(dbPath, candidate.OperationId);
                // Without a session row, blob deletion proceeds only on a recovery identity or a
                // removal record that names the session.
                if (session == null)
                {
                    var recoverySessionId = await ReadUploadSessionRecoveryIdentityAsync(
                        dbPath, candidate.OperationId, CancellationToken.None);
                    var metadataRemoved = await ReadUploadSessionMetadataRemovalAsync(
                        dbPath, candidate.OperationId, CancellationToken.None);
                    // Metadata disappearance alone is not provenance for blob deletion. If neither a
                    // recovery identity nor a removal record remains, the durable hold is retained.
                    if (recoverySessionId == null && metadataRemoved == null)
                    {
                        Log.Warning(
                            "Expired upload-session hold has no metadata row or recovery identity operationId={OperationId}; durable quota hold retained",
                            candidate.OperationId);
                        continue;
                    }
                    // Two different session ids from the two sources throw, which the catch below
                    // turns into a retained hold.
                    if (recoverySessionId != null && metadataRemoved != null
                        && !string.Equals(recoverySessionId, metadataRemoved.Value.Item1, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("upload_session_recovery_identity_conflict");
                    }
                    // At least one source is non-null here, so when the recovery identity is
                    // missing the removal record's session id is used.
                    recoverySessionId ??= metadataRemoved!.Value.Item1;
                    var missingPrefix = ".upload-sessions/" + recoverySessionId + "/";
                    var markers = metadataRemoved?.Item2
                        ?? (IEnumerable<string>)Array.Empty<string>();
                    var listed = await blobStorage.ListAsync(missingPrefix);
                    // The blobs to delete are the removal record's markers plus whatever is
                    // currently listed under the session prefix, deduplicated by ordinal
                    // comparison.
                    var missingSessionKeys = markers
                        .Concat(listed.Select(item => item.BlobName))
                        .Distinct(StringComparer.Ordinal).ToArray();
                    var missingSessionBlobsAbsent = true;
                    foreach (var blobName in missingSessionKeys)
                    {
                        var existed = await blobStorage.ExistsAsync(blobName);
                        if (existed) await DeleteWithRetryAsync(blobStorage, blobName, 3);
                        var stillExists = await blobStorage.ExistsAsync(blobName);
                        // Only blobs that existed and are now gone are counted; any blob that
                        // survives clears the flag and keeps the hold.
                        if (!stillExists) { if (existed) deleted++; }
                        else missingSessionBlobsAbsent = false;
                    }
                    // The extra listing catches blobs written under the prefix after the first
                    // listing, which would otherwise be left behind after the release.
                    if (missingSessionBlobsAbsent && (await blobStorage.ListAsync(missingPrefix)).Count == 0)
                    {
                        await ReleaseUploadSessionWithoutMetadataAsync(
                            dbPath, blobStorage, recoverySessionId, candidate.OperationId, CancellationToken.None);
                    }
                    else
                    {
                        Log.Warning(
                            "Expired upload-session cleanup remains pending after session metadata removal operationId={OperationId}; durable quota hold retained",
                            candidate.OperationId);
                    }
                    continue;
                }
                // For a completed session, the leftover chunk blobs are those recorded in the
                // chunk table plus those listed under the prefix, and each one gets a delete call
                // whether or not it exists.
                if (session.State == UploadSessionState.Completed)
                {
                    var sessionPrefix = ".upload-sessions/" + session.SessionId + "/";
                    var persistedChunkBlobs = (await ListUploadSessionChunksAsync(dbPath, session.SessionId))
                        .Select(chunk => chunk.BlobName);
                    var listed = await blobStorage.ListAsync(sessionPrefix);
                    var candidateBlobNames = persistedChunkBlobs
                        .Concat(listed.Select(item => item.BlobName))
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                    foreach (var blobName in candidateBlobNames)
                    {
                        var existed = await blobStorage.ExistsAsync(blobName);
                        await DeleteWithRetryAsync(blobStorage, blobName, 3);
                        // Counts a blob only when it existed before the delete and is missing
                        // afterward.
                        if (existed && !await blobStorage.ExistsAsync(blobName)) deleted++;
                    }
                    var remaining = await blobStorage.ListAsync(sessionPrefix);
                    if (remaining.Count == 0)
                    {
                        await ReleaseUploadSessionWithoutMetadataAsync(
                            dbPath, blobStorage, session.SessionId, candidate.OperationId, CancellationToken.None);
                    }
                    else
                    {
                        Log.Warning(
                            "Completed upload-session chunk cleanup remains pending sessionId={SessionId}; durable quota hold retained",
                            session.SessionId);
                    }
                    continue;
                }

                // A null result means the session did not move to expired for this operation, so
                // the candidate is skipped and its hold is kept.
                var expiredChunkBlobNames = await ReadUploadSessionExpiryTransitionAsync(
                    dbPath, session.SessionId, candidate.OperationId, sessionTtl,
                    abandonedFinalizationRecovered);
                if (expiredChunkBlobNames == null) continue;
                var prefix = ".upload-sessions/" + session.SessionId + "/";
                var objectNames = expiredChunkBlobNames
                    .Concat((await blobStorage.ListAsync(prefix)).Select(item => item.BlobName))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                var allBlobNamesAbsent = true;
                foreach (var blobName in objectNames)
                {
                    var existed = await blobStorage.ExistsAsync(blobName);
                    if (existed) await DeleteWithRetryAsync(blobStorage, blobName, 3);
                    var stillExists = await blobStorage.ExistsAsync(blobName);
                    if (!stillExists)
                    {
                        if (existed) deleted++;
                    }
                    else
                    {
                        allBlobNamesAbsent = false;
                    }
                }
                // The same rule as the branch without metadata applies: every named blob must be
                // absent and a fresh listing must be empty before the hold is released.
                if (allBlobNamesAbsent && (await blobStorage.ListAsync(prefix)).Count == 0)
                {
                    await ReleaseUploadSessionWithoutMetadataAsync(
                        dbPath, blobStorage, session.SessionId, candidate.OperationId, CancellationToken.None);
                }
                else
                {
                    Log.Warning(
                        "Expired upload-session cleanup remains pending sessionId={SessionId}; durable quota hold retained",
                        session.SessionId);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Expired upload-session cleanup could not be verified operationId={OperationId}; durable quota hold retained", candidate.OperationId);
                Telemetry.CaptureNotice(
                    $"Expired upload-session cleanup deferred ({ex.GetType().Name}: {ex.Message}); reserved bytes remain held.",
                    "server-upload", "upload-session-expired-cleanup-deferred");
            }
        }
        // Returns the number of blobs removed, not the number of holds released.
        return deleted;
    }

    /// <summary>
    /// Releases expired named payload holds only after the payload object has been verified deleted.
    /// A hold whose blob is still referenced by metadata remains pending.
    /// </summary>
    internal static async Task<int> ReapExpiredNamedPayloadHoldsAsync(
        DurableUploadReservationStore reservationStore,
        string dbPath,
        IBlobStorage blobStorage,
        Microsoft.Extensions.Logging.ILogger logger,
        ConcurrentDictionary<string, BrowseRelayRequest> browseRequests,
        string[] scopes)
    {
        // One timestamp is used for the whole run, so every hold is judged against the same
        // instant.
        var nowUtc = DateTimeOffset.UtcNow;
        // A blob shared by several holds is handled at most once per run, and it is marked even
        // when its hold is then skipped or deferred, so other holds on it wait for the next run.
        var processedBlobNames = new HashSet<string>(StringComparer.Ordinal);
        var deleted = 0;
        foreach (var scope in scopes)
        {
            string? afterScope = null;
            string? afterOperationId = null;
            // Finish one scope page-by-page before considering the next.
            while (true)
            {
                // Keyset paging of 500 holds at a time, continuing after the (scope, operation id)
                // of the last hold on the previous page.
                var page = await reservationStore.GetPendingNamedPayloadHoldsAsync(500, scope, afterScope, afterOperationId);
                if (page.Count == 0) break;
                foreach (var hold in page)
                {
                    // Browse payloads get 15 extra minutes of retention, e.g. a hold expiring at
                    // 10:00 becomes eligible at 10:15.
                    var retentionExpiresAtUtc = hold.Scope == "browse-payload"
                        ? hold.ExpiresAtUtc.AddMinutes(15)
                        : hold.ExpiresAtUtc;
                    if (retentionExpiresAtUtc > nowUtc) continue;
                    if (!processedBlobNames.Add(hold.PayloadBlobName)) continue;
                    // Do not delete a browse payload until the relay window has elapsed and no upload
                    // or cleanup is in progress; it is scanned again on the next maintenance cycle.
                    if (hold.Scope == "browse-payload"
                        && browseRequests.TryGetValue(hold.OperationId, out var expiredRequest))
                    {
                        // The three request fields are read under the request object's lock so
                        // that they are checked together.
                        lock (expiredRequest)
                        {
                            if (expiredRequest.ExpiresAtUtc.AddMinutes(15) > nowUtc
                                || expiredRequest.FileUploadInProgress || expiredRequest.CleanupInProgress)
                                continue;
                        }
                    }
                    try
                    {
                        await reservationStore.ReapProvenDeadWriterLeasesAsync(hold.Scope, hold.OperationId);
                        // Hold the object's lifecycle lease so other users of this object cannot race the deletion.
                        using var lease = await PackageObjectStore.AcquireLifecycleLeaseAsync(hold.PayloadBlobName);
                        // Metadata still referencing the blob keeps the hold for a later pass.
                        if (await NamedPayloadReferenceExistsAsync(dbPath, scope, hold.PayloadBlobName))
                        {
                            logger.LogInformation(
                                "Expired named payload hold remains protected by owner metadata blob={BlobName}",
                                hold.PayloadBlobName);
                            continue;
                        }
                        var disposition = await reservationStore.TryBeginNamedPayloadBlobCleanupAsync(hold.PayloadBlobName);
                        if (disposition is not (DurableNamedPayloadBlobCleanupDisposition.Begun
                            or DurableNamedPayloadBlobCleanupDisposition.CleanupPending))
                        {
                            // Already released or already cleaned blobs are skipped quietly, and
                            // any other disposition is logged and retried later.
                            if (disposition is DurableNamedPayloadBlobCleanupDisposition.AlreadyReleased
                                or DurableNamedPayloadBlobCleanupDisposition.AlreadyCleaned)
                                continue;
                            logger.LogInformation(
                                "Expired named payload cleanup deferred blob={BlobName} disposition={Disposition}",
                                hold.PayloadBlobName,
                                disposition);
                            continue;
                        }
                        if (await NamedPayloadReferenceExistsAsync(dbPath, scope, hold.PayloadBlobName))
                        {
                            logger.LogWarning(
                                "Expired named payload hold was fenced but metadata still references blob={BlobName}; hold retained",
                                hold.PayloadBlobName);
                            continue;
                        }
                        // The hold is released only if the existence check after the delete finds
                        // the blob gone.
                        await DeleteWithRetryAsync(blobStorage, hold.PayloadBlobName, 3);
                        if (await blobStorage.ExistsAsync(hold.PayloadBlobName))
                        {
                            logger.LogWarning(
                                "Expired named payload still exists after delete blob={BlobName}; hold retained",
                                hold.PayloadBlobName);
                            continue;
                        }
                        await reservationStore.ReleaseNamedPayloadBlobAfterVerifiedCleanupAsync(hold.PayloadBlobName);
                        // Counts released holds, unlike the upload-session reaper, which counts
                        // deleted blobs.
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(
                            ex,
                            "Expired named payload cleanup could not be verified blob={BlobName}; capacity hold retained",
                            hold.PayloadBlobName);
                        Telemetry.CaptureNotice(
                            $"Expired named payload cleanup deferred ({ex.GetType().Name}: {ex.Message}); reserved bytes remain held.",
                            "server-upload", "named-payload-expired-cleanup-deferred");
                    }
                }
                // The cursor comes from the last hold on the page, including skipped ones, so
                // progress does not depend on how any hold was handled.
                var cursor = page[^1];
                afterScope = cursor.Scope;
                afterOperationId = cursor.OperationId;
            }
        }
        return deleted;
    }

    /// <summary>
    /// Reports whether file records, staged blobs or session chunks still reference the named payload
    /// blob for the given scope. Scopes without a known owner report no reference.
    /// </summary>
    internal static async Task<bool> NamedPayloadReferenceExistsAsync(
        string dbPath, string scope, string blobName)
    {
        // Chunk-attempt blobs are owned by the resumable-upload chunk table and not by file
        // records.
        if (scope == "sync-upload-session-chunk-attempt")
            return await SessionChunkAttemptReferenceExistsAsync(dbPath, blobName);
        if (scope is not ("sync-upload-direct" or "sync-upload-batch")) return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Direct and batch writers share the same staged_blobs surface.
        command.CommandText = """
            SELECT
                (SELECT COUNT(*) FROM file_records
                 WHERE stored_file_name = @blob_name OR delta_stored_file_name = @blob_name)
              + (SELECT COUNT(*) FROM staged_blobs WHERE stored_file_name = @blob_name);
            """;
        command.AddParam("@blob_name", blobName);
        // The scalar is the sum of the two counts, and Convert.ToInt64 accepts whatever numeric
        // type the provider returns.
        var value = await command.ExecuteScalarAsync();
        // A match in any of the three columns, in either table, counts as a reference.
        return Convert.ToInt64(value) > 0;
    }

    /// <summary>
    /// Reports whether a resumable-upload chunk row still references the blob.
    /// </summary>
    internal static async Task<bool> SessionChunkAttemptReferenceExistsAsync(string dbPath, string blobName)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Any chunk row naming the blob, in any session, counts as a reference.
        command.CommandText = "SELECT COUNT(*) FROM upload_session_chunks WHERE blob_name = @blob_name;";
        command.AddParam("@blob_name", blobName);
        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt64(value) > 0;
    }

    /// <summary>
    /// Reads the stored file name of a manual batch transfer item, or null when the item row is absent.
    /// </summary>
    internal static async Task<string?> ReadBatchItemStoredFileNameAsync(
        string dbPath, string batchId, int index, string transferId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT stored_file_name
            FROM manual_transfers
            WHERE id = @id AND batch_id = @batch_id AND batch_index = @batch_index
            LIMIT 1;
            """;
        command.AddParam("@id", transferId);
        command.AddParam("@batch_id", batchId);
        command.AddParam("@batch_index", index);
        // The as-cast gives null both when no row matches and when the column is NULL, and the
        // manual batch sweep treats either case as an absent row and deletes the blob.
        return await command.ExecuteScalarAsync() as string;
    }

    internal static async Task<byte[]> ReadRequestBodyAsync(
        Stream body, long expectedBytes, CancellationToken cancellationToken)
    {
        // Resumable session chunks are bounded by the negotiated chunk size, so the body is buffered whole.
        if (expectedBytes > int.MaxValue) throw new InvalidOperationException("Chunk is too large to buffer.");
        // The check above keeps the int cast from wrapping; for example, a length of 3 GiB would
        // otherwise turn negative.
        return await ExactLengthRequestBodyReader.ReadAsync(body, (int)expectedBytes, cancellationToken);
    }

    /// <summary>
    /// Best-effort delete: a missing file is a no-op and any error is swallowed.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Streams the blob through SHA-256 and returns the 32-byte digest as 64 uppercase hexadecimal
    /// characters.
    /// </summary>
    internal static async Task<string> ReadSha256Async(
        IBlobStorage storage, string blobName, CancellationToken cancellationToken)
    {
        await using var stream = await storage.OpenReadAsync(blobName, cancellationToken);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(digest);
    }

    /// <summary>
    /// The last chunk is the remainder; for SizeBytes 10 and ChunkSizeBytes 4, index 0 gives 4 and
    /// index 2 gives min(4, 10 - 8) = 2.
    /// </summary>
    internal static long GetChunkLength(UploadSessionRecord session, int chunkIndex)
    {
        var offset = session.ChunkSizeBytes * chunkIndex;
        return Math.Min(session.ChunkSizeBytes, session.SizeBytes - offset);
    }

    /// <summary>
    /// Builds an anonymous status object in which missingChunks lists every index from 0 to
    /// TotalChunks - 1 with no chunk record, e.g. 4 chunks with records for 0 and 2 give [1, 3],
    /// and the state name is lowercased.
    /// </summary>
    internal static object BuildUploadSessionStatus(UploadSessionRecord session, IReadOnlyCollection<UploadSessionChunkRecord> chunks) =>
        new
        {
            sessionId = session.SessionId, operationId = session.OperationId, relativePath = session.RelativePath,
            originalFileName = session.OriginalFileName, contentHash = session.ContentHash, sizeBytes = session.SizeBytes,
            chunkSizeBytes = session.ChunkSizeBytes, totalChunks = session.TotalChunks, receivedChunks = chunks.Count,
            missingChunks = Enumerable.Range(0, session.TotalChunks).Except(chunks.Select(x => x.ChunkIndex)).ToArray(), state = session.State.ToString().ToLowerInvariant(),
            fileRecordId = session.FileRecordId, createdAt = session.CreatedAtUtc, updatedAt = session.UpdatedAtUtc,
            transferType = session.TransferType, baseBlobHash = session.BaseBlobHash, fullSizeBytes = session.FullSizeBytes
        };
}
