/*
 * Completes a server-side upload session for a queued entry and turns the server's answer into a
 * record, a null, or a typed exception. The declared base version is resolved first. The
 * completion request then carries the entry's content, wire and observation fields, and dispatch
 * authority is rechecked after every await. Rejections are classified in a fixed order: already
 * committed, recorded conflict, already on server, rate limited, delta base gone, session not
 * open, integrity failure, then a generic deferral. A successful body is deserialized and tagged
 * with the local operation id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    private static async Task<ServerFileRecord?> PrepareRestagedUploadAsync(HttpClient httpClient, string serverUrl, string sessionId, DurableUploadQueueStore uploadQueue, DurableUploadQueueEntry entry, UploadConflictRecoveryScope sessionScope, string sourcePath, LocalMutationAuthorizationObservation? expectedAuthorization, CancellationToken cancellationToken, LocalStateStore? stateStore = null, int retryCount = 3, TimeSpan retryBaseDelay = default)
    {
        // An authorization observed by the caller is reused, so every later check compares against
        // the same observation; a fresh one is taken here only when none is given.
        var authorization = expectedAuthorization ?? AgentReaderMode.ObserveMutationAuthorization();
        EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);
        // Resolved once, outside the retry loop, so every retried POST declares the same base
        // version, sent both positionally and as DeclaredBaseVersion.
        var declaredBaseVersion = UploadOperationConflictRecovery.ResolveRestageBaseVersion(httpClient, serverUrl, uploadQueue, entry, ResolveKnownFileVersion(stateStore, entry.RelativePath));

        using HttpResponseMessage response = await RetryTransferAsync(
            ct => httpClient.PostAsJsonAsync(
                $"{serverUrl}/api/sync/upload/{sessionId}/complete",
                new UploadSessionCompleteRequest(
                    entry.OperationId,
                    entry.ContentHash,
                    entry.SizeBytes,
                    SyncProtocol.UploadChunkSizeDefaultBytes,
                    declaredBaseVersion,
                    entry.ClientModifiedAtUtc,
                    entry.FramingVersion,
                    entry.WireContentHash,
                    entry.WireSizeBytes,
                    EncryptionFolderId: entry.EncryptionFolderId,
                    LocalMutationGeneration: entry.LocalMutationGeneration,
                    ExactMutationId: entry.ExactMutationId,
                    ObservedContentHash: entry.ObservedContentHash,
                    ObservedSizeBytes: entry.ObservedSizeBytes,
                    ObservedWriteBoundaryMarker: entry.ObservedWriteBoundaryMarker,
                    DeclaredBaseVersion: declaredBaseVersion,
                    DetectingDeviceId: UploadOperationConflictRecovery.DetectingDeviceId(uploadQueue.DeviceId)),
                ct),
            retryCount,
            retryBaseDelay,
            cancellationToken);

        // Authority is checked again after each awaited step, so the queue and pending chunk are
        // changed only while the observation taken at entry still holds.
        EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);
            // Checked first: a non-success status whose body shows the commit went through counts
            // as done. The queue entry is removed and the pending chunk cleared before any
            // conflict or retry handling.
            if (IsUploadCompletionCommitted(response.StatusCode, responseBody))
            {
                RemoveCompletedUploadEntry(uploadQueue, entry, sourcePath);
                ClearPendingUploadChunk(entry, false);
                return null;
            }

            // Once TryRecordUploadConflict accepts the rejection, nothing else happens here and
            // null is returned.
            if (TryRecordUploadConflict(response.StatusCode, responseBody, uploadQueue, entry, null, serverUrl, entry.SizeBytes, "upload-session-complete"))
            {
                return null;
            }

            if (IsUploadAlreadyOnServer(response.StatusCode, responseBody, entry.RelativePath, entry.SizeBytes))
            {
                // Unlike the committed case, the queue entry is not removed; only the pending
                // chunk is cleared, with true rather than false.
                ClearPendingUploadChunk(entry, true);
                return null;
            }

            // This wait does not return, so the rejection is still logged and classified
            // afterwards. A 429 with no matching reason waits its Retry-After (30 is passed as the
            // fallback), then a further 15 seconds, then returns null.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                int retryAfterSeconds = GetRetryAfterSeconds(responseBody, 30);
                Console.WriteLine($"[sync][BACKPRESSURE] Upload session complete retry delayed for {retryAfterSeconds}s path={LogValue.Escape(entry.RelativePath)}");
                await Task.Delay(TimeSpan.FromSeconds(retryAfterSeconds), cancellationToken);
            }

            LogUploadRejection(response.StatusCode, responseBody, entry.RelativePath);

            // The server no longer holds the delta base for this upload; the caller re-sends the full file.
            string? rejectionReason = DeriveRejectionReason(responseBody);
            // Checked before the session rule, so these two reasons throw
            // DeltaBaseUnavailableException even if the same response would also count as a
            // session-not-open rejection.
            if (rejectionReason is "delta_base_not_found" or "delta_reconstruction_failed")
            {
                Console.WriteLine($"[sync][DELTA][RECOVER] Stale delta base for upload operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} session={sessionId}; re-sending the full file.");
                throw new DeltaBaseUnavailableException(entry.RelativePath, (int)response.StatusCode, rejectionReason);
            }

            // A session that is no longer open must not be recorded as a rejected completion.
            // The caller snapshots a fresh session and retries the preserved, unchanged queued entry.
            if (UploadSessionGuard.IsSessionNotOpenRejection(response.StatusCode, DeriveRejectionReason(responseBody)))
            {
                // The server's "state" property, or "not_open" when it is absent, is carried in
                // the exception.
                throw new UploadSessionUnusableException(
                    entry.RelativePath,
                    sessionId,
                    GetJsonStringProperty(responseBody, "state") ?? "not_open");
            }

            // Integrity failures are also recoverable from the durable entry. A 409 is intentionally not treated
            // as a file conflict when the reason says the completed chunk bytes did not reconstruct.
            if (response.StatusCode == HttpStatusCode.Conflict && DeriveRejectionReason(responseBody) is "upload_chunk_integrity" or "size_mismatch" or "content_hash_mismatch")
            {
                // The is-pattern applies only to the derived reason. So this fires for a 409 with
                // any of the three integrity reasons, while a 409 with any other reason falls to
                // the generic deferral below.
                Telemetry.CaptureNotice("Upload session integrity was rejected; retrying the preserved entry with a fresh session.", "sync-upload", "upload-session-integrity-recovery");
                throw new UploadSessionUnusableException(entry.RelativePath, sessionId, "integrity_rejected");
            }

            // Any other rejection defers this entry to the next cycle instead of throwing; server errors
            // are reported grouped by status.
            int serverErrorStatus = (int)response.StatusCode;
            // Only 5xx statuses raise a telemetry notice, keyed per code such as
            // sync-upload-complete-503; a 4xx that reaches this point is only written to the
            // console.
            if (serverErrorStatus >= 500)
            {
                Telemetry.CaptureNotice($"[sync] Upload session complete returned server status {serverErrorStatus}; will retry. body={responseBody}", "sync-upload-complete-server-error", $"sync-upload-complete-{serverErrorStatus}");
            }
            Console.WriteLine($"[sync][BACKPRESSURE] Upload session complete deferred operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} session={sessionId} (server status {serverErrorStatus}); retrying next cycle.");
            // The fixed 15-second pause spaces out attempts before null is returned; a cancelled
            // token ends the wait with an exception instead.
            await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
            return null;
        }

        await using Stream responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Property names match case-insensitively. A literal JSON null body yields null, which
        // skips the progress cleanup and is returned as null.
        ServerFileRecord? committedRecord = await JsonSerializer.DeserializeAsync<ServerFileRecord>(responseStream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken);
        EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);
        if (committedRecord is not null)
        {
            // Progress for this path and content hash is dropped only after the server returned a
            // committed record.
            UploadProgressReporter.Forget(UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash));
        }

        // The relay record becomes a keyed content identity tagged with the queue entry's
        // OperationId, so it carries which local upload produced it.
        return committedRecord is not null
            ? KeyedContentIdentity.FromRelay(committedRecord) with { LocalUploadOperationId = entry.OperationId }
            : null;
    }
}
