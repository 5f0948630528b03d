/*
 * Holds the state that Program's upload, rename and remote-session code passes into callbacks, as
 * small sealed classes whose public fields are filled in before their methods are handed on as
 * delegates. UploadDrainClosure carries one drain pass. BatchUploadClosure and
 * BatchConflictClosure reach its queue, client, scope and token through their drain reference
 * instead of copying them. Most upload methods recheck the conflict-recovery scope and the
 * mutation authorization before and after each await, and return an Unverifiable or null result
 * once that authority has lapsed. The snapshot closures open a new stream from a validated
 * snapshot on every call. ChunkUploadClosure reads, hashes and sends one session chunk, and turns
 * server refusals into abort, deferral or session-unusable exceptions.
 */
using System.Net;
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Runtime.InteropServices;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Agent;

internal partial class Program
{
    /// <summary>
    /// relativePath is the destination and renameSourceRelativePath the old path, and both must be
    /// set, together with endpoint, before SendRenameAsync is called.
    /// </summary>
    private sealed class RenameRequestClosure
    {
        public string relativePath;
        public string renameSourceRelativePath;
        public ServerEndpointClosure endpoint;

        internal Task<HttpResponseMessage> SendRenameAsync(CancellationToken ct)
        {
            // The rename is sent as a JSON object with "oldRelativePath" as the old path and
            // "newRelativePath" as the new path.
            var content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, string> { ["oldRelativePath"] = renameSourceRelativePath, ["newRelativePath"] = relativePath }), Encoding.UTF8, "application/json");
            // The rename target is formed by appending "/rename" to endpoint.serverUrl, and the
            // caller's token cancels the POST.
            return endpoint.httpClient.PostAsync(endpoint.serverUrl + "/rename", content, ct);
        }
    }
    /// <summary>
    /// The Ctrl+C handler, the POSIX signal handler and the background session refresh share this
    /// state, and the two handlers stop remote listening only by cancelling remoteCts.
    /// </summary>
    private sealed class RemoteListenClosure
    {
        public CancellationTokenSource remoteCts;
        public string remoteServerUrl;
        public AgentAuthSession listenNoSession;
        public HttpClient listenRefreshHttp;
        public SemaphoreSlim listenRefreshGate;
        public RemoteConnectRenewalBackoff listenRenewBackoff;
        public int? remoteLauncherPid;

        internal void OnCancelKeyPress(object a, ConsoleCancelEventArgs eventArgs)
        {
            // Setting Cancel keeps the runtime from ending the process at once, so shutdown
            // proceeds through the cancelled remoteCts token instead.
            eventArgs.Cancel = true;
            remoteCts.Cancel();
        }

        internal void OnPosixSignal(PosixSignalContext context)
        {
            // Cancelling the signal context suppresses the default termination, which gives the
            // same cooperative shutdown as the Ctrl+C path.
            context.Cancel = true;
            remoteCts.Cancel();
        }

        /// <summary>
        /// Prefers the session stored in the renewal file for remoteServerUrl, and falls back to
        /// listenNoSession when no file path is returned or loading it yields null.
        /// </summary>
        internal AgentAuthSession CurrentSession()
        {
            string a = RemoteAccessContext.SessionFileForRenewal(remoteServerUrl);
            return (a == null ? null : TryLoadAuthSession(a)) ?? listenNoSession;
        }

        internal void RefreshSessionInBackground()
        {
            // The token is read before the refresh starts so that RefreshRemoteSessionAsync is
            // told which token the server rejected.
            string rejected = CurrentSession().AccessToken;
            // The refresh is fire-and-forget. Cancellation during shutdown is swallowed and any
            // other failure goes to telemetry, so the caller never observes the outcome.
            _ = Task.Run(async () =>
            {
                try { await RefreshRemoteSessionAsync(listenRefreshHttp, listenRefreshGate, listenRenewBackoff, remoteServerUrl, rejected, remoteLauncherPid.HasValue, remoteCts.Token); }
                catch (OperationCanceledException) { /* shutdown */ }
                catch (Exception ex) { Telemetry.CaptureError("remote-listen browse session refresh failed", ex); }
            });
        }
    }
    /// <summary>
    /// State for one upload drain pass, used as predicates that filter pending queue entries and by
    /// ContinueDrainAsync to decide on another pass. deferredRestageEntries is passed into the
    /// recursive drain, so deferrals carry across window passes.
    /// </summary>
    private sealed class UploadDrainClosure
    {
        public DurableUploadQueueStore uploadQueue;
        public HttpClient httpClient;
        public string serverUrl;
        public HashSet<string> deferredRestageEntries;
        public UploadConflictRecoveryScope conflictRecoveryScope;
        public VellaTor.Agent.LocalMutationAuthorizationObservation currentMutationAuthorization;
        public CancellationToken cancellationToken;
        public DateTime drainPassStartedUtc;
        public string rootFolder;
        public LocalStateStore stateStore;
        public int remainingWindowPasses;
        public int pendingBeforeDrain;
        public string bootstrapToken;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public bool batchEnabled;
        public int batchMaxFiles;
        public long batchMaxBytes;
        public long batchFileSizeThreshold;
        public string folderId;
        public Action<DateTimeOffset> onUploadSucceeded;
        public ScanDrainOwnership scanDrainOwnership;
        public long available;

        /// <summary>
        /// Finds the first pending entry whose path and content hash match case-insensitively and
        /// which still has a restage base version, then records its key so that IsNotDeferred skips
        /// it. When nothing matches, nothing is recorded.
        /// </summary>
        internal void DeferRestage(DurableUploadQueueEntry entry)
        {
            DurableUploadQueueEntry pending = uploadQueue.ListPending().FirstOrDefault(candidate =>
                candidate.RelativePath.Equals(entry.RelativePath, StringComparison.OrdinalIgnoreCase)
                && candidate.ContentHash.Equals(entry.ContentHash, StringComparison.OrdinalIgnoreCase)
                && UploadOperationConflictRecovery.HasRestageBaseVersion(httpClient, serverUrl, uploadQueue, candidate));
            if (pending != null)
            {
                deferredRestageEntries.Add(DeferredRestageKey(pending));
            }
        }

        /// <summary>
        /// Both the conflict-recovery scope and the mutation authorization observed at drain start
        /// must still hold for any step of the pass to act.
        /// </summary>
        internal bool IsAuthorizationCurrent() => UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope) && MutationAuthorizationIsCurrent(currentMutationAuthorization, cancellationToken);
        internal bool IsNotDeferred(DurableUploadQueueEntry entry) => !deferredRestageEntries.Contains(DeferredRestageKey(entry));
        /// <summary>
        /// Backoff is looked up by path and content hash relative to the time this pass started, so
        /// every entry in one pass is judged against the same instant.
        /// </summary>
        internal bool IsNotBackedOff(DurableUploadQueueEntry entry) => !UnattributedUploadRefusalBackoff.IsDeferred(entry.RelativePath, entry.ContentHash, drainPassStartedUtc);

        /// <summary>
        /// An entry that is not locally superseded passes. A superseded entry always fails, but a
        /// restage is noted only while authorization is still current, so a stale pass records
        /// nothing.
        /// </summary>
        internal bool PassesLocalStateCheck(DurableUploadQueueEntry entry)
        {
            if (!IsLocallySuperseded(rootFolder, entry.RelativePath, stateStore, uploadQueue, drainPassStartedUtc, IsAuthorizationCurrent)) return true;
            if (!IsAuthorizationCurrent()) return false;
            NoteRestage(entry, true);
            return false;
        }

        /// <summary>
        /// Holds an entry only when a KeyMismatch unrestorable marker exists for its path with a
        /// different hash. For example, a marker with hash A lets an entry with hash A through but
        /// holds one with hash B. Markers with other reasons never hold.
        /// </summary>
        internal bool IsNotKeyMismatchHeld(DurableUploadQueueEntry entry)
        {
            UnrestorableMarker marker = stateStore.GetUnrestorable(entry.RelativePath);
            return marker == null || marker.Reason != UnrestorableReason.KeyMismatch || string.Equals(marker.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs after a pass. It throws on cancellation and does nothing once authorization has
        /// lapsed.
        /// </summary>
        internal async Task ContinueDrainAsync()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsAuthorizationCurrent()) return;
            int remainingPending;
            // An empty queue marks relay heads as read for this scope, clears the quota block and
            // reports that a subscriber is present, then ends the drain.
            if ((remainingPending = uploadQueue.CountPending()) == 0)
            {
                UploadOperationConflictRecovery.NoteRelayHeadsRead(conflictRecoveryScope);
                UploadQuotaState.ClearQuotaBlocked();
                NoSubscriberHoldTracker.Observe(noSubscriber: false, DateTimeOffset.UtcNow);
                return;
            }

            // Another pass runs only when window passes remain and this pass made progress. For
            // example, 10 pending before and 7 after with 3 passes left starts a pass with 2 left,
            // while 10 after stops so that the drain cannot loop without progress.
            if (remainingWindowPasses > 1 && remainingPending < pendingBeforeDrain)
            {
                await DrainUploadQueueAsync(uploadQueue, serverUrl, httpClient, bootstrapToken, stateStore, rootFolder, retryCount, retryBaseDelay, batchEnabled, batchMaxFiles, batchMaxBytes, batchFileSizeThreshold, folderId, cancellationToken, onUploadSucceeded, scanDrainOwnership, remainingWindowPasses - 1, deferredRestageEntries);
            }
        }

        /// <summary>
        /// available must be set before this predicate is used, and entries larger than that byte
        /// count are filtered out.
        /// </summary>
        internal bool ExceedsAvailable(DurableUploadQueueEntry e) => e.SizeBytes > available;
        /// <summary>
        /// The threshold is exclusive, and an entry whose object file no longer exists is not
        /// batched.
        /// </summary>
        internal bool IsSmallBatchCandidate(DurableUploadQueueEntry e) => e.SizeBytes < batchFileSizeThreshold && File.Exists(e.ObjectPath);

        /// <summary>
        /// Unlike IsAuthorizationCurrent, this passes CancellationToken.None to the authorization
        /// check instead of the drain token.
        /// </summary>
        internal bool IsConflictRecoveryCurrent() => UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope) && MutationAuthorizationIsCurrent(currentMutationAuthorization, System.Threading.CancellationToken.None) && UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope);
    }
    /// <summary>
    /// Per-batch state shared with the conflict lookup. historyError is filled only the first time
    /// through ??=, heldEntries collects HeldEntryKey values, and smallFilePaths marks the entries
    /// that go into the batch.
    /// </summary>
    private sealed class BatchUploadClosure
    {
        public UploadDrainClosure drain;
        public DeviceUploadCoordinationException coordinationError;
        public UploadIdentityHistoryUnavailableException historyError;
        public Exception deferredFault;
        public HashSet<string> heldEntries;
        public RelayHeadUnreadableException batchHeadUnreadable;
        public HashSet<string> smallFilePaths;
        public Func<DurableUploadQueueEntry, bool> isUploadable;

        /// <summary>
        /// Keeps an entry for the non-batch path only when its relative path was not placed in
        /// smallFilePaths.
        /// </summary>
        internal bool IsNotSmallFile(DurableUploadQueueEntry e) => !smallFilePaths.Contains(e.RelativePath);
    }
    /// <summary>
    /// batchRelayHeads is fetched at most once per closure and shared by every conflicted entry in
    /// the batch, and batchRelayHeadsRead records that the fetch was done.
    /// </summary>
    private sealed class BatchConflictClosure
    {
        public bool batchRelayHeadsRead;
        public List<ServerFileRecord> batchRelayHeads;
        public BatchUploadClosure batch;

        /// <summary>
        /// Resolves one conflicted batch entry against the relay's current heads. Lapsed authority,
        /// unreadable or out-of-scope history, a missing key and unconfirmed heads all return
        /// Unverifiable, and a Satisfied confirmation returns Holds with the confirmed head.
        /// </summary>
        internal async Task<RelayHeadLookupResult> LookupConflictHeadAsync(DurableUploadQueueEntry conflicted)
        {
            batch.drain.cancellationToken.ThrowIfCancellationRequested();
            if (!batch.drain.IsAuthorizationCurrent())
            {
                return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
            }

            UploadIdentityEvidence evidence;
            try
            {
                evidence = batch.drain.uploadQueue.ReadIdentityEvidence(conflicted, batch.drain.conflictRecoveryScope);
            }
            catch (Exception ex) when (ex is SqliteException || ex is IOException)
            {
                batch.historyError ??= new UploadIdentityHistoryUnavailableException("Batch conflict history cannot be read.");
                return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
            }

            // History that belongs to another scope, or whose scope cannot be determined, is
            // treated like unreadable history.
            if (evidence == UploadIdentityEvidence.OtherScope || evidence == UploadIdentityEvidence.ScopeUnavailable)
            {
                batch.historyError ??= new UploadIdentityHistoryUnavailableException("Batch conflict history is unavailable in the current scope.");
                return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
            }

            // Keyed history can only be matched when the key needed for history recovery is
            // present, otherwise the entry stays Unverifiable.
            bool requiresKey = evidence == UploadIdentityEvidence.KeyedHistory || evidence == UploadIdentityEvidence.KeyedHistoryLegacy;
            if (requiresKey && !KeyedContentIdentity.HasKeyForHistoryRecovery)
            {
                return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
            }

            // Unkeyed history is reported as NoMatch without contacting the relay while plaintext
            // hashes could be disclosed.
            if (!requiresKey && KeyedContentIdentity.MayDisclosePlaintextHash)
            {
                return new RelayHeadLookupResult(RelayHeadLookupState.NoMatch, null);
            }

            if (!batchRelayHeadsRead)
            {
                // The flag is set before the await, so later entries in the same batch reuse this
                // one read.
                batchRelayHeadsRead = true;
                batchRelayHeads = await ReadRelayHeadsAsync(batch.drain.serverUrl, batch.drain.httpClient, batch.drain.conflictRecoveryScope, batch.drain.cancellationToken, batch.drain.IsAuthorizationCurrent);
            }
            // The read may take long enough for cancellation or an authorization change, so both
            // are checked again before its result is used.
            batch.drain.cancellationToken.ThrowIfCancellationRequested();
            if (!batch.drain.IsAuthorizationCurrent())
            {
                return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
            }
            RelayHeadLookupResult convergence = UploadOperationConflictRecovery.LookupRelayHead(batchRelayHeads, conflicted.RelativePath, conflicted.ContentHash);
            ServerFileRecord match = convergence.Head;
            // With no matching head, the lookup's own result is returned unchanged.
            if (match == null)
            {
                return convergence;
            }
            // A path and hash match is confirmed against the server before it counts, and
            // authority is checked again after that await.
            RelayHeadConfirmationResult confirmation = await ConfirmRelayHeadAsync(batch.drain.serverUrl, batch.drain.httpClient, batch.drain.uploadQueue, conflicted, match, batch.drain.cancellationToken, batch.drain.IsAuthorizationCurrent);
            batch.drain.cancellationToken.ThrowIfCancellationRequested();
            if (!batch.drain.IsAuthorizationCurrent())
            {
                return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
            }
            if (confirmation.State == RelayHeadConfirmationState.Satisfied)
            {
                return new RelayHeadLookupResult(RelayHeadLookupState.Holds, confirmation.Head);
            }
            // Every confirmation other than Satisfied holds the entry for this batch, whether it
            // then needs a restage or a remint.
            batch.heldEntries.Add(HeldEntryKey(conflicted));
            if (confirmation.State == RelayHeadConfirmationState.RestageRequired)
            {
                return new RelayHeadLookupResult(RelayHeadLookupState.RestageRequired, confirmation.Head);
            }
            // For other confirmation states, a remint is attempted when a restage base version
            // exists, yet the entry is still reported Unverifiable.
            if (UploadOperationConflictRecovery.HasRestageBaseVersion(batch.drain.httpClient, batch.drain.serverUrl, batch.drain.uploadQueue, conflicted))
            {
                UploadOperationConflictRecovery.TryRemint(batch.drain.uploadQueue, conflicted, batch.drain.httpClient, batch.drain.serverUrl);
            }
            return new RelayHeadLookupResult(RelayHeadLookupState.Unverifiable, null);
        }
    }
    /// <summary>
    /// MarkRenameDeferred is handed on as an Action, and renameDeferred is read afterwards to learn
    /// whether a rename was deferred.
    /// </summary>
    private sealed class RenameDeferralFlag
    {
        public bool renameDeferred;
        internal void MarkRenameDeferred() => renameDeferred = true;
    }
    /// <summary>
    /// Matches batch results to the captured entry by relative path, ignoring case.
    /// </summary>
    private sealed class ResultPathMatch
    {
        public DurableUploadQueueEntry entry;
        internal bool Matches(BatchUploadResultEntry r) => string.Equals(r.RelativePath, entry.RelativePath, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Same contract as RenameDeferralFlag, as a separate instance for another capture site.
    /// </summary>
    private sealed class RenameDeferralFlag2
    {
        public bool renameDeferred;
        internal void MarkRenameDeferred() => renameDeferred = true;
    }
    /// <summary>
    /// Same case-insensitive path match as ResultPathMatch, for a separate capture site.
    /// </summary>
    private sealed class ResultPathMatch2
    {
        public DurableUploadQueueEntry entry;
        internal bool Matches(BatchUploadResultEntry result) => string.Equals(result.RelativePath, entry.RelativePath, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Sends the batch manifest and payload parts, and routes each attempt through
    /// SendWithIdentityDispatchHistoryAsync for every batch entry under batchScope.
    /// </summary>
    private sealed class BatchSendClosure
    {
        public HttpClient httpClient;
        public string serverUrl;
        public string manifest;
        public List<VellaTor.Agent.BatchUploadPayloadPart> payloadParts;
        public DurableUploadQueueStore uploadQueue;
        public List<DurableUploadQueueEntry> entries;
        public UploadConflictRecoveryScope batchScope;

        internal Task<HttpResponseMessage> SendAsync(CancellationToken ct) => VellaTor.Agent.UploadAttemptTransport.SendBatchAsync(httpClient, serverUrl, manifest, payloadParts, ct, null, (request, start) => SendWithIdentityDispatchHistoryAsync(uploadQueue, entries, batchScope, request, start, ct, null));
    }
    /// <summary>
    /// Each OpenPlaintext call opens a new stream from the validated plaintext snapshot under
    /// folderRootForSnapshot.
    /// </summary>
    private sealed class PlaintextSnapshotClosure
    {
        public DurableUploadQueueEntry entry;
        public ValidatedUploadSnapshot plaintextSnapshot;
        public string folderRootForSnapshot;

        internal Stream OpenPlaintext() => OpenSnapshotStream(plaintextSnapshot, entry, folderRootForSnapshot);
    }
    /// <summary>
    /// Opens the wire snapshot using the entry and folder root held by the plaintext closure, so
    /// both streams resolve against the same entry.
    /// </summary>
    private sealed class WireSnapshotClosure
    {
        public ValidatedUploadSnapshot wireSnapshot;
        public PlaintextSnapshotClosure plaintextClosure;

        internal Stream OpenWire() => OpenSnapshotStream(wireSnapshot, plaintextClosure.entry, plaintextClosure.folderRootForSnapshot);
    }
    /// <summary>
    /// Same cancellation handling as the listen closure, but the refresh takes the rejected token
    /// and cancellation token from its caller and returns the task instead of running it in the
    /// background.
    /// </summary>
    private sealed class RemoteConnectClosure
    {
        public CancellationTokenSource connectCts;
        public HttpClient connectRefreshHttp;
        public SemaphoreSlim connectRefreshGate;
        public RemoteConnectRenewalBackoff connectRenewBackoff;
        public string connectServerUrl;
        public int? connectLauncherPid;

        internal void OnCancelKeyPress(object a, ConsoleCancelEventArgs eventArgs)
        {
            eventArgs.Cancel = true;
            connectCts.Cancel();
        }

        internal void OnPosixSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            connectCts.Cancel();
        }

        internal Task RefreshSessionAsync(string rejectedToken, CancellationToken ct) => RefreshRemoteSessionAsync(connectRefreshHttp, connectRefreshGate, connectRenewBackoff, connectServerUrl, rejectedToken, connectLauncherPid.HasValue, ct);
    }
    /// <summary>
    /// State for uploading one pending entry, used to confirm that the entry is still pending and
    /// its publication identity unchanged before sending.
    /// </summary>
    private sealed class PendingUploadClosure
    {
        public UploadConflictRecoveryScope conflictRecoveryScope;
        public VellaTor.Agent.LocalMutationAuthorizationObservation conflictRecoveryAuthorization;
        public CancellationToken cancellationToken;
        public DurableUploadQueueEntry entry;
        public DurableUploadQueueStore uploadQueue;
        public string publicationIdentity;
        public string serverUrl;
        public HttpClient httpClient;
        public LocalStateStore stateStore;
        public string sourcePath;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public string rootFolder;

        internal bool IsAuthorizationCurrent() => UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope) && MutationAuthorizationIsCurrent(conflictRecoveryAuthorization, cancellationToken);

        /// <summary>
        /// Builds "decision:flag:digest" from the current end-to-end upload decision, the
        /// keyed-content-hash setting and the SHA-256 hex digest of the folder key, or an empty
        /// digest when there is no key. The folder id is read from the environment on every call.
        /// </summary>
        internal string PublicationIdentity()
        {
            (EncryptionPolicy.UploadDecision decision, FolderKey folderKey) = DecideE2eUpload(entry.ObjectPath, ReadEnvString("VELLATOR_FOLDER_ID"), false);
            string keyDigest = folderKey == null ? string.Empty : Convert.ToHexString(SHA256.HashData(folderKey.AsSpan()));
            return $"{decision}:{E2ePolicyState.KeyedContentHashAllowed}:{keyDigest}";
        }

        /// <summary>
        /// Uploads only when the entry is still queued and the identity built now equals the
        /// captured publicationIdentity. Otherwise it returns a completed null result without any
        /// network call, so a changed key or policy stops a stale upload.
        /// </summary>
        internal Task<ServerFileRecord> UploadIfUnchangedAsync(Action renameDeferred) => uploadQueue.ContainsPendingOperation(entry) && PublicationIdentity() == publicationIdentity ? UploadSingleAsync(serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath, retryCount, retryBaseDelay, cancellationToken, renameDeferred, rootFolder, conflictRecoveryScope, conflictRecoveryAuthorization) : Task.FromResult<ServerFileRecord>(null);
        /// <summary>
        /// Reports false once the entry has left the queue or authority has lapsed.
        /// </summary>
        internal bool IsStillPending() => uploadQueue.ContainsPendingOperation(entry) && IsAuthorizationCurrent();
    }
    /// <summary>
    /// State for one single-request upload, including its snapshots, encrypted artifacts and
    /// wire-progress high-water mark, shared by send, retry and remint paths.
    /// </summary>
    private sealed class SingleUploadClosure
    {
        public CancellationToken cancellationToken;
        public UploadConflictRecoveryScope conflictRecoveryScope;
        public VellaTor.Agent.LocalMutationAuthorizationObservation conflictRecoveryAuthorization;
        public ValidatedUploadSnapshot plaintextSnapshot;
        public DurableUploadQueueEntry entry;
        public string rootFolder;
        public HttpClient httpClient;
        public string serverUrl;
        public DurableUploadQueueStore uploadQueue;
        public EncryptedUploadArtifactSet encryptedArtifacts;
        public ValidatedUploadSnapshotSet wireSnapshots;
        public LocalStateStore stateStore;
        public string sourcePath;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public Action onRenameDeferred;
        public string uploadObjectPath;
        public string logicalContentHashHeader;
        public int? declaredBaseVersion;
        public long singleUploadHighWater;
        public UploadProgressReporter singleUploadProgress;
        public Func<Stream> openUploadRead;
        public Action<long> reportWireProgress;

        /// <summary>
        /// Throws on cancellation instead of returning false, so callers can stop an upload through
        /// this check.
        /// </summary>
        internal bool IsAuthorizationCurrent()
        {
            cancellationToken.ThrowIfCancellationRequested();
            return UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope) && MutationAuthorizationIsCurrent(conflictRecoveryAuthorization, cancellationToken);
        }

        internal Stream OpenPlaintext() => OpenSnapshotStream(plaintextSnapshot, entry, rootFolder);

        /// <summary>
        /// Returns null whenever authority lapses, no restage base version exists or the remint
        /// fails. The base version is checked again for the reminted entry before any resource is
        /// released.
        /// </summary>
        internal async Task<ServerFileRecord> RemintAndRetryAsync()
        {
            if (!IsAuthorizationCurrent() || !UploadOperationConflictRecovery.HasRestageBaseVersion(httpClient, serverUrl, uploadQueue, entry))
            {
                return null;
            }
            // The restage is noted before the remint attempt, so it is recorded even if the remint
            // then fails.
            NoteRestage(entry, false);
            if (!UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, out DurableUploadQueueEntry remintedEntry, httpClient, serverUrl))
            {
                return null;
            }
            if (!IsAuthorizationCurrent() || !UploadOperationConflictRecovery.HasRestageBaseVersion(httpClient, serverUrl, uploadQueue, remintedEntry))
            {
                return null;
            }
            // The current artifacts and snapshots are disposed only after every check has passed,
            // so a refused remint leaves them usable, and the reminted upload then builds its own.
            encryptedArtifacts.Dispose();
            wireSnapshots.Dispose();
            plaintextSnapshot.Dispose();
            return await UploadRemintedAsync(serverUrl, httpClient, uploadQueue, stateStore, remintedEntry, sourcePath, retryCount, retryBaseDelay, cancellationToken, onRenameDeferred, rootFolder, conflictRecoveryScope, conflictRecoveryAuthorization);
        }

        internal Stream OpenPlaintextForRetry() => OpenSnapshotStream(plaintextSnapshot, entry, rootFolder);

        /// <summary>
        /// The source file is checked on every attempt, and a missing source throws before any
        /// request is built.
        /// </summary>
        internal Task<HttpResponseMessage> SendAsync(CancellationToken ct)
        {
            var lease = new SingleSendLeaseClosure();
            lease.upload = this;
            lease.ct = ct;
            if (IsUploadSourceMissing(uploadQueue, entry, sourcePath, BuildUploadIdempotencyPath(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
            {
                throw new UploadSourceMissingException(entry.RelativePath);
            }
            // The progress delegate is created on the first send and cached in reportWireProgress,
            // so later attempts report through the same one.
            return VellaTor.Agent.UploadAttemptTransport.SendSingleAsync(httpClient, serverUrl, uploadObjectPath, entry.RelativePath, entry.OperationId, logicalContentHashHeader, declaredBaseVersion, lease.ct, null, reportWireProgress ??= ReportWireProgress, lease.LeaseAttemptAsync, openUploadRead);
        }

        /// <summary>
        /// Wire progress only moves forward. Reports of 100, then 40 from a retry, then 150 add
        /// 100, nothing and 50, so resent bytes are not counted twice.
        /// </summary>
        internal void ReportWireProgress(long sent)
        {
            if (sent <= singleUploadHighWater) return;
            singleUploadProgress.AddWireBytes(sent - singleUploadHighWater);
            singleUploadHighWater = sent;
        }
    }
    private sealed class SingleWireSnapshotClosure
    {
        public ValidatedUploadSnapshot wireSnapshot;
        public SingleUploadClosure upload;

        internal Stream OpenWire() => OpenSnapshotStream(wireSnapshot, upload.entry, upload.rootFolder);
    }
    private sealed class SingleSendLeaseClosure
    {
        public CancellationToken ct;
        public SingleUploadClosure upload;

        /// <summary>
        /// The dispatch authority check runs inside the identity-history wrapper just before the
        /// real send starts, so a lapse between building the request and sending it is still
        /// caught.
        /// </summary>
        internal Task<HttpResponseMessage> LeaseAttemptAsync(HttpRequestMessage request, Func<Task<HttpResponseMessage>> start) => SendWithIdentityDispatchHistoryAsync(upload.uploadQueue, [upload.entry], upload.conflictRecoveryScope, request, () => { EnsureDispatchAuthorityCurrent(upload.conflictRecoveryAuthorization, upload.conflictRecoveryScope, ct); return start(); }, ct, null);
    }
    /// <summary>
    /// Shared state for a session (chunked) upload, read by each ChunkUploadClosure.
    /// </summary>
    private sealed class SessionUploadClosure
    {
        public ValidatedUploadSnapshot plaintextSnapshot;
        public DurableUploadQueueEntry entry;
        public string rootFolder;
        public DurableUploadQueueStore uploadQueue;
        public string sourcePath;
        public string serverUrl;
        public LocalMutationAuthorizationObservation expectedAuthorization;
        public UploadConflictRecoveryScope sessionScope;
        public HttpClient httpClient;
        public int retryCount;
        public TimeSpan retryBaseDelay;

        internal Stream OpenPlaintext() => OpenSnapshotStream(plaintextSnapshot, entry, rootFolder);
    }
    /// <summary>
    /// Per-session chunk state. uploadFileSize and session decide each chunk's length and offset.
    /// </summary>
    private sealed class ChunkUploadClosure
    {
        public long uploadFileSize;
        public UploadSessionDto session;
        public ValidatedUploadSnapshot uploadSnapshot;
        public UploadProgressReporter uploadProgress;
        public SessionUploadClosure sessionUpload;

        /// <summary>
        /// Reads one chunk from a new snapshot stream, hashes it and sends it with retry. Any case
        /// it cannot recover from becomes UploadChunkAbortCycleSignal, a 5xx status becomes
        /// HttpRequestException, and a closed session becomes UploadSessionUnusableException.
        /// </summary>
        internal async Task UploadChunkAsync(int chunkIndex, CancellationToken ct)
        {
            var send = new ChunkSendClosure();
            send.chunkUpload = this;
            send.chunkIndex = chunkIndex;
            if (IsUploadSourceMissing(sessionUpload.uploadQueue, sessionUpload.entry, sessionUpload.sourcePath, BuildUploadIdempotencyPath(sessionUpload.serverUrl, sessionUpload.uploadQueue, sessionUpload.entry, sessionUpload.sourcePath, sessionUpload.rootFolder)))
            {
                throw new UploadChunkAbortCycleSignal();
            }

            long expectedSize = GetChunkPayloadLength(uploadFileSize, session.ChunkSizeBytes, send.chunkIndex, session.TotalChunks);
            send.bytes = new byte[(int)expectedSize];
            // The offset is the chunk index times the chunk size. For example, chunk 2 with
            // 4,096-byte chunks starts at byte 8,192.
            long chunkOffset = send.chunkIndex * session.ChunkSizeBytes;
            using Stream chunkReader = OpenSnapshotStream(uploadSnapshot, sessionUpload.entry, sessionUpload.rootFolder);
            chunkReader.Position = chunkOffset;
            int read = 0;
            // ReadAsync may return fewer bytes than asked for, so reading repeats until the buffer
            // is full or the stream returns zero at its end.
            while (read < send.bytes.Length)
            {
                int readNow = await chunkReader.ReadAsync(send.bytes.AsMemory(read), ct);
                if (readNow == 0)
                {
                    break;
                }

                read += readNow;
            }

            // A short read means the snapshot no longer has the size the session expects, so the
            // cycle is aborted instead of sending a partial chunk.
            if (read != expectedSize)
            {
                Console.WriteLine($"[sync] Chunk read failed operation={sessionUpload.entry.OperationId} path={LogValue.Escape(sessionUpload.entry.RelativePath)} chunk={send.chunkIndex} expected={expectedSize} actual={read}");
                throw new UploadChunkAbortCycleSignal();
            }

            // The hash covers exactly the bytes read for this chunk, and the progress counter is
            // reset before the first send attempt.
            send.chunkHash = Convert.ToHexString(SHA256.HashData(send.bytes));
            send.chunkBytesReported = 0L;
            HttpResponseMessage response;
            try
            {
                response = await SendWithRetryAsync(send.SendAsync, sessionUpload.retryCount, sessionUpload.retryBaseDelay, ct);
            }
            catch (UploadSourceMissingException)
            {
                throw new UploadChunkAbortCycleSignal();
            }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync(ct);
                    // Upload-limit refusals and size-mismatch rejections abort the cycle, since
                    // retrying the same chunk would not succeed.
                    if (HandleUploadLimitRefusal(response.StatusCode, body, sessionUpload.uploadQueue, sessionUpload.entry, sessionUpload.rootFolder, sessionUpload.serverUrl, sessionUpload.entry.SizeBytes, "upload-session-chunk")
                        || IsSizeMismatchRejection(response.StatusCode, body, sessionUpload.entry.RelativePath, sessionUpload.entry.SizeBytes))
                    {
                        throw new UploadChunkAbortCycleSignal();
                    }

                    ReportUploadRejection(response.StatusCode, body, sessionUpload.entry.RelativePath);
                    HttpStatusCode status = response.StatusCode;
                    // 500, 502, 503 and 504 are thrown with their status code so that the chunk is
                    // deferred and can be tried later.
                    if (status == HttpStatusCode.InternalServerError || status == HttpStatusCode.BadGateway || status == HttpStatusCode.ServiceUnavailable || status == HttpStatusCode.GatewayTimeout)
                    {
                        throw new HttpRequestException($"Upload chunk deferred: HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
                    }

                    // A session that is no longer open is reported with the state from the body,
                    // or "not_open" when the body has none.
                    if (UploadSessionGuard.IsSessionNotOpenRejection(response.StatusCode, ReadUploadErrorCode(body)))
                    {
                        throw new UploadSessionUnusableException(sessionUpload.entry.RelativePath, session.SessionId, ReadStringField(body, "state") ?? "not_open");
                    }

                    // Any other rejection is logged with the session id, chunk index, status and
                    // body, and then aborts the cycle.
                    Console.WriteLine($"[sync] Chunk upload failed operation={sessionUpload.entry.OperationId} path={LogValue.Escape(sessionUpload.entry.RelativePath)} session={session.SessionId} chunk={send.chunkIndex} status={(int)response.StatusCode} body={body}");
                    throw new UploadChunkAbortCycleSignal();
                }
            }
        }
    }
}
