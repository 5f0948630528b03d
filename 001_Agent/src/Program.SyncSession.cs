/*
 * Holds one sync session's shared state and the handlers that turn process events and local
 * filesystem watcher events into sync work. Console interrupts and SIGTERM cancel a shared token
 * and start a delayed forced exit. Unhandled background exceptions are sorted into clean shutdown,
 * a removed sync folder or a fatal error. Watcher create, change and delete events pass a common
 * gate (readiness, tracking, exclusions, relative path), record a filesystem generation and take a
 * mutation-authorization lease. They then schedule asynchronous work that reconciles, hashes or
 * only records the path, and that work disposes the lease on every exit. The remaining session
 * methods wrap root startup, rename receipts and provenance, status reporting and background
 * change streaming over the same fields.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Auth;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

internal partial class Program
{
    private sealed partial class Callbacks
    {
        /// <summary>
        /// Returns the trailing general exception from a batch upload result tuple; the three typed
        /// exception slots are not examined here.
        /// </summary>
        internal Exception ErrorOf((List<BatchUploadResultEntry>, DeviceUploadCoordinationException, RelayHeadUnreadableException, UploadIdentityHistoryUnavailableException, Exception) result)
        {
            return result.Item5;
        }

        /// <summary>
        /// A null exception means the result succeeded, and any non-null value counts as an error.
        /// </summary>
        internal bool IsError(Exception error)
        {
            return error != null;
        }

        /// <summary>
        /// The cost is clamped to at least one, so empty or negative-size entries still carry
        /// weight: SizeBytes 0 gives 1, and 500 gives 500.
        /// </summary>
        internal long CostOf(DurableUploadQueueEntry entry)
        {
            return Math.Max(1L, entry.SizeBytes);
        }

        /// <summary>
        /// Unlike CostOf, this returns the raw size, so a zero-byte entry reports 0.
        /// </summary>
        internal long SizeOf(DurableUploadQueueEntry entry)
        {
            return entry.SizeBytes;
        }

        /// <summary>
        /// True for deleted records and also for live records whose content hash is not in keyed
        /// form.
        /// </summary>
        internal bool IsDeletedOrUnkeyed(ServerFileRecord record)
        {
            return record.IsDeleted
                || !KeyedContentHash.IsKeyed(record.ContentHash);
        }

        internal int ReasonCount(KeyValuePair<string, int> x)
        {
            return x.Value;
        }

        /// <summary>
        /// Renders a tally as "key=count", so the pair ("timeout", 3) becomes "timeout=3".
        /// </summary>
        internal string FormatReasonCount(KeyValuePair<string, int> x)
        {
            return $"{x.Key}={x.Value}";
        }

        internal int OutcomeCount(KeyValuePair<string, int> x)
        {
            return x.Value;
        }

        internal string FormatOutcomeCount(KeyValuePair<string, int> x)
        {
            return $"{x.Key}={x.Value}";
        }

        /// <summary>
        /// A rename destination is usable only if the authorization inference policy accepts the
        /// new relative path under the mutation-quarantine state read at the moment of the call.
        /// </summary>
        internal bool CanUseRenameDestination(ScanRenameMatch match)
        {
            return AuthorizationRenameInferencePolicy.CanUseDestination(
                match.NewRelativePath,
                AgentReaderMode.IsMutationQuarantined);
        }

        /// <summary>
        /// Keeps only the first two path strings and drops the third element and the local state
        /// entry.
        /// </summary>
        internal (string, string) PathPair((string, string, string, LocalStateEntry) o)
        {
            return (o.Item1, o.Item2);
        }

        internal Task<string> HashFile(string path)
        {
            return ComputeFileHash(path);
        }

        internal bool IsLoaded(AgentAuthSession loaded)
        {
            return loaded != null;
        }
    }

    /// <summary>
    /// Turns console interrupts and SIGTERM into cooperative cancellation of one shared token, with
    /// a timed fallback exit if cancellation does not end the process.
    /// </summary>
    private sealed class ShutdownHandler
    {
        /// <summary>
        /// Must be assigned before any handler fires, because RequestShutdown cancels it without a
        /// null check.
        /// </summary>
        public CancellationTokenSource cts;

        internal void OnCancelKeyPress(object sender, ConsoleCancelEventArgs eventArgs)
        {
            // Setting Cancel keeps the runtime from terminating the process at once, so shutdown
            // runs through the token instead.
            eventArgs.Cancel = true;
            RequestShutdown("console interrupt");
        }

        internal void RequestShutdown(string reason)
        {
            Console.WriteLine("[sync] Shutdown requested (" + reason + ") — stopping…");
            // Cancellation comes before the watchdog starts, so workers see the shutdown request
            // first.
            cts.Cancel();
            // Acts as a watchdog: if the process is still alive 15 seconds after cancellation, it
            // logs and exits with code 143. Each call starts its own watchdog.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(15));
                Console.WriteLine("[sync] Graceful shutdown stalled — forcing exit.");
                Environment.Exit(143);
            });
        }

        internal void OnSigterm(PosixSignalContext context)
        {
            // Cancel = true suppresses the default SIGTERM termination, so SIGTERM takes the same
            // graceful path as a console interrupt.
            context.Cancel = true;
            RequestShutdown("SIGTERM");
        }
    }

    private sealed partial class SyncSession
    {
        /// <summary>
        /// Root of the synced folder; watcher paths are made relative to it and exclusions are
        /// evaluated from it.
        /// </summary>
        public string folderPath = null!;
        public string serviceRoot = null!;
        public string stateRoot = null!;
        public string objectsRoot = null!;
        public string trashRoot = null!;
        public string queueRoot = null!;
        public string downloadsRoot = null!;
        public string signaturesRoot = null!;
        public IReadOnlyList<string> startupServicePaths = null!;
        public bool rootWasEstablished;
        public string? configuredDeviceId;
        public TimeSpan rootStartupTimeout;
        public string configuredFolderId = null!;
        public string deviceId = null!;
        public long syncProgressGeneration;
        public string serverUrl = null!;
        public HttpClient httpClient = null!;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public HashSet<string> excludePatterns = null!;
        public AuthorizationMutationQuarantineStore mutationQuarantine = null!;
        public LocalStateStore stateStore = null!;
        public RenameIntentCoordinator renameIntents = null!;
        /// <summary>
        /// Per-path suppression deadlines; in every call shown here this map is passed together
        /// with inMemoryStateGate.
        /// </summary>
        public Dictionary<string, DateTimeOffset> suppressUntilUtc = null!;
        public object inMemoryStateGate = null!;
        public AgentAuthSession authSession = null!;
        public DurableUploadQueueStore uploadQueue = null!;
        public FullScanScheduler fullScanScheduler = null!;
        public List<string> browseRoots = null!;
        public ManagedAuthState standaloneBrowseAuthState = null!;
        public CancellationTokenSource browseCts = null!;
        public BackgroundAuthRefreshSignal backgroundAuthRefresh = null!;
        public LateRenameConvergence lateRenameConvergence = null!;
        public RemoteDirectoryRetirementEffects remoteDirectoryRetirementEffects = null!;
        public WatcherDeliveryBarrier watcherDeliveryBarrier = null!;
        /// <summary>
        /// Read with Volatile.Read from watcher threads; while it is false, create, change and
        /// delete events are dropped before any generation or authorization bookkeeping.
        /// </summary>
        public bool localEventsReady;
        public LocalFilesystemSnapshotGeneration localFilesystemGeneration = null!;
        public FingerprintVerificationLatch fingerprintVerificationLatch = null!;
        public InboundMoveSuppressionRegistry inboundMoveSuppressions = null!;
        public LocalMarkerSelfWriteSuppression markerSelfWriteSuppression = null!;
        public bool verboseWatcherLogs;
        /// <summary>
        /// Passed into every reconcile, drift, staging and hashing call in this class.
        /// </summary>
        public Dictionary<string, string> knownHashes = null!;
        public PathLockRegistry pathLocks = null!;
        public long maxUploadBytes;
        public LocalTrashStore localTrash = null!;
        public PendingLocalRenameEchoRegistry pendingLocalRenameEchoes = null!;
        /// <summary>
        /// Each payload tuple carries the rename event, the authorization observation taken for it
        /// and a held flag.
        /// </summary>
        public RenameObservationPump<(RenamedEventArgs Event, LocalMutationAuthorizationObservation Observation, bool Held)>
            renameObservationPump = null!;
        public SyncWatcherErrorThrottle syncWatcherErrors = null!;
        public FileSystemWatcher watcher = null!;
        public TimeSpan watcherStartDegradeDelay;
        public DateTimeOffset lastWatcherStartDegradeUtc;
        public int? launcherPid;
        public int objectGcIntervalHours;
        public int objectGcGraceHours;
        public int trashRetentionDays;
        public long trashMaxBytes;
        public RestagePollBudget restagePollBudget = null!;
        public RestageDonorSnapshot restageDonorSnapshot = null!;
        public RestageFailureState restageFailures = null!;
        public FullManifestReconcileRequest fullManifestReconcile = null!;
        public HashSet<string> encryptedDownloadsAwaitingFolderKey = null!;
        public long syncStatusSequence;
        public UploadsHeldStatusRelease uploadsHeldStatusRelease = null!;
        public string? lastStatusSignature;
        public ChangeWaitRecovery changeWaitRecovery = null!;
        public string? apiToken;
        public bool batchEnabled;
        public int uploadBatchMaxFiles;
        public long uploadBatchTargetBytes;
        public long batchFileSizeThreshold;
        public string configuredUserId = null!;
        public long changeCursor;
        public bool startupPrimingPending;
        public IReadOnlyList<BlockedDownloadRecord> blockedDownloadsAwaitingManifest = null!;
        public int changeFeedPageLimit;
        public TimeSpan changeFeedReadTimeout;
        public Dictionary<string, ServerFileRecord> blockedRetryItems = null!;
        public HeldRemovalRestoreScope heldRestoreScope = null!;
        public HashSet<string> reportedCaseOnlyCollisions = null!;
        public ScanTelemetry scanTelemetry = null!;
        public SyncFailureEpisodeGate backgroundIoFailureGate = null!;
        /// <summary>
        /// Owns the cancellation token that scheduled watcher work uses and that the
        /// unhandled-exception handler checks when classifying a failure.
        /// </summary>
        public ShutdownHandler shutdown = null!;

        /// <summary>
        /// Bundles the folder layout and the host filesystem operations into one startup
        /// preparation call. The six service subfolders are listed explicitly. The materialization
        /// callback inverts TryRequestMaterialization, so it reports true when a request could not
        /// be made. Root identity capture is supplied only on Windows, and null is passed
        /// elsewhere.
        /// </summary>
        internal RootStartupResult PrepareRootStartup()
        {
            return AgentRootStartup.Prepare(
                folderPath,
                serviceRoot,
                stateRoot,
                [objectsRoot, trashRoot, stateRoot, queueRoot, downloadsRoot, signaturesRoot],
                startupServicePaths,
                rootWasEstablished,
                configuredDeviceId,
                new RootStartupIo(
                    Directory.Exists,
                    path => Directory.CreateDirectory(path),
                    FolderSessionPathSafety.IsSafeFolderSessionPath,
                    PauseExternalSync,
                    LoadOrCreateDeviceId,
                    FolderSessionPathSafety.IsMaterializationPending,
                    path => !FolderSessionPathSafety.TryRequestMaterialization(path),
                    OperatingSystem.IsWindows()
                        ? root => RootedInboundMutation.CaptureRootIdentity(root)
                        : null),
                rootStartupTimeout);
        }

        /// <summary>
        /// The path argument is ignored. The method returns true at the first startup service path
        /// whose materialization request succeeds, and false for an empty list or when every
        /// request fails.
        /// </summary>
        internal bool RequestStartupMaterialization(string _)
        {
            return startupServicePaths.Any(FolderSessionPathSafety.TryRequestMaterialization);
        }

        /// <summary>
        /// Runs for exceptions that escape background threads. Classification uses the exception,
        /// whether shutdown was already requested and whether the sync folder still exists.
        /// </summary>
        internal void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var error = e.ExceptionObject as Exception;
            var shutdownDisposition = AgentShutdownExitPolicy.Classify(
                error,
                shutdown.cts.IsCancellationRequested,
                SyncRootGuard.RootIsGone(folderPath));
            // Exceptions from tasks torn down by a requested shutdown end the process with code
            // 143 after a flush, instead of being reported as crashes.
            if (shutdownDisposition == AgentShutdownDisposition.CleanShutdown)
            {
                Console.WriteLine(
                    "[sync] Background task canceled during shutdown (" +
                    error?.GetType().Name + ") — expected, not a crash.");
                Console.Out.Flush();
                Environment.Exit(143);
                return;
            }
            // A deleted sync folder also ends the process with 143, but it is logged as a removal
            // rather than a fatal error.
            if (shutdownDisposition == AgentShutdownDisposition.SyncRootRemoved)
            {
                Console.WriteLine(
                    "[sync][REMOVED] reason=SYNC_FOLDER_REMOVED " +
                    $"Sync folder was deleted ({LogValue.Escape(folderPath)}); stopping sync for this folder.");
                Console.Out.Flush();
                Environment.Exit(143);
                return;
            }
            // Any other case is logged as FATAL and sent to telemetry. This handler does not exit
            // here, so whether the process ends depends on the runtime's IsTerminating.
            Console.WriteLine(
                "[sync][FATAL] reason=INTERNAL_ERROR " +
                $"Unhandled exception on a background thread (terminating={e.IsTerminating}): {error?.GetType().Name}: {error?.Message}");
            Console.Out.Flush();
            // Telemetry failures are swallowed so the handler cannot throw while the process is
            // already failing, and the flush is given a bounded wait.
            try
            {
                if (error is not null)
                {
                    Telemetry.CaptureError($"Agent fatal: unhandled background-thread exception (terminating={e.IsTerminating})", error);
                }
                else
                {
                    Telemetry.CaptureError("Agent fatal: unhandled background-thread exception (no exception object)", (Exception?)null);
                }
                Telemetry.Flush(3000);
            }
            catch { }
        }

        /// <summary>
        /// Reports, at startup, that quarantine storage could not be opened: as a console message,
        /// as a structured degraded status line and as a telemetry notice.
        /// </summary>
        internal void ReportQuarantineStorageUnavailable(Exception exception)
        {
            var failureDiagnostic = AuthorizationMutationQuarantineStore.StorageFailureDiagnostic(
                AuthorizationMutationQuarantineStore.StorageFailureStage.StartupOpen,
                exception);
            Console.WriteLine(
                "[sync][STATE] Authorization quarantine storage unavailable (" +
                failureDiagnostic +
                "); sync workers have not started and this folder will retry automatically.");
            var detectedAtUtc = DateTimeOffset.UtcNow;
            // The report uses sequence 1 and an instance id joining the device id and process id,
            // so device "dev1" in process 4242 gives "dev1:4242".
            var report = new SyncStatusReport
            {
                FolderId = configuredFolderId,
                Phase = SyncPhase.Degraded,
                Cause = SyncCause.LocalStorageUnavailable,
                ReportedAtUtc = detectedAtUtc,
                AgentInstanceId = $"{deviceId}:{Environment.ProcessId}",
                ReportSequence = 1,
                AssignmentGeneration = syncProgressGeneration
            };
            // Issues are projected from the already-built report, so the base report must exist
            // before this with-copy attaches them and marks the issue list complete.
            report = report with
            {
                Issues = SyncStatusIssueProjection.FromReport(
                    report,
                    report.AgentInstanceId,
                    report.ReportSequence,
                    report.AssignmentGeneration,
                    detectedAtUtc),
                IssuesComplete = true
            };
            Console.WriteLine(report.ToLogLine());
            Console.Out.Flush();
            Telemetry.CaptureNotice(
                "Authorization quarantine storage unavailable at startup (" + failureDiagnostic + ")",
                "sync",
                "authorization-quarantine-startup-unavailable");
        }

        /// <summary>
        /// Fetches recent server file records with the session's retry settings and expands each
        /// into zero or more rename manifest entries, passing its keyed hash or null. ToArray
        /// materializes the result before it is returned.
        /// </summary>
        internal async Task<IReadOnlyList<RenameManifestEntry>> LoadRenameManifest(
            CancellationToken token)
        {
            return (await GetRecentFiles(
                    serverUrl,
                    httpClient,
                    retryCount,
                    retryBaseDelay,
                    token))
                .SelectMany(item => RenameManifestEntry.FromRelayRecord(
                    item,
                    KeyedHashOrNull(item)))
                .ToArray();
        }

        /// <summary>
        /// Accepts a relative path only if it passes the syntactic safety check, does not resolve
        /// as Invalid under the rooted guard, stays inside the folder and is not excluded.
        /// </summary>
        internal bool IsUsableLocalPath(string relativePath)
        {
            if (!PreservedLocalResolution.IsSafeRelativePath(relativePath))
            {
                return false;
            }
            // Forward slashes become the platform separator, so "a/b.txt" maps to folderPath plus
            // "\a\b.txt" on Windows.
            var fullPath = Path.Combine(
                folderPath,
                relativePath.Replace('/', Path.DirectorySeparatorChar));
            // The resolved path is discarded and only the failure kind is used; failure kinds
            // other than Invalid still let the path through.
            _ = RootedPathGuard.ResolveExistingPath(
                folderPath,
                relativePath,
                out var pathFailure);
            return pathFailure != RootedPathResolutionFailure.Invalid
                && IsWithinRoot(folderPath, fullPath)
                && !IsExcluded(fullPath, folderPath, excludePatterns);
        }

        /// <summary>
        /// Applies a rename receipt inside a fresh mutation authorization. Case-only renames take a
        /// dedicated path, and every other rename is marked as announced in the quarantine store.
        /// </summary>
        internal void ApplyLocalRenameReceipt(
            string oldPath,
            string newPath,
            bool directory,
            string receipt,
            int sourceVersion,
            string sourceHash,
            bool sourceDirectoryRoot,
            Func<bool> verifySource)
        {
            AgentReaderMode.WithFreshMutationAuthorization(
                () =>
                {
                    // A case-only rename is ordinal-different but case-insensitively equal, such
                    // as "Docs/a.txt" to "docs/a.txt". Plain files and directory roots qualify;
                    // other directories skip to the announcement step.
                    if ((!directory || sourceDirectoryRoot)
                        && !string.Equals(oldPath, newPath, StringComparison.Ordinal)
                        && string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // For a directory root, the quarantine completes the source through a
                        // callback that retires the old spelling in the state store with the
                        // source version and hash, allowing an empty directory.
                        if (sourceDirectoryRoot)
                        {
                            _ = mutationQuarantine.TryCompleteLocalCaseRenameSource(
                                oldPath,
                                newPath,
                                receipt,
                                () => stateStore.TryRetireCaseSpelling(
                                    oldPath,
                                    newPath,
                                    sourceVersion,
                                    sourceHash,
                                    allowEmptyDirectory: true),
                                directoryRoot: true);
                            return;
                        }
                        // Files take full paths built from the folder root, and verifySource is
                        // handed on to the save-path policy.
                        LocalSavePathPolicy.ApplyAcceptedCaseReceipt(
                            Path.Combine(
                                folderPath,
                                oldPath.Replace('/', Path.DirectorySeparatorChar)),
                            Path.Combine(
                                folderPath,
                                newPath.Replace('/', Path.DirectorySeparatorChar)),
                            folderPath,
                            stateStore,
                            mutationQuarantine,
                            receipt,
                            sourceVersion,
                            sourceHash,
                            verifySource);
                        return;
                    }
                    var announced = mutationQuarantine.MarkLocalRenameAnnounced(
                        oldPath,
                        newPath,
                        directory,
                        receipt);
                    // Logs only when at least one entry was marked; a zero count logs nothing.
                    if (announced > 0)
                    {
                        Console.WriteLine(
                            "[sync][IMPORTANT][LOCAL-RENAME-ANNOUNCED] " +
                            $"{LogValue.Escape(oldPath)} -> {LogValue.Escape(newPath)} " +
                            "(other devices move an unchanged copy; an edited copy keeps both names)");
                    }
                });
        }

        internal Task<HttpResponseMessage> StartRenameHintPublication(
            RenameIntent intent,
            Func<Task<HttpResponseMessage>> start)
        {
            return renameIntents.StartHintPublication(intent, start);
        }

        /// <summary>
        /// A claim is produced only when the renamed path has exactly one source and that source
        /// has a synced state entry with a positive version and a non-empty last synced hash. Zero
        /// or several sources give null.
        /// </summary>
        internal string? RenameProvenanceClaimFor(string relativePath)
        {
            var sources = mutationQuarantine.RenameSourcesOf(relativePath);
            if (sources.Count != 1)
            {
                return null;
            }
            var entry = stateStore.Get(sources[0]);
            if (entry is null
                || entry.Version <= 0
                || string.IsNullOrEmpty(entry.LastSyncedHash))
            {
                return null;
            }
            return RenameProvenance.Claim(sources[0], entry.LastSyncedHash);
        }

        internal bool IsUsableQueuedPath(string relativePath)
        {
            return renameIntents.IsUsableQueuedPath(relativePath);
        }

        /// <summary>
        /// Records a suppression deadline for the path in the shared map, using the in-memory gate.
        /// </summary>
        internal void SuppressPath(string path, DateTimeOffset until)
        {
            LockAndSuppress(path, suppressUntilUtc, inMemoryStateGate, until);
        }

        internal string? CurrentAccessToken()
        {
            return authSession.AccessToken;
        }

        internal bool IsExcludedPath(string fullPath)
        {
            return IsExcluded(
                fullPath,
                folderPath,
                excludePatterns);
        }

        /// <summary>
        /// Captures the upload conflict scope for this server and folder. A complete scope serves
        /// as the completion source; otherwise the durable upload queue does. The authorization
        /// epoch is peeked, so no lease is taken.
        /// </summary>
        internal void ScheduleIntegrityHealIfPending()
        {
            var conflictScope = UploadOperationConflictRecovery.CaptureScope(
                serverUrl,
                configuredFolderId);
            UploadFileStabilityTracker.Current.ScheduleIntegrityHealIfPending(
                folderPath,
                complete: conflictScope.IsComplete
                    ? conflictScope
                    : uploadQueue,
                AgentReaderMode.PeekMutationAuthorization().Epoch,
                fullScanScheduler,
                DateTimeOffset.UtcNow);
        }

        internal Task StartBackgroundChangeStream()
        {
            // The session is supplied as a lambda, so the stream reads the field on each use and
            // picks up a replaced session. Auth refresh requests go through the background refresh
            // signal, and the heartbeat is forced on.
            return StartBackgroundChangeStreamAsync(
                serverUrl,
                browseRoots,
                () => authSession,
                deviceId,
                standaloneBrowseAuthState,
                Callbacks.Instance.OnHeartbeatStopped,
                browseCts,
                backgroundAuthRefresh.Request,
                "Presence heartbeat stopped for this process; folder sync continues. Sign in again on this device if peers keep showing it offline.",
                forceHeartbeat: true);
        }

        internal AgentAuthSession CurrentAuthSession()
        {
            return authSession;
        }

        /// <summary>
        /// Handles a created path. It gates the event and takes an authorization lease, then
        /// schedules work that either records drift for an unauthorized observation or reconciles
        /// the path and settles the lease's pending content.
        /// </summary>
        internal void OnWatcherCreated(object sender, FileSystemEventArgs e)
        {
            // Presence is noted before any filter, so late-rename tracking sees every created
            // path, including ones dropped below.
            lateRenameConvergence.ObservePresent(e.FullPath);
            // The native-observation scope is disposed when this handler returns.
            using var materializationOperation = remoteDirectoryRetirementEffects
                .EnterNativeObservation(e.FullPath);
            // The delivery barrier may claim the event, and a claimed event gets no further
            // handling here.
            if (watcherDeliveryBarrier.TryHandle(
                    e.FullPath,
                    WatcherChangeTypes.Created))
            {
                return;
            }

            // Retirement effects see the creation even when later gates drop the event.
            remoteDirectoryRetirementEffects.ObserveCreated(e.FullPath);
            if (!Volatile.Read(in localEventsReady)
                || !ShouldTrackBackgroundPath(e.FullPath)
                || IsExcluded(e.FullPath, folderPath, excludePatterns)
                || LocalSavePathPolicy.IsNewMacSaveTemporary(
                    e.FullPath,
                    folderPath,
                    stateStore))
            {
                return;
            }

            // Paths that cannot be expressed relative to the sync folder are ignored.
            if (!TryGetRelativePath(folderPath, e.FullPath, out var observedRelativePath))
            {
                return;
            }

            // The generation and latch are updated before authorization, so an event that ends in
            // reconciliation below still counts as a filesystem change.
            localFilesystemGeneration.Record(
                WatcherChangeTypes.Created,
                e.FullPath);
            fingerprintVerificationLatch.SetPending();
            // The lease must be disposed on every path: directly on the reconciliation early
            // return, and otherwise by the scheduled work's outer finally.
            var authorizationLease = AgentReaderMode.BeginMutationAuthorization();
            var authorizationObservation = authorizationLease.Observation;
            var quarantine = AgentReaderMode.GetMutationQuarantine(
                observedRelativePath);
            var heldHere = false;
            // When the mutation needs reconciliation, the event becomes unauthorized
            // reconciliation plus an integrity heal, and no direct work is scheduled.
            if (AgentReaderMode.WatcherMutationNeedsReconciliation(
                    authorizationObservation,
                    () => Directory.Exists(e.FullPath),
                    () => LocalSyncReadFailures.Contains(e.FullPath)))
            {
                AgentReaderMode.RequireUnauthorizedReconciliation();
                authorizationLease.Dispose();
                fullScanScheduler.RequestIntegrityHeal();
                return;
            }
            var ownHold = heldHere
                ? AgentReaderMode.CaptureOwnWatcherHold(
                    quarantine,
                    observedRelativePath)
                : null;

            ScheduleRootedWatcherMutation(async () =>
            {
                try
                {
                    // A create that lands on the target of an inbound move is skipped, as is a
                    // path inside an outbound suppression window.
                    var movedSuppressed = await inboundMoveSuppressions
                        .ShouldSuppressTargetMutationAsync(
                            e.FullPath,
                            shutdown.cts.Token);
                    if (movedSuppressed)
                    {
                        return;
                    }

                    if (ShouldSuppressOutbound(e.FullPath, suppressUntilUtc, inMemoryStateGate))
                    {
                        return;
                    }

                    if (heldHere
                        && !(ownHold?.Matches(quarantine) ?? false))
                    {
                        return;
                    }

                    // Without authorization nothing is reconciled: remote drift for the path is
                    // recorded and an integrity heal is requested.
                    if (!authorizationObservation.Authorized)
                    {
                        await RecordObservedRemoteContentDrift(
                            folderPath,
                            e.FullPath,
                            serverUrl,
                            httpClient,
                            stateStore,
                            objectsRoot,
                            knownHashes,
                            suppressUntilUtc,
                            inMemoryStateGate,
                            excludePatterns,
                            shutdown.cts.Token);
                        fullScanScheduler.RequestIntegrityHeal();
                        return;
                    }

                    var contentReadSucceeded = false;
                    try
                    {
                        // The stability stamp scope covers both the materialization check and the
                        // reconcile.
                        using var _ = AgentReaderMode.EnterCreateStabilityStampIfNeeded(
                            authorizationObservation);
                        // Only non-directories are checked against rename-target suppression,
                        // which uses the inbound move receipts and the missing-or-irreconcilable
                        // set.
                        if (!Directory.Exists(e.FullPath)
                            && RenameSuppression
                                .ShouldSuppressRenameTargetMaterialization(
                                    e.FullPath,
                                    receipts =>
                                        InboundMoveSuppressionRegistry
                                            .TryReadReceipts(
                                                inboundMoveSuppressions,
                                                out receipts),
                                    inMemoryStateGate,
                                    LocalSyncReadFailures.MissingOrIrreconcilable))
                        {
                            return;
                        }

                        // The pin scope stays open for the whole ReconcilePaths call.
                        using (mutationQuarantine.BeginObservedWatcherEventPinScope(
                            folderPath,
                            e.FullPath,
                            authorizationObservation,
                            out var _))
                        {
                            try
                            {
                                await ReconcilePaths(
                                    [e.FullPath],
                                    folderPath,
                                    serverUrl,
                                    httpClient,
                                    stateStore,
                                    localTrash,
                                    objectsRoot,
                                    knownHashes,
                                    suppressUntilUtc,
                                    inMemoryStateGate,
                                    pathLocks,
                                    excludePatterns,
                                    uploadQueue,
                                    maxUploadBytes: maxUploadBytes,
                                    retryCount: retryCount,
                                    retryBaseDelay: retryBaseDelay,
                                    token: shutdown.cts.Token,
                                    verboseWatcherLogs: verboseWatcherLogs,
                                    markerSelfWriteSuppression: markerSelfWriteSuppression);
                            }
                            finally
                            {
                                // Consumed in finally so a success mark left by the read is taken
                                // even when ReconcilePaths throws, and cannot linger for a later
                                // event.
                                contentReadSucceeded =
                                    LocalSyncReadFailures.TryConsumeSuccess(e.FullPath);
                            }
                        }
                    }
                    catch (Exception exception) when (ShouldSuppressRenameReconcileFailure(e.FullPath, exception))
                    {
                        // A rename-settle transient leaves the latch pending so that verification
                        // runs again later; the exception itself is swallowed.
                        if (IsRenameSettleTransient(exception))
                        {
                            fingerprintVerificationLatch.TryMarkPending();
                            if (verboseWatcherLogs)
                            {
                                Console.WriteLine(
                                    "[sync] Watcher created suppressed by rename suppression: " +
                                    LogValue.Escape(e.FullPath));
                            }
                        }
                        else if (IsExpectedLocalSyncReadFailure(
                                     e.FullPath,
                                     exception,
                                     shutdown.cts.Token))
                        {
                            // A missing or unreadable path is dropped as a retirement candidate
                            // and recorded as irreconcilable, and its pending lease content is
                            // erased.
                            remoteDirectoryRetirementEffects
                                .ClearCandidateAfterIrreconcilableEvidence(e.FullPath);
                            LocalSyncReadFailures.RecordMissingOrIrreconcilableIfAbsent(e.FullPath);
                            authorizationLease.ErasePendingContentWithoutRetaining();
                            if (verboseWatcherLogs)
                            {
                                Console.WriteLine(
                                    "[sync] Watcher deferred missing or unreadable local path: " +
                                    $"path={LogValue.Escape(e.FullPath)} caller=watcher.created=reconcile-paths " +
                                    $"error={exception.GetType().Name}: {LinuxBoundaryDiagnostics.SafeException(exception, folderPath)}");
                            }
                        }
                        else
                        {
                            // Exceptions that the filter accepts but neither branch recognizes
                            // still propagate.
                            throw;
                        }
                    }
                    finally
                    {
                        // A successful read retains content until completion. Otherwise the
                        // content is erased, unless stable content is already pending, in which
                        // case it is kept.
                        if (contentReadSucceeded)
                        {
                            authorizationLease.RetainContentForCompletion();
                        }
                        else if (!authorizationLease.HasPendingStableContent)
                        {
                            authorizationLease.ErasePendingContentWithoutRetaining();
                        }
                    }
                }
                finally
                {
                    // The outer finally disposes the lease even when a suppression check returns
                    // early or an exception escapes.
                    authorizationLease.Dispose();
                }
            });
        }

        /// <summary>
        /// Handles modified paths with the same gating as creation, but directories stop after the
        /// change is recorded. The work first tries staging server bytes or deferring to a scan,
        /// and it hashes the path instead of reconciling it.
        /// </summary>
        internal void OnWatcherChanged(object sender, FileSystemEventArgs e)
        {
            // There is no native-observation scope here, but presence is still recorded before the
            // barrier.
            lateRenameConvergence.ObservePresent(e.FullPath);
            if (watcherDeliveryBarrier.TryHandle(
                    e.FullPath,
                    WatcherChangeTypes.Changed))
            {
                return;
            }

            if (!Volatile.Read(in localEventsReady)
                || !ShouldTrackBackgroundPath(e.FullPath)
                || IsExcluded(e.FullPath, folderPath, excludePatterns)
                || LocalSavePathPolicy.IsNewMacSaveTemporary(
                    e.FullPath,
                    folderPath,
                    stateStore))
            {
                return;
            }

            if (!TryGetRelativePath(folderPath, e.FullPath, out var observedRelativePath))
            {
                return;
            }

            localFilesystemGeneration.Record(
                WatcherChangeTypes.Changed,
                e.FullPath);
            fingerprintVerificationLatch.SetPending();
            // Directory change events only advance the generation and the latch; no lease is taken
            // for them.
            if (Directory.Exists(e.FullPath))
            {
                return;
            }
            var authorizationLease = AgentReaderMode.BeginMutationAuthorization();
            var authorizationObservation = authorizationLease.Observation;
            var quarantine = AgentReaderMode.GetMutationQuarantine(
                observedRelativePath);
            var heldHere = false;
            if (AgentReaderMode.WatcherMutationNeedsReconciliation(
                    authorizationObservation,
                    () => Directory.Exists(e.FullPath),
                    () => LocalSyncReadFailures.Contains(e.FullPath)))
            {
                AgentReaderMode.RequireUnauthorizedReconciliation();
                authorizationLease.Dispose();
                fullScanScheduler.RequestIntegrityHeal();
                return;
            }
            var ownHold = heldHere
                ? AgentReaderMode.CaptureOwnWatcherHold(
                    quarantine,
                    observedRelativePath)
                : null;

            ScheduleRootedWatcherMutation(async () =>
            {
                try
                {
                    if (heldHere
                        && !(ownHold?.Matches(quarantine) ?? false))
                    {
                        return;
                    }

                    if (ShouldSuppressOutbound(e.FullPath, suppressUntilUtc, inMemoryStateGate))
                    {
                        return;
                    }

                    // An unauthorized content change is recorded as remote drift and triggers an
                    // integrity heal. This call is passed CancellationToken.None rather than the
                    // shutdown token.
                    if (!authorizationObservation.Authorized)
                    {
                        await RecordObservedRemoteContentDrift(
                            folderPath,
                            e.FullPath,
                            serverUrl,
                            httpClient,
                            stateStore,
                            objectsRoot,
                            knownHashes,
                            suppressUntilUtc,
                            inMemoryStateGate,
                            excludePatterns,
                            CancellationToken.None);
                        fullScanScheduler.RequestIntegrityHeal();
                        return;
                    }

                    // If the changed content can be staged from immutable server bytes, it is
                    // recorded as pending local work and hashing is skipped.
                    if (TryStageImmutableServerBytesForLocalContent(
                            e.FullPath,
                            folderPath,
                            serverUrl,
                            objectsRoot,
                            stateStore,
                            knownHashes,
                            suppressUntilUtc,
                            inMemoryStateGate,
                            out var stagedPath))
                    {
                        if (verboseWatcherLogs)
                        {
                            Console.WriteLine(
                                $"[sync] Recorded directional content-store bytes as pending local work: {LogValue.Escape(stagedPath)}");
                        }
                        return;
                    }

                    var materializationSuppressed =
                        RenameSuppression.ShouldSuppressDirectMaterialization(
                            e.FullPath,
                            receipts =>
                                InboundMoveSuppressionRegistry.TryReadReceipts(
                                    inboundMoveSuppressions,
                                    out receipts),
                            inMemoryStateGate,
                            LocalSyncReadFailures.MissingOrIrreconcilable);
                    // Suppressed direct materialization is deferred to a full scan requested with
                    // zero delay, so the change is not lost.
                    if (materializationSuppressed)
                    {
                        if (verboseWatcherLogs)
                        {
                            Console.WriteLine(
                                $"[sync] Materialized inbound mutation queued after suppression window: {LogValue.Escape(e.FullPath)}");
                        }
                        fullScanScheduler.RequestScheduled(TimeSpan.Zero);
                        return;
                    }

                    var contentReadSucceeded = false;
                    try
                    {
                        // Only this path is hashed, and the success mark is consumed right after a
                        // normal return.
                        await ComputeHashes(
                            [e.FullPath],
                            folderPath,
                            serverUrl,
                            httpClient,
                            stateStore,
                            objectsRoot,
                            knownHashes,
                            suppressUntilUtc,
                            inMemoryStateGate,
                            pathLocks,
                            excludePatterns,
                            shutdown.cts.Token,
                            verboseWatcherLogs);
                        contentReadSucceeded =
                            LocalSyncReadFailures.TryConsumeSuccess(e.FullPath);
                    }
                    catch (Exception exception) when (ShouldSuppressRenameReconcileFailure(e.FullPath, exception))
                    {
                        // As in the create path, the success mark is also consumed when a handled
                        // exception occurs.
                        contentReadSucceeded =
                            LocalSyncReadFailures.TryConsumeSuccess(e.FullPath);
                        // The unsafe-path failure is compared by reference, so only that exact
                        // shared exception instance matches.
                        var pathResolutionFailed = ReferenceEquals(
                            exception,
                            DurableRootPath.UnsafePathFailure);
                        // For an unsafe path, the missing-or-irreconcilable mark is kept and the
                        // rename-transient branch is skipped.
                        if (!pathResolutionFailed)
                        {
                            LocalSyncReadFailures.ClearMissingOrIrreconcilable(e.FullPath);
                        }
                        if (!pathResolutionFailed && IsRenameSettleTransient(exception))
                        {
                            fingerprintVerificationLatch.TryMarkPending();
                            if (verboseWatcherLogs)
                            {
                                Console.WriteLine(
                                    $"[sync] Watcher modified suppressed by rename suppression or mutation window: {LogValue.Escape(e.FullPath)}");
                            }
                        }
                        else if (IsExpectedLocalSyncReadFailure(
                                     e.FullPath,
                                     exception,
                                     shutdown.cts.Token))
                        {
                            // This is the same deferral as on create, but without clearing the
                            // retirement candidate.
                            LocalSyncReadFailures.RecordMissingOrIrreconcilableIfAbsent(e.FullPath);
                            authorizationLease.ErasePendingContentWithoutRetaining();
                            if (verboseWatcherLogs)
                            {
                                Console.WriteLine(
                                    "[sync] Watcher deferred missing or unreadable local path: " +
                                    $"path={LogValue.Escape(e.FullPath)} caller=watcher.modified=compute-hashes " +
                                    $"error={exception.GetType().Name}: {LinuxBoundaryDiagnostics.SafeException(exception, folderPath)}");
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        // The lease content is settled the same way as on create.
                        if (contentReadSucceeded)
                        {
                            authorizationLease.RetainContentForCompletion();
                        }
                        else if (!authorizationLease.HasPendingStableContent)
                        {
                            authorizationLease.ErasePendingContentWithoutRetaining();
                        }
                    }
                }
                finally
                {
                    authorizationLease.Dispose();
                }
            });
        }

        /// <summary>
        /// Handles deletes. It skips those caused by remote directory retirement or claimed by the
        /// barrier, gates the rest like the other handlers and consults late-rename admission, then
        /// schedules a single-path reconcile.
        /// </summary>
        internal void OnWatcherDeleted(object? sender, FileSystemEventArgs e)
        {
            // Checked before the barrier, so deletions caused by remote directory retirement never
            // reach it.
            if (remoteDirectoryRetirementEffects.ShouldSuppressDeleted(e.FullPath))
            {
                return;
            }
            if (watcherDeliveryBarrier.TryHandle(
                    e.FullPath,
                    WatcherChangeTypes.Deleted))
            {
                return;
            }

            if (!Volatile.Read(in localEventsReady)
                || !ShouldTrackBackgroundPath(e.FullPath)
                || IsExcluded(e.FullPath, folderPath, excludePatterns)
                || LocalSavePathPolicy.IsNewMacSaveTemporary(
                    e.FullPath,
                    folderPath,
                    stateStore))
            {
                return;
            }

            if (!TryGetRelativePath(folderPath, e.FullPath, out var deletedRelativePath))
            {
                return;
            }

            localFilesystemGeneration.Record(
                WatcherChangeTypes.Deleted,
                e.FullPath);
            fingerprintVerificationLatch.SetPending();
            var authorizationLease = AgentReaderMode.BeginMutationAuthorization();
            var authorizationObservation = authorizationLease.Observation;
            // Late-rename admission can suppress the delete outright or require reconciliation.
            // Each of those returns disposes the lease itself because no work is scheduled.
            var lateRenameAdmission = LateRenameAgentWiring.AdmitWatcherDelete(
                lateRenameConvergence,
                e.FullPath,
                deletedRelativePath,
                authorizationObservation);
            if (lateRenameAdmission == LateRenameAgentWiring.WatcherDeleteAdmission.Suppressed)
            {
                authorizationLease.Dispose();
                return;
            }
            if (lateRenameAdmission
                == LateRenameAgentWiring.WatcherDeleteAdmission.Unreconciled)
            {
                AgentReaderMode.RequireUnauthorizedReconciliation();
                authorizationLease.Dispose();
                fullScanScheduler.RequestIntegrityHeal();
                return;
            }
            Func<Task> work = async () =>
            {
                try
                {
                    var movedSuppressed = await inboundMoveSuppressions
                        .ShouldSuppressTargetMutationAsync(
                            e.FullPath,
                            shutdown.cts.Token);
                    if (movedSuppressed)
                    {
                        return;
                    }

                    if (ShouldSuppressOutbound(e.FullPath, suppressUntilUtc, inMemoryStateGate))
                    {
                        return;
                    }

                    // The path is gone, so any recorded read failure for it is cleared before
                    // deciding what to do.
                    LocalSyncReadFailures.Clear(e.FullPath);
                    var relativePath = deletedRelativePath;
                    // Unauthorized or outbound-suppressed deletes, and deletes outside an allowed
                    // explicit subtree, are only observed as a local absence in the state store
                    // instead of being reconciled.
                    if (!authorizationObservation.Authorized
                        || AgentReaderMode.RefreshAndIsOutboundSuppressed())
                    {
                        ObserveUnauthorizedLocalAbsence(relativePath, stateStore);
                        return;
                    }
                    if (!AgentReaderMode.AllowExplicitSubtreeMutation(
                        relativePath,
                        authorizationObservation))
                    {
                        ObserveUnauthorizedLocalAbsence(relativePath, stateStore);
                        return;
                    }
                    if (verboseWatcherLogs)
                    {
                        Console.WriteLine($"[sync] Watcher deleted: {LogValue.Escape(e.FullPath)}");
                    }
                    // An authorized delete reconciles the single path using the session's retry
                    // settings and the shutdown token.
                    await ReconcilePath(
                        e.FullPath,
                        folderPath,
                        serverUrl,
                        httpClient,
                        stateStore,
                        localTrash,
                        objectsRoot,
                        knownHashes,
                        suppressUntilUtc,
                        inMemoryStateGate,
                        pathLocks,
                        excludePatterns,
                        uploadQueue,
                        retryCount,
                        retryBaseDelay,
                        shutdown.cts.Token);
                }
                finally
                {
                    authorizationLease.Dispose();
                }
            };
            // The work is built as a named delegate and scheduled the same way as the create and
            // change work.
            ScheduleRootedWatcherMutation(work);
        }
    }
}
