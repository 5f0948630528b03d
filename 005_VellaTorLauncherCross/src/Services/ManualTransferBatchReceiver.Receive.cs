/*
 * Receives a multi-item batch from the relay in journaled phases and cleans up staging folders
 * left behind. ReceiveAsync validates batch membership, takes a per-batch lease, and loads or
 * builds the plan through Plan. It then downloads and verifies every item into a staging folder
 * claimed by OwnStaging, publishes by moving each staged file into the final folder, marks
 * receipts and acknowledges them. The plan journal and the ReceivedTransferStore receipts are the
 * shared state: a rerun reloads the plan and skips whatever the store already shows as
 * materialized. SweepAbandonedStaging and RemoveOwnedStaging only touch folders whose owner proof
 * matches the current context.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class ManualTransferBatchReceiver
{
    /// <summary>
    /// Name of the proof file inside a staging folder; Plan also reserves it so no received item
    /// can take that name.
    /// </summary>
    private const string OwnerProofName = ".owner";

    /// <summary>
    /// Receives one first-generation own-device batch (its transfers share a batch id and are
    /// indexed 0..n-1). The plan is kept in the v1 journal, items are downloaded into the owned
    /// staging folder ".vellator-batch-{id}" beside the final folder and verified against their
    /// size and hash, and only when every item verified is the staging moved into the final folder
    /// item by item, each receipt prepared before its move and marked materialized after. A batch
    /// the relay no longer lists is not published. Published items are acknowledged. A final copy
    /// that no longer verifies is reported as changed locally and never replaced.
    /// </summary>
    internal static async Task<ManualTransferBatchReceiveResult> ReceiveAsync(
        string serverUrl,
        IReadOnlyList<ManualTransferDto> transfers,
        string receivedRoot,
        TransferOperationContext context,
        ReceivedTransferStore store,
        Func<Task<string>> tokenProvider,
        Func<string, HttpClient> clientFactory,
        CancellationToken ct,
        Func<CancellationToken, Task<bool>> current,
        Func<Func<bool>, bool> mutate,
        Func<Task> materialized,
        Func<string, string, CancellationToken, Task>? recordNativeCommitAsync = null,
        Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<string, CancellationToken, Task<bool?>>? stillListed = null)
    {
        // Items without an index sort first as -1, which then fails the index check below, so one
        // missing index rejects the whole batch.
        var ordered = transfers.OrderBy(static item => item.BatchIndex ?? -1).ToArray();
        var batchId = ordered.FirstOrDefault()?.BatchId ?? string.Empty;
        var sender = ordered.FirstOrDefault()?.SenderDeviceName ?? string.Empty;
        // Local helper that captures batch id, sender and item count so every exit reports the
        // same batch identity; received is how many items are in place at that exit.
        ManualTransferBatchReceiveResult Result(bool completed, bool fresh, string folder, int received, string? error) =>
            new(completed, fresh, batchId, folder, sender, received, ordered.Length, error!);

        // Accepts 2 to 100 items whose sorted indices run exactly 0..n-1, each carrying this batch
        // id and count, a non-negative size and a hash, with no repeated transfer id; three items
        // indexed 0, 1, 3 fail at position 2.
        if (ordered.Length is < 2 or > 100
            || string.IsNullOrWhiteSpace(batchId)
            || ordered.Where((item, index) => item.BatchId != batchId || item.BatchIndex != index
                || item.BatchItemCount != ordered.Length || item.SizeBytes < 0
                || string.IsNullOrWhiteSpace(item.ContentHash)).Any()
            || ordered.Select(static item => item.Id).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
        {
            return Result(false, false, string.Empty, 0, "batch_membership_invalid");
        }

        IDisposable? acquired = null;
        // The lease is taken inside mutate so it happens only while the account context still
        // holds; a false from mutate means the context changed before the lease was even tried.
        if (!mutate(() => { acquired = store.TryAcquireBatchLease(batchId); return true; }))
        {
            return Result(false, false, string.Empty, 0, "account_context_changed");
        }
        using var lease = acquired;
        // A null lease means another receive already holds this batch id.
        if (lease is null)
        {
            return Result(false, false, string.Empty, 0, "batch_receiver_busy");
        }

        // Run before each step: it throws on caller cancellation, and turns a lost ownership into
        // OperationCanceledException while ct is still live, which the first catch maps to
        // account_context_changed.
        async Task Current()
        {
            ct.ThrowIfCancellationRequested();
            if (!await current(ct).ConfigureAwait(false))
            {
                throw new OperationCanceledException("The receive owner changed.");
            }
        }
        // Every disk or store change goes through mutate; a refused mutation aborts the receive
        // the same way Current does.
        void Mutate(Action action)
        {
            if (!mutate(() => { action(); return true; }))
            {
                throw new OperationCanceledException("The receive owner changed.");
            }
        }
        async Task<string?> Token() => await tokenProvider().ConfigureAwait(false);

        var journals = new ReceivedBatchV1Store(LauncherRuntimeOptions.GetVellaTorPath("received-batches-v1"));
        ReceivedBatchRecordV1? plan = null;
        try
        {
            await Current();
            // Reusing a saved plan keeps the final folder and item names stable across retries;
            // Plan runs only when no journal exists for this batch.
            plan = journals.Load(context, batchId) ?? Plan(batchId, ordered, receivedRoot, context);
            Mutate(() => journals.Save(context, plan));

            var fresh = false;
            var received = 0;
            foreach (var item in plan.Items)
            {
                await Current();
                var stored = store.Find(item.Id, context);
                // An item with materialized proof counts as received without touching the network.
                if (stored?.HasMaterializedProof == true)
                {
                    // An item already received stays as it is: a copy that no longer verifies is
                    // reported, never replaced.
                    if (!await ReceivedTransferMaterialization.MatchesFileAsync(item.LocalPath, item.SizeBytes, item.ContentHash, ct).ConfigureAwait(false))
                    {
                        Mutate(() => store.MarkLocalCopyChanged(item.Id, context));
                        return Result(false, false, plan.FinalFolder, received, "received_batch_item_changed_locally");
                    }
                    received++;
                    continue;
                }
                // A copy already flagged as changed blocks the whole batch for as long as that
                // flag stays set.
                if (stored?.LocalCopyChanged == true)
                {
                    return Result(false, false, plan.FinalFolder, received, "received_batch_item_changed_locally");
                }

                // Before publication an item lands in the owned staging folder.
                var staged = Path.Combine(plan.WorkFolder, Path.GetFileName(item.LocalPath));
                // After publication the staging is gone, so an unmaterialized item is left to the
                // receipt loop below.
                if (!plan.Published)
                {
                    Mutate(() => OwnStaging(plan.WorkFolder, context));
                    // A staged file that already matches size and hash from an earlier attempt is
                    // kept, so a retry downloads only missing or damaged items.
                    if (!await ReceivedTransferMaterialization.MatchesFileAsync(staged, item.SizeBytes, item.ContentHash, ct).ConfigureAwait(false))
                    {
                        // A partial or wrong staged file is removed first because the stream below
                        // opens with CreateNew and would fail on an existing file.
                        Mutate(() => { if (File.Exists(staged)) File.Delete(staged); });
                        var outcome = await ManualTransferReceiver.DownloadAsync(serverUrl, item.Id, Token, clientFactory,
                            async (body, token) =>
                            {
                                await using var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
                                await using var guarded = NativeReceiveDurability.GuardWrites(output, mutate);
                                await body.CopyToAsync(guarded, token).ConfigureAwait(false);
                                await output.FlushAsync(token).ConfigureAwait(false);
                                // Flush(true) pushes the bytes to disk after the async flush
                                // emptied the stream's buffer, so verification and publication
                                // work on durable data.
                                output.Flush(true);
                            }, ct, null, refreshTokenProvider).ConfigureAwait(false);
                        await Current();
                        // An error body that ManualTransferE2eRefusal.TryExtractCode recognizes is
                        // returned as is; every other download failure reports
                        // batch_item_retry_pending.
                        if (!outcome.Ok)
                        {
                            return Result(false, false, plan.FinalFolder, received,
                                ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody) is not null
                                    ? outcome.ErrorBody
                                    : "batch_item_retry_pending");
                        }
                        // The downloaded file is verified again; a mismatch deletes it so the next
                        // attempt starts clean.
                        if (!await ReceivedTransferMaterialization.MatchesFileAsync(staged, item.SizeBytes, item.ContentHash, ct).ConfigureAwait(false))
                        {
                            Mutate(() => File.Delete(staged));
                            return Result(false, false, plan.FinalFolder, received, "batch_item_verification_failed");
                        }
                    }
                }
            }

            if (!plan.Published)
            {
                // A batch the sender recalled meanwhile is not published; its staging is removed.
                if (stillListed is not null && await stillListed(batchId, ct).ConfigureAwait(false) == false)
                {
                    Mutate(() => RemoveOwnedStaging(plan.WorkFolder, context));
                    Mutate(() => journals.Delete(context, batchId));
                    return Result(false, false, plan.FinalFolder, received, "batch_withdrawn_before_publish");
                }
                await Current();
                Mutate(() => NativeReceiveDurability.EnsureDirectoryDurably(plan.FinalFolder));
                // Items already materialized are skipped, so a rerun of this loop moves only what
                // is still staged.
                foreach (var item in plan.Items)
                {
                    if (store.Find(item.Id, context)?.HasMaterializedProof == true)
                    {
                        continue;
                    }
                    var staged = Path.Combine(plan.WorkFolder, Path.GetFileName(item.LocalPath));
                    Mutate(() =>
                    {
                        // The publication intent is saved before the move, so an interrupted run
                        // leaves a pending record that SweepAbandonedStaging keeps the staging
                        // for.
                        if (!store.PrepareMaterialization(item, context))
                        {
                            throw new IOException("The item publication intent could not be saved.");
                        }
                        // The existence checks make the move repeatable: an item moved by an
                        // earlier interrupted run is not moved again, and an existing final file
                        // is never overwritten.
                        if (File.Exists(staged) && !File.Exists(item.LocalPath))
                        {
                            NativeReceiveDurability.MoveNoOverwriteDurably(staged, item.LocalPath);
                        }
                    });
                }
                // Published is saved only after every move, so a run that stops midway repeats the
                // move loop next time; the staging is removed only after that save.
                plan = plan with { Published = true, PublicationIntents = plan.Items.Select(static item => item.Id).ToArray() };
                Mutate(() => journals.Save(context, plan));
                Mutate(() => RemoveOwnedStaging(plan.WorkFolder, context));
            }

            // Receipts are marked only for final copies that verify, after the data is flushed.
            foreach (var item in plan.Items)
            {
                // Items that already carry materialized proof are passed over, so this loop only
                // completes receipts that are still open.
                await Current();
                if (store.Find(item.Id, context)?.HasMaterializedProof == true)
                {
                    continue;
                }
                // Verifying the final copy catches a file changed after the move; it is flagged
                // rather than replaced.
                if (!await ReceivedTransferMaterialization.MatchesFileAsync(item.LocalPath, item.SizeBytes, item.ContentHash, ct).ConfigureAwait(false))
                {
                    Mutate(() => store.MarkLocalCopyChanged(item.Id, context));
                    return Result(false, false, plan.FinalFolder, received, "received_batch_item_changed_locally");
                }
                // The file's data is flushed before its receipt is written.
                NativeReceiveDurability.FlushFile(item.LocalPath);
                Mutate(() =>
                {
                    // PrepareMaterialization is repeated because the move loop is skipped on runs
                    // where the plan was already Published.
                    if (!store.PrepareMaterialization(item, context) || !store.MarkMaterialized(item, context))
                    {
                        throw new IOException("The native receipt was not durable.");
                    }
                });
                if (recordNativeCommitAsync is not null)
                {
                    await recordNativeCommitAsync(item.Id, item.LocalPath, ct).ConfigureAwait(false);
                }
                // fresh records that this run materialized at least one item, which triggers the
                // materialized callback once after the loop.
                fresh = true;
                received++;
            }
            if (fresh)
            {
                await materialized().ConfigureAwait(false);
            }

            // Every materialized item is acknowledged; a failed acknowledgement is retried by a
            // later poll and does not undo the receipt.
            foreach (var item in plan.Items)
            {
                await Current();
                // Only materialized items whose acknowledgement is not yet Confirmed are sent; a
                // failed ack leaves the state as it was.
                if (store.Find(item.Id, context) is not { HasMaterializedProof: true, Ack: not ReceivedTransferAckState.Confirmed })
                {
                    continue;
                }
                var ack = await ManualTransferReceiver.AckAsync(serverUrl, item.Id, Token, clientFactory, ct, null, refreshTokenProvider)
                    .ConfigureAwait(false);
                await Current();
                if (ack.Ok)
                {
                    Mutate(() => store.MarkAckConfirmed(item.Id, context));
                }
            }
            // Completed only when every planned item is counted; three of three gives true, with
            // fresh false when all three were received in earlier runs.
            return Result(received == plan.Items.Count, fresh, plan.FinalFolder, received, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation while ct itself is not cancelled is reported as an ownership change;
            // caller cancellation propagates.
            return Result(false, false, plan?.FinalFolder ?? string.Empty, 0, "account_context_changed");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or JsonException or HttpRequestException)
        {
            // I/O, access, data, JSON and HTTP failures become a retryable result; the journal and
            // staging stay for the next attempt.
            return Result(false, false, plan?.FinalFolder ?? string.Empty, 0, "batch_receive_retry_pending");
        }
    }

    /// <summary>
    /// Removes the staging folders of batches that are no longer listed for this account; only a
    /// staging folder carrying this context's owner proof is touched, and only its plain files.
    /// </summary>
    internal static void SweepAbandonedStaging(
        string receivedRoot,
        IReadOnlyCollection<string> validBatchIds,
        ReceivedTransferStore store,
        TransferOperationContext context)
    {
        // Nothing is swept when the root fails IsSafeReceivedRoot or does not exist yet.
        if (!IsSafeReceivedRoot(receivedRoot) || !Directory.Exists(receivedRoot))
        {
            return;
        }
        var keep = validBatchIds.ToHashSet(StringComparer.Ordinal);
        foreach (var folder in Directory.EnumerateDirectories(receivedRoot, ".vellator-batch-*"))
        {
            // The batch id is the folder name after the fixed prefix, so ".vellator-batch-abc"
            // yields "abc".
            var batchId = Path.GetFileName(folder)[".vellator-batch-".Length..];
            if (keep.Contains(batchId) || !StagingOwnerMatches(folder, context))
            {
                continue;
            }
            // A batch with a publication intent still pending in the receipt index keeps its
            // staging until that receive finishes.
            if (store.ForOwner(context).Any(record => record.BatchId == batchId && record.Materialized == false))
            {
                continue;
            }
            // Removal errors are swallowed per folder so one locked folder does not stop the sweep
            // of the others.
            try
            {
                RemoveOwnedStaging(folder, context);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The plan of a first receive: the final folder named after sender, time and count beside the
    /// other received batches, and each item's safe, unique local name under the root's case rules.
    /// </summary>
    private static ReceivedBatchRecordV1 Plan(
        string batchId,
        IReadOnlyList<ManualTransferDto> ordered,
        string receivedRoot,
        TransferOperationContext context)
    {
        // The root is made absolute first so the checks and every stored path use the same form.
        var root = Path.GetFullPath(receivedRoot);
        if (!IsSafeReceivedRoot(root))
        {
            throw new IOException("The received folder is not a safe path.");
        }
        NativeReceiveDurability.EnsureDirectoryDurably(root);
        // Case sensitivity is probed on the real filesystem and decides how item names are
        // compared for duplicates.
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(root) || !TryDetectFileSystemCaseSensitivity(root, out var caseSensitive))
        {
            throw new IOException("The received folder's case rules could not be verified.");
        }
        var first = ordered[0];
        var folderName = BuildFolderName(first.CreatedAtUtc, first.SenderDeviceName, ordered.Count, batchId);
        var finalFolder = Path.Combine(root, folderName);
        // An existing file or folder with the planned name gets a numeric suffix starting at 2:
        // name, then name-2, name-3.
        for (var duplicate = 2; Directory.Exists(finalFolder) || File.Exists(finalFolder); duplicate++)
        {
            finalFolder = Path.Combine(root, folderName + "-" + duplicate);
        }
        // Seeding with the owner proof name keeps an item from colliding with the proof file when
        // it is staged.
        var used = new HashSet<string>(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase) { OwnerProofName };
        var items = ordered.Select((transfer, index) =>
        {
            var name = SafeReceivedName(transfer.OriginalFileName, index, overHint: true);
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            // Duplicates get " (n)" before the extension, so a second "photo.jpg" becomes "photo
            // (2).jpg"; on a case-insensitive root "Photo.JPG" also collides and becomes "Photo
            // (2).JPG".
            for (var duplicate = 2; !used.Add(name); duplicate++)
            {
                name = $"{stem} ({duplicate}){extension}";
            }
            return new ReceivedTransferRecord(
                transfer.Id,
                name,
                transfer.SenderDeviceName,
                transfer.SizeBytes,
                DateTimeOffset.UtcNow.ToString("O"),
                Path.Combine(finalFolder, name),
                context.OwnerAccountId,
                context.OwnerRelay,
                ReceivedTransferAckState.Pending,
                transfer.NoteText,
                context.DeviceId,
                context.AccountGeneration,
                transfer.ContentHash,
                batchId,
                index,
                Materialized: false,
                ProtocolVersion: 1);
        }).ToArray();
        // The record starts unpublished with no publication intents; WorkFolder is the staging
        // folder beside the final folder under the same root.
        return new ReceivedBatchRecordV1(1, batchId, context.OwnerAccountId!, context.OwnerRelay!, context.DeviceId,
            context.AccountGeneration, root, finalFolder, Path.Combine(root, ".vellator-batch-" + batchId),
            caseSensitive, false, items, Array.Empty<string>());
    }

    /// <summary>Creates the staging folder with this context's owner proof, or accepts one that already carries it.</summary>
    private static void OwnStaging(string folder, TransferOperationContext context)
    {
        // A folder already carrying this context's proof is reused as is, which is what lets
        // retries keep their staged items.
        if (StagingOwnerMatches(folder, context))
        {
            return;
        }
        // Anything else at that path, with or without a different proof, is refused rather than
        // adopted.
        if (Directory.Exists(folder) || File.Exists(folder))
        {
            throw new IOException("The batch staging folder belongs to another receive.");
        }
        NativeReceiveDurability.ProtectDirectory(folder);
        using (var proof = new FileStream(Path.Combine(folder, OwnerProofName), FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // The proof is a hash of account, relay and device joined by newlines, so another
            // account or device on the same root produces a different proof.
            proof.Write(Encoding.ASCII.GetBytes(ReceivedBatchV2Store.Hash(
                context.OwnerAccountId + "\n" + context.OwnerRelay + "\n" + context.DeviceId)));
            proof.Flush(true);
        }
        // Outside Windows the directory entry is flushed too, so the new proof file persists with
        // the folder.
        if (!OperatingSystem.IsWindows())
        {
            NativeReceiveDurability.FlushDirectory(folder);
        }
    }

    /// <summary>Deletes an owned staging folder's plain files and then the folder; links and subfolders stop it.</summary>
    private static void RemoveOwnedStaging(string folder, TransferOperationContext context)
    {
        // A folder without a matching proof is left alone.
        if (!StagingOwnerMatches(folder, context))
        {
            return;
        }
        var entries = Directory.EnumerateFileSystemEntries(folder).ToArray();
        // Any subfolder or link stops the whole removal before anything is deleted.
        if (entries.Any(entry => Directory.Exists(entry) || new FileInfo(entry).LinkTarget is not null))
        {
            return;
        }
        foreach (var entry in entries.Where(entry => Path.GetFileName(entry) != OwnerProofName))
        {
            File.Delete(entry);
        }
        // The proof is deleted last, so an interrupted removal leaves a folder still recognized as
        // owned that a later sweep can finish.
        File.Delete(Path.Combine(folder, OwnerProofName));
        // The non-recursive delete throws if the folder is not empty by now.
        Directory.Delete(folder);
    }
}
