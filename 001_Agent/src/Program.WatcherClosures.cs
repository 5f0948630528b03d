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

// Closures of an older watcher path: SyncSession.OnWatcherCreated/Changed/Renamed (Program.SyncSession.cs)
// supersede the Watcher*Closure classes below. Moved here out of Program.Closures.cs; held out of the build (README).
internal partial class Program
{
    private sealed partial class WatcherCreatedClosure
    {
        internal async Task HandleCreatedAsync()
        {
            try
            {
                // Checked before the self-write marker: a create the agent produced while applying
                // an inbound move is dropped and its authorization hold cleared, not released, so
                // it is never uploaded back as a local change.
                if (await watcherScope.inboundMoveSuppressions.ShouldSuppressTargetMutationAsync(e.FullPath, watcherScope.shutdown.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(ownHold);
                    return;
                }

                // A create the agent caused by writing a marker file is consumed here, once per
                // event, so the watcher does not treat the agent's own write as a user edit.
                if (await watcherScope.markerSelfWriteSuppression.TryConsumeAsync(WatcherChangeTypes.Created, e.FullPath, watcherScope.shutdown.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(ownHold);
                    return;
                }

                // From here the event counts as a real local change, so the hold this handler owns
                // is released before processing. The finally block releases it again, so the
                // release must tolerate a second call.
                AgentReaderMode.ReleaseOwnWatcherHold(ownHold);

                if (watcherScope.verboseWatcherLogs)
                {
                    Console.WriteLine("[sync] Watcher created: " + LogValue.Escape(e.FullPath));
                }

                // A new directory is handled as a snapshot of itself plus its contents, because
                // the watcher may not raise events for entries that were already inside it when it
                // appeared, for example a folder moved in from outside.
                if (Directory.Exists(e.FullPath))
                {
                    await ProcessLocalDirectorySnapshot(
                        e.FullPath,
                        watcherScope.folderPath,
                        watcherScope.serverUrl,
                        watcherScope.httpClient,
                        watcherScope.stateStore,
                        watcherScope.knownHashes,
                        watcherScope.suppressUntilUtc,
                        watcherScope.inMemoryStateGate,
                        watcherScope.pathLocks,
                        watcherScope.excludePatterns,
                        watcherScope.uploadQueue,
                        watcherScope.objectsRoot,
                        watcherScope.maxUploadBytes,
                        watcherScope.retryCount,
                        watcherScope.retryBaseDelay,
                        watcherScope.markerSelfWriteSuppression,
                        authorizationObservation,
                        watcherScope.shutdown.cts.Token);

                    // The full path is passed as the starting point for the adoption plan despite
                    // the variable name. Candidates are filtered through IsPathInFolder, so
                    // excluded or out-of-folder entries are never adopted.
                    var relativePath = e.FullPath;
                    // Adoption is capped at 2000 entries so one huge directory cannot stall the
                    // watcher. Past the cap the plan reports Truncated and the rest is left to a
                    // full scan.
                    var adoption = NewDirectoryAdoption.Plan(
                        relativePath,
                        candidatePath => IsPathInFolder(candidatePath, watcherScope.folderPath, watcherScope.excludePatterns),
                        2000);
                    // Directories are processed before files, so parent entries exist on the
                    // server before the files inside them are uploaded.
                    foreach (var path in adoption.Directories)
                    {
                        await ProcessLocalDirectorySnapshot(
                            path,
                            watcherScope.folderPath,
                            watcherScope.serverUrl,
                            watcherScope.httpClient,
                            watcherScope.stateStore,
                            watcherScope.knownHashes,
                            watcherScope.suppressUntilUtc,
                            watcherScope.inMemoryStateGate,
                            watcherScope.pathLocks,
                            watcherScope.excludePatterns,
                            watcherScope.uploadQueue,
                            watcherScope.objectsRoot,
                            watcherScope.maxUploadBytes,
                            watcherScope.retryCount,
                            watcherScope.retryBaseDelay,
                            watcherScope.markerSelfWriteSuppression,
                            authorizationObservation,
                            watcherScope.shutdown.cts.Token);
                    }
                    foreach (var path in adoption.Files)
                    {
                        await ProcessLocalFileSnapshot(
                            path,
                            watcherScope.folderPath,
                            watcherScope.serverUrl,
                            watcherScope.httpClient,
                            watcherScope.stateStore,
                            watcherScope.knownHashes,
                            watcherScope.suppressUntilUtc,
                            watcherScope.inMemoryStateGate,
                            watcherScope.pathLocks,
                            watcherScope.excludePatterns,
                            watcherScope.uploadQueue,
                            watcherScope.objectsRoot,
                            watcherScope.maxUploadBytes,
                            watcherScope.retryCount,
                            watcherScope.retryBaseDelay,
                            authorizationObservation,
                            watcherScope.shutdown.cts.Token);
                    }

                    // When truncated, a manual full scan is requested so the remaining entries
                    // sync soon instead of waiting for the periodic audit. With a 2000 cap and
                    // 5000 entries, about 3000 would be left to that scan.
                    if (adoption.Truncated)
                    {
                        Console.WriteLine(
                            $"[sync] Watcher adopted {adoption.EntryCount} entries from new directory {LogValue.Escape(e.FullPath)}; requested a full scan for the remainder");
                        Telemetry.CaptureNotice(
                            "New directory exceeded the inline adoption bound " +
                            $"({adoption.EntryCount} entries); requested a full scan so the remainder is not left to the periodic audit.",
                            "sync.watcher",
                            ["new-directory-adoption-truncated"]);
                        watcherScope.fullScanScheduler.RequestManual();
                    }
                    else if (adoption.EntryCount > 0 && watcherScope.verboseWatcherLogs)
                    {
                        Console.WriteLine($"[sync] Watcher adopted {adoption.EntryCount} pre-existing entries from {LogValue.Escape(e.FullPath)}");
                    }

                    // Returns so a directory is never also passed to the file snapshot path below.
                    return;
                }

                await ProcessLocalFileSnapshot(
                    e.FullPath,
                    watcherScope.folderPath,
                    watcherScope.serverUrl,
                    watcherScope.httpClient,
                    watcherScope.stateStore,
                    watcherScope.knownHashes,
                    watcherScope.suppressUntilUtc,
                    watcherScope.inMemoryStateGate,
                    watcherScope.pathLocks,
                    watcherScope.excludePatterns,
                    watcherScope.uploadQueue,
                    watcherScope.objectsRoot,
                    watcherScope.maxUploadBytes,
                    watcherScope.retryCount,
                    watcherScope.retryBaseDelay,
                    authorizationObservation,
                    watcherScope.shutdown.cts.Token);
            }
            finally
            {
                AgentReaderMode.ReleaseOwnWatcherHold(ownHold);
                authorizationLease.Dispose();
                watcherScope.FinishWatcherEvent();
            }
        }
    }

    private sealed class WatcherChangedClosure
    {
        public FileSystemEventArgs e;
        public bool heldHere;
        public string observedRelativePath;
        public LocalMutationAuthorizationObservation authorizationObservation;
        public AuthorizationQuarantineEntry ownHold;
        public MutationAuthorizationLease authorizationLease;
        public SyncSession watcherScope;

        internal bool IsSuppressedPath()
        {
            // Suppression windows are read under the shared in-memory gate because the apply path
            // updates them concurrently.
            return IsSuppressed(e.FullPath, watcherScope.suppressUntilUtc, watcherScope.inMemoryStateGate);
        }

        internal bool QuarantineUpdate()
        {
            // The assignment records whether this handler placed the quarantine hold itself, so
            // only a hold it owns is released later.
            return heldHere = AgentReaderMode.QuarantineObservedMutation(
                observedRelativePath,
                "watcher-update",
                authorizationObservation,
                CurrentLocalFacts(watcherScope.stateStore, e.FullPath));
        }

        internal async Task HandleChangedAsync()
        {
            try
            {
                // The order matches the create handler: inbound-move suppression first, then
                // consumption of the marker self-write, and only then release of the hold.
                if (await watcherScope.inboundMoveSuppressions.ShouldSuppressTargetMutationAsync(e.FullPath, watcherScope.shutdown.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(ownHold);
                    return;
                }

                if (await watcherScope.markerSelfWriteSuppression.TryConsumeAsync(WatcherChangeTypes.Changed, e.FullPath, watcherScope.shutdown.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(ownHold);
                    return;
                }

                AgentReaderMode.ReleaseOwnWatcherHold(ownHold);

                if (watcherScope.verboseWatcherLogs)
                {
                    Console.WriteLine("[sync] Watcher changed: " + LogValue.Escape(e.FullPath));
                }

                await ProcessLocalFileSnapshot(
                    e.FullPath,
                    watcherScope.folderPath,
                    watcherScope.serverUrl,
                    watcherScope.httpClient,
                    watcherScope.stateStore,
                    watcherScope.knownHashes,
                    watcherScope.suppressUntilUtc,
                    watcherScope.inMemoryStateGate,
                    watcherScope.pathLocks,
                    watcherScope.excludePatterns,
                    watcherScope.uploadQueue,
                    watcherScope.objectsRoot,
                    watcherScope.maxUploadBytes,
                    watcherScope.retryCount,
                    watcherScope.retryBaseDelay,
                    authorizationObservation,
                    watcherScope.shutdown.cts.Token);
            }
            finally
            {
                AgentReaderMode.ReleaseOwnWatcherHold(ownHold);
                authorizationLease.Dispose();
                watcherScope.FinishWatcherEvent();
            }
        }
    }

    private sealed class WatcherRenamedClosure
    {
        public RenamedEventArgs e;
        public MutationAuthorizationLease authorizationLease;
        public LocalMutationAuthorizationObservation authorizationObservation;
        public bool renameJournaled;
        public SyncSession watcherScope;

        internal async Task HandleRenamedAsync()
        {
            try
            {
                await ProcessLocalRenameSnapshot(
                    e,
                    watcherScope.folderPath,
                    watcherScope.serverUrl,
                    watcherScope.httpClient,
                    watcherScope.stateStore,
                    watcherScope.knownHashes,
                    watcherScope.suppressUntilUtc,
                    watcherScope.inMemoryStateGate,
                    watcherScope.pathLocks,
                    watcherScope.excludePatterns,
                    watcherScope.uploadQueue,
                    watcherScope.renameIntents,
                    watcherScope.objectsRoot,
                    watcherScope.maxUploadBytes,
                    watcherScope.retryCount,
                    watcherScope.retryBaseDelay,
                    watcherScope.pendingLocalRenameEchoes,
                    authorizationObservation,
                    renameJournaled,
                    watcherScope.shutdown.cts.Token);
            }
            finally
            {
                authorizationLease.Dispose();
                watcherScope.FinishWatcherEvent();
            }
        }
    }
}
