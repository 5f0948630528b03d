/*
 * Receives a relay-hosted contact batch onto local disk and keeps two local stores in step: the
 * per-item ReceivedTransferStore and the per-batch ReceivedContactBatchStore. ReceiveAsync hands
 * its inputs to a Session, whose helpers plan the destination folders, download available slots
 * into temp files, verify each by size and hash, stage them under a payload folder, move that
 * folder into place, record durable item receipts and post acknowledgements to the relay.
 * ReconcileKnownAsync only refreshes an already stored batch record from relay status and the
 * files on disk. Every store write runs through the caller's mutate delegate, and a false result
 * is treated as the account context having changed. Folders this receiver creates carry marker
 * files holding a hash of owner, relay, device, manifest identity and publish token, which is how
 * later runs recognise them.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class ContactBatchReceiver
{
    /// <summary>
    /// Slot states treated as permanently undeliverable. Promote maps a slot in any of them to an
    /// unconfirmable acknowledgement in the item store.
    /// </summary>
    internal static bool IsUnavailable(string state) =>
        state is "withdrawn" or "declined" or "expired" or "storage_lost" or "legacy_unavailable";

    /// <summary>
    /// ValidateRevision relies on this: once a slot is terminal, any later manifest that gives it a
    /// different state is rejected. For example, "delivered" followed by "available" throws.
    /// </summary>
    internal static bool IsTerminal(string state) => state == "delivered" || IsUnavailable(state);

    /// <summary>
    /// explicitAccept and observer are only passed through to the Session; nothing here reads them.
    /// </summary>
    internal static Task<ContactBatchReceiveResult> ReceiveAsync(
        ManualContactBatchE2eClient client,
        ManualTransferControl control,
        ManualContactBatchManifest manifest,
        string receivedRoot,
        TransferOperationContext context,
        ReceivedTransferStore items,
        ReceivedContactBatchStore batches,
        CancellationToken ct,
        Func<CancellationToken, Task<bool>> current,
        Func<Func<bool>, bool> mutate,
        string senderLabel,
        bool explicitAccept = false,
        Func<ReceivedContactBatchRecord, Task>? observer = null)
    {
        // A fresh Session per call means its mutable _record is never shared between two receives.
        return new Session(
            client,
            control,
            manifest,
            receivedRoot,
            context,
            items,
            batches,
            ct,
            current,
            mutate,
            senderLabel,
            explicitAccept,
            observer).RunAsync();
    }

    // This deliberately does not claim, accept, or start any new download.
    internal static async Task<ContactBatchReceiveResult> ReconcileKnownAsync(
        ManualContactBatchE2eClient client,
        ManualTransferControl control,
        string batchId,
        TransferOperationContext context,
        ReceivedTransferStore items,
        ReceivedContactBatchStore batches,
        CancellationToken ct,
        Func<CancellationToken, Task<bool>> current,
        Func<Func<bool>, bool> mutate,
        Func<ReceivedContactBatchRecord, Task>? observer = null,
        bool inspectSavedCopies = true)
    {
        // Declared outside the try so the catch below can still return the last loaded or saved
        // record together with its error code.
        ReceivedContactBatchRecord? record = null;
        try
        {
            // Checks the client, the caller's current callback and a no-op mutate probe. It runs
            // again after each await, so an account switch mid-operation stops the method before
            // its next store write.
            async Task GuardAsync()
            {
                client.CheckCurrent(ct);
                if (!await current(ct).ConfigureAwait(false) || !mutate(() => true))
                {
                    throw new ManualTransferE2eException("account_context_changed");
                }
            }
            await GuardAsync();
            IDisposable? acquired = null;
            // The lease is taken inside mutate, so it is only acquired while the context is still
            // accepted. If mutate declines without running the lambda, acquired stays null and the
            // method returns account_context_changed.
            if (!mutate(() =>
            {
                acquired = batches.TryLease(context, batchId);
                return true;
            }))
            {
                return new ContactBatchReceiveResult(null, "account_context_changed");
            }
            using IDisposable? lease = acquired;
            // A null lease means another receiver already holds this batch; nothing is loaded or
            // written.
            if (lease is null)
            {
                return new ContactBatchReceiveResult(null, "batch_receiver_busy");
            }
            await GuardAsync();
            record = batches.Load(context, batchId);
            if (record is null)
            {
                return new ContactBatchReceiveResult(null, "batch_known_record_required");
            }
            // A record that belongs to another account, device or relay throws
            // InvalidDataException, which the catch below turns into
            // batch_receive_recovery_pending.
            RequireOwner(client, context, record.Manifest);
            // Status replies are capped at 256 KiB, and the same-origin check rejects a reply
            // whose final request URI is on another relay. The batch id and manifest identity are
            // escaped before being put into the path and query.
            ManualContactBatchStatus status = await RequestJsonAsync<ManualContactBatchStatus>(
                control,
                client.BaseUrl,
                HttpMethod.Get,
                "/" + Uri.EscapeDataString(batchId) +
                "/status?manifestIdentity=" + Uri.EscapeDataString(record.Manifest.ManifestIdentity),
                null,
                ct,
                256 * 1024,
                requireSameOrigin: true).ConfigureAwait(false);
            await GuardAsync();
            // The relay status is projected onto the stored manifest for this device, then merged
            // into the stored record.
            ReceivedContactBatchRecord merged = ReceivedContactBatchStore.MergeProjection(
                context,
                record,
                status.ApplyTo(record.Manifest, context.DeviceId));
            // When enabled, files already saved to disk are hashed again so slots that were edited
            // or replaced get flagged before the record is saved.
            if (inspectSavedCopies)
            {
                merged = await InspectSavedCopiesAsync(
                    merged, context, items, ct, GuardAsync, mutate).ConfigureAwait(false);
            }
            // The batch record is saved before the item store is touched. If mutate declines here,
            // the result carries the old record, which is still what is on disk.
            if (!mutate(() =>
            {
                batches.Save(context, merged);
                return true;
            }))
            {
                return new ContactBatchReceiveResult(record, "account_context_changed");
            }
            // record only advances once the save succeeded, so every later early return reports
            // the state that was persisted.
            record = merged;
            if (!mutate(() =>
            {
                MirrorAcknowledgements(items, context, record);
                return true;
            }))
            {
                return new ContactBatchReceiveResult(record, "account_context_changed");
            }
            await GuardAsync();
            // Observer failures are swallowed so a notification problem cannot fail a reconcile.
            // Only cancellation requested through ct propagates.
            if (observer != null)
            {
                try
                {
                    await observer(record).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                }
            }
            // A final check so a success result is not returned for a context that changed while
            // the observer ran.
            await GuardAsync();
            return new ContactBatchReceiveResult(record);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException
                or InvalidDataException
                or JsonException
                or UnauthorizedAccessException
                or CryptographicException
                or ManualTransferE2eHttpException
                or HttpRequestException)
        {
            // An exception that is a ManualTransferE2eException (such as the one thrown by
            // GuardAsync) contributes its own Code; every other handled type reports
            // batch_receive_recovery_pending.
            return new ContactBatchReceiveResult(
                record,
                exception is ManualTransferE2eException protocol
                    ? protocol.Code
                    : "batch_receive_recovery_pending");
        }
    }

    /// <summary>
    /// Walks every slot whose receipt claims a materialized file with identity and hashes that file
    /// again. A Match clears LocalCopyChanged and the changed-locally error; any other result sets
    /// both; Unavailable aborts with IOException so the caller saves nothing. Slots without such a
    /// receipt are copied unchanged. The returned record is not saved here.
    /// </summary>
    private static async Task<ReceivedContactBatchRecord> InspectSavedCopiesAsync(
        ReceivedContactBatchRecord record,
        TransferOperationContext context,
        ReceivedTransferStore items,
        CancellationToken ct,
        Func<Task> guard,
        Func<Func<bool>, bool> mutate)
    {
        ReceivedContactBatchStore.Validate(record, context);
        // slots is written through local.Index, so each slot's Index must equal its position in
        // Slots for the copy to line up.
        ReceivedContactBatchSlot[] slots = record.Slots.ToArray();
        foreach (ReceivedContactBatchSlot local in record.Slots)
        {
            await guard().ConfigureAwait(false);
            ReceivedTransferRecord? receipt = local.Receipt;
            if (receipt?.Materialized != true ||
                !ReceivedTransferMaterialization.HasIdentity(receipt))
            {
                continue;
            }
            ReceivedTransferRecord? indexed = items.Find(receipt.Id, context);
            // When the item store also has this receipt, the two must bind to the same
            // publication. A disagreement aborts the whole inspection rather than choosing one
            // side.
            if (indexed != null && !ReceivedTransferMaterialization.CanBind(indexed, receipt))
            {
                throw new InvalidDataException("The contact receipt stores disagree on publication identity.");
            }
            MaterializedFileVerification verification =
                await ReceivedTransferMaterialization.VerifyFileAsync(
                    receipt.LocalPath,
                    receipt.SizeBytes,
                    receipt.ContentHash,
                    ct).ConfigureAwait(false);
            await guard().ConfigureAwait(false);
            if (verification == MaterializedFileVerification.Unavailable)
            {
                throw new IOException("The saved contact copy is temporarily unavailable for verification.");
            }
            if (verification == MaterializedFileVerification.Match)
            {
                // Only when the item store had flagged a change is its proof rewritten through
                // MarkMaterialized. A false from either mutate or MarkMaterialized fails the
                // inspection.
                if (indexed?.LocalCopyChanged == true &&
                    !mutate(() => items.MarkMaterialized(receipt, context)))
                {
                    throw new IOException("The verified contact copy could not update its durable proof.");
                }
                slots[local.Index] = local with
                {
                    Receipt = receipt with { LocalCopyChanged = false },
                    LocalError = local.LocalError == "received_batch_item_changed_locally"
                        ? null
                        : local.LocalError
                };
                continue;
            }
            // Mismatch, or any other non-Match result, marks the slot as changed locally. The
            // receipt is kept, so the file's identity stays on record.
            slots[local.Index] = local with
            {
                Receipt = receipt with { LocalCopyChanged = true },
                LocalError = "received_batch_item_changed_locally"
            };
        }
        return record with { Slots = slots };
    }

    /// <summary>
    /// All five must agree: the manifest recipient against the context owner, the client device
    /// against the context device, the client participant and relay against the manifest selection,
    /// and the client relay against the normalised context relay URL.
    /// </summary>
    private static void RequireOwner(
        ManualContactBatchE2eClient client,
        TransferOperationContext context,
        ManualContactBatchManifest manifest)
    {
        if (manifest.RecipientUserId != context.OwnerAccountId ||
            client.DeviceId != context.DeviceId ||
            client.Participant != manifest.Selection.ReceiverAccount ||
            client.Relay != manifest.Selection.Relay ||
            client.Relay != ContactClipboardCanonical.NormalizeRelayOrigin(context.RelayBaseUrl))
        {
            throw new InvalidDataException("The contact batch recipient is not this receive owner.");
        }
    }

    /// <summary>
    /// Copies the change flag and ack state from batch slots into the item store, but only for item
    /// entries that match exactly: materialized, protocol version 3, same batch and index, same
    /// hash, size and path. Non-matching entries are skipped silently, and a Pending ack makes no
    /// call.
    /// </summary>
    private static void MirrorAcknowledgements(
        ReceivedTransferStore items,
        TransferOperationContext context,
        ReceivedContactBatchRecord record)
    {
        foreach (ReceivedContactBatchSlot local in record.Slots)
        {
            ReceivedTransferRecord? receipt = local.Receipt;
            if (receipt?.Materialized != true)
            {
                continue;
            }
            ReceivedTransferRecord? indexed = items.Find(receipt.Id, context);
            if (indexed?.Materialized != true ||
                indexed.ProtocolVersion != 3 ||
                indexed.BatchId != record.Manifest.BatchId ||
                indexed.BatchIndex != local.Index ||
                indexed.ContentHash != receipt.ContentHash ||
                indexed.SizeBytes != receipt.SizeBytes ||
                !ReceivedTransferMaterialization.PathsEqual(indexed.LocalPath, receipt.LocalPath))
            {
                continue;
            }
            if (receipt.LocalCopyChanged)
            {
                items.MarkLocalCopyChanged(receipt.Id, context);
            }
            if (receipt.Ack == ReceivedTransferAckState.Confirmed)
            {
                items.MarkAckConfirmed(receipt.Id, context);
            }
            else if (receipt.Ack == ReceivedTransferAckState.Unconfirmable)
            {
                items.MarkAckUnconfirmable(receipt.Id, context);
            }
        }
    }

    /// <summary>
    /// Thrown by Session helpers when a context check or mutate fails, so a step abandons its work
    /// without writing to the stores.
    /// </summary>
    private sealed class ContextChanged : Exception;

    private sealed partial class Session(
        ManualContactBatchE2eClient client,
        ManualTransferControl control,
        ManualContactBatchManifest manifest,
        string receivedRoot,
        TransferOperationContext context,
        ReceivedTransferStore items,
        ReceivedContactBatchStore batches,
        CancellationToken ct,
        Func<CancellationToken, Task<bool>> current,
        Func<Func<bool>, bool> mutate,
        string senderLabel,
        bool explicitAccept,
        Func<ReceivedContactBatchRecord, Task>? observer)
    {
        /// <summary>
        /// The working batch record that every Session helper reads and replaces through with
        /// expressions. Save persists whatever it holds at that moment. It must be assigned before
        /// any helper runs.
        /// </summary>
        private ReceivedContactBatchRecord _record = null!;
        /// <summary>
        /// One marker name per publish token: a token T gives ".vellator-T.proof". Plan recognises
        /// a surviving folder by this pattern.
        /// </summary>
        private string Marker => ".vellator-" + _record.PublishToken + ".proof";
        /// <summary>
        /// Plan recomputes this same five-field hash from context values to validate an existing
        /// proof. MarkerMatches also requires the file to be 64 bytes long.
        /// </summary>
        private string MarkerBytes => ReceivedBatchV2Store.Hash(
            _record.OwnerAccountId + "\n" + _record.RelayBaseUrl + "\n" +
            _record.OwnerDeviceId + "\n" + _record.Manifest.ManifestIdentity + "\n" +
            _record.PublishToken);
        /// <summary>
        /// Files are staged here and verified before the whole folder is moved to FinalFolder in
        /// one step.
        /// </summary>
        private string Payload => Path.Combine(_record.WorkFolder, "payload");
        private string Final(ReceivedContactBatchSlot slot) => Path.Combine(_record.FinalFolder, slot.LocalFileName);
        private string Staged(ReceivedContactBatchSlot slot) => Path.Combine(Payload, slot.LocalFileName);

        /// <summary>
        /// Throws OperationCanceledException on cancellation and ContextChanged when the client or
        /// the caller's context is no longer current. Each remote call and each file verification
        /// is followed by a call to it.
        /// </summary>
        private async Task Current()
        {
            ct.ThrowIfCancellationRequested();
            client.CheckCurrent(ct);
            if (!await current(ct).ConfigureAwait(false) || !mutate(() => true))
            {
                throw new ContextChanged();
            }
        }

        /// <summary>
        /// Exceptions from action propagate unchanged. Only a declined mutate becomes
        /// ContextChanged.
        /// </summary>
        private void Mutate(Action action)
        {
            if (!mutate(() =>
            {
                action();
                return true;
            }))
            {
                throw new ContextChanged();
            }
        }

        private void Save()
        {
            Mutate(() => batches.Save(context, _record));
        }

        /// <summary>
        /// Records an error on one slot and saves right away, so the flag survives a crash before
        /// the next save.
        /// </summary>
        private void Error(int index, string code)
        {
            _record = _record with
            {
                Slots = _record.Slots.Select(slot => slot.Index == index
                    ? slot with { LocalError = code }
                    : slot).ToArray()
            };
            Save();
        }

        /// <summary>
        /// Builds the initial batch record. Protocol-3 item receipts already stored for this batch
        /// pin the publication folder, and all of them must sit in one folder. With none, the
        /// Received root is receivedRoot and a new folder name is chosen. With a pinned folder, the
        /// root becomes that folder's parent, and the folder must still exist with exactly one
        /// valid proof, whose token is reused.
        /// </summary>
        private ReceivedContactBatchRecord Plan(ManualContactBatchReceivedBatch metadata)
        {
            ReceivedTransferRecord[] published = items.ForOwner(context)
                .Where(item => item.BatchId == manifest.BatchId && item.ProtocolVersion == 3)
                .ToArray();
            string[] folders = published.Select(item => Path.GetDirectoryName(item.LocalPath)!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // For example, two surviving receipts in different folders throw here instead of
            // guessing which folder is the real one.
            if (folders.Length > 1)
            {
                throw new InvalidDataException("The surviving contact item receipts disagree on the pinned folder.");
            }
            string? publishedFolder = folders.SingleOrDefault();
            string destinationRoot = Path.GetFullPath(
                publishedFolder is null
                    ? receivedRoot
                    : Path.GetDirectoryName(publishedFolder)!);
            // A pinned root must already exist. An unpinned root may be created by the next call.
            if (publishedFolder is not null && !Directory.Exists(destinationRoot))
            {
                throw new IOException("The pinned contact Received root is unavailable.");
            }
            NativeReceiveDurability.EnsureDirectoryDurably(destinationRoot);
            // The detected case rule picks the name comparer below and is stored in the record, so
            // PublishFolder can refuse to publish if the rule later changes.
            if (!ManualTransferBatchReceiver.TryDetectFileSystemCaseSensitivity(
                    destinationRoot,
                    out bool caseSensitive))
            {
                throw new IOException("The Received folder case rules are unavailable.");
            }
            // A fresh 32-hex-digit token in "N" format. It is replaced by the surviving proof's
            // token when a folder is pinned.
            string token = Guid.NewGuid().ToString("N");
            if (publishedFolder is not null)
            {
                if (!Directory.Exists(publishedFolder) ||
                    !FolderSessionPathSafety.IsSafeFolderSessionPath(publishedFolder))
                {
                    throw new IOException("The previously published contact folder is unavailable; it will not be recreated.");
                }
                // A file only counts as a proof if its middle part parses as an N-format GUID, it
                // is not a link, it is 64 bytes long and its text equals the hash recomputed for
                // that token.
                string[] proofs = Directory.EnumerateFiles(
                        publishedFolder,
                        ".vellator-*.proof")
                    .Where(path =>
                    {
                        string name = Path.GetFileName(path);
                        // Strips the fixed prefix and suffix. A name such as ".vellator-" plus 32
                        // hex digits plus ".proof" is 48 characters long, giving Substring(10,
                        // 32).
                        string value = name.Substring(
                            ".vellator-".Length,
                            name.Length - ".proof".Length - ".vellator-".Length);
                        return Guid.TryParseExact(value, "N", out _) &&
                            new FileInfo(path).LinkTarget is null &&
                            new FileInfo(path).Length == 64 &&
                            File.ReadAllText(path) == ReceivedBatchV2Store.Hash(
                                context.OwnerAccountId + "\n" + context.OwnerRelay + "\n" +
                                context.DeviceId + "\n" + manifest.ManifestIdentity + "\n" + value);
                    })
                    .ToArray();
                // Zero valid proofs and several valid proofs both fail, because the owning token
                // would be ambiguous.
                if (proofs.Length != 1)
                {
                    throw new IOException("The surviving contact publication owner proof is unavailable.");
                }
                string proofName = Path.GetFileName(proofs[0]);
                token = proofName.Substring(
                    ".vellator-".Length,
                    proofName.Length - ".proof".Length - ".vellator-".Length);
            }
            string folderName = ManualTransferBatchReceiver.BuildFolderName(
                manifest.CreatedAtUtc,
                senderLabel,
                manifest.Selection.ItemCount,
                manifest.BatchId);
            string folder = publishedFolder ?? Path.Combine(destinationRoot, folderName);
            if (publishedFolder is null)
            {
                // For example, if "Name" is taken, "Name-2" is tried, then "Name-3", and so on
                // until Occupied returns false.
                int suffix = 2;
                while (Occupied(folder))
                {
                    folder = Path.Combine(destinationRoot, $"{folderName}-{suffix++}");
                }
            }
            // A hidden path in the Received root, named after the publish token. It is stored in
            // the record.
            string prefix = Path.Combine(destinationRoot, ".vellator-contact-" + token);
            StringComparer comparer = caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            HashSet<string> used = new(comparer);
            // Relay-verified logical identities keyed by slot index. ToDictionary throws if two
            // items share an index.
            Dictionary<int, ManualTransferEncryptedManifest> logical = metadata.Items
                .ToDictionary(item => item.Slot.Index, item => item.Logical);
            ReceivedContactBatchSlot[] slots = manifest.Selection.Items.Select(item =>
            {
                // SingleOrDefault throws if two surviving receipts claim the same batch index.
                ReceivedTransferRecord? receipt = published.SingleOrDefault(receipt =>
                    receipt.BatchIndex == item.Index);
                string fileName = receipt is null
                    ? ManualTransferBatchReceiver.SafeReceivedName(
                        item.FileName,
                        item.Index,
                        overHint: true)
                    : Path.GetFileName(receipt.LocalPath);
                // Local filesystem collisions may be renamed without changing the signed
                // logical item.
                string stem = Path.GetFileNameWithoutExtension(fileName);
                string extension = Path.GetExtension(fileName);
                string safe = fileName;
                int attempt = 2;
                // used applies the case rule. On a case-insensitive root, "A.txt" followed by
                // "a.txt" yields "a (2).txt", and a third copy yields "a (3).txt".
                while (!used.Add(safe))
                {
                    safe = $"{stem} ({attempt}){extension}";
                    attempt++;
                }
                // The relay's logical identity is preferred. A surviving receipt's size, hash and
                // note fill in when the relay metadata lacks that slot.
                ManualTransferEncryptedManifest? verifiedLogical =
                    logical.GetValueOrDefault(item.Index) ??
                    (receipt is null
                        ? null
                        : new ManualTransferEncryptedManifest(
                            receipt.SizeBytes,
                            receipt.ContentHash,
                            receipt.NoteText));
                // A surviving receipt must keep its transfer id, size and hash. Its file name must
                // also not need renaming, because a renamed name would no longer match its saved
                // path.
                if (receipt is not null && (
                    receipt.Id != manifest.Slots[item.Index].TransferId ||
                    verifiedLogical is null ||
                    receipt.SizeBytes != verifiedLogical.Length ||
                    receipt.ContentHash != verifiedLogical.Hash ||
                    safe != fileName))
                {
                    throw new InvalidDataException(
                        "A surviving contact item changed immutable logical identity.");
                }
                return new ReceivedContactBatchSlot(
                    item.Index,
                    safe,
                    verifiedLogical,
                    receipt,
                    receipt?.Materialized ?? false,
                    receipt?.LocalCopyChanged == true
                        ? "received_batch_item_changed_locally"
                        : null);
            }).ToArray();
            // The claim attempt id reuses the manifest claim's id when one exists, otherwise a
            // fresh GUID. The boolean after the claim is true only when a pinned folder was found.
            return new ReceivedContactBatchRecord(
                1,
                context.OwnerAccountId,
                context.OwnerRelay,
                context.DeviceId,
                context.AccountGeneration,
                metadata.Manifest,
                destinationRoot,
                folder,
                prefix,
                token,
                caseSensitive,
                manifest.Claim?.Claim.ClaimAttemptId ?? Guid.NewGuid().ToString("N"),
                manifest.Claim?.Claim,
                publishedFolder is not null,
                slots,
                senderLabel,
                false);
        }

        /// <summary>
        /// Updates a stored record with newer relay metadata. Token, folders and prefix stay fixed;
        /// manifest and generation are replaced, and Logical is filled for each slot present in the
        /// metadata. A slot that already holds a different logical identity throws; slots missing
        /// from the metadata are kept as they are.
        /// </summary>
        private ReceivedContactBatchRecord Merge(
            ReceivedContactBatchRecord previous,
            ManualContactBatchReceivedBatch metadata)
        {
            Dictionary<int, ManualTransferEncryptedManifest> logical = metadata.Items
                .ToDictionary(item => item.Slot.Index, item => item.Logical);
            // Keep the publication owner. Slot projections may change between relay
            // revisions, but the immutable envelope prefix cannot adopt another token.
            return previous with
            {
                Manifest = metadata.Manifest,
                OwnerGeneration = context.AccountGeneration,
                Slots = previous.Slots.Select(slot =>
                {
                    if (!logical.TryGetValue(slot.Index, out ManualTransferEncryptedManifest? value))
                    {
                        return slot;
                    }
                    if (slot.Logical is not null && slot.Logical != value)
                    {
                        throw new InvalidDataException("The authenticated logical identity changed.");
                    }
                    return slot with { Logical = value };
                }).ToArray()
            };
        }
        /// <summary>
        /// Builds the item receipt this slot should end up with: its final path, a Pending ack, not
        /// yet materialized, protocol version 3, stamped with the current UTC time. Callers check
        /// that TransferId is non-null before calling, and a missing Logical throws.
        /// </summary>
        private ReceivedTransferRecord Expected(int index)
        {
            ReceivedContactBatchSlot local = _record.Slots[index];
            ManualContactBatchSlot slot = _record.Manifest.Slots[index];
            ManualTransferEncryptedManifest logical = local.Logical
                ?? throw new InvalidDataException("The original logical identity is unavailable.");
            return new ReceivedTransferRecord(
                slot.TransferId!,
                local.LocalFileName,
                _record.SenderLabel,
                logical.Length,
                DateTimeOffset.UtcNow.ToString("O"),
                Final(local),
                context.OwnerAccountId,
                context.OwnerRelay,
                ReceivedTransferAckState.Pending,
                logical.Note,
                context.DeviceId,
                context.AccountGeneration,
                logical.Hash,
                _record.Manifest.BatchId,
                index,
                Materialized: false,
                LocalCopyChanged: false,
                ProtocolVersion: 3);
        }

        /// <summary>
        /// Returns false without touching disk when the slot has no logical identity. Any
        /// verification result other than Match or Unavailable also returns false, while
        /// Unavailable throws so the caller retries later instead of treating the file as changed.
        /// </summary>
        private async Task<bool> Matches(ReceivedContactBatchSlot slot, string path)
        {
            if (slot.Logical is null)
            {
                return false;
            }
            MaterializedFileVerification result =
                await ReceivedTransferMaterialization.VerifyFileAsync(
                    path,
                    slot.Logical.Length,
                    slot.Logical.Hash,
                    ct).ConfigureAwait(false);
            await Current();
            if (result == MaterializedFileVerification.Unavailable)
            {
                throw new IOException("The contact copy is temporarily unavailable for verification.");
            }
            return result == MaterializedFileVerification.Match;
        }

        /// <summary>
        /// Startup consistency pass over every slot with a logical identity and a transfer id.
        /// Receipts in both stores must bind to the expected receipt. For slots that were ever
        /// published or materialized, the staged or final copy is checked, a missing item-store
        /// entry is restored, and a copy that no longer matches is flagged. Refresh and Save run
        /// once at the end.
        /// </summary>
        private async Task Reconcile()
        {
            foreach (ReceivedContactBatchSlot local in _record.Slots)
            {
                await Current();
                if (local.Logical is null || _record.Manifest.Slots[local.Index].TransferId is null)
                {
                    continue;
                }
                ReceivedTransferRecord expected = Expected(local.Index);
                ReceivedTransferRecord? stored = items.Find(expected.Id, context);
                if ((stored is not null && !ReceivedTransferMaterialization.CanBind(stored, expected)) ||
                    (local.Receipt is not null && !ReceivedTransferMaterialization.CanBind(local.Receipt, expected)))
                {
                    throw new InvalidDataException("The contact receipt stores disagree on publication identity.");
                }
                if (!local.EverPublished && local.Receipt?.Materialized != true)
                {
                    continue;
                }
                // A staged copy only counts before the folder move, after PublishFolder has set
                // PublicationPrepared, and while the payload marker still proves ownership.
                bool staged = !_record.Published &&
                    _record.PublicationPrepared &&
                    MarkerMatches(Payload, Marker) &&
                    await Matches(local, Staged(local));
                // A receipt already flagged as changed stays not intact even if the file now
                // matches again; only InspectSavedCopiesAsync clears that flag.
                bool intact = local.Receipt?.LocalCopyChanged != true &&
                    (staged || await Matches(local, Final(local)));
                // The item store lost this entry while the batch record kept it. The entry is
                // re-added with the current generation and the change flag this check found.
                if (stored is null && local.Receipt is not null)
                {
                    Mutate(() =>
                    {
                        if (!items.Add(local.Receipt! with
                            {
                                OwnerGeneration = context.AccountGeneration,
                                LocalCopyChanged = !intact
                            }, context))
                        {
                            throw new IOException("The native receipt index could not be restored.");
                        }
                    });
                }
                if (!intact)
                {
                    Changed(local.Index);
                }
            }
            Refresh();
            Save();
        }
        /// <summary>
        /// Flags the item store entry when the slot has a transfer id, then records the batch-level
        /// error; Error saves the record.
        /// </summary>
        private void Changed(int index)
        {
            string? id = _record.Manifest.Slots[index].TransferId;
            if (id is not null)
            {
                Mutate(() => items.MarkLocalCopyChanged(id, context));
            }
            Error(index, "received_batch_item_changed_locally");
        }
        /// <summary>
        /// A path that is a link also counts as occupied, so links are never reused or written
        /// through.
        /// </summary>
        private static bool Occupied(string path) => File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget is not null;
        /// <summary>
        /// Proves the folder belongs to this publication: a safe existing directory holding a
        /// non-link marker of exactly 64 bytes whose text equals MarkerBytes.
        /// </summary>
        private bool MarkerMatches(string folder, string marker)
        {
            return Directory.Exists(folder) &&
                FolderSessionPathSafety.IsSafeFolderSessionPath(folder) &&
                File.Exists(Path.Combine(folder, marker)) &&
                new FileInfo(Path.Combine(folder, marker)).LinkTarget is null &&
                new FileInfo(Path.Combine(folder, marker)).Length == 64 &&
                File.ReadAllText(Path.Combine(folder, marker)) == MarkerBytes;
        }
        /// <summary>
        /// Claims a directory by writing its marker. A directory already carrying a matching marker
        /// is accepted as is. Otherwise the path must be absent, or a safe and empty directory.
        /// CreateNew makes the write fail if a marker file already exists.
        /// </summary>
        private void OwnedDirectory(string path, string marker)
        {
            if (MarkerMatches(path, marker)) return;
            if (Occupied(path) &&
                (!Directory.Exists(path) || !FolderSessionPathSafety.IsSafeFolderSessionPath(path) ||
                    Directory.EnumerateFileSystemEntries(path).Any()))
            {
                throw new IOException("The contact working directory is occupied.");
            }
            NativeReceiveDurability.ProtectDirectory(path);
            using FileStream proof = new(
                Path.Combine(path, marker),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            proof.Write(Encoding.ASCII.GetBytes(MarkerBytes));
            proof.Flush(true);
            // On non-Windows systems the directory itself is also flushed, so the new marker entry
            // survives a crash.
            if (!OperatingSystem.IsWindows()) NativeReceiveDurability.FlushDirectory(path);
        }
        /// <summary>
        /// Handles a crash between the folder move and the save that marks it. If the payload
        /// folder is gone and the final folder carries this token's marker, the move completed, so
        /// Published is set and saved.
        /// </summary>
        private void RecoverPublication()
        {
            if (_record.Published)
            {
                return;
            }
            if (!Directory.Exists(Payload) && MarkerMatches(_record.FinalFolder, Marker))
            {
                _record = _record with { Published = true };
                Save();
            }
        }
        /// <summary>
        /// Downloads or recovers one slot. Slots without a transfer id or logical identity, or
        /// already flagged as changed, are skipped. A matching target ends the work. A missing or
        /// differing target on a slot that was published or materialized, or whose target path is
        /// occupied, is flagged as changed. Otherwise an available slot is downloaded to a temp
        /// file, verified, and moved in.
        /// </summary>
        private async Task ReceiveSlot(ManualContactBatchSlot slot)
        {
            ReceivedContactBatchSlot local = _record.Slots[slot.Index];
            if (slot.TransferId is null || local.Logical is null ||
                local.LocalError == "received_batch_item_changed_locally" ||
                local.Receipt?.LocalCopyChanged == true)
            {
                return;
            }
            // Before publication, files go into the staging payload folder; afterwards, straight
            // into the final folder.
            string target = _record.Published ? Final(local) : Staged(local);
            if (await Matches(local, target))
            {
                return;
            }
            // Initial acquisition has not proved its first canonical/staged copy yet.
            // A prepared row starts with LocalCopyChanged=false; do not reject it as
            // "replaced locally" merely because no destination exists after a crash.
            if (local.EverPublished || local.Receipt?.Materialized == true || Occupied(target))
            {
                // The copy existed before and now differs or is missing, or something foreign sits
                // at the target, so it is flagged instead of being overwritten.
                Changed(slot.Index);
                return;
            }
            // Only slots the relay reports as "available" are downloaded. Other states leave the
            // slot untouched.
            if (slot.State != "available") return;
            // After publication, new files are only written into a final folder that still carries
            // this publication's marker.
            if (_record.Published &&
                !MarkerMatches(_record.FinalFolder, Marker))
            {
                Changed(slot.Index);
                return;
            }
            Mutate(() =>
            {
                // The work folder gets an ".owner" marker, which RemoveTemp checks before deleting
                // anything inside it.
                OwnedDirectory(_record.WorkFolder, ".owner");
                if (!_record.Published)
                {
                    OwnedDirectory(Payload, Marker);
                }
            });
            // One temp file per slot index, for example "download-3.tmp" for slot 3.
            string temp = Path.Combine(_record.WorkFolder, "download-" + slot.Index + ".tmp");
            // A temp file left by an earlier attempt that already verifies is reused, and the
            // download is skipped. One that does not verify is removed first.
            bool verified = await Matches(local, temp);
            if (!verified)
            {
                Mutate(() => RemoveTemp(temp));
            }
            try
            {
                if (!verified)
                {
                    FileStream? created = null;
                    // The stream is opened inside Mutate. CreateNew fails if the temp file somehow
                    // exists, and write-through asks the OS to push writes to disk.
                    Mutate(() => created = new(
                        temp,
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        131072,
                        FileOptions.WriteThrough | FileOptions.Asynchronous));
                    await using (FileStream output = created ?? throw new IOException("The receive write owner changed."))
                    {
                        // Writes go through a wrapper built with mutate, so a context change
                        // during the download stops the writes.
                        using (Stream guarded = NativeReceiveDurability.GuardWrites(output, mutate))
                        {
                            await client.DownloadAsync(control, _record.Manifest, slot, guarded, ct).ConfigureAwait(false);
                            await Current();
                            Mutate(() => output.Flush(true));
                        }
                    }
                }
                // The finished file is read back from disk and must match the logical size and
                // hash before it can be published.
                if (!await Matches(local, temp))
                {
                    throw new InvalidDataException("The contact payload failed native readback verification.");
                }
                verified = true;
                // Order matters: the item-store intent and the batch record are saved before the
                // move. After a crash following the move, the stores already describe the file, so
                // Reconcile can find it.
                ReceivedTransferRecord prepared = Expected(slot.Index);
                Mutate(() =>
                {
                    if (!items.PrepareMaterialization(prepared, context))
                    {
                        throw new IOException("The item publication intent could not be saved.");
                    }
                });
                _record = _record with
                {
                    Slots = _record.Slots.Select(value => value.Index == slot.Index
                        ? value with
                        {
                            Receipt = prepared,
                            EverPublished = _record.Published,
                            LocalError = null
                        }
                        : value).ToArray()
                };
                Save();
                Mutate(() => NativeReceiveDurability.MoveNoOverwriteDurably(temp, target));
            }
            finally
            {
                // A temp that never verified is removed, but only while the context still accepts
                // writes. A verified temp has already been moved, or is kept for reuse.
                if (!verified && mutate(() => true))
                {
                    Mutate(() => RemoveTemp(temp));
                }
            }
        }
        /// <summary>
        /// Deletes a temp file only while the work folder still carries its ".owner" marker and the
        /// path is neither a link nor a directory. An absent file is not an error.
        /// </summary>
        private void RemoveTemp(string path)
        {
            string ownerMarker = ".owner";
            if (!MarkerMatches(_record.WorkFolder, ownerMarker) ||
                new FileInfo(path).LinkTarget is not null ||
                Directory.Exists(path))
            {
                throw new IOException("The contact temporary path changed owner.");
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        /// <summary>
        /// Moves the staging folder into FinalFolder once at least one staged file verifies.
        /// Nothing happens if the folder is already published or the payload is missing.
        /// </summary>
        private async Task PublishFolder()
        {
            if (_record.Published || !Directory.Exists(Payload)) return;
            HashSet<int> verified = [];
            foreach (ReceivedContactBatchSlot local in _record.Slots)
            {
                if (await Matches(local, Staged(local)))
                {
                    verified.Add(local.Index);
                }
            }
            // With zero verified files there is nothing worth publishing, and no flags are saved.
            if (verified.Count == 0)
            {
                return;
            }
            // PublicationPrepared and EverPublished are saved before the move. After a crash,
            // Reconcile treats staged copies as valid, and later mismatches on these slots count
            // as local changes.
            _record = _record with
            {
                PublicationPrepared = true,
                Slots = _record.Slots.Select(slot => verified.Contains(slot.Index)
                    ? slot with { EverPublished = true }
                    : slot).ToArray()
            };
            Save();
            Mutate(() =>
            {
                // The destination is checked again just before the move: the payload marker must
                // still match, the final folder must not exist, and the root's case rule must
                // equal the one recorded at planning.
                if (!MarkerMatches(Payload, Marker) ||
                    Occupied(_record.FinalFolder) ||
                    !ManualTransferBatchReceiver.TryDetectFileSystemCaseSensitivity(
                        _record.ReceivedRoot,
                        out bool rootSensitivity) ||
                    rootSensitivity != _record.CaseSensitiveRoot)
                {
                    throw new IOException("The contact publication destination changed.");
                }
                // Only the verified files and the marker may be present. Any other entry,
                // subdirectory or link blocks the move, so foreign files are never published.
                HashSet<string> allowed = verified
                    .Select(index => _record.Slots[index].LocalFileName)
                    .Append(Marker)
                    .ToHashSet(StringComparer.Ordinal);
                if (Directory.EnumerateFileSystemEntries(Payload).Any(path =>
                        !allowed.Contains(Path.GetFileName(path)) ||
                        Directory.Exists(path) ||
                        new FileInfo(path).LinkTarget is not null))
                {
                    throw new IOException("Unowned contact staging entries were preserved.");
                }
                // A single no-overwrite move of the whole folder, so the final folder appears with
                // all its staged files at once.
                NativeReceiveDurability.MoveNoOverwriteDurably(Payload, _record.FinalFolder);
            });
            _record = _record with { Published = true };
            Save();
        }
        /// <summary>
        /// After publication, turns each verified final file into a durable materialized receipt.
        /// It reports a native commit for available slots and mirrors delivered-with-relay-receipt
        /// or unavailable states as confirmed or unconfirmable acks. A missing or differing file
        /// only becomes a change when the slot was ever published.
        /// </summary>
        private async Task Promote()
        {
            if (!_record.Published) return;
            foreach (ManualContactBatchSlot slot in _record.Manifest.Slots)
            {
                ReceivedContactBatchSlot local = _record.Slots[slot.Index];
                if (slot.TransferId is null || local.Logical is null ||
                    local.LocalError == "received_batch_item_changed_locally")
                {
                    continue;
                }
                if (!await Matches(local, Final(local)))
                {
                    if (local.EverPublished)
                    {
                        Changed(slot.Index);
                    }
                    continue;
                }
                if (!MarkerMatches(_record.FinalFolder, Marker))
                {
                    Changed(slot.Index);
                    continue;
                }
                // The file is flushed before its receipt is marked materialized, so the receipt
                // never claims data that is still only in memory.
                NativeReceiveDurability.FlushFile(Final(local));
                ReceivedTransferRecord expected = Expected(slot.Index);
                // Both steps must succeed: PrepareMaterialization writes the intent, then
                // MarkMaterialized completes it.
                Mutate(() =>
                {
                    if (!items.PrepareMaterialization(expected, context) ||
                        !items.MarkMaterialized(expected, context))
                    {
                        throw new IOException("The native contact receipt was not durable.");
                    }
                });
                if (slot.State == "available")
                {
                    await client.RecordNativeCommitAsync(
                        control,
                        _record.Manifest,
                        slot,
                        Final(local),
                        ct).ConfigureAwait(false);
                }
                await Current();
                // Only "delivered" with relay-verified-receipt evidence confirms the ack.
                // Delivered without that evidence leaves the ack unchanged.
                if (slot.State == "delivered" && slot.DeliveryEvidence == "relay-verified-receipt")
                {
                    Mutate(() => items.MarkAckConfirmed(slot.TransferId, context));
                }
                else if (IsUnavailable(slot.State))
                {
                    Mutate(() => items.MarkAckUnconfirmable(slot.TransferId, context));
                }
            }
            Refresh();
            Save();
        }
        /// <summary>
        /// Pulls the latest item-store receipt into each slot, keeping the old receipt when the
        /// store has none. EverPublished only ever turns on, never off.
        /// </summary>
        private void Refresh()
        {
            _record = _record with
            {
                Slots = _record.Slots.Select(local =>
                {
                    string? id = _record.Manifest.Slots[local.Index].TransferId;
                    ReceivedTransferRecord? receipt = id is null ? null : items.Find(id, context);
                    ReceivedContactBatchSlot next = local with
                    {
                        Receipt = receipt ?? local.Receipt,
                        EverPublished = local.EverPublished ||
                            receipt?.Materialized == true ||
                            local.Receipt?.Materialized == true
                    };
                    // An item-store change flag overrides any other slot error. Without that flag,
                    // the existing error is kept.
                    next.LocalError = receipt?.LocalCopyChanged == true
                        ? "received_batch_item_changed_locally"
                        : local.LocalError;
                    return next;
                }).ToArray()
            };
        }
        /// <summary>
        /// Acknowledges materialized and verified available slots, in at most three rounds. Each
        /// round builds receipts, posts them with the current manifest revision, refetches the
        /// manifest, validates it, saves it and runs Promote. It stops once no acked slot is still
        /// available, or when no receipt could be built.
        /// </summary>
        private async Task Acknowledge()
        {
            int refresh = 0;
            while (refresh < 3)
            {
                List<ContactBatchReceipt> receipts = [];
                foreach (ManualContactBatchSlot slot in _record.Manifest.Slots.Where(slot => slot.State == "available"))
                {
                    ReceivedContactBatchSlot local = _record.Slots[slot.Index];
                    if (local.Receipt?.HasMaterializedProof != true) continue;
                    if (!await Matches(local, Final(local))) continue;
                    await client.RecordNativeCommitAsync(control, _record.Manifest, slot, Final(local), ct).ConfigureAwait(false);
                    ContactBatchReceipt receipt = await client.CreateReceiptAsync(
                        control,
                        _record.Manifest,
                        slot,
                        ct).ConfigureAwait(false);
                    await Current();
                    receipts.Add(receipt);
                }
                // No materialized, verifying slot is still available, so there is nothing to
                // acknowledge.
                if (receipts.Count == 0) return;
                Refresh();
                Save();
                // The client capability is registered before the ack POST, and the context is
                // checked right after.
                await client.RegisterCapabilityAsync(control, ct).ConfigureAwait(false);
                await Current();
                try
                {
                    // A revision-mismatch conflict is swallowed so the loop refetches the newer
                    // manifest and retries. Any other HTTP error propagates.
                    await RequestJsonAsync<JsonElement>(
                        control,
                        client.BaseUrl,
                        HttpMethod.Post,
                        "/" + _record.Manifest.BatchId + "/ack",
                        new ManualContactBatchAck(
                            _record.Manifest.ManifestIdentity,
                            _record.Manifest.ManifestRevision,
                            receipts),
                        ct).ConfigureAwait(false);
                }
                catch (ManualTransferE2eHttpException revision)
                    when (revision.Status == HttpStatusCode.Conflict &&
                        revision.Code == "batch_manifest_revision_mismatch")
                {
                }
                ManualContactBatchManifest next = await client.GetManifestAsync(
                    control,
                    _record.Manifest.BatchId,
                    ct).ConfigureAwait(false);
                await Current();
                // The refetched manifest must be a valid forward revision of the current one
                // before it replaces it.
                ValidateRevision(_record.Manifest, next);
                _record = _record with { Manifest = next };
                Save();
                await Promote();
                // Success once the relay has moved every acknowledged slot out of "available".
                // Otherwise the loop retries, up to three rounds in total.
                if (receipts.All(receipt => _record.Manifest.Slots[receipt.Index].State != "available")) return;
                refresh++;
            }
        }
        /// <summary>
        /// Notifies the observer with the current record. Its failures are swallowed except
        /// ct-driven cancellation, and the context is checked both before and after.
        /// </summary>
        private async Task Observe()
        {
            await Current();
            if (observer is null) return;
            try
            {
                await observer(_record).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
            }
            await Current();
        }
    }

    /// <summary>
    /// Rejects any manifest that changes batch, recipient, identity, selection or slot count, or
    /// lowers the revision. It also rejects a status change without a revision bump and any move
    /// away from a terminal parent status. For example, revision 5 followed by revision 4 throws,
    /// and so does the same revision with a different status.
    /// </summary>
    internal static void ValidateRevision(
        ManualContactBatchManifest previous,
        ManualContactBatchManifest next)
    {
        ManualContactBatchE2eClient.ValidateProjection(next);
        if (previous.BatchId != next.BatchId ||
            previous.RecipientUserId != next.RecipientUserId ||
            previous.ManifestIdentity != next.ManifestIdentity ||
            previous.Selection.Identity() != next.Selection.Identity() ||
            previous.ManifestRevision > next.ManifestRevision ||
            previous.Slots.Count != next.Slots.Count ||
            (previous.ManifestRevision == next.ManifestRevision && previous.Status != next.Status) ||
            (ManualContactBatchStatus.IsTerminalParent(previous.Status) && previous.Status != next.Status))
        {
            throw new InvalidDataException("The contact manifest changed immutable identity or regressed revision.");
        }
        // Each slot must keep its envelope digest and any assigned transfer id. Its state revision
        // may not go down or exceed the manifest revision, and its state may not change at the
        // same revision or leave a terminal state. Relay-verified delivery evidence and its
        // timestamp are frozen once set.
        for (int index = 0; index < previous.Slots.Count; index++)
        {
            ManualContactBatchSlot old = previous.Slots[index];
            ManualContactBatchSlot fresh = next.Slots[index];
            if ((old.TransferId is not null && old.TransferId != fresh.TransferId) ||
                old.EnvelopeDigest != fresh.EnvelopeDigest ||
                old.StateRevision > fresh.StateRevision ||
                fresh.StateRevision > next.ManifestRevision ||
                (old.StateRevision == fresh.StateRevision && old.State != fresh.State) ||
                (IsTerminal(old.State) && old.State != fresh.State) ||
                (old.DeliveryEvidence == "relay-verified-receipt" &&
                    (fresh.DeliveryEvidence != old.DeliveryEvidence ||
                    fresh.VerifiedAtUtc != old.VerifiedAtUtc)))
            {
                throw new InvalidDataException("A contact slot changed original identity or regressed terminal evidence.");
            }
        }
        // Once a claim exists it may not change. A null claim may become set.
        if (previous.Claim is not null && previous.Claim != next.Claim)
        {
            throw new InvalidDataException("The whole-batch claimant changed.");
        }
    }

    /// <summary>
    /// Sends one JSON request to the contact-batch API under the server base and decodes the reply.
    /// The request body and the reply are both bounded by maximum, 4 MiB unless overridden. Error
    /// replies become ManualTransferE2eHttpException, carrying the body's "code" field only when it
    /// is short and plain.
    /// </summary>
    internal static async Task<T> RequestJsonAsync<T>(
        ManualTransferControl control,
        string server,
        HttpMethod method,
        string suffix,
        object? value,
        CancellationToken ct,
        int maximum = 4 * 1024 * 1024,
        bool requireSameOrigin = false)
    {
        byte[]? bytes = value is null
            ? null
            : JsonSerializer.SerializeToUtf8Bytes(value, ManualContactBatchProtocol.Json);
        // The serialized request body is checked against the same bound as the reply.
        if (bytes?.Length > maximum) throw new InvalidDataException("The contact request exceeds its bound.");
        using HttpResponseMessage response = await control(() =>
        {
            ct.ThrowIfCancellationRequested();
            // A trailing slash on server is trimmed, so server plus suffix "/abc/ack" always ends
            // in "/manual-transfer-contact-batches/v1/abc/ack".
            HttpRequestMessage request = new(method, server.TrimEnd('/') + "/manual-transfer-contact-batches/v1" + suffix);
            request.Headers.Add("X-VellaTor-Manual-E2E", "2");
            if (bytes is not null)
            {
                request.Content = new ByteArrayContent(bytes);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            }
            return request;
        }, ct).ConfigureAwait(false);
        // The URI of the request that actually produced the reply is compared by normalised origin
        // with server, so a reply that came from another relay after a redirect is refused.
        if (requireSameOrigin)
        {
            Uri? final = response.RequestMessage?.RequestUri;
            if (final is null || !final.IsAbsoluteUri ||
                ContactClipboardCanonical.NormalizeRelayOrigin(final.GetLeftPart(UriPartial.Authority)) !=
                ContactClipboardCanonical.NormalizeRelayOrigin(server))
            {
                throw new InvalidDataException("The contact status response came from another relay.");
            }
        }
        // A declared Content-Length over the bound fails before any reading. A missing length
        // counts as 0 and relies on the loop below.
        if ((response.Content.Headers.ContentLength ?? 0) > maximum)
            throw new InvalidDataException("The contact response exceeds its bound.");
        await using Stream input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
        {
            // Comparing with maximum - read avoids overflowing a sum. For example, with a 256 KiB
            // bound, 262,000 bytes buffered and 8,192 more read, 262,000 exceeds 253,952 and the
            // read stops.
            if (output.Length > maximum - read)
                throw new InvalidDataException("The contact response exceeds its bound.");
            output.Write(buffer, 0, read);
        }
        // Error bodies are read under the same bound before the status is checked. A body that is
        // not JSON just leaves code null.
        if (!response.IsSuccessStatusCode)
        {
            string? code = null;
            try
            {
                using JsonDocument document = JsonDocument.Parse(output.ToArray());
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("code", out JsonElement element) &&
                    element.ValueKind == JsonValueKind.String)
                {
                    code = element.GetString();
                }
            }
            catch (JsonException)
            {
            }
            // Codes longer than 128 characters, or containing anything other than ASCII letters,
            // digits or underscore, are dropped. For example, "batch_manifest_revision_mismatch"
            // is kept and "bad code!" becomes null.
            if (code is null || code.Length > 128 ||
                !code.All(character => char.IsAsciiLetterOrDigit(character) || character == '_'))
            {
                code = null;
            }
            throw new ManualTransferE2eHttpException(response.StatusCode, code);
        }
        // The buffered body is decoded with the same bound that limited the read.
        return ManualContactBatchProtocol.Decode<T>(output.ToArray(), maximum);
    }
}
