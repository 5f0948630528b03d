/*
 * Uploads one queued local file entry to the sync server. It either hands the entry to the
 * chunked/session uploader or sends it as a single POST, encrypting the body first when the folder
 * policy supplies a key. Before any network work it checks, in order, the authentication
 * generation, conflict-snapshot recovery, rename deferral, tombstone supersession and whether the
 * object file still exists. Three disposable resources (the plaintext snapshot, the wire snapshots
 * and the encrypted artifacts) are nested in try/finally blocks so they are released on every
 * return or throw. A non-null result comes from the chunked path, a holding-head winner, a restage
 * or a parsed success body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Returns null when an attempt ends without a record to commit, including a stale generation,
    /// a deferral or a held upload. Retryable transport failures, server-busy and internal-error
    /// responses and unreadable conflict heads propagate as exceptions, so the caller can schedule
    /// another pass.
    /// </summary>
    static async Task<ServerFileRecord?> UploadFileToServerAsync(
        string serverUrl,
        HttpClient httpClient,
        PersistentUploadQueue uploadQueue,
        ChildSyncStateStore stateStore,
        LocalFileEntry entry,
        string sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        bool allowVersionConflictReconcile = false,
        bool allowVersionConflictRecovery = false,
        string? rootFolder = null,
        ConflictRecoveryAuthorization? conflictRecoveryAuthorization = null,
        ConflictRecoveryScope? conflictRecoveryScope = null,
        Action? onRenameDeferred = null)
    {
        // Re-evaluated after each await, because the authenticated generation can change while a
        // request is in flight. Once it is stale, the method returns null instead of applying
        // results or mutating the queue further.
        bool IsCurrentGeneration() => IsAuthenticatedOperationGeneration(cancellationToken);

        // Read once per call; the same folder id drives the e2e upload decision, the hold
        // bookkeeping and the keyed content identity sent to the relay.
        var uploadFolderId = ReadEnvironmentString("VELLATOR_FOLDER_ID");
        // Cancellation throws, while a stale generation returns null quietly; the two checks are
        // kept separate for that reason.
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsCurrentGeneration())
        {
            return null;
        }

        // An embedded conflict snapshot is tested against the server head
        // before anything is uploaded.
        if (rootFolder is not null && TryRecoverConflictSnapshot(rootFolder, entry.RelativePath, stateStore,
                uploadQueue, DateTime.UtcNow, IsCurrentGeneration))
        {
            // Recovery ran with the generation predicate but may have finished after a switch, so
            // the queue is not touched unless the generation is still current.
            if (!IsCurrentGeneration())
            {
                return null;
            }

            // The snapshot was reconciled against the server head, so the queued upload and its
            // conflict candidate are both dropped and nothing is sent.
            DiscardQueuedUpload(entry, removeConflictCandidate: true);
            return null;
        }

        // The comparison with false means a missing RenameIntents or a true result lets the upload
        // proceed; only an explicit refusal defers it, and the callback tells the caller to
        // reschedule.
        RenameIntents? renameIntents = uploadQueue.RenameIntents;
        if (renameIntents?.CanPublish(entry.RelativePath) == false)
        {
            onRenameDeferred?.Invoke();
            return null;
        }

        // A tombstone that supersedes this content means the file was deleted later, so the upload
        // is replaced by the deletion and never sent.
        if (TrySupersedeUploadWithTombstone(uploadQueue, entry, sourcePath, FindSupersedingTombstone(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
        {
            return null;
        }

        // A candidate whose planted upload body is gone has nothing to publish.
        if (!File.Exists(entry.ObjectPath))
        {
            return null;
        }

        // Supplies the stream the body is read from. A null snapshot ends the attempt, and the
        // outer finally still runs, using the null-conditional Dispose.
        PlaintextUploadSnapshot? plaintextSnapshot = CapturePlaintextUploadSnapshot(uploadQueue, entry, rootFolder, cancellationToken);
        try
        {
            if (plaintextSnapshot is null)
            {
                return null;
            }

            // Starts as the plaintext reader and is later swapped for the validated encrypted wire
            // snapshot when the upload is encrypted.
            Func<Stream> openUploadRead = plaintextSnapshot.OpenRead;
            ValidatedUploadSnapshotSet wireSnapshots = new ValidatedUploadSnapshotSet();
            try
            {
                // Defaults to 8 MiB (8 × 1024 × 1024 = 8,388,608 bytes), limited to the range 1 to
                // long.MaxValue. A 10 MiB entry goes through the chunked path; a 3 MiB entry
                // starts out on the single POST path.
                var chunkUploadThreshold = ReadEnvironmentInt64("VELLATOR_CHUNK_UPLOAD_THRESHOLD_BYTES", 8L * 1024 * 1024, 1, long.MaxValue);
                var uploadingAboveChunkThreshold = entry.SizeBytes >= chunkUploadThreshold;
                // Delta routing needs four things: a size below the chunk threshold, a size at or
                // above this floor (default 256 KiB), a delta flag of 1 (the default) and no
                // session id already on the entry. For example, a 1 MiB edit with the defaults
                // qualifies.
                var localDeltaMinBytes = ReadEnvironmentInt64("VELLATOR_DELTA_MIN_BYTES", 256L * 1024, 1, long.MaxValue);
                if (!uploadingAboveChunkThreshold
                    && entry.SizeBytes >= localDeltaMinBytes
                    && ReadEnvironmentInt64("VELLATOR_DELTA_ENABLED", 1, 0, 1) == 1
                    && string.IsNullOrWhiteSpace(entry.UploadSessionId))
                {
                    // A small modification of an already-synced file goes through the
                    // session upload so it can be sent as a delta.
                    var objectFolderId = ResolveObjectFolderId(entry.ObjectPath);
                    // A reroute happens only when an artifact for the previously synced version
                    // exists in the object folder, since a delta needs a base. Setting the flag
                    // reuses the chunked/session path for this small file.
                    if (objectFolderId is not null &&
                        File.Exists(ResolveExpectedEntryArtifactPath(objectFolderId, entry.RelativePath)))
                    {
                        uploadingAboveChunkThreshold = true;
                        Console.WriteLine($"[sync][DELTA] Routing small file to session upload for delta path={LogValue.Escape(entry.RelativePath)} ({FormatBytesForDisplay(entry.SizeBytes)} >= {FormatBytesForDisplay(localDeltaMinBytes)} delta floor)");
                    }
                }

                // This path is both the body source and the length reported as sizeBytes. It is
                // replaced by the encrypted artifact path when the upload is encrypted.
                var uploadObjectPath = entry.ObjectPath;
                var encryptedArtifacts = new EncryptedUploadArtifactSet();
                try
                {
                    EncryptedUploadArtifact? encryptedArtifact = null;
                    string? logicalContentHashHeader = null;
                    // ensureFolderKey asks the policy to obtain the folder key if it can. A Held
                    // decision means e2e applies but no key is available.
                    var uploadDecision = DecideUploadForEntry(entry.ObjectPath, uploadFolderId, ensureFolderKey: true);
                    // Returning without DiscardQueuedUpload leaves the entry queued for a later
                    // pass once a key is granted.
                    if (uploadDecision.Decision == EncryptionPolicy.UploadDecision.Held)
                    {
                        // e2e and the folder key is unavailable: never silently send
                        // plaintext. The entry remains queued and the user sees no error.
                        E2ePolicyState.NoteHeldUpload(uploadFolderId);
                        Console.WriteLine($"[sync][E2E][HOLD] Upload held until the folder key is available path={LogValue.Escape(entry.RelativePath)}");
                        // Gates the telemetry notice, so repeated holds for the same folder do not
                        // each report.
                        if (E2ePolicyState.ShouldReportHold(uploadFolderId))
                        {
                            Telemetry.CaptureNotice(
                                "Uploads are held for an e2e-enabled folder because this device holds no folder key. Nothing is published until a key-holding device grants one, and the user sees no error.",
                                "folder-key-grant",
                                "e2e-upload-held-no-folder-key");
                        }
                        return null;
                    }

                    // Waits for streaming coordination before any body is built. The generation is
                    // rechecked afterwards because the wait can outlast a session change.
                    await UploadBatchScheduler.EnsureStreamingCoordinationAsync(cancellationToken);
                    if (!IsCurrentGeneration())
                    {
                        return null;
                    }

                    // Encryption happens only when the policy returned a key and an artifact owner
                    // resolves for the object path.
                    if (uploadDecision.Key is { } uploadE2eKey)
                    {
                        var entryArtifactOwner = ResolveEntryArtifactOwner(entry.ObjectPath);
                        if (entryArtifactOwner is not null)
                        {
                            // Writes the ciphertext from the plaintext reader into an artifact
                            // owned by encryptedArtifacts, which deletes or releases it in its
                            // finally.
                            encryptedArtifact = encryptedArtifacts.Create(
                                entry.ObjectPath,
                                entryArtifactOwner,
                                uploadFolderId,
                                entry.ContentHash,
                                uploadE2eKey,
                                openUploadRead);
                            uploadObjectPath = encryptedArtifact.Path;
                            // The wire snapshot is validated against the artifact's own hash and
                            // length; if it cannot be created, nothing is sent.
                            var wireSnapshot = wireSnapshots.TryCreate(
                                entryArtifactOwner,
                                encryptedArtifact.Path,
                                encryptedArtifact.Identity.ContentHash,
                                encryptedArtifact.Identity.Length,
                                false,
                                cancellationToken);
                            if (wireSnapshot is null)
                            {
                                return null;
                            }

                            openUploadRead = wireSnapshot.OpenRead;
                            // The relay receives a keyed identity derived from the plaintext hash,
                            // key and folder instead of the bare hash. Its being non-null later
                            // selects the octet-stream content type.
                            logicalContentHashHeader = KeyedContentIdentity.ToRelay(entry.ContentHash, uploadE2eKey, uploadFolderId);

                            // An encrypted object never uses the chunked/session path.
                            uploadingAboveChunkThreshold = false;
                            Console.WriteLine($"[sync][E2E] Encrypting upload path={LogValue.Escape(entry.RelativePath)} (identity={(KeyedContentHash.IsKeyed(logicalContentHashHeader) ? "keyed" : "bare")})");
                        }
                    }

                    // The request ceiling combines the configured relay maximum with the target
                    // server address.
                    var addressCeiling = RelayUploadSizeGate.RequestCeiling(
                        ResolveRelayMaxUploadBytes(),
                        serverUrl);
                    // The gate measures the bytes actually sent: the encrypted length when
                    // encrypting, otherwise the plaintext size.
                    var uploadWireBytes = encryptedArtifact is null ? entry.SizeBytes : encryptedArtifact.Identity.Length;

                    // A size probe for this path skips the gate. Any other upload that does not
                    // fit is deferred instead of being sent and rejected by the relay.
                    if (!RelayUploadSizeRefusals.IsProbe(rootFolder, entry.RelativePath, entry.SizeBytes)
                        && !RelayUploadSizeGate.Fits(uploadWireBytes, encryptedArtifact is not null, uploadingAboveChunkThreshold, addressCeiling, entry.RelativePath))
                    {
                        DeferOversizedUpload(uploadQueue, entry, rootFolder, uploadWireBytes, addressCeiling);
                        return null;
                    }

                    if (uploadingAboveChunkThreshold)
                    {
                        try
                        {
                            // The chunked uploader manages its own sessions and retries. The two
                            // false arguments start it with version-conflict reconcile and
                            // recovery turned off.
                            var chunkedRecord = await UploadFileInChunksAsync(
                                serverUrl,
                                httpClient,
                                uploadQueue,
                                stateStore,
                                entry,
                                sourcePath,
                                retryCount,
                                retryBaseDelay,
                                cancellationToken,
                                false,
                                false,
                                rootFolder,
                                conflictRecoveryAuthorization,
                                conflictRecoveryScope);
                            // A record that arrives after a generation switch is dropped instead
                            // of committed.
                            return IsCurrentGeneration() ? chunkedRecord : null;
                        }
                        catch (UploadMutationAuthorizationChangedException)
                        {
                            // On this path an authorization change returns without discarding
                            // queued state, unlike the single-POST handler below.
                            return null;
                        }
                        catch (RenamePublicationDeferredException)
                        {
                            onRenameDeferred?.Invoke();
                            return null;
                        }
                        catch (UploadOperationIdentityConflictException)
                        {
                            // An operation-identity clash at session start is reconciled without
                            // considering terminal conflicts; the outcome is checked as a holding
                            // head, then restage, then defer.
                            var initConflict = await ReconcileOperationConflictAsync(
                                uploadQueue, serverUrl, httpClient, entry, scope: conflictRecoveryScope,
                                cancellationToken: cancellationToken, includeTerminalConflict: false,
                                isConsumptionAuthorized: IsCurrentGeneration);
                            if (!IsCurrentGeneration())
                            {
                                return null;
                            }

                            if (initConflict.HoldingHead is { } initHead)
                            {
                                // The server head already holds this content, so the head is
                                // returned as the winning record instead of uploading again.
                                return HoldingHeadWinnerResult(entry, initHead, "operation_conflict");
                            }

                            if (initConflict.IsRestageRequired)
                            {
                                return await RestageContentAfterRevivalAsync();
                            }

                            if (initConflict.MustDefer)
                            {
                                // The head could not be read: re-mint the base first when a
                                // session base record survived, then hold.
                                if (UploadOperationConflictRecovery.HasRestageBaseVersion(httpClient, serverUrl, uploadQueue, entry))
                                {
                                    UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl);
                                }

                                // Throwing signals the caller that the head is unreadable, so the
                                // entry is retried later instead of treated as done.
                                throw UploadOperationConflictRecovery.HeadUnreadable("session", conflictRecoveryScope);
                            }

                            // No outcome applied, so the operation is reminted and null is
                            // returned without a discard.
                            UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl);
                            return null;
                        }
                    }

                    var declaredBaseVersion = UploadOperationConflictRecovery.ResolveRestageBaseVersion(
                        httpClient,
                        serverUrl,
                        uploadQueue,
                        entry,
                        ReadSyncStateBaseToken(stateStore, entry.RelativePath));
                    // The length comes from the file actually posted, so an encrypted upload
                    // reports the ciphertext length as sizeBytes, not entry.SizeBytes.
                    var singleUploadLength = new FileInfo(uploadObjectPath).Length;
                    // Progress is keyed by path and content hash, and both the logical size and
                    // the wire length are given so display can use either.
                    var singleUploadProgress = new UploadProgressReporter(
                        UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash),
                        entry.RelativePath,
                        entry.SizeBytes,
                        singleUploadLength,
                        Console.WriteLine);
                    long singleUploadHighWater = 0;
                    HttpResponseMessage response;
                    try
                    {
                        // RetryAsync calls the lambda on each attempt, so every retry builds fresh
                        // progress content from the file. Optional query parameters are omitted
                        // when blank.
                        response = await RetryAsync<HttpResponseMessage>(
                            ct => httpClient.PostAsync(
                                $"{serverUrl}/files?relativePath={Uri.EscapeDataString(entry.RelativePath)}" +
                                (!string.IsNullOrWhiteSpace(entry.ParentRelativePath)
                                    ? $"&parentRelativePath={Uri.EscapeDataString(entry.ParentRelativePath)}"
                                    : "") +
                                $"&logicalRelativePath={Uri.EscapeDataString(entry.LogicalOperationRelativePath)}" +
                                $"&contentHash={Uri.EscapeDataString(entry.ContentHash)}" +
                                $"&sizeBytes={singleUploadLength}" +
                                (!string.IsNullOrWhiteSpace(entry.OperationId)
                                    ? $"&operationId={Uri.EscapeDataString(entry.OperationId)}"
                                    : ""),
                                CreateProgressContent(uploadObjectPath, singleUploadProgress, contentType: logicalContentHashHeader is null ? null : "application/octet-stream", cancellationToken: ct),
                                ct),
                            retryCount, retryBaseDelay, cancellationToken);
                    }
                    catch (UploadMutationAuthorizationChangedException)
                    {
                        // Authorization changed during the request: local queued state is
                        // discarded but the conflict candidate kept, and no record is produced.
                        DiscardQueuedUpload(entry, removeConflictCandidate: false);
                        return null;
                    }
                    catch (RenamePublicationDeferredException)
                    {
                        onRenameDeferred?.Invoke();
                        return null;
                    }
                    catch (UploadSourceMissingException)
                    {
                        // The upload source vanished mid-send; nothing is discarded, so queue
                        // handling stays with the caller.
                        return null;
                    }
                    catch (Exception error) when (error is HttpRequestException or IOException ||
                        (error is OperationCanceledException && !cancellationToken.IsCancellationRequested))
                    {
                        DiscardQueuedUpload(entry, removeConflictCandidate: false);
                        throw;
                    }

                    // The using block disposes the response on every exit; the explicit Dispose
                    // calls before some returns and throws repeat that harmlessly.
                    using (response)
                    {
                        if (!IsCurrentGeneration())
                        {
                            return null;
                        }

                        // Only on failure, the tombstone lookup is repeated, because a deletion
                        // may have landed while the request was in flight.
                        if (!response.IsSuccessStatusCode &&
                            TrySupersedeUploadWithTombstone(uploadQueue, entry, sourcePath, FindSupersedingTombstone(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
                        {
                            response.Dispose();
                            return null;
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            // The success body is deserialized with case-insensitive property
                            // names into the server record.
                            await using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                            {
                                var parsedResponse = await JsonSerializer.DeserializeAsync<ServerFileRecord>(
                                    responseStream,
                                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                                    cancellationToken);
                                if (!IsCurrentGeneration())
                                {
                                    return null;
                                }

                                if (parsedResponse != null)
                                {
                                    // The progress entry is cleared only when a record was parsed,
                                    // so an empty body leaves it in place.
                                    UploadProgressReporter.Forget(UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash));
                                }

                                // The relay record is mapped back to local identity and stamped
                                // with the local operation id so the caller can match it to the
                                // queued operation.
                                var committedRecord = parsedResponse is null
                                    ? null
                                    : KeyedContentIdentity.FromRelay(parsedResponse) with
                                    {
                                        LocalUploadOperationId = entry.OperationId,
                                    };
                                return committedRecord;
                            }
                        }

                        // Read once as a string; the checks below run in a fixed order: crypto
                        // rejection, oversize manifest, 429, 503, 500, terminal conflict, version
                        // conflict, operation conflict, then the general rejection.
                        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                        if (!IsCurrentGeneration())
                        {
                            return null;
                        }

                        // The size check uses the wire length plus the single-upload envelope
                        // overhead, matching what the relay actually received.
                        if (ShouldResendPlaintextAfterCryptoRejection(
                            response.StatusCode,
                            responseBody,
                            uploadQueue,
                            entry,
                            rootFolder,
                            serverUrl,
                            singleUploadLength + UploadAttemptTransport.SingleUploadEnvelopeBytes(entry.RelativePath),
                            "upload"))
                        {
                            return null;
                        }

                        // An oversize rejection discards the entry together with its conflict
                        // candidate, so it can be retried as a manifest upload.
                        if (ShouldRetryOversizedUploadAsManifest(response.StatusCode, responseBody, entry.RelativePath, entry.SizeBytes))
                        {
                            DiscardQueuedUpload(entry, removeConflictCandidate: true);
                            return null;
                        }

                        // A 429 does not return. After the delay (30 s when no value is parsed),
                        // control falls through the later checks and usually ends at the general
                        // rejection or the logged failure.
                        if (response.StatusCode == HttpStatusCode.TooManyRequests)
                        {
                            // Admission refused: hold the file and back off.
                            var delaySeconds = ParseRetryAfterSeconds(responseBody, fallbackSeconds: 30);
                            Console.WriteLine($"[sync][BACKPRESSURE] Upload retry delayed for {delaySeconds}s path={LogValue.Escape(entry.RelativePath)}");
                            await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                        }

                        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            DiscardQueuedUpload(entry, removeConflictCandidate: false);
                            response.Dispose();
                            // Rethrown with the 503 status so the caller treats server_busy as
                            // retryable.
                            throw new HttpRequestException(
                                $"Upload deferred (server_busy) path={LogValue.Escape(entry.RelativePath)}: {responseBody}",
                                inner: null,
                                statusCode: HttpStatusCode.ServiceUnavailable);
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            DiscardQueuedUpload(entry, removeConflictCandidate: false);
                            response.Dispose();
                            // A 500 is likewise rethrown as retryable, after the queued state is
                            // discarded.
                            throw new HttpRequestException(
                                $"Upload failed (server internal_error, retryable) path={LogValue.Escape(entry.RelativePath)}: {responseBody}",
                                inner: null,
                                statusCode: HttpStatusCode.InternalServerError);
                        }

                        // A 409 naming operation_terminal means a prior operation settled at this
                        // path, so reconciliation includes terminal conflicts.
                        if (response.StatusCode == HttpStatusCode.Conflict &&
                            responseBody.Contains("operation_terminal", StringComparison.Ordinal))
                        {
                            // The prior operation settled at this path.
                            var operationTerminal = await ReconcileOperationConflictAsync(
                                uploadQueue, serverUrl, httpClient, entry, scope: conflictRecoveryScope, cancellationToken: cancellationToken,
                                includeTerminalConflict: true,
                                isConsumptionAuthorized: IsCurrentGeneration);
                            if (!IsCurrentGeneration())
                            {
                                return null;
                            }

                            if (operationTerminal.HoldingHead is { } terminalHead)
                            {
                                return HoldingHeadWinnerResult(entry, terminalHead, "operation_terminal");
                            }

                            if (operationTerminal.IsRestageRequired)
                            {
                                response.Dispose();
                                return await RestageContentAfterRevivalAsync();
                            }

                            if (operationTerminal.MustDefer)
                            {
                                if (UploadOperationConflictRecovery.HasRestageBaseVersion(httpClient, serverUrl, uploadQueue, entry))
                                {
                                    UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl);
                                }

                                DiscardQueuedUpload(entry, removeConflictCandidate: false);
                                throw UploadOperationConflictRecovery.HeadUnreadable("single", conflictRecoveryScope);
                            }

                            UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl);
                            DiscardQueuedUpload(entry, removeConflictCandidate: false);
                            return null;
                        }

                        // Reconciliation runs only when the conflicting head already holds this
                        // hash or the queue has identity evidence. If no outcome applies, or
                        // neither condition holds, the upload is held as a version conflict.
                        if (IsVersionConflict(response.StatusCode, responseBody))
                        {
                            if (UploadOperationConflictRecovery.VersionConflictHeadHolds(responseBody, entry.ContentHash)
                                || uploadQueue.ReadIdentityEvidence(entry, conflictRecoveryScope) != UploadOperationConflictRecovery.OperationIdentityEvidence.None)
                            {
                                var versionConflict = await ReconcileOperationConflictAsync(
                                    uploadQueue, serverUrl, httpClient, entry, scope: conflictRecoveryScope, cancellationToken: cancellationToken,
                                    includeTerminalConflict: true,
                                    isConsumptionAuthorized: IsCurrentGeneration);
                                if (!IsCurrentGeneration())
                                {
                                    return null;
                                }

                                if (versionConflict.HoldingHead is { } versionHead)
                                {
                                    return HoldingHeadWinnerResult(entry, versionHead, "version_conflict");
                                }

                                if (versionConflict.IsRestageRequired)
                                {
                                    response.Dispose();
                                    return await RestageContentAfterRevivalAsync();
                                }

                                if (versionConflict.MustDefer)
                                {
                                    if (UploadOperationConflictRecovery.HasRestageBaseVersion(httpClient, serverUrl, uploadQueue, entry))
                                    {
                                        UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl);
                                    }

                                    DiscardQueuedUpload(entry, removeConflictCandidate: false);
                                    response.Dispose();
                                    throw UploadOperationConflictRecovery.HeadUnreadable("single", conflictRecoveryScope);
                                }
                            }

                            HoldVersionConflictUpload(uploadQueue, entry, sourcePath);
                            DiscardQueuedUpload(entry, removeConflictCandidate: false);
                            return null;
                        }

                        // If reminting fails here, control falls through to the general rejection
                        // below.
                        if (UploadOperationConflictRecovery.IsOperationConflict(response.StatusCode, responseBody))
                        {
                            var reconciled = await ReconcileOperationConflictAsync(
                                uploadQueue,
                                serverUrl,
                                httpClient,
                                entry,
                                scope: conflictRecoveryScope,
                                includeTerminalConflict: false,
                                cancellationToken: cancellationToken,
                                isConsumptionAuthorized: IsCurrentGeneration);
                            if (!IsCurrentGeneration())
                            {
                                return null;
                            }

                            if (reconciled.HoldingHead is { } holdingHead)
                            {
                                return HoldingHeadWinnerResult(entry, holdingHead, "operation_conflict");
                            }

                            if (reconciled.IsRestageRequired)
                            {
                                response.Dispose();
                                return await RestageContentAfterRevivalAsync();
                            }

                            if (reconciled.MustDefer)
                            {
                                if (UploadOperationConflictRecovery.HasRestageBaseVersion(httpClient, serverUrl, uploadQueue, entry))
                                {
                                    UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl);
                                }

                                DiscardQueuedUpload(entry, removeConflictCandidate: false);
                                response.Dispose();
                                throw UploadOperationConflictRecovery.HeadUnreadable("single", conflictRecoveryScope);
                            }

                            if (UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl))
                            {
                                DiscardQueuedUpload(entry, removeConflictCandidate: false);
                                return null;
                            }
                        }

                        try
                        {
                            // Throws HttpRequestException for rejections it recognises; the queued
                            // state is discarded before rethrowing.
                            ThrowIfUploadRejected(response.StatusCode, responseBody, entry.RelativePath);
                        }
                        catch (HttpRequestException)
                        {
                            DiscardQueuedUpload(entry, removeConflictCandidate: false);
                            throw;
                        }

                        // Any other failure is logged with its status and body and discarded, and
                        // null is returned.
                        Console.WriteLine($"[sync] Upload failed operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} status={(int)response.StatusCode} body={responseBody}");
                        DiscardQueuedUpload(entry, removeConflictCandidate: false);
                        return null;
                    }
                }
                finally
                {
                    // The finally blocks unwind from the inside out: encrypted artifacts first,
                    // then wire snapshots, then the plaintext snapshot they were read from.
                    encryptedArtifacts.Dispose();
                }
            }
            finally
            {
                wireSnapshots.Dispose();
            }
        }
        finally
        {
            plaintextSnapshot?.Dispose();
        }
    }
}
