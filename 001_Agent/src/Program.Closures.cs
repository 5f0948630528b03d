/*
 * Holds the state and helper methods that the sync loop in Program hands out as delegates. They
 * cover pushing renames found by a local scan to the server, mapping slash-separated relative
 * paths onto the sync folder, answering checks around full-scan requests and restores, reading
 * relay state, writing managed-run status, and running one change-apply cycle. Several classes
 * chain to one another: ScanRenameSendClosure reads its HTTP settings and staleness check from a
 * ScanRenameReconcileClosure. ChangeApplyCycleClosure reaches the SyncSession through
 * drainScope.runScope, so every field must be assigned before any method runs.
 * ChangeApplyCycleClosure also keeps its marker dictionary and its blocked-retry set in step with
 * the state store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Carries what is needed to send scan-matched renames to the server while checking that the
    /// local scan snapshot is still current.
    /// </summary>
    private sealed class ScanRenameReconcileClosure
    {
        public LocalFolderScanSnapshot folderScanSnapshot;
        public LocalStateStore stateStore;
        public Func<long> currentFilesystemGeneration;
        public List<ScanRenameMatch> matches;
        public string serverUrl;
        public HttpClient httpClient;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public CancellationToken cancellationToken;

        /// <summary>
        /// Reads currentFilesystemGeneration on every call rather than storing it, so each check
        /// compares the snapshot against the latest generation. It is handed out as the staleness
        /// check both here and in SendRenameAsync.
        /// </summary>
        internal bool CanReconcileSnapshot()
        {
            return LocalSnapshotReconcileGuard.CanReconcile(
                folderScanSnapshot,
                stateStore,
                currentFilesystemGeneration());
        }

        internal Task<(bool Applied, Dictionary<string, ChangesBatchResult?> InitialPageByFolderId)> ReconcileScanRenamesAsync()
        {
            // ToList takes the old and new path pairs once, so later changes to matches do not
            // alter what is sent. CanReconcileSnapshot goes in as a method group so the callee can
            // re-check staleness while it works.
            return TryReconcileScanConfirmedRenamesAsync(
                matches.Select(m => (m.OldRelativePath, m.NewRelativePath)).ToList(),
                serverUrl,
                httpClient,
                retryCount,
                retryBaseDelay,
                cancellationToken,
                CanReconcileSnapshot);
        }
    }

    /// <summary>
    /// Supplies a predicate that finds the state entry recorded under the match's old path.
    /// </summary>
    private sealed class ScanRenameMatchClosure
    {
        public ScanRenameMatch match;

        internal bool IsOldEntry(LocalStateEntry v)
        {
            // The comparison is ordinal, so "A.txt" and "a.txt" count as different entries.
            return string.Equals(v.RelativePath, match.OldRelativePath, StringComparison.Ordinal);
        }
    }

    private sealed class ScanRenameSendClosure
    {
        public ScanRenameMatch match;
        public ScanRenameReconcileClosure renameBatch;

        internal bool IsOldEntry(LocalStateEntry v)
        {
            return string.Equals(v.RelativePath, match.OldRelativePath, StringComparison.Ordinal);
        }

        internal Task<HttpResponseMessage> SendRenameAsync()
        {
            // The retry helper gets its count, base delay and outer cancellation token from
            // renameBatch, and each attempt posts with that attempt's own token.
            return SendWithRetryAsync(async (ct) =>
            {
                // The snapshot guard runs at the start of every attempt, not only once before the
                // first, so a retry after the filesystem generation moves is checked again before
                // posting.
                LocalSnapshotReconcileGuard.EnsureCurrent(renameBatch.CanReconcileSnapshot);
                // The JSON body is built inside the attempt, so every retry sends its own content
                // object with the fields oldRelativePath and newRelativePath.
                var body = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        oldRelativePath = match.OldRelativePath,
                        newRelativePath = match.NewRelativePath
                    }),
                    Encoding.UTF8,
                    "application/json");
                // serverUrl is joined to "/rename" by plain string concatenation, with no
                // separator handling.
                return await renameBatch.httpClient.PostAsync(renameBatch.serverUrl + "/rename", body, ct);
            }, renameBatch.retryCount, renameBatch.retryBaseDelay, renameBatch.cancellationToken);
        }
    }

    private sealed class ServerEndpointClosure
    {
        public HttpClient httpClient;
        public string serverUrl;
    }

    /// <summary>
    /// Posts a single rename with the same JSON shape as SendRenameAsync, but with no snapshot
    /// check and no retry of its own.
    /// </summary>
    private sealed class RenamePostClosure
    {
        public string oldRelative;
        public string newRelative;
        public ServerEndpointClosure client;

        internal Task<HttpResponseMessage> PostRenameAsync(CancellationToken ct)
        {
            // For example, oldRelative "a/b.txt" and newRelative "a/c.txt" produce
            // {"oldRelativePath":"a/b.txt","newRelativePath":"a/c.txt"}.
            var body = new StringContent(
                JsonSerializer.Serialize(new
                {
                    oldRelativePath = oldRelative,
                    newRelativePath = newRelative
                }),
                Encoding.UTF8,
                "application/json");
            return client.httpClient.PostAsync(client.serverUrl + "/rename", body, ct);
        }
    }

    private sealed class FolderPathClosure
    {
        public string folderPath;
        public IReadOnlySet<string> excludePatterns;

        /// <summary>
        /// Relative paths use '/', which is swapped for the platform separator before Path.Combine.
        /// On Windows, folderPath C:\Sync and "docs/a.txt" give C:\Sync\docs\a.txt. If the relative
        /// part is rooted, Path.Combine returns it and folderPath is ignored.
        /// </summary>
        internal string ToPhysicalPath(string relativePath)
        {
            return Path.Combine(folderPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        internal bool IsIncluded(string relativePath)
        {
            // The inclusion test runs on the physical path together with folderPath and
            // excludePatterns.
            return IsPathInFolder(ToPhysicalPath(relativePath), folderPath, excludePatterns);
        }

        /// <summary>
        /// Returns null in three cases: the path does not exist, the path is a directory
        /// (FileInfo.Exists is false for directories), or building or probing the path throws. Null
        /// therefore means the length is unknown, not zero.
        /// </summary>
        internal long? TryGetFileLength(string relativePath)
        {
            try
            {
                var fi = new FileInfo(ToPhysicalPath(relativePath));
                return fi.Exists ? fi.Length : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Answers filesystem and state questions about one sync folder during full-scan and
    /// held-removal restore handling. It shares knownHashes and its gate with the hash-forgetting
    /// calls.
    /// </summary>
    private sealed class FullScanRequestClosure
    {
        public string fullScanRequestPath;
        public string folderPath;
        public LocalStateStore stateStore;
        public Dictionary<string, string> knownHashes;
        public object inMemoryStateGate;

        internal bool AcceptFullScanRequest()
        {
            return TryAcceptFullScanRequest(fullScanRequestPath);
        }

        internal bool LocalPathExists(string relative)
        {
            var physical = Path.Combine(folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
            // True for a file or a directory at the path, so a folder that replaced a file still
            // counts as present.
            return File.Exists(physical) || Directory.Exists(physical);
        }

        /// <summary>
        /// Returns the reason code "case-variant-name" when the guard finds a variant still syncing
        /// as of the current UTC time. It returns null otherwise, so null means no block.
        /// </summary>
        internal string? FindCaseVariantReason(string relative)
        {
            if (LocalCaseVariantGuard.FindSyncingVariant(
                    folderPath,
                    relative,
                    stateStore.HasSyncedStateAtOrUnder,
                    DateTime.UtcNow) == null)
            {
                return null;
            }

            return "case-variant-name";
        }

        internal Func<bool> MakeUploadEligible(string relative)
        {
            // The callback given to HeldChangeShare maps the slash path to a physical path before
            // calling ForgetUnchangedContent with the shared knownHashes and gate.
            return HeldChangeShare.MakeUploadEligible(relative, stateStore, path =>
                ForgetUnchangedContent(Path.Combine(folderPath, path.Replace('/', Path.DirectorySeparatorChar)),
                    knownHashes, inMemoryStateGate));
        }

        internal IReadOnlyList<LocalStateEntry> GetDescendants(string prefix)
        {
            return GetDescendantState(stateStore, prefix);
        }

        /// <summary>
        /// Makes the same file-or-directory test as LocalPathExists.
        /// </summary>
        internal bool RestoreTargetExists(string relative)
        {
            var physical = Path.Combine(folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(physical) || Directory.Exists(physical);
        }

        internal bool LocalDirectoryExists(string relative)
        {
            // Only a directory satisfies this check; a file at the same path returns false.
            return Directory.Exists(Path.Combine(folderPath, relative.Replace('/', Path.DirectorySeparatorChar)));
        }

        internal void CreateDirectory(string relative)
        {
            HeldRemovalRestore.CreateDirectoryRooted(folderPath, relative);
        }

        internal void ForgetHash(string path)
        {
            // Passes path through unchanged, without the slash-to-separator mapping that
            // MakeUploadEligible applies.
            ForgetUnchangedContent(path, knownHashes, inMemoryStateGate);
        }

        /// <summary>
        /// Makes the same acceptance call as AcceptFullScanRequest, against the same request path.
        /// </summary>
        internal bool AcceptFullScanRequestAfterRestore()
        {
            return TryAcceptFullScanRequest(fullScanRequestPath);
        }
    }

    private sealed class RelayPathStateClosure
    {
        public string folderPath;
        public string serverUrl;
        public HttpClient httpClient;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public AuthorizationMutationQuarantineStore mutationQuarantine;

        internal string ToPhysicalPath(string relative)
        {
            return Path.Combine(folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        internal bool LocalPathExists(string relative)
        {
            return File.Exists(ToPhysicalPath(relative)) || Directory.Exists(ToPhysicalPath(relative));
        }

        /// <summary>
        /// Four conditions, in order, all of which must hold. The scan mapping must succeed. It
        /// must round-trip to exactly the same relative string under ordinal comparison. It must be
        /// neither the root nor outside the folder. It must not be a generated artifact. For
        /// instance, if "Docs/a.txt" scans back as "docs/a.txt", the ordinal check fails and the
        /// result is false.
        /// </summary>
        internal bool IsScannablePath(string relative)
        {
            return TryGetScannedLocalPath(folderPath, ToPhysicalPath(relative), out var scanned) &&
                string.Equals(scanned, relative, StringComparison.Ordinal) &&
                !SyncPathSafety.IsRootOrEscapes(folderPath, scanned) &&
                !IsGeneratedLocalArtifact(scanned);
        }

        internal async Task<IReadOnlyDictionary<string, RelayPathState>> FetchRelayStatesAsync(CancellationToken ct)
        {
            // Makes one fetch of the server's recent-file list, using the retry settings stored on
            // this instance.
            var serverFiles = await GetRecentFiles(serverUrl, httpClient, retryCount, retryBaseDelay, ct);
            var states = new Dictionary<string, RelayPathState>(StringComparer.Ordinal);
            foreach (var file in serverFiles)
            {
                // The indexer is used rather than Add, so a repeated RelativePath keeps its last
                // record instead of throwing. An empty server list yields an empty dictionary.
                states[file.RelativePath] = new RelayPathState(file.Version, file.IsDeleted);
            }

            return states;
        }

        internal bool IsRenameSourceQuarantined(string relative)
        {
            // A path with no quarantine entry gives null here and so returns false. Only the two
            // listed mutation kinds return true.
            var quarantined = mutationQuarantine.Get(relative)?.MutationKind;
            return quarantined == "rename-source-delete" ||
                quarantined == "remote-rename-source";
        }
    }

    private sealed class ManagedRunClosure
    {
        public CancellationTokenSource cts;
        public string sessionFile;
        public string agentBuildPath;
        public int? ownerLauncherPid;
        public long? ownerLauncherStartedAtUtcTicks;
        public ManagedBindingSupervisor supervisor;
        public ManagedAuthState authState;
        public string configuredDeviceId;
        public string managedHome;
        public AgentAuthSession[] sessionBox;

        /// <summary>
        /// Setting e.Cancel keeps Ctrl+C from ending the process at once. Cancelling cts then lets
        /// shutdown run through every holder of the token.
        /// </summary>
        internal void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            cts.Cancel();
        }

        internal AgentAuthSession LoadSession()
        {
            return TryLoadAuthSession(sessionFile);
        }

        internal void WriteManagedStatus()
        {
            // The snapshot records this process id, the build path, the owning launcher's pid and
            // start ticks, the binding snapshots, the auth terminal flag and reason, the device id
            // and the current UTC time.
            var status = new VellaTor.Agent.LifecycleDiagnostic.ManagedAgentStatusSnapshot(
                Environment.ProcessId,
                agentBuildPath,
                ownerLauncherPid,
                ownerLauncherStartedAtUtcTicks,
                supervisor.GetBindingSnapshots(),
                authState.IsTerminal,
                authState.Reason,
                configuredDeviceId,
                DateTimeOffset.UtcNow);
            VellaTor.Agent.LifecycleDiagnostic.WriteStatus(managedHome, status);
        }
    }

    private sealed class LauncherWatchClosure
    {
        public long? launcherStartTicks;
        public SyncSession runScope;

        internal Task WatchLauncherAsync()
        {
            // Nullable.Value throws InvalidOperationException when launcherPid has no value, so
            // this may only run when a launcher pid was recorded. The shutdown source and its
            // token are both passed, along with the launcher's start ticks.
            return Program.WatchLauncherAsync(runScope.launcherPid.Value, runScope.shutdown.cts, runScope.shutdown.cts.Token, launcherStartTicks);
        }
    }

    private sealed class UploadDrainCycleClosure
    {
        public ScanDrainOwnership scanDrainOwnership;
        public StreamingScanDrainTelemetry scanDrainTelemetry;
        public bool quotaBlockedPendingUploads;
        public bool changeWaitAuthRefreshRequested;
        public bool cycleStalled;
        public SyncSession runScope;

        /// <summary>
        /// Runs one pending-upload drain cycle through the shared PendingUploadDrainWake.Current.
        /// Every setting comes from runScope, and the shutdown token goes both to the cycle and to
        /// RunExclusiveAsync. Each successful upload is reported to scanDrainTelemetry.
        /// </summary>
        internal Task DrainPendingUploadsAsync()
        {
            return PendingUploadDrainWake.Current.RunExclusiveAsync(
                () => RunPendingUploadDrainCycleAsync(
                    runScope.uploadQueue, runScope.serverUrl, runScope.httpClient, runScope.apiToken, runScope.stateStore, runScope.folderPath,
                    runScope.retryCount, runScope.retryBaseDelay, runScope.batchEnabled, runScope.uploadBatchMaxFiles,
                    runScope.uploadBatchTargetBytes, runScope.batchFileSizeThreshold, runScope.configuredFolderId, runScope.shutdown.cts.Token,
                    scanDrainTelemetry.RecordSuccessfulUpload,
                    scanDrainOwnership,
                    0,
                    null),
                runScope.shutdown.cts.Token);
        }
    }

    /// <summary>
    /// Per-cycle state for fetching and applying server changes. It holds the unrestorable markers,
    /// the blocked retries and the lazily prepared directory-retirement generation, and reaches
    /// run-wide state through drainScope.runScope.
    /// </summary>
    private sealed class ChangeApplyCycleClosure
    {
        public FullManifestReconcileRequest.Cycle manifestReconcileCycle;
        public bool repullThisCycle;
        public bool normalizationOnlyReplay;
        public Dictionary<string, UnrestorableMarker> unrestorableMarkers;
        public bool unrestorableForceProbe;
        public int unrestorableNewlyMarkedDonor;
        public Dictionary<string, DownloadTargetSnapshot> batchTargetSnapshots;
        public HashSet<string> activeBlockedRetries;
        public bool retirementPreparationAttempted;
        public long? retirementGeneration;
        public UploadDrainCycleClosure drainScope;

        internal Task<SyncBatch> FetchBatchAsync()
        {
            // The boolean passed to FetchChangesAsync is true if any of four conditions holds: a
            // repull was requested, this is a normalization-only replay, startup priming is
            // pending, or any blocked download is awaiting the manifest. With everything else
            // false, a single blocked download still makes it true.
            return manifestReconcileCycle.FetchAsync(() => FetchChangesAsync(
                drainScope.runScope.serverUrl, drainScope.runScope.httpClient, drainScope.runScope.changeCursor,
                drainScope.runScope.deviceId, drainScope.runScope.retryCount, drainScope.runScope.retryBaseDelay,
                drainScope.runScope.shutdown.cts.Token,
                repullThisCycle || normalizationOnlyReplay || drainScope.runScope.startupPrimingPending ||
                    drainScope.runScope.blockedDownloadsAwaitingManifest.Count > 0,
                drainScope.runScope.changeFeedPageLimit, drainScope.runScope.changeFeedReadTimeout));
        }

        internal bool ShouldAttemptUnrestorableItem(ServerFileRecord candidate)
        {
            unrestorableMarkers.TryGetValue(candidate.RelativePath, out var marker);
            var candidateSize = GetFileRecordSizeBytes(candidate);
            // A size change bypasses the policy. A marker recorded at 1024 bytes against a
            // candidate of 2048 bytes returns true at once. If either size is unknown, the
            // decision falls through to the policy.
            if (marker?.LogicalSizeBytes is long markedSize &&
                candidateSize is long candidateByteCount &&
                markedSize != candidateByteCount)
            {
                return true;
            }

            // The marker may be null here, and unrestorableForceProbe together with the current
            // time feed the decision.
            var attempt = UnrestorableItemPolicy.Decide(
                marker,
                candidate.Id,
                candidate.Version,
                GetFileRecordContentHash(candidate),
                unrestorableForceProbe,
                DateTimeOffset.UtcNow,
                null);
            return UnrestorableItemPolicy.AllowsAttempt(attempt);
        }

        internal void MarkUnrestorable(
            ServerFileRecord candidate,
            VellaTor.Core.Sync.UnrestorableReason reason = VellaTor.Core.Sync.UnrestorableReason.Donor,
            string? detail = null)
        {
            var now = DateTimeOffset.UtcNow;
            unrestorableMarkers.TryGetValue(candidate.RelativePath, out var existing);
            // The donor counter rises only when the reason is Donor and there is something new to
            // mark: no marker yet, a marker for a different id, version or content hash, or a
            // marker with a different reason. Re-marking the same item with the same reason leaves
            // it unchanged.
            if (existing == null || !UnrestorableItemPolicy.Matches(existing, candidate.Id, candidate.Version, GetFileRecordContentHash(candidate)) ||
                existing.Reason != reason)
            {
                if (reason == VellaTor.Core.Sync.UnrestorableReason.Donor)
                    unrestorableNewlyMarkedDonor++;
            }
            // An integrity failure builds on the existing marker through the policy. Any other
            // reason makes a fresh marker with failure count 0, no next attempt and not terminal.
            // That fresh marker keeps the original MarkedAtUtc only when id, version and hash
            // still match; otherwise it restarts at now.
            var marker = reason == VellaTor.Core.Sync.UnrestorableReason.IntegrityFailure
                ? UnrestorableItemPolicy.AfterIntegrityFailure(existing,
                    candidate.RelativePath, candidate.Id, candidate.Version, GetFileRecordContentHash(candidate),
                    GetFileRecordSizeBytes(candidate), detail, now)
                : new VellaTor.Core.Sync.UnrestorableMarker(
                    candidate.RelativePath, candidate.Id, candidate.Version, GetFileRecordContentHash(candidate),
                    existing != null && UnrestorableItemPolicy.Matches(existing, candidate.Id, candidate.Version, GetFileRecordContentHash(candidate))
                        ? existing.MarkedAtUtc : now,
                    now, reason, detail, GetFileRecordSizeBytes(candidate), 0, null, false);
            // The store is written before the in-memory map, so if the write throws, the
            // dictionary keeps its previous marker.
            drainScope.runScope.stateStore.UpsertUnrestorable(
                marker.RelativePath, marker.ItemId, marker.Version, marker.ContentHash, marker.LastProbeUtc,
                marker.Reason, marker.Detail, marker.LogicalSizeBytes, marker.FailureCount,
                marker.NextAttemptUtc, marker.IsTerminal);
            unrestorableMarkers[candidate.RelativePath] = marker;
        }

        /// <summary>
        /// The reason text is stored as the marker's detail, under the IntegrityFailure reason.
        /// </summary>
        internal void MarkIntegrityFailure(ServerFileRecord candidate, string reason)
            => MarkUnrestorable(candidate, VellaTor.Core.Sync.UnrestorableReason.IntegrityFailure, reason);

        internal void ClearUnrestorable(string relativePath)
        {
            // The store is touched only when the in-memory map held the path, so a path missing
            // from the map leaves the store as it is.
            if (unrestorableMarkers.Remove(relativePath))
                drainScope.runScope.stateStore.RemoveUnrestorable(relativePath);
        }

        // A server prefix-delete wipes the whole subtree, so it also clears the
        // unrestorable markers of its descendants.
        internal void ClearUnrestorableForDeletion(string relativePath, bool isPrefixDelete)
        {
            ClearUnrestorable(relativePath);
            if (!isPrefixDelete)
                return;
            // ToList copies the matching keys first, because ClearUnrestorable removes entries
            // from the same dictionary. Removing while enumerating it directly would throw
            // InvalidOperationException.
            foreach (var marked in unrestorableMarkers.Keys.Where(
                         marked => VellaTor.Core.Sync.UnrestorableItemPolicy
                             .IsAtOrUnderDeletedPrefix(marked, relativePath)).ToList())
            {
                ClearUnrestorable(marked);
            }
        }

        /// <summary>
        /// Captures a target snapshot for each candidate and returns the ones that succeeded, in
        /// input order. Of three candidates with the second locked, the first and third come back.
        /// Snapshots are keyed by relative path, so a later capture of the same path overwrites an
        /// earlier one.
        /// </summary>
        internal async Task<List<(ServerFileRecord Candidate, string ResolvedPath)>> CaptureBatchTargetsAsync(
            IEnumerable<(ServerFileRecord Candidate, string ResolvedPath)> candidates)
        {
            var capturable = new List<(ServerFileRecord Candidate, string ResolvedPath)>();
            foreach (var entry in candidates)
            {
                try
                {
                    batchTargetSnapshots[entry.Candidate.RelativePath] = await RootedInboundMutation.CaptureAsync(
                        drainScope.runScope.folderPath, entry.Candidate.RelativePath, drainScope.runScope.shutdown.cts.Token);
                    capturable.Add(entry);
                }
                catch (Exception ex) when (IsTransientReadOnlyTargetFailure(ex))
                {
                    drainScope.runScope.blockedRetryItems[entry.Candidate.RelativePath] = entry.Candidate;
                    drainScope.runScope.stateStore.UpsertBlockedDownload(
                        entry.Candidate.RelativePath,
                        entry.Candidate.Id,
                        entry.Candidate.Version,
                        GetFileRecordContentHash(entry.Candidate),
                        GetFileRecordLogicalSize(entry.Candidate));
                    Console.WriteLine(
                        $"[sync][BLOCKED] reason=SYNC_FILE_LOCKED phase=batch-capture path={LogValue.Escape(entry.Candidate.RelativePath)} v{entry.Candidate.Version}: {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
                }
            }

            return capturable;
        }

        /// <summary>
        /// Adapts the candidate-and-path tuple to the unrestorable check, ignoring ResolvedPath.
        /// </summary>
        internal bool ShouldAttemptCandidate((ServerFileRecord Candidate, string ResolvedPath) t)
        {
            return ShouldAttemptUnrestorableItem(t.Candidate);
        }

        internal void ClearActiveBlockedRetry(string relativePath)
        {
            // Only paths in this cycle's active set are cleared from blockedRetryItems and the
            // store. Other blocked items stay untouched.
            if (activeBlockedRetries.Remove(relativePath))
            {
                drainScope.runScope.blockedRetryItems.Remove(relativePath);
                drainScope.runScope.stateStore.RemoveBlockedDownload(relativePath);
            }
        }

        internal async Task<long?> GetRetirementCaptureGenerationAsync()
        {
            // The flag is set before the await, so preparation is tried at most once per cycle. If
            // PrepareAsync throws or returns null, later calls return the stored null without
            // retrying.
            if (!retirementPreparationAttempted)
            {
                retirementPreparationAttempted = true;
                // The watcher barrier and the rename observation pump are drained through
                // delegates, each bounded by a five-second timeout, before the generation is
                // taken.
                retirementGeneration = await drainScope.runScope.remoteDirectoryRetirementEffects.PrepareAsync(
                    ct =>
                        drainScope.runScope.watcherDeliveryBarrier.DrainAsync(
                            drainScope.runScope.folderPath, TimeSpan.FromSeconds(5), ct),
                    ct => drainScope.runScope.renameObservationPump.DrainAsync(ct),
                    TimeSpan.FromSeconds(5),
                    drainScope.runScope.shutdown.cts.Token);
            }

            return retirementGeneration;
        }

        /// <summary>
        /// True only when the rename stays within the folder, the apply step reports success, and
        /// the source directory no longer exists afterwards. GetResult blocks the calling thread
        /// until the retirement generation is ready, which on the first call includes the whole
        /// preparation.
        /// </summary>
        internal bool TryApplyRetiredDirectoryRename(PendingDirectoryRename observation)
        {
            var physicalSource = Path.Combine(drainScope.runScope.folderPath, observation.Source.Replace('/', Path.DirectorySeparatorChar));
            if (!IsDirectoryRenameInFolder(drainScope.runScope.folderPath, physicalSource, observation.Destination, drainScope.runScope.excludePatterns))
                return false;
            return ApplyRetiredDirectoryRename(
                drainScope.runScope.folderPath,
                physicalSource,
                drainScope.runScope.configuredFolderId,
                observation.Source,
                observation.Destination,
                observation.Observation,
                drainScope.runScope.remoteDirectoryRetirementEffects,
                GetRetirementCaptureGenerationAsync().GetAwaiter().GetResult()) &&
                !Directory.Exists(physicalSource);
        }
    }

    private sealed partial class PublishedPathCollisionClosure
    {
        /// <summary>
        /// The set of remote paths already published in this pass.
        /// </summary>
        public HashSet<string> publishedRemotePaths;
        public HashSet<string> collidingLocalPaths;
        /// <summary>
        /// Links back to the change-apply cycle whose run scope these collision checks use.
        /// </summary>
        public ChangeApplyCycleClosure reconcileScope;
    }
}
