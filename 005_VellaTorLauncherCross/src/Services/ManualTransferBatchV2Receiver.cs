/*
 * Receives a version-2 manual transfer batch into a local folder and keeps a persisted journal, so
 * an interrupted run can resume where it stopped. ReceiveAsync builds a Session, and its RunAsync
 * takes a per-batch lease and then loads or plans the journal. It then runs a fixed sequence of
 * steps: reconcile the two receipt stores, recover a half-finished publication, download or copy
 * each slot into a private work folder, move the staged payload into the final folder in one step,
 * promote receipts, acknowledge to the server, notify the observer and delete leftover
 * temporaries. Every filesystem or store change runs inside the caller's mutation guard, and the
 * context validator is checked again after awaits, so a changed account or device ends the run as
 * ContextChanged. Marker files prove which folders this owner created, because their content
 * hashes the owner account, relay, device and publish token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Entry point only: all state lives in a fresh Session per call, so two calls share nothing except
/// the stores, and the batch lease taken in RunAsync keeps them apart for one batch id.
/// </summary>
internal static class ManualTransferBatchV2Receiver
{
    internal static Task<ManualTransferBatchReceiveV2Result> ReceiveAsync(string serverUrl, ManualTransferBatchManifestV2 manifest,
        string receivedRoot, TransferOperationContext context, ReceivedTransferStore items, ReceivedBatchV2Store batches,
        Func<Task<string>> tokenProvider, Func<string, HttpClient> clientFactory, CancellationToken cancellationToken,
        Func<CancellationToken, Task<bool>> contextValidator, Func<Func<bool>, bool> mutationGuard,
        Func<ReceivedBatchRecordV2, bool, Task>? observer = null, Func<string, string, CancellationToken, Task>? recordNativeCommitAsync = null,
        Func<CancellationToken, Task<string>>? refreshTokenProvider = null)
        => new Session(serverUrl, manifest, receivedRoot, context, items, batches, tokenProvider, clientFactory,
            cancellationToken, contextValidator, mutationGuard, observer, recordNativeCommitAsync, refreshTokenProvider).RunAsync();

    /// <summary>
    /// Thrown when the context validator reports a change or the mutation guard refuses to run an
    /// action; RunAsync turns it into the ContextChanged result instead of an error.
    /// </summary>
    private sealed class ContextChangedException : Exception;

    private sealed class Session
    {
        /// <summary>
        /// Used only to read the acknowledgement reply, so server property casing does not have to
        /// match the C# names.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
        private readonly string serverUrl;
        private readonly ManualTransferBatchManifestV2 manifest;
        private readonly string receivedRoot;
        private readonly TransferOperationContext context;
        private readonly ReceivedTransferStore items;
        private readonly ReceivedBatchV2Store batches;
        private readonly Func<Task<string>> tokenProvider;
        private readonly Func<string, HttpClient> clientFactory;
        private readonly CancellationToken ct;
        private readonly Func<CancellationToken, Task<bool>> contextValidator;
        private readonly Func<Func<bool>, bool> mutationGuard;
        private readonly Func<ReceivedBatchRecordV2, bool, Task>? observer;
        private readonly Func<string, string, CancellationToken, Task>? recordNativeCommitAsync;
        private readonly Func<CancellationToken, Task<string>>? refreshTokenProvider;
        /// <summary>
        /// The persisted batch record; it is only ever replaced with a modified copy and written
        /// back through Save, never edited in place, except inside RefreshLocalSlots.
        /// </summary>
        private ReceivedBatchRecordV2 _journal = null!;
        /// <summary>
        /// Errors raised during this run, keyed by manifest slot index; RefreshLocalSlots copies
        /// them into the journal, and RunAsync uses the lowest key as the first failing slot.
        /// </summary>
        private readonly Dictionary<int, string> _errors = new();
        /// <summary>
        /// Set through the out parameter in DetectCaseRules; ValidatePaths and PublishFolderAsync
        /// compare it with the journal and the live filesystem to notice a root whose case rules
        /// changed.
        /// </summary>
        private bool _caseSensitiveFileSystem;
        public Session(string serverUrl, ManualTransferBatchManifestV2 manifest, string receivedRoot, TransferOperationContext context,
            ReceivedTransferStore items, ReceivedBatchV2Store batches, Func<Task<string>> tokenProvider, Func<string, HttpClient> clientFactory,
            CancellationToken ct, Func<CancellationToken, Task<bool>> contextValidator, Func<Func<bool>, bool> mutationGuard,
            Func<ReceivedBatchRecordV2, bool, Task>? observer, Func<string, string, CancellationToken, Task>? recordNativeCommitAsync,
            Func<CancellationToken, Task<string>>? refreshTokenProvider)
        {
            this.serverUrl = serverUrl;
            this.manifest = manifest;
            this.receivedRoot = receivedRoot;
            this.context = context;
            this.items = items;
            this.batches = batches;
            this.tokenProvider = tokenProvider;
            this.clientFactory = clientFactory;
            this.ct = ct;
            this.contextValidator = contextValidator;
            this.mutationGuard = mutationGuard;
            this.observer = observer;
            this.recordNativeCommitAsync = recordNativeCommitAsync;
            this.refreshTokenProvider = refreshTokenProvider;
        }

        /// <summary>
        /// Staging subfolder inside the work folder; publication moves this whole directory to
        /// become the final folder.
        /// </summary>
        private string PayloadFolder => Path.Combine(_journal.WorkFolder, "payload");
        /// <summary>
        /// Named from the publish token, so it moves together with the payload; a later run can
        /// recognize its own final folder by this file.
        /// </summary>
        private string MarkerName => $".vellator-{_journal.PublishToken}.proof";
        /// <summary>
        /// Hashing owner account, relay, device and token on separate lines means a folder created
        /// for another account, device or publication never matches.
        /// </summary>
        private string MarkerContent => "v2:" + ReceivedBatchV2Store.Hash(_journal.OwnerAccountId + "\n" + _journal.RelayBaseUrl + "\n" +
            _journal.OwnerDeviceId + "\n" + _journal.PublishToken);

        /// <summary>
        /// Returns Unavailable without touching anything when another receiver holds the lease for
        /// this batch id. Every step after planning is ordered: each one persists the journal
        /// before the next, so a crash leaves a state that the early reconcile and recovery steps
        /// can resume from.
        /// </summary>
        internal async Task<ManualTransferBatchReceiveV2Result> RunAsync()
        {
            IDisposable? acquired = null;
            // The Func<bool> overload is used so the lease result is captured even when
            // TryAcquireBatchLease returns null, while a refused guard still throws.
            Mutate(() => { acquired = items.TryAcquireBatchLease(manifest.BatchId); return true; });
            using var lease = acquired;
            if (lease is null) return ManualTransferBatchReceiveV2Result.Unavailable;
            var previous = batches.Find(manifest.BatchId, context);
            Mutate(() =>
            {
                // A resumed journal must be checked against the root it was planned for; without
                // this, _caseSensitiveFileSystem would stay false and ValidatePaths would reject
                // case-sensitive roots.
                if (previous is not null && !DetectCaseRules(previous.ReceivedRoot))
                    throw new IOException("The received folder's case rules could not be verified.");
                // A resumed record keeps its folders, names and token but takes the newly supplied
                // manifest.
                _journal = previous is not null ? previous with { Manifest = manifest } : Plan();
            });
            // Computed from the journal as it was before this run, so a batch whose delivered
            // slots all had proof already is reported as AlreadyReceived rather than Delivered.
            bool alreadyReceived = previous is not null && manifest.Slots.All(s => s.State != "delivered"
                || (previous.LocalSlots[s.Index].MaterializedReceipt?.HasMaterializedProof ?? false));
            try
            {
                await ReconcileMirrorsAsync();
                await RecoverPublicationAsync();
                foreach (var slot in manifest.Slots)
                    await ReceiveSlotAsync(slot);
                await PublishFolderAsync();
                await PromoteFinalReceiptsAsync();
                RefreshLocalSlots();
                Save();
                await AcknowledgeAsync();
                RefreshLocalSlots();
                await PublishAsync();
                CleanupEmptyWork();
                // first is the lowest slot index with a run error, or 0 when none; after counts
                // journal slots still carrying any error, including locally changed ones from
                // earlier runs.
                int first = _errors.Count == 0 ? 0 : _errors.Min(static e => e.Key);
                // Example: five slots where slots 1 and 3 have errors gives first = 1 and after =
                // 2, which leads to RetryLater unless the journal reports unavailable slots.
                int after = _journal.LocalSlots.Count - _journal.LocalSlots.Count(static s => s.LocalError == null);
                // Unavailable slots take precedence; a clean result becomes AlreadyReceived only
                // when the prior journal already held proof for every delivered slot.
                return _journal.HasUnavailable ? ManualTransferBatchReceiveV2Result.PartiallyReceived(_journal, first, after)
                    : after == 0 ? (alreadyReceived ? ManualTransferBatchReceiveV2Result.AlreadyReceived(_journal) : ManualTransferBatchReceiveV2Result.Delivered(_journal, first, 0))
                    : ManualTransferBatchReceiveV2Result.RetryLater with { Batch = _journal };
            }
            catch (ContextChangedException) { return ManualTransferBatchReceiveV2Result.ContextChanged; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return ManualTransferBatchReceiveV2Result.RetryLater with { Batch = _journal, PublicationError = "operation_cancelled" }; }
            catch (InvalidDataException ex) { return ManualTransferBatchReceiveV2Result.Failed(ex.Message, OperationResultKind.InvalidData, new Exception(ex.Message, ex)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or InvalidOperationException or CryptographicException)
            { return ManualTransferBatchReceiveV2Result.RetryLater with { Batch = _journal, PublicationError = ex.GetType().Name }; }
            finally { if (mutationGuard(() => true)) CleanupEmptyWork(); }
        }

        /// <summary>
        /// Called after nearly every await, so a context switch or cancellation during network or
        /// hashing work stops the run before the next side effect.
        /// </summary>
        private async Task CurrentAsync()
        {
            ct.ThrowIfCancellationRequested();
            if (!await contextValidator(ct).ConfigureAwait(false) || !mutationGuard(() => true))
                throw new ContextChangedException();
        }

        /// <summary>
        /// For actions whose failure shows only by exception; the guard returning false counts as a
        /// context change.
        /// </summary>
        private void Mutate(Action action)
        {
            if (!mutationGuard(() => { action(); return true; })) throw new ContextChangedException();
        }

        /// <summary>
        /// Distinguishes "the guard refused" (throws) from "the action ran and returned false"
        /// (returned to the caller), which store operations use to report write failures.
        /// </summary>
        private bool Mutate(Func<bool> action)
        {
            bool ran = false;
            bool result = mutationGuard(() => { ran = true; return action(); });
            if (!ran) throw new ContextChangedException();
            return result;
        }

        private void Save() => Mutate(() => batches.Save(context, _journal));
        /// <summary>
        /// The context is checked on both sides because obtaining a token may await for a long
        /// time.
        /// </summary>
        private async Task<string> TokenAsync()
        {
            await CurrentAsync();
            string token = await tokenProvider().ConfigureAwait(false);
            await CurrentAsync();
            return token;
        }
        /// <summary>
        /// Runs under the guard because detection may probe the filesystem under root.
        /// </summary>
        private bool DetectCaseRules(string root) => Mutate(() => ManualTransferBatchReceiver.TryDetectFileSystemCaseSensitivity(root, out _caseSensitiveFileSystem));

        /// <summary>
        /// Builds a new journal for a batch seen for the first time. If receipts from an earlier
        /// receive of the same transfers exist, it reuses their folder and file names so files
        /// already on disk are adopted instead of duplicated.
        /// </summary>
        private ReceivedBatchRecordV2 Plan()
        {
            // Index of this owner's receipts by transfer id; ordinal, so ids differing only in
            // case are distinct.
            var existing = items.ForOwner(context).ToDictionary(r => r.Id, StringComparer.Ordinal);
            var related = manifest.Slots.Where(s => s.TransferId is not null && existing.ContainsKey(s.TransferId))
                .Select(s => existing[s.TransferId!]).ToArray();
            // Prefers a receipt whose file is proven materialized as the anchor for the prior
            // folder, falling back to any related receipt.
            var canonical = related.FirstOrDefault(r => r.HasMaterializedProof)
                ?? related.FirstOrDefault();
            string localRoot = Path.GetFullPath(receivedRoot);
            // The prior final folder is the directory of the anchor's file, and the received root
            // becomes that folder's parent, overriding the supplied receivedRoot.
            string? priorFinal = canonical is null ? null : Path.GetDirectoryName(Path.GetFullPath(canonical.LocalPath));
            if (priorFinal is not null) localRoot = Path.GetDirectoryName(priorFinal) ?? localRoot;
            // && binds tighter than ||: this throws when related receipts exist but their root is
            // gone, or whenever the root is not a safe received root.
            if (related.Length > 0 && !Directory.Exists(localRoot) || !ManualTransferBatchReceiver.IsSafeReceivedRoot(localRoot))
                throw new IOException("The received folder is not a safe path.");
            NativeReceiveDurability.EnsureDirectoryDurably(localRoot);
            if (!FolderSessionPathSafety.IsSafeFolderSessionPath(localRoot) || !DetectCaseRules(localRoot))
                throw new IOException("The received folder's case rules could not be verified.");
            string senderLabel = string.IsNullOrWhiteSpace(manifest.SenderDeviceName) ? Loc.T("Transfers_Offers_UnknownSender") : manifest.SenderDeviceName;
            string desiredFolderName = ManualTransferBatchReceiver.BuildFolderName(manifest.CreatedAtUtc, senderLabel, manifest.OriginalItemCount, manifest.BatchId);
            // A fresh folder name is probed for collisions; example: if "name" and "name-2" exist,
            // the loop settles on "name-3". A reused prior folder is taken as is.
            string finalFolder = priorFinal ?? Path.Combine(localRoot, desiredFolderName);
            if (priorFinal is null)
                for (int duplicate = 2; Occupied(finalFolder); duplicate++) finalFolder = Path.Combine(localRoot, desiredFolderName + "-" + duplicate);
            // A random 32-hex-digit token makes the work folder and marker names unique to this
            // plan.
            string publishToken = Guid.NewGuid().ToString("N");
            // The set follows the root's case rules, so on a case-insensitive root "A.txt" and
            // "a.txt" count as duplicates; it is seeded with the marker name so no slot file can
            // take it.
            HashSet<string> used = new(_caseSensitiveFileSystem ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase) { $".vellator-{publishToken}.proof" };
            Dictionary<int, string> names = new();
            // First pass: slots whose prior file already lives in the chosen final folder keep
            // that exact name, so the existing file keeps matching.
            foreach (var slot in manifest.Slots)
            {
                if (slot.TransferId is not null && existing.TryGetValue(slot.TransferId, out var prior)
                    && PathsEqual(Path.GetDirectoryName(prior.LocalPath), finalFolder))
                {
                    string supplied = Path.GetFileName(prior.LocalPath);
                    if (SafeName(supplied) && used.Add(supplied)) names[slot.Index] = supplied;
                }
            }
            // Second pass: remaining slots get a sanitized name, with "unavailable-<index>" when
            // the manifest has no file name and "file-<index>" when sanitizing still yields an
            // unsafe name.
            foreach (var slot in manifest.Slots)
            {
                if (!names.ContainsKey(slot.Index))
                {
                    string name = ManualTransferBatchReceiver.SafeReceivedName(slot.FileName ?? "unavailable-" + slot.Index, slot.Index, true);
                    if (!SafeName(name)) name = "file-" + slot.Index;
                    string stem = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
                    // Collisions get a numbered suffix before the extension; example: a second
                    // "photo.jpg" becomes "photo (2).jpg", a third "photo (3).jpg".
                    for (int duplicate = 2; !used.Add(name); duplicate++) name = $"{stem} ({duplicate}){extension}";
                    names[slot.Index] = name;
                }
            }
            var local = manifest.Slots.Select(s => new ReceivedBatchSlotV2(s.Index, names[s.Index], null, null, false)).ToArray();
            // The boolean after the token is true when any related receipt was materialized or
            // acknowledged. The legacy path after the reused-folder flag is set only when a prior
            // final folder was reused.
            return new ReceivedBatchRecordV2(2, context.OwnerAccountId, context.OwnerRelay, context.DeviceId,
                context.AccountGeneration, manifest, localRoot, finalFolder,
                Path.Combine(localRoot, ".vellator-v2-" + publishToken), publishToken,
                related.Any(static r => r.Materialized == true || r.Ack == ReceivedTransferAckState.Confirmed),
                priorFinal is not null, priorFinal is null ? null : Path.Combine(localRoot, ".vellator-batch-" + manifest.BatchId),
                local, false, false, null, false, false, CaseSensitiveRoot: _caseSensitiveFileSystem);
        }

        /// <summary>
        /// Accepts only a single path component: no separators and nothing that Path.GetFileName
        /// would shorten.
        /// </summary>
        private static bool SafeName(string? name)
            => !string.IsNullOrWhiteSpace(name) && name is not "." and not ".."
               && !name.Contains('/') && !name.Contains('\\')
               && Path.GetFileName(name) == name;

        /// <summary>
        /// Ordinal comparison, so paths differing only in letter case count as different even on
        /// case-insensitive filesystems.
        /// </summary>
        private static bool PathsEqual(string? a, string? b)
            => string.Equals(Path.GetFullPath(a!), Path.GetFullPath(b!), StringComparison.Ordinal);

        /// <summary>
        /// The LinkTarget check also catches a dangling symbolic link, which both Exists checks
        /// report as absent.
        /// </summary>
        private static bool Occupied(string path)
            => File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget is not null;

        /// <summary>
        /// Rechecked before each directory creation and each move, because the journal is read back
        /// from storage and the root can change between runs. Violations throw
        /// InvalidDataException, which RunAsync reports as a failure.
        /// </summary>
        private void ValidatePaths()
        {
            if (!Path.IsPathFullyQualified(_journal.ReceivedRoot) || !Path.IsPathFullyQualified(_journal.FinalFolder)
                || !Path.IsPathFullyQualified(_journal.WorkFolder) || !PathsEqual(Path.GetDirectoryName(_journal.FinalFolder), _journal.ReceivedRoot)
                || !PathsEqual(_journal.WorkFolder, Path.Combine(_journal.ReceivedRoot, ".vellator-v2-" + _journal.PublishToken))
                || _journal.CaseSensitiveRoot != _caseSensitiveFileSystem
                || _journal.LocalSlots.Any(static s => !SafeName(s.LocalFileName)) || !ReceivedBatchV2Store.SafeExistingAncestor(_journal.ReceivedRoot))
                throw new InvalidDataException("Batch destination paths are unsafe.");
        }

        /// <summary>
        /// A marker is accepted only as a regular, non-link file of at most 128 bytes whose text
        /// equals MarkerContent; the size cap keeps a planted large file from being read.
        /// </summary>
        private bool MarkerMatches(string directory, string name)
        {
            if (!Directory.Exists(directory) || !FolderSessionPathSafety.IsSafeFolderSessionPath(directory)) return false;
            var info = new FileInfo(Path.Combine(directory, name));
            return info.Exists && info.LinkTarget is null && info.Length <= 128 && File.ReadAllText(info.FullName) == MarkerContent;
        }

        /// <summary>
        /// Claims a directory for this publication: an existing one is accepted only if it already
        /// carries the marker, or if it is safe and empty. Creation then writes the marker.
        /// </summary>
        private void CreateOwnedDirectory(string path, string markerName)
        {
            ValidatePaths();
            if (Directory.Exists(path))
            {
                if (MarkerMatches(path, markerName)) return;
                if (!FolderSessionPathSafety.IsSafeFolderSessionPath(path) || Directory.EnumerateFileSystemEntries(path).Any())
                    throw new IOException("Batch working directory belongs to someone else.");
            }
            else
            {
                // An occupied path here can only be a file or link, since an existing directory
                // took the other branch.
                if (Occupied(path)) throw new IOException("Batch working path is occupied.");
                NativeReceiveDurability.ProtectDirectory(path);
            }
            // Checked again after creation so an entry that appeared in the meantime aborts
            // instead of being adopted.
            if (!FolderSessionPathSafety.IsSafeFolderSessionPath(path) || Directory.EnumerateFileSystemEntries(path).Any())
                throw new IOException("Batch working directory changed during creation.");
            // CreateNew fails if a marker file already exists, and Flush(true) forces the marker
            // to disk before any payload is written beside it.
            using var marker = new FileStream(Path.Combine(path, markerName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            byte[] bytes = Encoding.UTF8.GetBytes(MarkerContent);
            marker.Write(bytes); marker.Flush(true);
        }

        /// <summary>
        /// Once published, the payload folder no longer exists, so only the work folder (used for
        /// download temporaries) is recreated.
        /// </summary>
        private void EnsureWork()
        {
            Mutate(() =>
            {
                // A final folder the user removed after publication is treated as deliberate, not
                // rebuilt.
                if (_journal.Published && !Directory.Exists(_journal.FinalFolder))
                    throw new IOException("The published batch folder was removed; it will not be recreated.");
                CreateOwnedDirectory(_journal.WorkFolder, ".owner");
                if (!_journal.Published) CreateOwnedDirectory(PayloadFolder, MarkerName);
            });
        }

        private string FinalPath(int index) => Path.Combine(_journal.FinalFolder, _journal.LocalSlots[index].LocalFileName);
        private string StagedPath(int index) => Path.Combine(PayloadFolder, _journal.LocalSlots[index].LocalFileName);
        /// <summary>
        /// The receipt a correct receive of this slot would produce. Every call in this session
        /// comes after a check that TransferId, SizeBytes and ContentHash are set, which the
        /// null-forgiving operators rely on.
        /// </summary>
        private ReceivedTransferRecord Expected(ManualTransferBatchSlotV2 slot) => new(
            slot.TransferId!, _journal.LocalSlots[slot.Index].LocalFileName, _journal.Manifest.SenderDeviceName, slot.SizeBytes!.Value,
            DateTimeOffset.UtcNow.ToString("O"), FinalPath(slot.Index), context.OwnerAccountId, context.OwnerRelay,
            ReceivedTransferAckState.Pending, slot.NoteText, context.DeviceId, context.AccountGeneration, slot.ContentHash!,
            _journal.Manifest.BatchId, slot.Index, false, false, false, ProtocolVersion: 2);

        /// <summary>
        /// A missing size is passed as -1, and the context is re-checked because hashing a large
        /// file can take long.
        /// </summary>
        private async Task<bool> MatchesAsync(string path, ManualTransferBatchSlotV2 slot)
        {
            bool result = await ReceivedTransferMaterialization.MatchesFileAsync(path, slot.SizeBytes.GetValueOrDefault(-1), slot.ContentHash, ct).ConfigureAwait(false);
            await CurrentAsync();
            return result;
        }

        /// <summary>
        /// Marks a slot whose file no longer matches; it also flags the shared receipt so other
        /// readers of the store see the change.
        /// </summary>
        private void Changed(ManualTransferBatchSlotV2 slot)
        {
            _errors[slot.Index] = "received_batch_item_changed_locally";
            if (slot.TransferId is not null) Mutate(() => items.MarkLocalCopyChanged(slot.TransferId, context));
        }

        /// <summary>
        /// Brings the batch journal and the shared item store back into agreement after a crash,
        /// before any new work. Both copies of a receipt must bind to the expected identity,
        /// otherwise the batch fails as invalid data.
        /// </summary>
        private async Task ReconcileMirrorsAsync()
        {
            foreach (var slot in _journal.Manifest.Slots)
            {
                await CurrentAsync();
                var local = _journal.LocalSlots[slot.Index];
                if (slot.TransferId is null || slot.SizeBytes is null || slot.ContentHash is null) continue;
                var batchRecord = local.MaterializedReceipt;
                var reconciled = items.Find(slot.TransferId, context);
                var expected = Expected(slot);
                if (batchRecord is not null && !ReceivedTransferMaterialization.CanBind(batchRecord, expected)
                    || reconciled is not null && !ReceivedTransferMaterialization.CanBind(reconciled, expected))
                    throw new InvalidDataException("The receive stores disagree on immutable publication identity.");
                // Slots that were never materialized or moved into the final folder have no file
                // to check yet.
                if (batchRecord?.Materialized != true && !local.EverPublished) continue;
                // Covers a crash after PublishFolderAsync saved PreparedForPublish but before the
                // payload moved: the file is still valid in staging.
                bool staged = !_journal.Published && _journal.PreparedForPublish && MarkerMatches(PayloadFolder, MarkerName)
                    && await MatchesAsync(StagedPath(slot.Index), slot);
                bool intact = batchRecord?.LocalCopyChanged != true
                    && (staged || await MatchesAsync(FinalPath(slot.Index), slot));
                // The journal holds a receipt the item store lost; it is re-added under the
                // current account generation, carrying over any change flag.
                if (reconciled is null && batchRecord is not null)
                {
                    var restored = batchRecord with { OwnerGeneration = context.AccountGeneration,
                        LocalCopyChanged = !intact || batchRecord.LocalCopyChanged };
                    if (!Mutate(() => items.Add(restored, context)))
                        throw new IOException("The materialization index could not be reconciled.");
                }
                if (!intact) Changed(slot);
            }
            RefreshLocalSlots();
            Save();
        }

        /// <summary>
        /// Detects a publication that finished on disk but was not yet recorded: no payload folder
        /// while the final folder carries this token's marker means the move completed.
        /// </summary>
        private async Task RecoverPublicationAsync()
        {
            await CurrentAsync();
            if (_journal.Published) return;
            if (!Directory.Exists(PayloadFolder) && MarkerMatches(_journal.FinalFolder, MarkerName))
            { _journal = _journal with { Published = true }; Save(); return; }
            // For a reused prior folder, publication is assumed when the legacy staging folder is
            // gone and at least one slot's receipt and final file match exactly.
            if (!_journal.LegacyFinalCandidate || !Directory.Exists(_journal.FinalFolder) || Directory.Exists(_journal.LegacyStagingFolder)) return;
            foreach (var slot in _journal.Manifest.Slots.Where(s => s.TransferId is not null && s.SizeBytes.HasValue && s.ContentHash is not null))
            {
                var receipt = items.Find(slot.TransferId!, context);
                bool exact = receipt is not null && ReceivedTransferMaterialization.CanBind(receipt, Expected(slot))
                    && await MatchesAsync(FinalPath(slot.Index), slot);
                if (!exact) continue;
                _journal = _journal with { Published = true }; Save(); return;
            }
        }

        /// <summary>
        /// Brings one slot's file to its target, or records why not. The checks run in order so a
        /// file already verified is never rewritten, a file once published is never overwritten,
        /// and only slots the server lists as "available" are fetched.
        /// </summary>
        private async Task ReceiveSlotAsync(ManualTransferBatchSlotV2 slot)
        {
            if (slot.TransferId is null || slot.SizeBytes is null || slot.ContentHash is null) return;
            var local = _journal.LocalSlots[slot.Index];
            var existing = items.Find(slot.TransferId, context);
            if (existing is not null && !ReceivedTransferMaterialization.CanBind(existing, Expected(slot)))
            {
                Changed(slot);
                return;
            }
            // Before publication files go to the staging payload; after it, straight into the
            // final folder.
            string target = _journal.Published ? FinalPath(slot.Index) : StagedPath(slot.Index);
            if (local.LocalError == "received_batch_item_changed_locally" || existing?.LocalCopyChanged == true)
            {
                Changed(slot);
                return;
            }
            // A target that already matches size and hash means an earlier run finished this slot.
            if (await MatchesAsync(target, slot)) return;
            // Anything else occupying the target, or a slot that was published or materialized
            // before, must not be replaced, so a mismatch there is reported as a local change.
            if (Occupied(target) || local.EverPublished || local.MaterializedReceipt?.Materialized == true
                || _journal.Published && existing is not null)
            {
                Changed(slot);
                return;
            }
            if (_journal.Published)
            {
                // Writing into a published folder also needs proof that the folder is still this
                // batch's: the marker, or the reused-folder case.
                if (!Directory.Exists(_journal.FinalFolder) || !_journal.LegacyFinalCandidate && !MarkerMatches(_journal.FinalFolder, MarkerName))
                { Changed(slot); return; }
            }
            if (slot.State != "available")
            {
                // A slot the server marks delivered but that is missing locally can no longer be
                // downloaded, so it is reported as changed; other states are simply skipped.
                if (slot.State == "delivered") Changed(slot);
                return;
            }
            EnsureWork();
            string temp = Path.Combine(_journal.WorkFolder, $"download-{slot.Index}.tmp");
            // A temporary left by a run that stopped before cleanup is reused if it already
            // verifies; otherwise it is deleted so the CreateNew in CopyToTemporaryAsync can
            // succeed.
            bool verified = await MatchesAsync(temp, slot);
            if (!verified) Mutate(() => RemoveOwnedTemp(temp));
            try
            {
                // A legacy staging folder is used as a local source only if it belongs to this
                // context.
                string? staging = _journal.LegacyStagingFolder is not null && ManualTransferBatchReceiver.StagingOwnerMatches(_journal.LegacyStagingFolder, context)
                    ? Path.Combine(_journal.LegacyStagingFolder, _journal.LocalSlots[slot.Index].LocalFileName) : null;
                if (!verified)
                {
                    if (staging is not null && await MatchesAsync(staging, slot))
                    {
                        await using var source = new FileStream(staging, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
                        await CopyToTemporaryAsync(source, temp, slot.SizeBytes.Value);
                        await CurrentAsync();
                    }
                    else
                    {
                        // Streams the response body straight into the temporary file through
                        // CopyToTemporaryAsync; a failed outcome leaves a retryable error instead
                        // of throwing.
                        var outcome = await ManualTransferReceiver.DownloadAsync(serverUrl, slot.TransferId, TokenAsync, clientFactory,
                            (body, token) => CopyToTemporaryAsync(body, temp, slot.SizeBytes.Value), ct,
                            null, refreshTokenProvider).ConfigureAwait(false);
                        await CurrentAsync();
                        if (!outcome.Ok) { _errors[slot.Index] = "batch_item_retry_pending"; return; }
                    }
                }
                // Verified again regardless of source, since copies can be short or corrupted.
                if (!await MatchesAsync(temp, slot)) { _errors[slot.Index] = "batch_item_verification_failed"; return; }
                verified = true;
                // The receipt intent is written and the journal saved before the move, so after a
                // crash the moved file already has a binding record for ReconcileMirrorsAsync and
                // PublishFolderAsync to find.
                if (!Mutate(() => items.PrepareMaterialization(Expected(slot), context))) { _errors[slot.Index] = "receipt_journal_write_failed"; return; }
                _journal = _journal with { LocalSlots = _journal.LocalSlots.Select(value => value.Index != slot.Index ? value
                    : value with { MaterializedReceipt = Expected(slot), EverPublished = _journal.Published || value.EverPublished }).ToArray() };
                Save();
                Mutate(() =>
                {
                    ValidatePaths();
                    if (!FolderSessionPathSafety.IsSafeFolderSessionPath(Path.GetDirectoryName(target)!)
                        || (!_journal.LegacyFinalCandidate && _journal.Published && !MarkerMatches(_journal.FinalFolder, MarkerName)))
                        throw new IOException("Batch destination changed before file publication.");
                    // The move refuses to overwrite, so a file that appeared at the target since
                    // the earlier checks makes it throw instead of being replaced.
                    NativeReceiveDurability.MoveNoOverwriteDurably(temp, target);
                });
            }
            finally
            {
                // Only unverified temporaries are removed here; a verified one stays so a later
                // run can reuse it if the move failed.
                if (!verified && mutationGuard(() => true)) Mutate(() => RemoveOwnedTemp(temp));
            }
        }
        /// <summary>
        /// Writes a stream to a new file while enforcing the declared size as an upper bound;
        /// shorter content is not rejected here but fails the hash check afterwards.
        /// </summary>
        private async Task CopyToTemporaryAsync(Stream body, string path, long expectedSize)
        {
            await CurrentAsync();
            FileStream? created = null;
            // Created inside the guard; if the guard refuses, created stays null and the next line
            // throws.
            Mutate(() => created = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true));
            var output = created ?? throw new IOException("The receive write owner changed.");
            Stream? ownedOutput = null;
            try
            {
                // Wraps the file so every write also passes through the mutation guard.
                ownedOutput = NativeReceiveDurability.GuardWrites(output, mutationGuard);
                var buffer = new byte[128 * 1024]; long written = 0;
                while (true)
                {
                    int count = await body.ReadAsync(buffer, ct).ConfigureAwait(false);
                    await CurrentAsync();
                    if (count == 0) break;
                    // checked makes an overflowing total throw instead of wrapping. Example: with
                    // a declared 300 KiB, reads of 128 KiB bring the total to 384 KiB on the third
                    // chunk, which throws before that chunk is written.
                    written = checked(written + count);
                    if (written > expectedSize) throw new InvalidDataException("Batch payload exceeded its immutable declared size.");
                    await ownedOutput.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                    await CurrentAsync();
                }
                Mutate(() => output.Flush(true));
            }
            finally
            {
                // The wrapper is disposed before the underlying file stream it wraps.
                ownedOutput?.Dispose();
                await output.DisposeAsync();
            }
        }

        /// <summary>
        /// Deletes a temporary only while the work folder still carries its owner marker and the
        /// path is a plain file; a missing file is accepted, anything else throws.
        /// </summary>
        private void RemoveOwnedTemp(string path)
        {
            if (!MarkerMatches(_journal.WorkFolder, ".owner") || new FileInfo(path).LinkTarget is not null || Directory.Exists(path)) throw new IOException("Batch download temporary path changed.");
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Publishes the staged payload by moving the whole payload directory to the final folder
        /// in one no-overwrite move. Receipts are prepared and the journal saved first, so a crash
        /// on either side of the move can be recovered.
        /// </summary>
        private async Task PublishFolderAsync()
        {
            await CurrentAsync();
            if (_journal.Published || !Directory.Exists(PayloadFolder)) return;
            int verified = 0;
            foreach (var slot in _journal.Manifest.Slots.Where(s => s.TransferId is not null && s.SizeBytes.HasValue && s.ContentHash is not null))
            {
                if (!await MatchesAsync(StagedPath(slot.Index), slot)) continue;
                if (Mutate(() => items.PrepareMaterialization(Expected(slot), context))) verified++;
                else _errors[slot.Index] = "receipt_journal_write_failed";
            }
            // With no verified staged file, nothing is published and no empty final folder
            // appears.
            if (verified == 0) return;
            // Only slots with a staged file get their receipt and EverPublished flag here; slots
            // without one remain unset.
            _journal = _journal with
            {
                PreparedForPublish = true,
                LocalSlots = _journal.LocalSlots.Select(local =>
                    File.Exists(StagedPath(local.Index))
                    && items.Find(_journal.Manifest.Slots[local.Index].TransferId ?? "", context) is { } receipt
                        ? local with { MaterializedReceipt = receipt, EverPublished = true } : local).ToArray()
            };
            Save();
            Mutate(() =>
            {
                ValidatePaths();
                // Case rules are detected again because the name collision checks from planning
                // rely on them.
                if (!ManualTransferBatchReceiver.TryDetectFileSystemCaseSensitivity(_journal.ReceivedRoot, out bool currentMode) || currentMode != _caseSensitiveFileSystem)
                    throw new IOException("The received folder's case rules changed during materialization.");
                if (!MarkerMatches(PayloadFolder, MarkerName) || Occupied(_journal.FinalFolder))
                    throw new IOException("Batch final folder is occupied or staging ownership changed.");
                // The payload may hold only the planned file names and the marker, with no
                // directories or links, so nothing foreign is published under this batch's name.
                var allowed = _journal.LocalSlots.Select(slot => slot.LocalFileName).Append(MarkerName).ToHashSet(StringComparer.Ordinal);
                if (Directory.EnumerateFileSystemEntries(PayloadFolder).Any(path => !allowed.Contains(Path.GetFileName(path)) || Directory.Exists(path) || new FileInfo(path).LinkTarget is not null))
                    throw new IOException("Unowned entries in the batch working payload were preserved.");
                NativeReceiveDurability.MoveNoOverwriteDurably(PayloadFolder, _journal.FinalFolder);
            });
            _journal = _journal with { Published = true };
            Save();
        }

        /// <summary>
        /// Turns verified final files into materialized receipts and settles each receipt's
        /// acknowledgement state from the server's slot state. Runs again after each
        /// acknowledgement reply, because a new manifest can change slot states.
        /// </summary>
        private async Task PromoteFinalReceiptsAsync()
        {
            if (!_journal.Published) return;
            foreach (var slot in _journal.Manifest.Slots.Where(s => s.TransferId is not null && s.SizeBytes.HasValue && s.ContentHash is not null))
            {
                await CurrentAsync();
                var receipt = items.Find(slot.TransferId!, context);
                if (receipt is not null && !ReceivedTransferMaterialization.CanBind(receipt, Expected(slot))) { Changed(slot); continue; }
                if (!await MatchesAsync(FinalPath(slot.Index), slot))
                {
                    // A missing or wrong final file counts as a local change only if a receipt
                    // exists or the server says the slot was delivered; otherwise the slot simply
                    // has not arrived yet.
                    if (receipt is not null || slot.State == "delivered") Changed(slot);
                    continue;
                }
                if (receipt?.LocalCopyChanged == true || _journal.LocalSlots[slot.Index].LocalError == "received_batch_item_changed_locally") { Changed(slot); continue; }
                // The file, and on non-Windows its directory entry, are flushed before the receipt
                // claims the file is materialized.
                NativeReceiveDurability.FlushFile(FinalPath(slot.Index));
                if (!OperatingSystem.IsWindows()) NativeReceiveDurability.FlushDirectory(_journal.FinalFolder);
                // End-to-end protected slots that are still available need a native commit record;
                // without the callback, or if it fails, the slot keeps an error and is not marked
                // materialized.
                if (slot.State == "available" && slot.E2eDigest is not null)
                {
                    if (recordNativeCommitAsync is null) { _errors[slot.Index] = "manual_e2e_native_commit_unavailable"; continue; }
                    try { await recordNativeCommitAsync(slot.TransferId!, FinalPath(slot.Index), ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { _errors[slot.Index] = "manual_e2e_native_commit_failed"; continue; }
                }
                // Short-circuits: if preparing fails, marking is not attempted; either failure
                // leaves a journal write error on the slot.
                if (!Mutate(() => items.PrepareMaterialization(Expected(slot), context))
                    || !Mutate(() => items.MarkMaterialized(Expected(slot), context))) _errors[slot.Index] = "receipt_journal_write_failed";
                else
                {
                    // Success clears any error this run recorded earlier for the slot.
                    _errors.Remove(slot.Index);
                    if (slot.State == "delivered") Mutate(() => items.MarkAckConfirmed(slot.TransferId!, context));
                    else if (ManualTransferBatchV2.IsUnavailable(slot.State))
                        Mutate(() => items.MarkAckUnconfirmable(slot.TransferId!, context));
                }
            }
        }

        /// <summary>
        /// Rebuilds the journal's per-slot view from the item store. A store receipt is adopted
        /// only if it binds to the expected identity; otherwise the previous receipt is kept.
        /// </summary>
        private void RefreshLocalSlots()
        {
            var records = items.ForOwner(context).ToDictionary(r => r.Id, StringComparer.Ordinal);
            _journal = _journal with { LocalSlots = _journal.LocalSlots.Select(local =>
            {
                var slot = _journal.Manifest.Slots[local.Index];
                ReceivedTransferRecord? record = slot.TransferId is not null && slot.SizeBytes.HasValue && slot.ContentHash is not null
                    && records.TryGetValue(slot.TransferId, out var value) && ReceivedTransferMaterialization.CanBind(value, Expected(slot)) ? value : null;
                var value2 = local with { MaterializedReceipt = record ?? local.MaterializedReceipt };
                // EverPublished is sticky: once any source says materialized or published, it
                // stays true.
                value2.EverPublished = local.EverPublished || record?.Materialized == true || local.MaterializedReceipt?.Materialized == true;
                // This run's error wins; otherwise only the locally changed flag carries over, so
                // other errors from earlier runs are dropped.
                value2.LocalError = _errors.GetValueOrDefault(local.Index)
                    ?? (record?.LocalCopyChanged == true || local.LocalError == "received_batch_item_changed_locally"
                        ? "received_batch_item_changed_locally" : null);
                return value2;
            }).ToArray() };
        }

        /// <summary>
        /// Acknowledges verified slots to the server, making at most three attempts. A manifest
        /// revision mismatch adopts the returned manifest and tries again; "ok", an unauthorized or
        /// failed reply, or any other result code ends the loop.
        /// </summary>
        private async Task AcknowledgeAsync()
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                await CurrentAsync();
                List<int> indices = new();
                foreach (var slot in _journal.Manifest.Slots.Where(s => s.State == "available"))
                {
                    var receipt = items.Find(slot.TransferId!, context);
                    // Only slots whose stored receipt proves materialization are acknowledged, and
                    // each file is rehashed first so a file changed since publication is not
                    // reported as received.
                    if (receipt?.HasMaterializedProof != true) continue;
                    if (!await MatchesAsync(receipt.LocalPath, slot)) { Changed(slot); continue; }
                    indices.Add(slot.Index);
                }
                RefreshLocalSlots(); Save();
                if (indices.Count == 0) return;
                // The capability request must succeed before the acknowledgement is sent; a
                // failure ends acknowledgement for this run without an error.
                using var capability = await ManualTransferAccountSessionRecovery.SendHttpAsync(TokenAsync, refreshTokenProvider, clientFactory,
                    (http, token) => http.PutAsync(serverUrl + "/manual-transfer-batches/v2/capability", null, token), _ => CurrentAsync(), ct).ConfigureAwait(false);
                await CurrentAsync();
                if (!capability.IsSuccessStatusCode) break;
                // Only end-to-end slots carry receipt entries, and their third field is left null.
                var receipts = _journal.Manifest.Slots
                    .Where(slot => indices.Contains(slot.Index) && slot.E2eDigest is not null)
                    .Select(slot => new ManualTransferBatchReceiptV2(slot.Index, slot.TransferId!, null)).ToArray();
                using var response = await ManualTransferAccountSessionRecovery.SendHttpAsync(TokenAsync, refreshTokenProvider, clientFactory,
                    (http, token) => http.PostAsJsonAsync(serverUrl + "/manual-transfer-batches/v2/" + Uri.EscapeDataString(_journal.Manifest.BatchId) + "/ack",
                        new ManualTransferBatchAckV2(_journal.Manifest.ManifestIdentity, _journal.Manifest.ManifestRevision, indices, receipts), token), _ => CurrentAsync(), ct).ConfigureAwait(false);
                await CurrentAsync();
                if (response.StatusCode == HttpStatusCode.Unauthorized) break;
                // A 409 Conflict is read like a success because its body can carry the
                // revision-mismatch code.
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Conflict) break;
                var result = await response.Content.ReadFromJsonAsync<ManualTransferBatchAckResultV2>(Json, ct).ConfigureAwait(false);
                await CurrentAsync();
                // The returned manifest must still validate against this context and the current
                // manifest, otherwise the whole batch fails as invalid data.
                if (result is null || ManualTransferBatchV2Validator.Validate(result.Manifest, context, _journal.Manifest) is not null)
                    throw new InvalidDataException("Batch acknowledgement changed immutable manifest identity.");
                if (result.Code is not ("ok" or "batch_manifest_revision_mismatch")) break;
                // The notice is sent only once per mismatch streak, tracked by
                // ManifestMismatchReported.
                if (result.Code == "batch_manifest_revision_mismatch" && !_journal.ManifestMismatchReported)
                {
                    Telemetry.CaptureNotice("Batch acknowledgement required a refreshed manifest; verified local files were reused.", "launcher-transfers", "batch-manifest-revision-mismatch");
                    _journal = _journal with { ManifestMismatchReported = true };
                }
                // The flag stays true only while the server keeps answering with a mismatch; an
                // "ok" clears it.
                _journal = _journal with { Manifest = result.Manifest, ManifestMismatchReported = result.Code != "ok" && _journal.ManifestMismatchReported };
                // Promotion runs again so slots the new manifest marks delivered get their
                // acknowledgement confirmed.
                Save(); await PromoteFinalReceiptsAsync(); RefreshLocalSlots(); Save();
                if (result.Code == "ok") break;
            }
        }

        /// <summary>
        /// Sends the partial-delivery notice at most once, then reports the journal to the
        /// observer. A final outcome is saved as announced before the observer runs, so it is
        /// announced at most once even if the observer throws or the process stops.
        /// </summary>
        private async Task PublishAsync()
        {
            await CurrentAsync();
            if (_journal.HasUnavailable && !_journal.PartialNoticeReported)
            {
                Telemetry.CaptureNotice("A committed batch was received partially; original indices and reasons were retained.", "launcher-transfers", "batch-delivered-partially");
                _journal = _journal with { PartialNoticeReported = true }; Save();
            }
            if (observer is null) return;
            string key = _journal.OutcomeKey;
            // "receiving" and "confirmation-pending" are interim outcomes and are never announced.
            bool announce = key is not ("receiving" or "confirmation-pending") && _journal.AnnouncedOutcome is null;
            if (announce) { _journal = _journal with { AnnouncedOutcome = key }; Save(); }
            // Observer failures do not affect the receive result; only this run's cancellation
            // propagates.
            try { await observer(_journal, announce).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return; }
            await CurrentAsync();
        }

        /// <summary>
        /// Deletes every download temporary, verified or not, when the work folder still carries
        /// its owner marker; this is why temporary reuse in ReceiveSlotAsync only applies after a
        /// run that stopped early.
        /// </summary>
        private void CleanupEmptyWork()
        {
            if (!MarkerMatches(_journal.WorkFolder, ".owner")) return;
            Mutate(() =>
            {
                foreach (var local in _journal.LocalSlots) RemoveOwnedTemp(Path.Combine(_journal.WorkFolder, $"download-{local.Index}.tmp"));
            });
        }
    }
}
