/*
 * Decides whether a file under the sync root must be shared and, if so, stages it into the durable
 * upload queue and, unless enqueue-only, uploads it at once. Under a per-path lock it checks
 * reader-mode authorization, case aliases, temporary saves and size refusals. It then compares the
 * recorded state (size, write time, content sample and hash) with the file so unchanged content is
 * skipped without a full read wherever possible. Changed content is staged and hashed, offered to
 * the relay as a rename of a deleted path with the same hash, and otherwise queued. The
 * authorization captured on entry and the staged snapshot are re-checked after each await, so a
 * concurrent mutation or write aborts the call instead of queueing an intermediate version.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using VellaTor.Agent.Lan;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Hashes, stages and uploads a local file unless its recorded state shows
    /// the content unchanged.
    /// </summary>
    static async Task UploadFile(
        string filePath,
        HttpClient httpClient,
        string serverUrl,
        string rootFolder,
        PathLockRegistry pathLocks,
        CancellationToken cancellationToken,
        LocalStateStore stateStore,
        long maxUploadBytes,
        DurableUploadQueueStore uploadQueue,
        LocalStateScanSnapshot? scanStateSnapshot = null,
        bool forceRestage = false,
        int? fingerprintVerificationEpoch = null,
        FingerprintVerificationBudget? fingerprintVerificationBudget = null,
        Dictionary<string, string>? knownHashes = null,
        object? gate = null,
        bool enqueueOnly = false,
        int retryCount = 5,
        TimeSpan retryBaseDelay = default,
        string? objectsRoot = null,
        ScanDrainOwnership? scanDrainOwnership = null,
        Action? onStaged = null)
    {
        // filePath is later reassigned to the tracked case-alias spelling, so the path as given is
        // kept for the final check that the alias still resolves the same way.
        var originalPath = filePath;
        // The reader-mode authorization seen on entry; StillCurrent compares against it, so any
        // role or mutation change since entry makes every later checkpoint return without
        // enqueueing.
        var originalReaderMode = AgentReaderMode.ObserveMutationAuthorization();
        UploadConflictRecoveryScope? stabilityScope = null;
        bool StillCurrent()
        {
            return AgentReaderMode.StillCurrent(originalReaderMode);
        }

        // Returns before waiting on the lock when the path lies outside the root or authorization
        // has already changed.
        if (!StillCurrent() || !TryGetRelativePath(rootFolder, originalPath, out var originalRelativePath))
        {
            return;
        }

        // One stopwatch times the whole call, and each phase is a difference of its readings; e.g.
        // staging that starts at 120 ms and ends at 450 ms gives snapshotMs = 330.
        var lockPhase = Stopwatch.StartNew();
        long lockWaitMs = 0, snapshotMs = 0, hashMs = 0, inlineContentMs = 0;
        IDisposable? handle = null;
        try
        {
        // Acquired inside the try so the finally disposes the handle even when a later step throws
        // or is cancelled.
        handle = await pathLocks.AcquireAsync(filePath, cancellationToken);
        lockWaitMs = lockPhase.ElapsedMilliseconds;

        if (!StillCurrent() || !File.Exists(filePath))
        {
            // The file disappeared or became owned by a mutation while we
            // waited for the path lock. Reset its stability candidacy so a
            // later fresh write observes a new period, and never hash, stat,
            // or enqueue bytes that no longer belong to the observed reader.
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        // Alias resolution is skipped for a quarantined original path, so the quarantine checks
        // below still see the spelling the mutation was recorded under.
        if (!AgentReaderMode.IsMutationQuarantined(originalRelativePath))
        {
            filePath = LocalSavePathPolicy.ResolveTrackedCaseAlias(originalPath, rootFolder, stateStore);
        }

        if (LocalSavePathPolicy.IsNewMacSaveTemporary(filePath, rootFolder, stateStore))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        // Length and LastWriteTimeUtc from this one FileInfo feed both the pre-hash snapshot and
        // the cheap fingerprint comparison, so both judge the same stat.
        var fileInfo = new FileInfo(filePath);
        // No hash exists yet, so the hash field is empty; only the length is used before staging,
        // for the size refusal and the content sample.
        var preHashSnapshot = new FileSnapshot(
            fileInfo.Length,
            fileInfo.LastWriteTimeUtc,
            string.Empty,
            originalReaderMode.Epoch);

        // The alias is resolved again after the stat so the refusal check and the relative path
        // below use the current spelling.
        if (!AgentReaderMode.IsMutationQuarantined(originalRelativePath))
        {
            filePath = LocalSavePathPolicy.ResolveTrackedCaseAlias(originalPath, rootFolder, stateStore);
        }
        // Refuses by size and policy before any bytes are read.
        if (IsRefusedAtStaging(filePath, rootFolder, preHashSnapshot.Length, maxUploadBytes, serverUrl))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        if (!TryGetRelativePath(rootFolder, filePath, out var relativePath))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        // When the alias changed the spelling and the original spelling is quarantined, the file
        // is dropped without touching its stability candidacy.
        if (!string.Equals(originalRelativePath, relativePath, StringComparison.Ordinal) &&
            AgentReaderMode.IsMutationQuarantined(originalRelativePath))
        {
            return;
        }

        // A quarantined path is only shared when AgentReaderMode releases it for this hash;
        // reauthored is true when at least one synced entry lies under relativePath + "/", checked
        // with a page size of 1.
        var pendingMutation = AgentReaderMode.IsMutationQuarantined(relativePath);
        if (pendingMutation)
        {
            var currentHash = await ComputeFileHashAsync(filePath, cancellationToken);
            var reauthored = stateStore.ListSyncedByPrefixPage(relativePath + "/", "", 1).Count > 0;
            if (!StillCurrent() || !AgentReaderMode.ReleaseMutationIfReauthored(relativePath, currentHash, reauthored))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            Console.WriteLine($"[sync][ROLE] Local change re-authored with write access; sharing it now: {LogValue.Escape(relativePath)}");
        }

        // Resolved once more because the quarantine branch awaited hashing, and the checks that
        // follow must use the spelling current now.
        filePath = LocalSavePathPolicy.ResolveTrackedCaseAlias(originalPath, rootFolder, stateStore);
        if (!TryGetRelativePath(rootFolder, filePath, out relativePath) ||
            AgentReaderMode.IsMutationQuarantined(relativePath) ||
            LocalSavePathPolicy.HasHeldAcceptedCaseSource(filePath, rootFolder, stateStore, AgentReaderMode.IsMutationQuarantined))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        // An unresolved case alias is recorded with the rename intents and not uploaded, so the
        // rename can be settled first.
        if (LocalSavePathPolicy.HasUnresolvedTrackedCaseAlias(filePath, rootFolder, stateStore))
        {
            uploadQueue.RenameIntents?.ObservePath(relativePath);
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        if (RefuseIfRenameTransactionUnsupported(
            rootFolder,
            relativePath,
            stateStore,
            uploadQueue))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        var recorded = ScanLocalStateLookup.Resolve(relativePath, stateStore, scanStateSnapshot);
        // cheapMatch needs a recorded hash plus matching size and write ticks; forceRestage turns
        // off this and every other skip below.
        var cheapMatch = !forceRestage &&
            recorded?.LastSyncedHash is not null &&
            ScanFingerprint.CheapMatch(
                recorded.SizeBytes,
                recorded.LastWriteTicks,
                fileInfo.Length,
                fileInfo.LastWriteTimeUtc.Ticks);
        // In a verification epoch a due entry needs a content check; when the budget has no slot
        // left, the file is skipped for this pass rather than uploaded.
        var needsContentCheck = cheapMatch && fingerprintVerificationEpoch.HasValue
            && FingerprintVerificationPolicy.IsDue(recorded, fingerprintVerificationEpoch.Value);
        if (needsContentCheck && fingerprintVerificationBudget is not null
            && !fingerprintVerificationBudget.TryAcquire())
        {
            return;
        }

        // In an epoch, a cheap match that is not yet due is trusted on metadata alone, without
        // reading the file.
        if (cheapMatch && fingerprintVerificationEpoch.HasValue && !needsContentCheck)
        {
            RememberUnchangedContent(
                filePath,
                recorded!.LastSyncedHash!,
                knownHashes,
                gate);
            UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
            return;
        }

        // The sample is taken only on a cheap match; inside an epoch the async variant is used
        // with a two-second limit, otherwise the synchronous one.
        var needsSample = cheapMatch;
        var fingerprintSample = needsSample
            ? (fingerprintVerificationEpoch.HasValue
                ? await ScanFingerprint.TryComputeSampleAsync(
                    filePath,
                    preHashSnapshot.Length,
                    TimeSpan.FromSeconds(2),
                    cancellationToken)
                : ScanFingerprint.TryComputeSample(filePath, preHashSnapshot.Length))
            : null;
        // Size, ticks and sample all equal the record, so the content is treated as unchanged;
        // inside an epoch the entry is also marked verified for that epoch.
        if (needsSample &&
            ScanFingerprint.Unchanged(
                recorded!.SizeBytes,
                recorded.LastWriteTicks,
                recorded.ContentSample,
                fileInfo.Length,
                fileInfo.LastWriteTimeUtc.Ticks,
                fingerprintSample))
        {
            if (fingerprintVerificationEpoch.HasValue)
            {
                stateStore.MarkFingerprintVerified(relativePath, fingerprintVerificationEpoch.Value);
            }
            RememberUnchangedContent(filePath, recorded.LastSyncedHash!, knownHashes, gate);
            UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
            return;
        }

        // The folder id comes from the client's default X-Folder-Id header, or empty when absent;
        // the scope is handed to staging only when complete, otherwise the queue is passed
        // instead.
        var folderId = httpClient.DefaultRequestHeaders.TryGetValues("X-Folder-Id", out var folderIds)
            ? folderIds.FirstOrDefault() ?? string.Empty
            : string.Empty;
        stabilityScope = UploadOperationConflictRecovery.CaptureScope(serverUrl, folderId);

        var snapshotStartMs = lockPhase.ElapsedMilliseconds;
        // The third argument is false only for an enqueue-only call without forceRestage.
        var snapshot = await StageFileFromPinnedInputAsync(
            filePath,
            cancellationToken,
            !enqueueOnly || forceRestage,
            stabilityScope.IsComplete ? stabilityScope : uploadQueue,
            originalPath);
        snapshotMs = lockPhase.ElapsedMilliseconds - snapshotStartMs;
        // A null snapshot means staging gave up; the stability candidacy is kept.
        if (!StillCurrent() || snapshot is null)
        {
            return;
        }

        // Checked again with the staged length, since the file may have grown since the first
        // stat.
        if (IsRefusedAtStaging(
            filePath, rootFolder, snapshot.Length, maxUploadBytes, serverUrl))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        var hashStartMs = lockPhase.ElapsedMilliseconds;
        var fileHash = await ComputeFileHashAsync(filePath, cancellationToken);
        hashMs = lockPhase.ElapsedMilliseconds - hashStartMs;
        // A mismatch means the file changed while it was staged or hashed; nothing is queued, and
        // a later stable observation can retry.
        if (!SameHashSnapshot(filePath, snapshot))
        {
            Telemetry.CaptureNotice(
                "Upload source changed after hashing or staging; the intermediate version was not queued.",
                "agent-sync",
                new[] { "agent-upload-source-changed-during-staging" });
            return;
        }

        if (!StillCurrent())
        {
            return;
        }

        uploadQueue.RenameIntents?.ObservePath(relativePath);

        // An UndecodableBody record with a different hash blocks sharing, unless it is a case
        // rename of this file: the old spelling differs, no longer exists on disk, and its hash
        // equals the new spelling's last synced hash. In that case the record is cleared and
        // sharing goes on.
        var unrestorable = stateStore.GetUnrestorable(relativePath);
        if (unrestorable is not null
            && unrestorable.Reason == UnrestorableReason.UndecodableBody
            && !string.Equals(unrestorable.ContentHash, fileHash, StringComparison.OrdinalIgnoreCase))
        {
            var sameFileCaseChange =
                !string.Equals(unrestorable.RelativePath, relativePath, StringComparison.Ordinal)
                && !File.Exists(Path.Combine(
                    rootFolder,
                    unrestorable.RelativePath.Replace('/', Path.DirectorySeparatorChar)))
                && string.Equals(
                    unrestorable.ContentHash,
                    stateStore.Get(relativePath)?.LastSyncedHash,
                    StringComparison.OrdinalIgnoreCase);
            if (sameFileCaseChange)
            {
                stateStore.RemoveUnrestorable(unrestorable.RelativePath);
                Console.WriteLine(
                    $"[sync][CASE-RENAME] cleared the donor wait of the old spelling {LogValue.Escape(unrestorable.RelativePath)}; "
                    + $"sharing {LogValue.Escape(relativePath)}");
            }
            else
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }
        }

        // Reuses the sample taken earlier; otherwise one is computed from the staged length.
        var updateFingerprintSample = fingerprintSample ?? ScanFingerprint.TryComputeSample(filePath, snapshot!.Length);

        // Same size and write time but a different hash means a timestamp-preserving rewrite; it
        // is only reported here, and the upload proceeds below.
        if (cheapMatch && recorded!.LastSyncedHash is not null &&
            !string.Equals(recorded.LastSyncedHash, fileHash, StringComparison.OrdinalIgnoreCase))
        {
            Telemetry.CaptureNotice(
                "Local file content diverged from last-synced state while its size and modification time were unchanged " +
                "(a timestamp-preserving rewrite — backup restore, cp -p, rsync -t, touch -r). " +
                "Detected by content verification; re-uploading. " +
                $"path='{relativePath}' size={snapshot!.Length} " +
                $"hadSample={(recorded.ContentSample is not null).ToString().ToLowerInvariant()}",
                "agent-sync",
                new[] { "agent-ondisk-hash-diverged-from-state" });
        }

        // The hash equals the recorded one, so nothing is uploaded; the size, ticks, sample and
        // epoch are backfilled, and the hash is remembered only when the backfill succeeds.
        if (!forceRestage && recorded?.LastSyncedHash is not null &&
            string.Equals(recorded.LastSyncedHash, fileHash, StringComparison.OrdinalIgnoreCase))
        {
            if (stateStore.TryBackfillSyncedFingerprint(
                    relativePath,
                    recorded.Version,
                    fileHash,
                    snapshot!.Length,
                    snapshot.LastWriteTimeUtc.Ticks,
                    updateFingerprintSample,
                    fingerprintVerificationEpoch))
            {
                RememberUnchangedContent(filePath, fileHash, knownHashes, gate);
            }
            UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
            return;
        }

        // A remembered hash equal to this one means the content was already staged or synced in
        // this run; if it is still pending and the call is not enqueue-only, the drain is woken
        // instead of restaging.
        if (!forceRestage &&
            TryGetUnchangedContentHash(
                filePath,
                knownHashes,
                gate,
                out var knownHash) &&
            string.Equals(knownHash, fileHash, StringComparison.OrdinalIgnoreCase))
        {
            if (!enqueueOnly && uploadQueue.ContainsPending(relativePath, fileHash))
            {
                PendingUploadDrainWake.Current.Request(relativePath);
            }
            UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
            return;
        }

        // Looks for a deleted tracked path with the same hash and length as a rename source;
        // forceRestage skips the inference.
        string? renameSourceRelativePath = forceRestage
            ? null
            : ResolveDeletedRelativePathByHash(rootFolder, relativePath, fileHash, snapshot!.Length, stateStore);
        if (AutomaticSharedRemovalPolicy.AllowsRename && !string.IsNullOrWhiteSpace(renameSourceRelativePath))
        {
            if (!StillCurrent())
            {
                return;
            }

            var renameSourceEntry = stateStore.Get(renameSourceRelativePath);
            // A confirmed rename commits one version to both paths: the old path is stored with
            // null hash, size and ticks, the new one with the full fingerprint, and no upload
            // follows.
            var renameResponse = await SendWithRetryAsync(
                ct => httpClient.PostAsync(
                    serverUrl + "/rename",
                    JsonContent.Create(new
                    {
                        oldRelativePath = renameSourceRelativePath,
                        newRelativePath = relativePath
                    }),
                    ct),
                retryCount,
                retryBaseDelay,
                cancellationToken);
            try
            {
                if (renameResponse.IsSuccessStatusCode)
                {
                    var rename = await ParseJsonPayloadAsync<RenameResponse>(
                        renameResponse.Content,
                        "upload-path rename inference",
                        cancellationToken);
                    if (RenameResponseCommitPolicy.TryGetCommittedVersion(rename?.Version, out var committedRenameVersion))
                    {
                        RememberUnchangedContent(filePath, fileHash, knownHashes, gate);
                        stateStore.Upsert(
                            renameSourceRelativePath,
                            committedRenameVersion,
                            null,
                            null,
                            null,
                            preservedLocal: false,
                            contentSample: null);
                        stateStore.Upsert(
                            relativePath,
                            committedRenameVersion,
                            fileHash,
                            snapshot.Length,
                            snapshot.LastWriteTimeUtc.Ticks,
                            preservedLocal: false,
                            contentSample: updateFingerprintSample);
                        UploadFileStabilityTracker.Current.Forget(filePath);
                        Console.WriteLine($"[sync][IMPORTANT][RENAME] {LogValue.Escape(renameSourceRelativePath)} -> {LogValue.Escape(relativePath)}");
                        return;
                    }

                    // Success without a committed version: the rename is booked as unconfirmed,
                    // the old path's remembered hash is forgotten, and control falls through to a
                    // normal upload.
                    if (renameSourceEntry is not null)
                    {
                        CommittedScanRenameBookkeeper.ApplyUnconfirmed(
                            stateStore,
                            renameSourceEntry,
                            relativePath);
                    }
                    ForgetUnchangedContent(
                        Path.Combine(rootFolder, renameSourceRelativePath.Replace('/', Path.DirectorySeparatorChar)),
                        knownHashes,
                        gate);
                    Console.WriteLine($"[sync] Rename source was not confirmed by relay; uploading new path instead: {LogValue.Escape(renameSourceRelativePath)} -> {LogValue.Escape(relativePath)}");
                }
                else
                {
                    // A failed rename is only logged; the file is still uploaded under its new
                    // path below.
                    var body = await renameResponse.Content.ReadAsStringAsync(cancellationToken);
                    Console.WriteLine(
                        $"[sync] Rename detection failed path={LogValue.Escape(relativePath)}: HTTP {(int)renameResponse.StatusCode}: {body}");
                }
            }
            finally
            {
                // Disposed in the finally so the response is released on every branch, including a
                // parse failure.
                renameResponse?.Dispose();
            }
        }

        if (!StillCurrent())
        {
            return;
        }

        var inlineContentStartMs = lockPhase.ElapsedMilliseconds;
        // Inline content may be read from objectsRoot; the snapshot is compared again afterwards
        // because this read awaited.
        var inlineContent = await TryReadInlineContentAsync(filePath, fileHash, objectsRoot);
        inlineContentMs = lockPhase.ElapsedMilliseconds - inlineContentStartMs;
        if (snapshot is null || !SameHashSnapshot(filePath, snapshot))
        {
            Telemetry.CaptureNotice(
                "Upload source changed after hashing or staging; the intermediate version was not queued.",
                "agent-sync",
                new[] { "agent-upload-source-changed-during-staging" });
            return;
        }

        if (!StillCurrent())
        {
            return;
        }

        // The path checks are repeated after the rename and inline-content awaits. The last clause
        // also requires the original path to still resolve to the same alias, so a case change
        // made meanwhile aborts.
        if (LocalSavePathPolicy.IsNewMacSaveTemporary(filePath, rootFolder, stateStore)
            || LocalSavePathPolicy.HasUnresolvedTrackedCaseAlias(filePath, rootFolder, stateStore)
            || LocalSavePathPolicy.HasHeldAcceptedCaseSource(filePath, rootFolder, stateStore, AgentReaderMode.IsMutationQuarantined)
            || AgentReaderMode.IsMutationQuarantined(relativePath)
            || (!string.Equals(originalRelativePath, relativePath, StringComparison.Ordinal)
                && AgentReaderMode.IsMutationQuarantined(originalRelativePath))
            || !string.Equals(filePath, LocalSavePathPolicy.ResolveTrackedCaseAlias(originalPath, rootFolder, stateStore), StringComparison.Ordinal))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        // The rename-transaction check is repeated for the same reason, right before the queue
        // write.
        if (RefuseIfRenameTransactionUnsupported(
            rootFolder,
            relativePath,
            stateStore,
            uploadQueue))
        {
            UploadFileStabilityTracker.Current.Forget(filePath);
            return;
        }

        // Scan-owned enqueues go through TryUpsertForScan with the drain ownership; a null result
        // from either variant means the queue declined the entry, and the call returns without
        // forgetting stability.
        var staged = enqueueOnly && scanDrainOwnership is not null
            ? uploadQueue.TryUpsertForScan(
                relativePath,
                fileHash,
                snapshot.Length,
                inlineContent,
                scanDrainOwnership,
                originalReaderMode)
            : uploadQueue.TryUpsert(
                relativePath,
                fileHash,
                snapshot.Length,
                inlineContent,
                originalReaderMode);
        if (staged is null)
        {
            return;
        }

        // Stability tracking ends once the entry is durably queued; onStaged runs only on this
        // path.
        UploadFileStabilityTracker.Current.Forget(filePath);
        onStaged?.Invoke();
        Console.WriteLine($"[sync][METRICS] plan-add size={snapshot.Length} type=UPLOAD path={LogValue.Escape(relativePath)}");
        UploadStagingTiming.Report(
            lockPhase.ElapsedMilliseconds, lockWaitMs, snapshotMs, hashMs, inlineContentMs,
            enqueueOnly, snapshot.Length);

        // Enqueue-only callers leave the upload to the drain; remembering the hash lets later
        // scans in this run hit the known-hash skip.
        if (enqueueOnly)
        {
            RememberUnchangedContent(filePath, fileHash, knownHashes, gate);
            return;
        }

        // Rebuilt from the staged operation id so the immediate upload and the queue refer to the
        // same entry.
        var queuedUpload = new DurableUploadQueueEntry(
            staged,
            relativePath,
            fileHash,
            snapshot.Length,
            inlineContent,
            DateTimeOffset.UtcNow);
        var serverRecord = await UploadStagedFileAsync(
            serverUrl, httpClient, uploadQueue, stateStore, queuedUpload, filePath,
            retryCount, retryBaseDelay, cancellationToken, null, rootFolder);
        // The server may report its own local operation id; the staged id is used when it does
        // not.
        var committedOperationId = serverRecord?.LocalUploadOperationId ?? staged;
        var markedUploaded = serverRecord is not null
            && uploadQueue.MarkUploaded(committedOperationId, relativePath, fileHash);
        // wasUploaded also covers an entry some other path already marked, so local state is
        // updated either way, while the upload logs and the peer notice come only from the call
        // that marked it.
        var wasUploaded = serverRecord is not null
            && (markedUploaded || uploadQueue.WasUploaded(committedOperationId, relativePath, fileHash));
        if (serverRecord is not null)
        {
            if (wasUploaded)
            {
                RememberUnchangedContent(filePath, fileHash, knownHashes, gate);
                stateStore.Upsert(relativePath, serverRecord.Version, fileHash, snapshot.Length, snapshot.LastWriteTimeUtc.Ticks, preservedLocal: false, contentSample: updateFingerprintSample);
                uploadQueue.RenameIntents?.RememberCommittedUploadedFile(
                    relativePath,
                    serverRecord.Version,
                    fileHash,
                    cancellationToken);
                // The signature is saved under .vellator/signatures in the root on a best-effort
                // basis.
                var signatureRoot = Path.Combine(rootFolder, ".vellator", "signatures");
                SaveSignatureBestEffort(filePath, signatureRoot, relativePath);
                if (markedUploaded)
                {
                    Console.WriteLine($"[sync][METRICS] done-add size={snapshot.Length} type=UPLOAD path={LogValue.Escape(relativePath)}");
                    Console.WriteLine($"[sync][IMPORTANT][UPLOAD] size={snapshot.Length} path={LogValue.Escape(relativePath)}");
                    LanState.NotifyPeersFireAndForget(relativePath, fileHash, snapshot.Length);
                }
            }
        }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the stability candidacy is reset before rethrowing, so a later
            // observation starts a new period.
            UploadFileStabilityTracker.Current.Forget(filePath);
            throw;
        }
        finally
        {
            // Releases the path lock whether the call returned, threw or was cancelled.
            handle?.Dispose();
        }
    }
}
