/*
 * Uploads one queued file to the relay through a resumable, chunked upload session, and handles
 * the relay's size and quota refusals. UploadFileAsync first turns the source into a validated
 * snapshot. It then either seals that snapshot for a keyed folder or builds a delta signature,
 * gets a session from CreateDeltaUploadSessionAsync or CreateUploadSessionAsync, sends the chunks
 * the server lacks (one at a time or across parallel workers) and then finalizes. Session problems
 * arrive as exceptions: the stale session is dropped, the operation id is reminted and the method
 * calls itself again with delta forced off or the recovery flag set. The refusal helpers sort 413
 * and quota answers and log throttled notices; they either dead-letter the entry or leave it
 * queued, and IsRefusedAtStaging applies the same relay limits before a file is opened.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;

internal partial class Program
{

/// <summary>
/// Returns the finalize result, or null when the entry is superseded, the source or a snapshot
/// fails validation, the session cannot be created, or a chunk worker aborts the cycle. Each catch
/// calls the method again at most once for its own cause: the delta catch passes forceFullUpload
/// true, which its own filter then excludes, and the unusable-session catch passes
/// sessionRecoveryAttempted true, which makes the next failure return null.
/// </summary>
internal static async Task<ServerFileRecord?> UploadFileAsync(string serverUrl, HttpClient httpClient, DurableUploadQueueStore uploadQueue, LocalStateStore stateStore, DurableUploadQueueEntry entry, string sourcePath, int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken, bool forceFullUpload, bool sessionRecoveryAttempted, string? rootFolder, LocalMutationAuthorizationObservation expectedAuthorization, UploadConflictRecoveryScope sessionScope)
{
    // The authorization observed at dispatch is checked before any file is read. The check repeats
    // after session creation and at the start of both recovery paths.
    EnsureDispatchAuthorityCurrent(expectedAuthorization, sessionScope, cancellationToken);
    // Supersession is checked here and again before session creation and before each finalize
    // call, so slow snapshot, sealing or delta work cannot finalize an entry the queue has
    // replaced.
    if (IsUploadSuperseded(uploadQueue, entry, sourcePath, BuildUploadIdempotencyPath(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
    {
        return null;
    }

    // Sealed plaintext snapshot: delta generation and the chunk upload read
    // the same bytes.
    using var plaintextSnapshot = ValidateUploadSource(uploadQueue, entry, rootFolder!, cancellationToken);
    // A null snapshot means validation failed; nothing has been created yet, so returning needs no
    // cleanup.
    if (plaintextSnapshot is null)
    {
        return null;
    }

    // Owns the sealed artifact of an encrypted folder's upload; disposed after the snapshots over it.
    using var encryptedArtifacts = new EncryptedUploadArtifactSet();
    // Holds the delta signature snapshot (or the sealed artifact's) minted for this upload.
    using var wireSnapshots = new ValidatedUploadSnapshotSet();

    // This stays null unless a delta signature is minted; it is read only when isDelta is true.
    ValidatedUploadSnapshot? deltaSnapshot = null;
    // Defaults to 4 MiB per chunk; 65536 bytes and 128 MiB are the lower and upper bounds handed
    // to ReadEnvLong.
    var uploadChunkSizeBytes = ReadEnvLong("VELLATOR_UPLOAD_CHUNK_SIZE_BYTES", 4L * 1024 * 1024, 65536L, 128L * 1024 * 1024);
    // forceFullUpload turns delta off whatever the environment says; the recursive retry after a
    // missing delta base relies on this.
    var deltaEnabled = !forceFullUpload && ReadEnvLong("VELLATOR_DELTA_ENABLED", 1L, 0L, 1L) == 1L;

    // A folder whose key this device holds (VELLATOR_FOLDER_KEY_PATH or .vellator/state/folder-key)
    // reaches the relay sealed: the session names and carries the sealed bytes, and no delta is
    // made (the stored signatures describe plaintext, the relay holds only sealed bodies).
    var wireSnapshot = plaintextSnapshot;
    (string ContentHash, long SizeBytes)? sealedWire = null;
    // This remains null for plaintext uploads; only sealed uploads pass a keyed identity to
    // finalize.
    string? logicalContentHash = null;
    var uploadFolderId = ReadEnvString("VELLATOR_FOLDER_ID");
    // When no root folder is given, the root is derived from the object path, so sealing can still
    // apply.
    var sealingRoot = rootFolder ?? RootFolderForObjectPath(entry.ObjectPath);
    // An empty id and "default-folder" never seal, matching the rule IsE2eScaledRoot uses at
    // staging.
    if (sealingRoot is not null && !string.IsNullOrWhiteSpace(uploadFolderId) && uploadFolderId != "default-folder"
        && FolderKeyHandoff.TryReadConfigured(sealingRoot) is { } folderKey)
    {
        // The artifact is built from a fresh authorized open of the plaintext snapshot, so the
        // sealed bytes come from the same content that was validated.
        var artifact = encryptedArtifacts.Create(entry.ObjectPath, sealingRoot, uploadFolderId, entry.ContentHash, folderKey,
            () => OpenAuthorizedUploadSnapshot(plaintextSnapshot, entry, rootFolder));
        // The sealed file is wrapped in its own validated snapshot, keyed to the artifact's hash
        // and length; if that fails, the upload stops.
        var sealedSnapshot = wireSnapshots.TryCreate(sealingRoot, artifact.Path, artifact.Identity.ContentHash, artifact.Identity.Length, isDelta: false, cancellationToken);
        if (sealedSnapshot is null)
        {
            return null;
        }
        // From here on, chunk reads and the session's declared identity use the sealed bytes, not
        // the plaintext.
        wireSnapshot = sealedSnapshot;
        // This pair is passed to session creation so the session declares the sealed hash and
        // size, and it also sets uploadFileSize for non-delta chunks.
        sealedWire = (artifact.Identity.ContentHash, artifact.Identity.Length);
        // The relay records the content's identity the agent declares, as a single upload's does.
        logicalContentHash = KeyedContentIdentity.ToRelay(entry.ContentHash, folderKey, uploadFolderId);
        deltaEnabled = false;
        Console.WriteLine($"[sync][E2E] Sealed upload path={LogValue.Escape(entry.RelativePath)} ({FormatBytes(artifact.Identity.Length)} sealed)");
    }
    // A non-null path means a temporary delta file exists on disk; the finally block deletes
    // whatever path is still held here.
    string? temporaryDeltaSignaturePath = null;
    var deltaSize = 0L;
    string? expectedDeltaHash = null;
    _ = entry;

    // Try to generate a delta from the server's previous shadow copy.
    if (deltaEnabled)
    {
        // With no signatures root there is nothing to diff against, so the upload stays full.
        var shadowPath = FindSignaturesRoot(entry.ObjectPath);
        if (shadowPath is not null)
        {
            var shadowDir = Path.GetDirectoryName(shadowPath);
            var deltaResult = TryComputeDelta(
                shadowPath,
                entry.RelativePath,
                entry.ObjectPath,
                shadowDir,
                entry.SizeBytes,
                () => OpenAuthorizedUploadSnapshot(plaintextSnapshot, entry, rootFolder),
                cancellationToken);

            if (deltaResult is not null)
            {
                // Once the path is set, the finally block owns deleting this file, but only for
                // exits inside the try block.
                temporaryDeltaSignaturePath = deltaResult.Value.Path;
                deltaSize = deltaResult.Value.Size;

                // Mint a sealed snapshot for the signature before the session
                // creation request begins.
                deltaSnapshot = wireSnapshots.TryCreate(
                    RootFolderForObjectPath(entry.ObjectPath),
                    temporaryDeltaSignaturePath,
                    deltaResult.Value.ContentHash,
                    deltaSize,
                    isDelta: true,
                    cancellationToken);
                // This return happens before the try block, so the finally block would not delete
                // the file; it is removed explicitly here.
                if (deltaSnapshot is null)
                {
                    TryDeleteDeltaArtifact(temporaryDeltaSignaturePath);
                    return null;
                }

                // The last synced hash names the base the server must hold to apply the delta.
                // Without it no delta session can be requested, so the signature file is dropped
                // and the upload goes full. The minted delta snapshot is still released with
                // wireSnapshots.
                expectedDeltaHash = ReadLastSyncedHash(shadowPath, entry.RelativePath);
                if (expectedDeltaHash is null)
                {
                    TryDeleteLocalFile(temporaryDeltaSignaturePath);
                    temporaryDeltaSignaturePath = null;
                }
            }
        }
    }

    // Everything from session creation to finalize runs inside this try block, so the delta file
    // is cleaned up and the two session-recovery catches apply to both serial and parallel chunk
    // failures.
    try
    {
        UploadSessionDto? session = null;

        // Checked again because signature and delta generation above may have taken long enough
        // for a newer entry to replace this one.
        if (IsUploadSuperseded(uploadQueue, entry, sourcePath, BuildUploadIdempotencyPath(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
        {
            return null;
        }

        // Both values are needed: the file carries the delta and the hash names its base.
        if (temporaryDeltaSignaturePath is not null && expectedDeltaHash is not null)
        {
            session = await CreateDeltaUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, entry, uploadChunkSizeBytes, deltaSize, expectedDeltaHash, retryCount, retryBaseDelay, cancellationToken, expectedAuthorization);
            // Clearing the path afterwards makes isDelta false, so the full plaintext or sealed
            // snapshot is what gets chunked.
            if (session is null)
            {
                // Delta base missing or delta failed, clean up and fall back to full
                session = await CreateUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, entry, uploadChunkSizeBytes, retryCount, retryBaseDelay, cancellationToken, expectedAuthorization, sealedWire);
                TryDeleteLocalFile(temporaryDeltaSignaturePath);
                temporaryDeltaSignaturePath = null;
            }
        }
        else
        {
            session = await CreateUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, entry, uploadChunkSizeBytes, retryCount, retryBaseDelay, cancellationToken, expectedAuthorization, sealedWire);
        }

        // Creation failures and refusals are already logged or recorded inside the session
        // helpers.
        if (session is null)
        {
            return null;
        }

        EnsureDispatchAuthorityCurrent(expectedAuthorization, sessionScope, cancellationToken);

        // Persisting the session id lets a later run find this session by its status lookup and
        // resume it instead of starting over.
        if (string.IsNullOrWhiteSpace(entry.UploadSessionId) || !string.Equals(entry.UploadSessionId, session.SessionId, StringComparison.Ordinal))
        {
            uploadQueue.MarkUploadSession(entry.RelativePath, entry.ContentHash, session.SessionId);
        }

        // A session that reports completed already holds every chunk, so chunk upload is skipped
        // and it goes straight to finalize.
        if (string.Equals(session.State, "completed", StringComparison.OrdinalIgnoreCase))
        {
            return IsUploadSuperseded(uploadQueue, entry, sourcePath, BuildUploadIdempotencyPath(serverUrl, uploadQueue, entry, sourcePath, rootFolder))
                ? null
                : await FinalizeUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, stateStore, entry, sourcePath, session.SessionId, retryCount, retryBaseDelay, cancellationToken, expectedAuthorization, logicalContentHash);
        }

        // Delta is used only when a local delta file exists and the server answered with a delta
        // transfer; a delta request that comes back as a full session sends the whole wire
        // snapshot instead.
        var isDelta = temporaryDeltaSignaturePath is not null && string.Equals(session.TransferType, "delta", StringComparison.OrdinalIgnoreCase);
        // For example, a 50 MiB file with a 300 KiB delta sends 300 KiB; without delta, the sealed
        // size is used if the upload is sealed and the plaintext size otherwise.
        var uploadFileSize = isDelta ? deltaSize : sealedWire?.SizeBytes ?? entry.SizeBytes;

        // Chunk indexes the server already holds from a resumed session; a null list counts as
        // none received.
        var uploadedChunks = new HashSet<int>(session.UploadedChunkIndexes ?? Array.Empty<int>());

        // Parallel chunk upload setup.
        var parallelismCount = (int)ReadEnvLong("VELLATOR_PARALLEL_UPLOAD_STREAMS", 4L, 1L, 8L);
        // The threshold is read in megabytes and converted to bytes: the default 4 becomes
        // 4194304, and 0 lets any size go parallel.
        var parallelThreshold = ReadEnvLong("VELLATOR_PARALLEL_UPLOAD_MIN_SIZE_MB", 4L, 0L, 4096L) * 1024L * 1024;

        // Parallel upload needs more than one stream, more than one chunk and a payload at or
        // above the threshold.
        var useParallel = parallelismCount > 1
            && session.TotalChunks > 1
            && uploadFileSize >= parallelThreshold;

        // When isDelta is true, deltaSnapshot was minted, because the delta path is only kept once
        // minting succeeded.
        var uploadSnapshot = isDelta ? deltaSnapshot! : wireSnapshot;
        // Progress tracks both the logical file size and the wire size, which differ for delta and
        // sealed uploads.
        var uploadProgress = new UploadProgressReporter(
            UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash),
            entry.RelativePath,
            entry.SizeBytes,
            uploadFileSize,
            Console.WriteLine);

        // Captures the session values once so the serial and parallel paths send chunks the same
        // way and differ only in the token.
        async Task UploadChunkAtAsync(int chunkIndex, CancellationToken chunkToken)
        {
            await UploadChunkAsync(serverUrl, httpClient, uploadQueue, sessionScope, session.SessionId, uploadSnapshot, chunkIndex, session.TotalChunks, uploadFileSize, session.ChunkSizeBytes, retryCount, retryBaseDelay, uploadProgress, entry.RelativePath, chunkToken, expectedAuthorization);
        }

        // Pre-calculate list of chunks to send after the resumable session state is known.
        var chunksToSend = new List<int>();
        // Chunks the server already holds are counted into progress at their real length, so a
        // resumed upload reports from its true offset.
        for (var chunkIndex = 0; chunkIndex < session.TotalChunks; chunkIndex++)
        {
            if (uploadedChunks.Contains(chunkIndex))
            {
                // Count the chunk's real byte size: the final chunk may be shorter
                // than a full chunk.
                uploadProgress.AddWireBytes(GetChunkPayloadLength(uploadFileSize, session.ChunkSizeBytes, chunkIndex, session.TotalChunks));
            }
            else
            {
                chunksToSend.Add(chunkIndex);
            }
        }

        // With only one chunk left to send, the serial path is used even when parallel upload is
        // allowed.
        if (useParallel && chunksToSend.Count > 1)
        {
            Console.WriteLine($"[sync] Parallel upload: {LogValue.Escape(entry.RelativePath)} ({FormatBytes(uploadFileSize)}, {chunksToSend.Count} chunks) using {parallelismCount} streams");

            // Linking to the caller's token means that either an outside cancel or a sibling's
            // abort stops every worker.
            var uploadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // Workers pull from one shared queue, so each pending chunk is taken by exactly
                // one worker.
                var chunkQueue = new ConcurrentQueue<int>(chunksToSend);
                // The first worker to fail or abort cancels its siblings; the outcome
                // is decided after all workers have stopped.
                var abortCycle = false;
                Exception? propagate = null;
                var outcomeGate = new object();
                // There are never more workers than chunks: with 8 streams and 3 pending chunks, 3
                // workers start.
                var parallelism = Math.Min(parallelismCount, chunksToSend.Count);

                var tasks = new Task[parallelism];
                for (var taskIndex = 0; taskIndex < parallelism; taskIndex++)
                {
                    tasks[taskIndex] = Task.Run(async () =>
                    {
                        // A worker stops when the queue is empty or after its first abort or
                        // failure.
                        while (chunkQueue.TryDequeue(out var chunkIndex))
                        {
                            try
                            {
                                await UploadChunkAtAsync(chunkIndex, uploadCts.Token);
                            }
                            catch (OperationCanceledException) when (abortCycle)
                            {
                                // A sibling aborted the cycle; this chunk was
                                // sacrificed, not failed.
                                return;
                            }
                            catch (UploadChunkAbortCycleSignal)
                            {
                                // Setting the flag and cancelling under the lock means a sibling
                                // that sees the cancellation also sees abortCycle set, so its
                                // OperationCanceledException is treated as sacrificed.
                                lock (outcomeGate)
                                {
                                    abortCycle = true;
                                    uploadCts.Cancel();
                                }

                                return;
                            }
                            catch (Exception exception)
                            {
                                lock (outcomeGate)
                                {
                                    // Only the first failure is kept; later ones, often
                                    // cancellations caused by that first cancel, are dropped.
                                    propagate ??= exception;
                                    abortCycle = true;
                                    uploadCts.Cancel();
                                }

                                return;
                            }
                        }
                    });
                }

                // Workers record failures instead of throwing them, so the result is decided here
                // once every worker has stopped.
                await Task.WhenAll(tasks);

                if (propagate is not null)
                {
                    // This rethrows with the original stack trace, so a delta-base or
                    // unusable-session exception raised inside a worker still reaches the recovery
                    // catches below.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(propagate).Throw();
                }

                // An abort signal with no exception ends this attempt without finalizing; chunks
                // already sent stay recorded in the session for a later resume.
                if (abortCycle)
                {
                    return null;
                }

                // This covers an outside cancel that arrived after the workers had already drained
                // the queue.
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally
            {
                uploadCts?.Dispose();
            }
        }
        else
        {
            // Chunks go one at a time on the caller's token; an abort signal returns null, and any
            // other exception goes to the catches below.
            foreach (var chunkIndex in chunksToSend)
            {
                try
                {
                    await UploadChunkAtAsync(chunkIndex, cancellationToken);
                }
                catch (UploadChunkAbortCycleSignal)
                {
                    return null;
                }
            }
        }

        if (isDelta)
        {
            Console.WriteLine($"[sync][DELTA][UPLOAD] Uploaded delta for {LogValue.Escape(entry.RelativePath)}: {FormatBytes(deltaSize)} instead of {FormatBytes(entry.SizeBytes)}");
        }

        // A last supersession check before finalize, because the chunk transfer may have run a
        // long time.
        return IsUploadSuperseded(uploadQueue, entry, sourcePath, BuildUploadIdempotencyPath(serverUrl, uploadQueue, entry, sourcePath, rootFolder))
            ? null
            : await FinalizeUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, stateStore, entry, sourcePath, session.SessionId, retryCount, retryBaseDelay, cancellationToken, expectedAuthorization, logicalContentHash);
    }
    catch (DeltaBaseUnavailableException ex) when (!forceFullUpload)
    {
        // The filter means a full upload, including the retry made here, never re-enters this
        // catch.
        EnsureDispatchAuthorityCurrent(expectedAuthorization, sessionScope, cancellationToken);
        // The server no longer holds the basis the delta was generated against:
        // drop the stale session and re-upload the full file under a fresh
        // operation id.
        uploadQueue.ClearUploadSession(entry.RelativePath, entry.ContentHash);
        Telemetry.CaptureNotice(
            $"[sync][DELTA] Delta base missing server-side ({ex.Status}, HTTP {ex.StatusCode}); " +
            "re-uploading the full file.",
            kind: "sync-delta-base-missing",
            tags: new[] { "sync-delta-base-missing-" + ex.Status });
        // A fresh operation id keeps the server from matching the old session; a null result ends
        // the attempt without retrying.
        var remintedId = uploadQueue.RemintOperationId(entry.OperationId, entry.RelativePath, entry.ContentHash);
        if (remintedId is null)
        {
            return null;
        }
        // Clearing UploadSessionId makes the retry skip the status lookup and create a new
        // session.
        var freshEntry = entry with { UploadSessionId = null, OperationId = remintedId };
        // forceFullUpload true disables delta for the retry, so the missing base cannot be needed
        // again.
        return await UploadFileAsync(serverUrl, httpClient, uploadQueue, stateStore, freshEntry, sourcePath, retryCount, retryBaseDelay, cancellationToken, forceFullUpload: true, sessionRecoveryAttempted, rootFolder, expectedAuthorization, sessionScope);
    }
    catch (UploadSessionUnusableException ex)
    {
        // The server holds the session in an unusable state. Drop the stale
        // session and retry once under a fresh operation id, then defer to the
        // next cycle rather than loop.
        EnsureDispatchAuthorityCurrent(expectedAuthorization, sessionScope, cancellationToken);
        // The stale session is cleared even when the method then defers, so the next cycle does
        // not resume it.
        uploadQueue.ClearUploadSession(entry.RelativePath, entry.ContentHash);
        // The retry has already created a fresh session once, so the method stops here instead of
        // looping.
        if (sessionRecoveryAttempted)
        {
            Console.WriteLine($"[sync][RECOVER] Fresh upload session for {LogValue.Escape(entry.RelativePath)} came back '{ex.State}' too; deferring to the next cycle.");
            Telemetry.CaptureNotice(
                "[sync] Freshly created upload session was immediately '" + ex.State + "' server-side; upload deferred. " +
                "This should never happen — server-side session lifecycle bug.",
                kind: "sync-upload-session-unusable",
                tags: new[] { "sync-upload-session-unusable-fresh-session" });
            return null;
        }
        Console.WriteLine($"[sync][RECOVER] Upload session {ex.SessionId} for {LogValue.Escape(entry.RelativePath)} is '{ex.State}' server-side; restarting the upload under a fresh operation id.");
        Telemetry.CaptureNotice(
            "[sync] Upload session was '" + ex.State + "' server-side (relay TTL sweep after an interrupted upload); restarted under a fresh operation id.",
            kind: "sync-upload-session-unusable",
            tags: new[] { "sync-upload-session-unusable-" + ex.State });
        var remintedId = uploadQueue.RemintOperationId(entry.OperationId, entry.RelativePath, entry.ContentHash);
        if (remintedId is null)
        {
            return null;
        }
        // This entry copy carries the new operation id and no session id, as in the delta-base
        // recovery.
        var freshEntry = entry with { UploadSessionId = null, OperationId = remintedId };
        // Passing true here makes a second unusable session take the deferral branch above.
        return await UploadFileAsync(serverUrl, httpClient, uploadQueue, stateStore, freshEntry, sourcePath, retryCount, retryBaseDelay, cancellationToken, forceFullUpload, sessionRecoveryAttempted: true, rootFolder, expectedAuthorization, sessionScope);
    }
    finally
    {
        // This also runs after a recursive retry returns, so the outer call's delta file is kept
        // until then.
        if (temporaryDeltaSignaturePath is not null)
        {
            TryDeleteLocalFile(temporaryDeltaSignaturePath);
        }
    }
}

/// <summary>
/// Reuses the stored server session when its path, content hash and size match what this upload
/// declares, and POSTs a new session otherwise. It returns null for refusals and failed creates,
/// throws UploadSessionUnusableException when a matching or new session is in a state that cannot
/// be reused, and throws UploadOperationIdentityConflictException on an operation-identity
/// conflict.
/// </summary>
internal static async Task<UploadSessionDto?> CreateUploadSessionAsync(
    string serverUrl,
    HttpClient httpClient,
    DurableUploadQueueStore uploadQueue,
    UploadConflictRecoveryScope sessionScope,
    DurableUploadQueueEntry entry,
    long chunkSizeBytes,
    int retryCount,
    TimeSpan retryBaseDelay,
    CancellationToken cancellationToken,
    LocalMutationAuthorizationObservation? expectedAuthorization = null,
    (string ContentHash, long SizeBytes)? sealedWire = null)
{
    // Callers that pass no authorization are checked against a fresh observation taken now.
    var authorization = expectedAuthorization
        ?? AgentReaderMode.ObserveMutationAuthorization();
    EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);
    // A sealed upload's session names the sealed bytes the relay receives and stores.
    var (declaredHash, declaredSize) = sealedWire ?? (entry.ContentHash, entry.SizeBytes);

    UploadSessionDto? existingSession = null;
    // A non-success status response is ignored, and a new session is created instead.
    if (!string.IsNullOrWhiteSpace(entry.UploadSessionId))
    {
        using var statusResponse = await SendWithRetryAsync(
            ct => httpClient.GetAsync(serverUrl + "/upload-sessions/" + entry.UploadSessionId, ct),
            retryCount,
            retryBaseDelay,
            cancellationToken);
        if (statusResponse.IsSuccessStatusCode)
        {
            await using var statusStream = await statusResponse.Content.ReadAsStreamAsync(cancellationToken);
            // Case-insensitive property matching lets camelCase JSON fill the DTO.
            existingSession = await JsonSerializer.DeserializeAsync<UploadSessionDto>(statusStream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken);
        }
    }

    EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);

    // Path is compared ordinally, hash ignoring case and size exactly; any mismatch, such as a
    // file that changed since the session began, leads to a new session rather than an error.
    if (existingSession is not null
        && string.Equals(existingSession.RelativePath, entry.RelativePath, StringComparison.Ordinal)
        && string.Equals(existingSession.ContentHash, declaredHash, StringComparison.OrdinalIgnoreCase)
        && existingSession.SizeBytes == declaredSize)
    {
        // A matching session that cannot be reused is raised to UploadFileAsync, which drops it
        // and retries under a fresh operation id.
        if (!UploadSessionGuard.IsReusable(existingSession.State))
        {
            throw new UploadSessionUnusableException(entry.RelativePath, existingSession.SessionId, existingSession.State);
        }
        return existingSession;
    }

    // The request is built inside the retry lambda because an HttpRequestMessage cannot be sent
    // twice; each attempt gets its own message, which is disposed in the finally block.
    using var createResponse = await SendWithRetryAsync(async ct =>
    {
        var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/upload-sessions")
        {
            Content = JsonContent.Create(new CreateUploadSessionRequest(
                entry.OperationId,
                entry.RelativePath,
                Path.GetFileName(entry.RelativePath),
                declaredHash,
                declaredSize,
                chunkSizeBytes)),
        };
        try
        {
            return await SendCreateUploadSessionWithAttribution(
                uploadQueue,
                new UploadOperationAttempt<DurableUploadQueueEntry>(entry),
                sessionScope,
                request,
                () =>
                {
                    // Authority is rechecked right before each send attempt, including retries.
                    EnsureDispatchAuthorityCurrent(authorization, sessionScope, ct);
                    return httpClient.SendAsync(request, ct);
                },
                ct);
        }
        finally
        {
            request.Dispose();
        }
    }, retryCount, retryBaseDelay, cancellationToken);

    EnsureDispatchAuthorityCurrent(authorization, sessionScope, cancellationToken);

    // Failures are sorted in order: operation conflict, relay 413 verdict, quota or size refusal,
    // subscription block, and then a plain logged failure.
    if (!createResponse.IsSuccessStatusCode)
    {
        var createBody = await createResponse.Content.ReadAsStringAsync(cancellationToken);

        // Durable operation-identity conflict: retrying the same operation id can
        // never succeed.
        if (UploadOperationConflictRecovery.IsOperationConflict(createResponse.StatusCode, createBody))
        {
            // Retrying under the same operation id could never succeed, so this is raised instead
            // of returning null.
            throw new UploadOperationIdentityConflictException();
        }

        // The size sent is the declared size, which is the sealed size for sealed uploads; the
        // null root makes the handler derive one from the object path.
        if (HandleUploadLimitRefusal(createResponse.StatusCode, createBody, uploadQueue, entry, rootFolder: null, serverUrl, declaredSize, "upload-session-create"))
        {
            return null;
        }

        // Quota messages quote the plaintext size the user knows, not the wire size.
        if (HandleUploadQuotaRefusal(createResponse.StatusCode, createBody, entry.RelativePath, entry.SizeBytes))
        {
            return null;
        }

        MarkUploadSubscriptionBlockedIfApplicable(createResponse.StatusCode, createBody, entry.RelativePath);
        Console.WriteLine($"[sync] Upload session create failed operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} status={(int)createResponse.StatusCode} body={createBody}");
        return null;
    }

    await using var createStream = await createResponse.Content.ReadAsStreamAsync(cancellationToken);
    // A body that deserializes to null is returned as null.
    var session = await JsonSerializer.DeserializeAsync<UploadSessionDto>(createStream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken);
    // A fresh session that comes back unusable is treated like an unusable resume.
    if (session is not null && !UploadSessionGuard.IsReusable(session.State))
    {
        // UploadFileAsync catches this and recovers the same way it does for an unusable resumed
        // session.
        throw new UploadSessionUnusableException(entry.RelativePath, session.SessionId, session.State);
    }
    return session;
}

/// <summary>
/// The exact payload byte length of chunk <paramref name="chunkIndex"/>: chunkSizeBytes
/// for every chunk except the last, whose length is the file size modulo the chunk
/// size — or a full chunk when the size divides evenly.
/// </summary>
internal static long GetChunkPayloadLength(long sizeBytes, long chunkSizeBytes, int chunkIndex, int totalChunks)
{
    // With a 10 MiB file and 4 MiB chunks (3 chunks), indexes 0 and 1 return 4 MiB and index 2
    // returns 10 mod 4 = 2 MiB; an 8 MiB file in 2 chunks gets a full 4 MiB last chunk.
    if (chunkIndex < totalChunks - 1)
    {
        return chunkSizeBytes;
    }

    var last = sizeBytes % chunkSizeBytes;
    return last != 0L ? last : chunkSizeBytes;
}

/// <summary>
/// Returns true when the response is an account-quota refusal or a size-limit refusal, telling the
/// caller to stop without retrying now; returns false for anything else.
/// </summary>
internal static bool HandleUploadQuotaRefusal(
    HttpStatusCode statusCode,
    string body,
    string relativePath,
    long fileSizeBytes)
{
    if (UploadQuotaState.TryMarkQuotaBlocked(statusCode, body, out var quotaFailure))
    {
        // Free space is clamped at zero. With 10 GiB of quota and 9.5 GiB staged, room is 0.5 GiB
        // and the cause is file_too_big; with 10 GiB staged, room is 0 and the cause is
        // buffer_full.
        var room = Math.Max(0L, quotaFailure.RelayQuotaBytes - quotaFailure.StagedBytes);
        var cause = room > 0 ? "file_too_big" : "buffer_full";
        var refusalLine = cause == "file_too_big"
            ? $"this file ({FormatBytes(fileSizeBytes)}) is larger than the space left in your account's relay allowance ({FormatBytes(room)} free of {FormatBytes(quotaFailure.RelayQuotaBytes)})"
            : $"your account's relay allowance is full ({FormatBytes(quotaFailure.StagedBytes)} of {FormatBytes(quotaFailure.RelayQuotaBytes)} used)";
        // Announcements are limited by a five-minute window, but the method returns true even when
        // nothing is printed.
        if (UploadQuotaState.ShouldAnnounceRefusal(TimeSpan.FromMinutes(5)))
        {
            Console.WriteLine($"[sync][UPLOAD_LIMIT] cause={cause} File not uploaded: {refusalLine}. path={LogValue.Escape(relativePath)} fileSize={FormatBytes(fileSizeBytes)} buffer={FormatBytes(quotaFailure.RelayQuotaBytes)} used={FormatBytes(quotaFailure.StagedBytes)} available={FormatBytes(room)} missing={FormatBytes(quotaFailure.MissingBytes)}");
            Console.WriteLine("[sync][ACTION][UPGRADE] Need more relay buffer for this file. Upgrade: " + GetUpgradeUrl());
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                cause == "file_too_big"
                    ? $"Upload refused: a file ({FormatBytes(fileSizeBytes)}) is larger than the space left in the account's relay allowance ({FormatBytes(room)} free of {FormatBytes(quotaFailure.RelayQuotaBytes)}). It stays queued until the allowance frees up or the account upgrades."
                    : $"Upload refused: account is over its relay quota (used {FormatBytes(quotaFailure.StagedBytes)} of {FormatBytes(quotaFailure.RelayQuotaBytes)}). Files stay queued until the relay drains or the account upgrades.",
                kind: "agent-sync",
                tags: new[] { cause == "file_too_big" ? "agent-upload-file-too-big" : "agent-upload-quota-refused" });
        }

        return true;
    }

    // The server returns 413 for stream-size failures and 400 with a size-limit message for chunk-size failures.
    if (statusCode == HttpStatusCode.RequestEntityTooLarge
        || (statusCode == HttpStatusCode.BadRequest
            && body.Contains("configured limit", StringComparison.OrdinalIgnoreCase)))
    {
        if (UploadQuotaState.ShouldAnnounceRefusal(TimeSpan.FromMinutes(5)))
        {
            // Uses the limit parsed from the body when present, and generic wording otherwise.
            var configuredLimit = ParseDeclaredRelayUploadLimit(body);
            var limit = configuredLimit.HasValue ? FormatBytes(configuredLimit.Value) : "server configured limit";
            Console.WriteLine($"[sync][UPLOAD_LIMIT] cause=file_too_big File not uploaded: it exceeds the server upload limit. path={LogValue.Escape(relativePath)} fileSize={FormatBytes(fileSizeBytes)} limit={limit}");
            Console.WriteLine("[sync][ACTION][UPGRADE] Need a larger upload limit for this file. Upgrade: " + GetUpgradeUrl());
        }

        return true;
    }

    return false;
}

/// <summary>
/// Handles an upload HTTP 413. When the relay's size verdict is present, the
/// limit is learned and the entry is rejected against it. Any other 413 came
/// from a hop in front of the relay: it is logged, recorded as an unattributed
/// refusal and the entry stays queued. `route` names the request shape in
/// the log line and the notice.
/// </summary>
internal static bool HandleUploadLimitRefusal(
    HttpStatusCode statusCode,
    string body,
    DurableUploadQueueStore uploadQueue,
    DurableUploadQueueEntry entry,
    string? rootFolder,
    string serverUrl,
    long requestBytes,
    string route)
{
    // Only HTTP 413 is handled here; everything else goes on to the caller's later checks.
    if (statusCode != HttpStatusCode.RequestEntityTooLarge)
    {
        return false;
    }

    // The relay's verdict counts only if the reported file size, or the request size when none is
    // reported, exceeds the limit. For example, a 100 MiB limit with no file size and a 150 MiB
    // request rejects the entry. A verdict within the limit falls through to the unattributed
    // path.
    if (RelayUploadSizeGate.TryReadRelaySizeRefusal(body, out var limitBytes, out var fileBytes)
        && (fileBytes ?? requestBytes) > limitBytes)
    {
        // The learned limit is stored before rejecting, so later staging checks can refuse this
        // size early.
        VellaTor.Core.Transfers.RelayTransferLimits.LearnFromRelayResponse(body, serverUrl);
        RejectAbsoluteUploadForRelayLimit(uploadQueue, entry, rootFolder, fileBytes ?? requestBytes, limitBytes);
        return true;
    }

    // Any other 413 keeps the entry queued, and the method still returns true so the caller stops
    // this attempt.
    Console.WriteLine($"[sync][UPLOAD-413] A server on the way refused this upload as too large without the relay's size reason; it stays queued and retries with backoff. route={route} path={LogValue.Escape(entry.RelativePath)} requestSize={requestBytes}");
    // When the gate reports the refusal as repeated, the file is recorded as an over-limit
    // candidate; otherwise a throttled notice is sent.
    if (RelayUploadSizeGate.RecordUnattributedRefusal(entry.RelativePath, entry.ContentHash, DateTimeOffset.UtcNow))
    {
        RecordOverRelayLimitCandidate(entry, rootFolder, requestBytes, route);
    }
    else if (UnattributedUploadRefusalNotices.ShouldReport(entry.RelativePath, DateTimeOffset.UtcNow))
    {
        Telemetry.CaptureNotice(
            $"An upload was refused with 413 by something other than the relay's size check (route {route}, {requestBytes} bytes); " +
            "it stays queued and retries with backoff.",
            kind: "agent-sync",
            tags: new[] { "sync-upload-413-unattributed" });
    }

    return true;
}

internal static long GetAgentMaxUploadBytes()
{
    // Defaults to 1 GiB, with 1 as the lower bound.
    return ReadEnvLong("VELLATOR_MAX_UPLOAD_BYTES", 1024L * 1024 * 1024, 1L, long.MaxValue);
}

/// <summary>
/// Staging admission gate: refuses a file the relay's upload limits can never
/// accept before it is opened or hashed. A file that fits after all clears its
/// recorded refusal; a file that does not is recorded as over the relay limit.
/// </summary>
internal static bool IsRefusedAtStaging(string filePath, string? rootFolder, long plaintextBytes, long maxUploadBytes, string serverUrl)
{
    // The request ceiling is computed once and shared by the fit test and the refusal record.
    var requestCeiling = RelayUploadSizeGate.RequestCeiling(maxUploadBytes, serverUrl);

    // The gate's own refusal ends the check before relative paths or wire sizes are worked out.
    if (RelayUploadSizeGate.IsRefusedAtStaging(filePath, plaintextBytes, maxUploadBytes, serverUrl))
    {
        return true;
    }

    // Sealed roots are passed to the fit test separately, because their wire size differs from the
    // plaintext size.
    var scaledRoot = IsE2eScaledRoot(rootFolder);
    // Defaults to 8 MiB; the fit test uses it to tell single-request uploads from chunked ones.
    var largeFileChunkThreshold = ReadEnvLong("VELLATOR_CHUNK_UPLOAD_THRESHOLD_BYTES", 8L * 1024 * 1024, 1L, long.MaxValue);

    // Falls back to the bare file name when the path cannot be made relative to the root.
    var relativePath = TryGetRelativePath(rootFolder, filePath, out var resolvedRelativePath)
        ? resolvedRelativePath
        : Path.GetFileName(filePath);

    // A probe is admitted without a fit test, so it can reach the relay and test the limit.
    if (RelayUploadSizeRefusals.IsProbe(rootFolder, relativePath, plaintextBytes))
    {
        return false;
    }

    if (RelayUploadSizeGate.FitsPlaintext(
        plaintextBytes,
        scaledRoot,
        largeFileChunkThreshold,
        requestCeiling,
        relativePath,
        out var plaintextWireBytes))
    {
        // A file that now fits clears any refusal recorded for it earlier.
        RelayUploadSizeRefusals.Clear(filePath);
        return false;
    }

    // The computed wire size is recorded with the ceiling it exceeded.
    HandleRelayUploadSizeOpen(filePath, relativePath, plaintextBytes, plaintextWireBytes, requestCeiling);
    return true;
}

/// <summary>
/// Uses the same folder-id rule as the sealing branch of UploadFileAsync and returns true only when
/// the policy decision is Encrypt.
/// </summary>
internal static bool IsE2eScaledRoot(string? rootFolder)
{
    var folderId = ReadEnvString("VELLATOR_FOLDER_ID");
    if (string.IsNullOrWhiteSpace(folderId) || string.Equals(folderId, "default-folder", StringComparison.Ordinal))
    {
        return false;
    }

    var folderKey = FolderKeyHandoff.TryReadConfigured(rootFolder);
    return E2ePolicyState.DecideUpload(
        ReadEnvBool("VELLATOR_E2E_ASSUME_POLICY", false),
        ReadEnvBool("VELLATOR_E2E_ENABLED", false),
        folderKey is not null) == EncryptionPolicy.UploadDecision.Encrypt;
}

internal static void RejectAbsoluteUploadForRelayLimit(
    DurableUploadQueueStore uploadQueue, DurableUploadQueueEntry entry, string? rootFolder, long wireBytes, long ceiling)
{
    // The entry leaves the pending queue and is dead-lettered before the refusal is recorded, so
    // it is not retried.
    uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
    DeadLetterUploadEntry(entry, true);
    var root = rootFolder ?? RootFolderForObjectPath(entry.ObjectPath);
    // The refusal can only be recorded when a root, and with it a local path, can be resolved.
    var localPath = root is null ? null : UploadQueueEntryLocalPath(entry, root);
    if (localPath is not null)
    {
        HandleRelayUploadSizeOpen(localPath, entry.RelativePath, entry.SizeBytes, wireBytes, ceiling);
    }
}

internal static void RecordOverRelayLimitCandidate(
    DurableUploadQueueEntry entry, string? rootFolder, long requestBytes, string route)
{
    var root = rootFolder ?? RootFolderForObjectPath(entry.ObjectPath);
    var localPath = root is null ? null : UploadQueueEntryLocalPath(entry, root);
    if (localPath is null)
    {
        return;
    }

    // Nothing more happens unless the note is newly recorded or the refusal table has overflowed.
    if (!RelayUploadSizeRefusals.Note(localPath, entry.SizeBytes, requestBytes, 0L, true, out var overflowed) && !overflowed)
    {
        return;
    }

    // Overflow gets its own summary notice instead of a per-file line.
    if (overflowed)
    {
        ReportOverRelayLimitOverflow();
        return;
    }

    Console.WriteLine($"[sync][UPLOAD-413] Repeated refusals of this file as too large by something other than the relay's size check. path={LogValue.Escape(entry.RelativePath)} fileSize={FormatBytes(entry.SizeBytes)} route={route}");
    // The prefixed key keeps this notice's throttle separate from the per-path key used for single
    // unattributed refusals.
    if (UnattributedUploadRefusalNotices.ShouldReport("\0card\0" + entry.RelativePath, DateTimeOffset.UtcNow))
    {
        Telemetry.CaptureNotice(
            $"A file is repeatedly refused with 413 by something other than the relay's size check (route {route}, {requestBytes} bytes); the card names it without a limit.",
            kind: "agent-sync",
            tags: new[] { "sync-upload-413-unattributed-card" });
    }
}

internal static void ReportOverRelayLimitOverflow()
{
    // A single fixed key throttles this notice, so many overflowing files still produce at most
    // one notice per throttle window.
    if (UnattributedUploadRefusalNotices.ShouldReport("\0over-relay-limit-overflow", DateTimeOffset.UtcNow))
    {
        Telemetry.CaptureNotice(
            "More synced files are over the relay's upload limit than the refusal table holds; the extra files are counted on the card but not listed.",
            kind: "agent-sync",
            tags: new[] { "sync-upload-over-relay-limit-overflow" });
    }
}
} // class Program
