/*
 * Handles local file-system events under the sync root: deletes are either held on this device or
 * published to the relay, and changes are coalesced and passed to the upload path.
 * HandleLocalDeleteAsync filters the event, takes the per-path lock and then takes one of several
 * routes. It may hold the delete locally, capture trash and detect a case-only rename, or it may
 * publish through tracked-move handling, directory-descendant deletion or
 * DeleteTrackedPathIfLiveAsync, which posts to the relay's /delete endpoint and records the
 * returned version. HandleLocalChangeAsync uses per-path WatcherUploadGate flags and a shared
 * throttle so each path has at most one runner. Snapshot helpers record length, write time,
 * open-file identity and authorization epoch so later steps can check that a file has not changed.
 * knownHashes and suppressUntilUtc are shared with other handlers and are always passed together
 * with the gate object.
 */
using System.Text;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

internal partial class Program
{
    /// <summary>
    /// Reacts to one watcher delete. Every early return leaves the relay untouched. When
    /// reconcileGuard is null, HasCurrentAuthority (defined at the end) always returns true.
    /// </summary>
    internal static async Task HandleLocalDeleteAsync(
        string filePath,
        string rootFolder,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        LocalTrashStore localTrash,
        string objectsRoot,
        Dictionary<string, string> knownHashes,
        Dictionary<string, DateTimeOffset> suppressUntilUtc,
        object gate,
        PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns,
        DurableUploadQueueStore uploadQueue,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Func<bool>? reconcileGuard = null)
    {
        // Reader mode is refreshed and checked before any filtering or locking, so suppressed
        // outbound traffic costs no lock wait.
        if (AgentReaderMode.RefreshAndIsOutboundSuppressed())
        {
            return;
        }

        // Three cheap filters run before the lock: events echoing the agent's own inbound writes,
        // paths matching exclude patterns, and new macOS save temporaries.
        if (IsInboundSuppressed(filePath, suppressUntilUtc, gate)
            || IsExcluded(filePath, rootFolder, excludePatterns)
            || LocalSavePathPolicy.IsNewMacSaveTemporary(filePath, rootFolder, stateStore))
        {
            return;
        }

        // The per-path lock serializes this delete with other handlers for the same path. The
        // finally block releases it on every exit, including early returns and a stale-snapshot
        // exception.
        var pathLock = await pathLocks.AcquireAsync(filePath, cancellationToken);
        try
        {
            // Authority is checked again after the lock wait, because reconcile state can change
            // while this call waits for the lock.
            if (!HasCurrentAuthority())
            {
                return;
            }
            if (!TryGetRelativePath(rootFolder, filePath, out var relativePath))
            {
                Console.WriteLine($"[sync] Skipped delete outside sync namespace: '{LogValue.Escape(relativePath)}'");
                return;
            }
            // A relative path that resolves to the sync root, or outside it, must never become a
            // delete request, because that would remove far more than one file.
            if (SyncPathSafety.IsRootOrEscapes(rootFolder, relativePath))
            {
                Console.WriteLine($"[sync] Skipped delete resolving to sync root: '{LogValue.Escape(relativePath)}'");
                return;
            }

            if (AgentReaderMode.IsMutationQuarantined(relativePath))
            {
                return;
            }

            // A path under a case-variant hold was never shared. Deleting it only drops the hold,
            // and nothing is sent to the relay.
            if (stateStore.HasCaseVariantHold(relativePath))
            {
                stateStore.RemoveCaseVariantHold(relativePath);
                Console.WriteLine($"[sync][CASE-VARIANT] Held local-only file removed: {LogValue.Escape(relativePath)}");
                return;
            }

            // The queued upload for this path is dropped first, so a pending upload cannot send
            // the file again after it is gone.
            uploadQueue.RemovePending(relativePath);

            // A null state means the path is not tracked as a file. It may still be a directory
            // whose children are tracked, which is handled below.
            var state = stateStore.Get(relativePath);
            if (!AutomaticSharedRemovalPolicy.AllowsDelete)
            {
                // Fail closed: the delete is held locally and never published.
                EnsureDeleteTracked(relativePath, stateStore);
                // A tracked file protects only its own entry. An untracked path is treated as a
                // directory, and each active descendant is protected instead.
                var protectedEntries = state != null
                    ? new[] { state }
                    : TrackedDirectoryDeletePlanner.GetActiveDescendants(stateStore, relativePath).ToArray();
                foreach (var protectedEntry in protectedEntries)
                {
                    // Entries without a synced hash have no object-store copy to capture, and
                    // reserved state paths are never trashed.
                    if (string.IsNullOrWhiteSpace(protectedEntry.LastSyncedHash)
                        || IsReservedStatePath(protectedEntry.RelativePath))
                    {
                        continue;
                    }

                    var protectedFullPath = Path.Combine(rootFolder, protectedEntry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    // The trash copy comes from the object store by hash, not from the deleted
                    // file. A null result means no visible regular object matches, so nothing is
                    // captured for that entry.
                    var trashSource = TryVisibleRegularObjectAt(objectsRoot, protectedEntry.LastSyncedHash, protectedFullPath);
                    if (trashSource == null)
                    {
                        continue;
                    }

                    var trashed = await localTrash.CaptureObjectAsync(
                        trashSource,
                        protectedEntry.RelativePath,
                        protectedEntry.LastSyncedHash,
                        protectedEntry.Version,
                        TrashReason.LocalDelete,
                        "object-store",
                        cancellationToken);
                    if (trashed is not null)
                    {
                        Console.WriteLine($"[sync][IMPORTANT][TRASH] reason=local-delete path={LogValue.Escape(protectedEntry.RelativePath)} trashId={trashed.Id}");
                    }

                    // The path is noted as the agent's own mutation whether or not a trash item
                    // was created.
                    NoteOwnMutation(protectedFullPath, knownHashes, gate);
                }

                // Picks the ordinally first capturable path for the log line and falls back to
                // relativePath. Example: entries "b/x" and "a/y", both with hashes, log "a/y".
                var firstState = protectedEntries
                    .Where(entry => !IsReservedStatePath(entry.RelativePath)
                        && !string.IsNullOrWhiteSpace(entry.LastSyncedHash))
                    .Select(entry => entry.RelativePath)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .FirstOrDefault()
                    ?? relativePath;
                Console.WriteLine($"[sync][IMPORTANT][LOCAL-DELETE-HELD] {LogValue.Escape(firstState)} (other devices and relay state were left unchanged)");

                // Case-rename detection runs only when the deleted path itself had a synced hash.
                // Directory deletes, where state is null, skip it.
                var removedHash = state?.LastSyncedHash;
                if (removedHash is not null)
                {
                    // Example: deleting "Docs/Report.txt" while "Docs/report.txt" exists gives
                    // that sibling as a candidate new spelling.
                    var caseSibling = ConflictCopyGuard.FindCaseOnlySibling(filePath, Directory.EnumerateFiles);
                    if (caseSibling is not null && TryGetRelativePath(rootFolder, caseSibling, out var caseSiblingRelative))
                    {
                        // If the sibling cannot be read, its hash stays null and IsLocalRespelling
                        // decides with that null.
                        string? siblingLocalHash = null;
                        try
                        {
                            siblingLocalHash = await ComputeFileHashAsync(caseSibling, cancellationToken);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                        }

                        if (CaseOnlyRespelling.IsLocalRespelling(
                                relativePath,
                                caseSiblingRelative,
                                removedHash,
                                siblingLocalHash,
                                stateStore.HasCaseVariantHold(caseSiblingRelative)))
                        {
                            // Announcing the rename needs three things: the sibling has a
                            // baseline, its current content matches that baseline (hex compared
                            // without case), and MarkLocalRenameAnnounced accepts the pair.
                            var siblingBaselineHash = stateStore.Get(caseSiblingRelative)?.LastSyncedHash;
                            if (siblingBaselineHash is not null
                                && string.Equals(siblingBaselineHash, siblingLocalHash, StringComparison.OrdinalIgnoreCase)
                                && AgentReaderMode.MarkLocalRenameAnnounced(relativePath, caseSiblingRelative))
                            {
                                // Retire the old spelling only once the new
                                // one has an acknowledged record.
                                if (stateStore.Get(caseSiblingRelative)?.LastSyncedHash is not null)
                                {
                                    stateStore.RetireCaseSpelling(relativePath, caseSiblingRelative);
                                }

                                Console.WriteLine($"[sync][IMPORTANT][LOCAL-CASE-RENAME] {LogValue.Escape(relativePath)} -> {LogValue.Escape(caseSiblingRelative)} " +
                                                  "(one relay record; the new spelling is shared, the old one is not a removal)");
                            }
                        }
                    }
                }

                // The held branch returns in every case, so no relay request is made while
                // AllowsDelete is false.
                return;
            }

            // A synced file whose disappearance is the source half of a move is handed to the move
            // handler. A true result means it was fully handled as a move, not a delete.
            if (state?.LastSyncedHash is not null
                && await TryHandleTrackedMoveFromLocalDeleteAsync(
                    relativePath,
                    filePath,
                    state,
                    rootFolder,
                    serverUrl,
                    httpClient,
                    stateStore,
                    objectsRoot,
                    knownHashes,
                    gate,
                    excludePatterns,
                    retryCount,
                    retryBaseDelay,
                    cancellationToken,
                    deleteIsSafe: HasCurrentAuthority))
            {
                return;
            }

            // An untracked path with tracked descendants is a directory delete. Each child is
            // deleted individually, not with one request for the directory.
            if (state is null)
            {
                var descendants = TrackedDirectoryDeletePlanner.GetActiveDescendants(stateStore, relativePath);
                if (descendants.Count > 0)
                {
                    // The trailing slash keeps "a/bc" from matching when "a/b" is the deleted
                    // directory.
                    uploadQueue.RemovePendingByPrefix($"{relativePath}/");
                    var deletedCount = 0;
                    foreach (var entry in descendants)
                    {
                        // Authority is rechecked for each child. Losing it mid-loop stops early,
                        // and children already deleted stay deleted.
                        if (!HasCurrentAuthority())
                        {
                            return;
                        }
                        var childFullPath = Path.Combine(rootFolder, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                        // Each child lock is taken while the directory's lock is still held, and
                        // it is released at the end of its iteration.
                        using var childLock = await pathLocks.AcquireAsync(childFullPath, cancellationToken);
                        if (await DeleteTrackedPathIfLiveAsync(
                                entry.RelativePath,
                                childFullPath,
                                serverUrl,
                                httpClient,
                                stateStore,
                                localTrash,
                                objectsRoot,
                                knownHashes,
                                retryCount,
                                retryBaseDelay,
                                gate,
                                cancellationToken,
                                deleteIsSafe: () => HasCurrentAuthority()))
                        {
                            // Only children that DeleteTrackedPathIfLiveAsync reports as published
                            // are counted, so skipped or ignored children do not appear in the
                            // total.
                            deletedCount++;
                        }
                    }

                    if (deletedCount > 0)
                    {
                        Console.WriteLine($"[sync][IMPORTANT][DELETE-DIR] {LogValue.Escape(relativePath)} ({deletedCount} item(s))");
                    }

                    return;
                }
            }
            else if (state.LastSyncedHash is null)
            {
                // A tracked entry without a synced hash has no shared copy to delete, so the path
                // is only noted as an own mutation.
                NoteOwnMutation(filePath, knownHashes, gate);
                return;
            }

            // Reached for a synced file that was not a move, or for an untracked path with no
            // tracked descendants. In the second case no state exists, so nothing is trashed
            // before the relay step.
            _ = await DeleteTrackedPathIfLiveAsync(
                relativePath,
                filePath,
                serverUrl,
                httpClient,
                stateStore,
                localTrash,
                objectsRoot,
                knownHashes,
                retryCount,
                retryBaseDelay,
                gate,
                cancellationToken,
                deleteIsSafe: () => HasCurrentAuthority());
        }
        catch (LocalScanSnapshotStaleException)
        {
            // A stale scan snapshot ends the delete silently. The finally block still releases the
            // path lock.
            return;
        }
        finally
        {
            pathLock.Dispose();
        }

        // Evaluated on each call, so the delete checks see the guard's current answer, not a value
        // captured once.
        bool HasCurrentAuthority() => reconcileGuard is null || reconcileGuard();
    }

    /// <summary>
    /// Returns true only when the relay accepted the delete and did not report it as ignored. Trash
    /// capture happens before the request, so a failed or refused request still leaves the captured
    /// copy.
    /// </summary>
    internal static async Task<bool> DeleteTrackedPathIfLiveAsync(
        string relativePath,
        string fullPath,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        LocalTrashStore localTrash,
        string objectsRoot,
        Dictionary<string, string> knownHashes,
        int retryCount,
        TimeSpan retryBaseDelay,
        object gate,
        CancellationToken cancellationToken,
        Func<bool> deleteIsSafe)
    {
        var state = stateStore.Get(relativePath);
        if (state?.LastSyncedHash is not null && !IsReservedStatePath(relativePath))
        {
            // Evacuate only the exact visible object for the
            // tracked state.
            var trashSource = TryVisibleRegularObjectAt(objectsRoot, state.LastSyncedHash, fullPath);
            if (trashSource is not null)
            {
                var item = await localTrash.CaptureObjectAsync(
                    trashSource,
                    relativePath,
                    state.LastSyncedHash,
                    state.Version,
                    TrashReason.LocalDelete,
                    "object-store",
                    cancellationToken);
                if (item is not null)
                {
                    Console.WriteLine($"[sync][IMPORTANT][TRASH] reason=local-delete path={LogValue.Escape(relativePath)} trashId={item.Id}");
                }
            }
        }

        // The gate receives the safety check, an existence check for the path, and the send. Item1
        // reports whether the send went ahead, and Item2 holds its response.
        var guarded = await LocalDeleteMutationGate.RunIfSafeAsync(
            deleteIsSafe,
            () => File.Exists(fullPath) || Directory.Exists(fullPath),
            () => SendWithRetryAsync(
                ct =>
                {
                    // The authority check sits inside the send delegate, so each retry attempt
                    // checks it again before posting.
                    LocalSnapshotReconcileGuard.EnsureCurrent(deleteIsSafe);
                    // The anonymous type serializes as {"relativePath":"..."}, keeping the
                    // member's declared casing.
                    var deletePayload = new { relativePath };
                    var deleteJson = JsonSerializer.Serialize(deletePayload);
                    var deleteContent = new StringContent(deleteJson, Encoding.UTF8, "application/json");

                    return httpClient.PostAsync($"{serverUrl}/delete", deleteContent, ct);
                },
                retryCount,
                retryBaseDelay,
                cancellationToken));

        if (!guarded.Item1)
        {
            // When the gate does not let the send proceed, the delete counts as unpublished and
            // the state store is left unchanged.
            return false;
        }

        var response = guarded.Item2;

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                // An unauthorized or forbidden answer quarantines delete mutations for the path
                // before the failure is thrown. The thrown exception carries the status code and
                // the response body.
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    AgentReaderMode.QuarantineDeleteMutation(relativePath);
                }
                throw new HttpRequestException($"Delete failed: HTTP {(int)response.StatusCode}: {error}", null, response.StatusCode);
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // The relay can answer with success yet keep the shared copy. That case returns false
            // and leaves local state unchanged.
            if (RelayDeleteReceipt.WasIgnored(json))
            {
                Console.WriteLine($"[sync][IMPORTANT] relay kept the shared copy; nothing was deleted path={LogValue.Escape(relativePath)}");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "The relay ignored a delete request and kept the shared copy (legacy_delete_ignored); the delete was not recorded as published.",
                    "agent-sync",
                    "agent-delete-ignored-by-relay");
                return false;
            }

            var metadata = JsonSerializer.Deserialize<ServerFileRecord>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (metadata is not null)
            {
                // The relay's new version is stored with a null hash. Later delete events then
                // take the "tracked but unsynced" branch and publish nothing.
                stateStore.Upsert(relativePath, metadata.Version, null);
            }

            NoteOwnMutation(fullPath, knownHashes, gate);
            Console.WriteLine($"[sync][IMPORTANT][DELETE] {LogValue.Escape(relativePath)}");
            return true;
        }
    }

    /// <summary>
    /// Entry point for watcher change events. Filtering and authorization happen here, and the
    /// upload work is done by HandleLocalChangeCoreAsync.
    /// </summary>
    internal static async Task HandleLocalChangeAsync(
        string filePath,
        string rootFolder,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        Dictionary<string, string> knownHashes,
        Dictionary<string, DateTimeOffset> suppressUntilUtc,
        object gate,
        PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns,
        DurableUploadQueueStore uploadQueue,
        string objectsRoot,
        long maxUploadBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        LocalMutationAuthorizationObservation authorizationObservation,
        CancellationToken cancellationToken)
    {
        if (IsInboundSuppressed(filePath, suppressUntilUtc, gate)
            || IsExcluded(filePath, rootFolder, excludePatterns)
            || LocalSavePathPolicy.IsNewMacSaveTemporary(filePath, rootFolder, stateStore))
        {
            return;
        }

        if (!TryGetRelativePath(rootFolder, filePath, out var relativePath))
        {
            return;
        }
        // Dedupe records for the path are cleared before returning, both when authorization is
        // missing and when outbound traffic is suppressed.
        if (!authorizationObservation.Authorized
            || AgentReaderMode.RefreshAndIsOutboundSuppressed())
        {
            await ClearWatcherUploadDedupesAsync(filePath, relativePath, cancellationToken, stateStore);
            return;
        }
        if (!AgentReaderMode.AllowExplicitMutation(relativePath, authorizationObservation))
        {
            await ClearWatcherUploadDedupesAsync(filePath, relativePath, cancellationToken, stateStore);
            return;
        }

        // Coalesce a burst of watcher events for one path into a single
        // upload of the settled file. The gate stays registered until the
        // path stops producing events.
        var gateEntry = WatcherUploadGate.All.GetOrAdd(filePath, _ => new WatcherUploadGate());
        // Dirty is set before trying to become the runner, so a runner already in progress sees
        // this event and uploads again.
        Interlocked.Exchange(ref gateEntry.Dirty, 1);

        while (true)
        {
            // Only one caller per path wins this compare-exchange. Other callers return after
            // setting Dirty and do no upload themselves.
            if (Interlocked.CompareExchange(ref gateEntry.Running, 1, 0) != 0)
            {
                return; // the running task re-uploads because Dirty is set
            }

            try
            {
                // Exchanging Dirty to 0 consumes every pending event. Example: three events during
                // one upload cause exactly one more pass.
                while (Interlocked.Exchange(ref gateEntry.Dirty, 0) == 1)
                {
                    await WaitForSourceSettlementAsync(filePath, cancellationToken);

                    // InFlight counts watcher uploads across all paths. Above OverflowThreshold,
                    // the change is only queued and the semaphore is not awaited, so bursts do not
                    // pile up waiters.
                    var inFlight = Interlocked.Increment(ref WatcherUploadThrottle.InFlight);
                    try
                    {
                        if (inFlight > WatcherUploadThrottle.OverflowThreshold)
                        {
                            await HandleLocalChangeCoreAsync(
                                filePath,
                                rootFolder,
                                serverUrl,
                                httpClient,
                                stateStore,
                                knownHashes,
                                gate,
                                pathLocks,
                                uploadQueue,
                                objectsRoot,
                                maxUploadBytes,
                                retryCount,
                                retryBaseDelay,
                                cancellationToken,
                                enqueueOnly: true);
                            // Wake the drain so the queued change is uploaded.
                            PendingUploadDrainWake.Current.Request(relativePath);
                            // continue still passes through the finally block, so the InFlight
                            // count is always decremented.
                            continue;
                        }

                        // The semaphore limits how many direct uploads run at once across paths.
                        await WatcherUploadThrottle.Gate.WaitAsync(cancellationToken);
                        try
                        {
                            await HandleLocalChangeCoreAsync(
                                filePath,
                                rootFolder,
                                serverUrl,
                                httpClient,
                                stateStore,
                                knownHashes,
                                gate,
                                pathLocks,
                                uploadQueue,
                                objectsRoot,
                                maxUploadBytes,
                                retryCount,
                                retryBaseDelay,
                                cancellationToken);
                        }
                        finally
                        {
                            WatcherUploadThrottle.Gate.Release();
                        }
                    }
                    finally
                    {
                        Interlocked.Decrement(ref WatcherUploadThrottle.InFlight);
                    }
                }
            }
            finally
            {
                Volatile.Write(ref gateEntry.Running, 0);
            }

            // An event can set Dirty after the inner loop's last exchange but lose the
            // compare-exchange because Running was still 1. Re-reading Dirty after clearing
            // Running lets this loop pick that event up instead of losing it.
            if (Volatile.Read(ref gateEntry.Dirty) == 0)
            {
                break;
            }
        }

        // The gate is removed once the path is quiet, and the next event creates a fresh one.
        WatcherUploadGate.All.TryRemove(filePath, out _);
    }

    /// <summary>
    /// Polls every 150 ms for at most 3000 ms, about 20 checks, and stops once two consecutive
    /// checks show the same length and write time. Example: a file unchanged between the first two
    /// checks settles after one 150 ms delay. Timing out does not throw; the caller proceeds
    /// anyway.
    /// </summary>
    internal static async Task WaitForSourceSettlementAsync(string filePath, CancellationToken cancellationToken)
    {
        // Let the producer finish writing before hashing; a nonexistent file
        // (rename-away or delete) returns immediately.
        long lastSize = -1;
        long lastWriteTicks = 0;
        var waited = 0;
        while (waited < 3000)
        {
            try
            {
                var info = new FileInfo(filePath);
                if (!info.Exists)
                {
                    break;
                }

                if (lastSize >= 0 && info.Length == lastSize && info.LastWriteTimeUtc.Ticks == lastWriteTicks)
                {
                    break;
                }

                lastSize = info.Length;
                lastWriteTicks = info.LastWriteTimeUtc.Ticks;
            }
            catch (IOException)
            {
            }

            await Task.Delay(150, cancellationToken);
            waited += 150;
        }
    }

    /// <summary>
    /// Returns true when the path must not be uploaded. Reserved paths are never held. Losing
    /// authority also returns true, without recording a hold, so nothing is uploaded under stale
    /// authority.
    /// </summary>
    internal static bool HoldIfCaseVariant(
        string rootFolder,
        string relativePath,
        LocalStateStore stateStore,
        DurableUploadQueueStore uploadQueue,
        DateTime? freshAfter = null,
        Func<bool>? hasCurrentAuthority = null)
    {
        if (IsReservedStatePath(relativePath))
        {
            return false;
        }

        var syncingVariant = LocalCaseVariantGuard.FindSyncingVariant(
            rootFolder,
            relativePath,
            stateStore.HasSyncedStateAtOrUnder,
            freshAfter);
        if (hasCurrentAuthority is not null && !hasCurrentAuthority())
        {
            return true;
        }

        // With no syncing variant left, any earlier hold is lifted and the path becomes shareable
        // again.
        if (syncingVariant is null)
        {
            if (stateStore.HasCaseVariantHold(relativePath))
            {
                stateStore.RemoveCaseVariantHold(relativePath);
                Console.WriteLine($"[sync][CASE-VARIANT] Name conflict resolved; sharing: {LogValue.Escape(relativePath)}");
            }

            return false;
        }

        // A held path loses its queued upload, and the log and telemetry notice are emitted only
        // when UpsertCaseVariantHold returns true.
        uploadQueue.RemovePending(relativePath);
        if (stateStore.UpsertCaseVariantHold(relativePath, syncingVariant))
        {
            Console.WriteLine($"[sync][BLOCKED] reason=CASE_VARIANT_NAME path={LogValue.Escape(relativePath)} syncing={LogValue.Escape(syncingVariant)}; " +
                              "kept on this device only. Other devices treat both names as one; rename it to share it.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "A local file differs from a syncing file only by letter case; it is kept on this device and not shared.",
                "agent-sync",
                "agent-case-variant-hold");
        }

        return true;
    }

    /// <summary>
    /// Compares cheap metadata first. Only then does it open the file, with broad sharing so
    /// writers and deleters are not blocked, and confirm length and open-file identity. Only
    /// not-found errors become false; other I/O errors propagate.
    /// </summary>
    internal static bool IsSnapshotCurrent(string path, FileSnapshot snapshot)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != snapshot.Length || info.LastWriteTimeUtc != snapshot.LastWriteTimeUtc)
            {
                return false;
            }

            FileOpenReporter.NoteAgentAccess(path);
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return stream.Length == snapshot.Length
                && RootedInboundMutation.OpenFileIdentity(stream) == snapshot.Identity;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    internal static async Task ObserveUploadSourceAsync(
        string requestedPath,
        string rootFolder,
        LocalStateStore stateStore,
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        UploadSourceRetention retained,
        CancellationToken cancellationToken)
    {
        // The requested path is mapped to its tracked case spelling before it is retained and
        // observed.
        var trackedPath = LocalSavePathPolicy.ResolveTrackedCaseAlias(requestedPath, rootFolder, stateStore);
        retained.Retain(trackedPath);

        // A missing X-Folder-Id header gives an empty folder id.
        var folderId = httpClient.DefaultRequestHeaders.TryGetValues("X-Folder-Id", out var folderIdValues)
            ? folderIdValues.FirstOrDefault() ?? string.Empty
            : string.Empty;
        var uploadScope = UploadOperationConflictRecovery.CaptureScope(serverUrl, folderId);
        // The upload scope is used only when it is complete; otherwise the queue object serves as
        // the snapshot scope.
        object snapshotScope = uploadScope.IsComplete ? uploadScope : uploadQueue;

        // Runs a single attempt without waiting. The returned snapshot is discarded, and the
        // effect of the call is the observation recorded with the stability tracker.
        await CaptureStableSnapshotAsync(trackedPath, cancellationToken, false, snapshotScope, requestedPath);
    }

    /// <summary>
    /// Makes up to eight attempts with 500 ms delays when waiting for stability, otherwise one
    /// attempt. It returns a snapshot only once the stability tracker accepts the observation. A
    /// missing file returns null and clears tracker state.
    /// </summary>
    internal static async Task<FileSnapshot?> CaptureStableSnapshotAsync(
        string filePath,
        CancellationToken cancellationToken,
        bool waitForStability = true,
        object? scope = null,
        string? observedPath = null)
    {
        try
        {
            var attempts = waitForStability ? 8 : 1;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(filePath))
                {
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return null;
                }

                try
                {
                    var info = new FileInfo(filePath);
                    FileOpenReporter.NoteAgentAccess(filePath);
                    // Sharing omits Write, so the open fails while another process holds write
                    // access. That surfaces as an IOException and a retry.
                    await using var stream = new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Delete,
                        4096,
                        FileOptions.SequentialScan | FileOptions.Asynchronous);

                    var length = info.Length;
                    var lastWriteTimeUtc = info.LastWriteTimeUtc;
                    var identity = RootedInboundMutation.OpenFileIdentity(stream);
                    var authorization = AgentReaderMode.PeekMutationAuthorization();
                    // The snapshot records the current authorization epoch alongside length, write
                    // time, identity and scope.
                    var snapshot = new FileSnapshot(length, lastWriteTimeUtc, identity, authorization.Epoch, scope);
                    cancellationToken.ThrowIfCancellationRequested();

                    // If the open stream's length differs from the earlier FileInfo, the file
                    // changed between the two reads, and the attempt is retried.
                    if (stream.Length == info.Length
                        && UploadFileStabilityTracker.Current.Observe(filePath, snapshot, observedPath))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        LocalSyncReadFailures.Clear(filePath);
                        return snapshot;
                    }
                }
                catch (FileNotFoundException)
                {
                    LocalSyncReadFailures.Clear(filePath);
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    LocalSyncReadFailures.Clear(filePath);
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Read failures are noted and tracker state is forgotten, so a later attempt
                    // starts observing from scratch.
                    LocalSyncReadFailures.Note(filePath);
                    UploadFileStabilityTracker.Current.Forget(filePath);
                }

                if (waitForStability)
                {
                    await Task.Delay(500, cancellationToken);
                }
            }

            // Running out of attempts without acceptance returns null instead of throwing.
            return null;
        }
        catch (OperationCanceledException)
        {
            // Tracker state is cleared on cancellation before the exception propagates, so no
            // half-observed entry remains.
            UploadFileStabilityTracker.Current.Forget(filePath);
            throw;
        }
    }
}
