using System.Net;
using System.Text.Json;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Core.Queue;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using Avalonia.Layout;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        // The older contact-batch receive path: nothing calls it (ContactBatchReceiver does this job);
        // held out of the build, see README.
        private async Task ReceiveContactBatchParticipantAsync(
            TransferViewModel item,
            ReceivedTransferRecord record)
        {
            var transferContext = RequireTransferContext();
            var fileOperationContext = transferContext.FileOperationContext;
            // Same account, caller and file-operation scope as the current transfer, but with the
            // contact-batch lifecycle token, so ending that lifecycle cancels every participant
            // receive it started.
            var lifecycleContext = new TransferOperationContext(
                transferContext.AccountBoundToken,
                _contactBatchIntermediateLifecycle.Token,
                transferContext.CallerToken,
                fileOperationContext,
                transferContext.Account.GenerationToken);
            var participantCancellation = lifecycleContext.LinkedCancellationTokenSource(_lifetimeCancellation.Token);
            var cancellation = participantCancellation.Token;
            // Participant receives run one at a time. The semaphore is released in the outer
            // finally on every path.
            await _contactBatchReceiveSerial.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                var accountGeneration = lifecycleContext.AccountGeneration;
                var paired = _manualSendView.GetSelectedPairedInboxConversationKey();
                if (paired is null || !IsCurrentTransferContext(lifecycleContext))
                {
                    return;
                }

                var server = NormalizeServerAddress(ServerUrlTextBox.Text);
                var prepared = await _manualTransferE2eClientCache.AcquireAndPrepareAsync(
                    _auth,
                    server,
                    paired,
                    ManualTransferOperationPurpose.Receive,
                    cancellation).ConfigureAwait(false);
                var participantLease = prepared.AcquireParticipantLease();
                // If the context already owns a client lease, this extra lease is dropped at once.
                // Otherwise the context tracks it, so the lease is released together with the
                // context.
                if (lifecycleContext.OwnsClientLease)
                {
                    participantLease.Dispose();
                }
                else
                {
                    lifecycleContext.TrackClientLease(participantLease);
                }

                var participantLifecycle = lifecycleContext.LinkedCancellationTokenSource(participantCancellation.Token);
                cancellation = participantLifecycle.Token;
                var context = new ContactBatchParticipantContext(
                    lifecycleContext,
                    accountGeneration,
                    CaptureContactBatchContacts(),
                    CaptureContactBatchDisplayNames(),
                    cancellation);
                // Checked after the awaited prepare, since the account or session can change while
                // it was pending.
                if (!ContactBatchContextCurrent(lifecycleContext))
                {
                    throw new ManualTransferE2eException("manual_e2e_session_changed");
                }

                var participant = VaultIdentity.DecodeUuid(paired);
                var owner = _auth.ExactIdentity.OwnerIdText;
                var device = _auth.ExactIdentity.DeviceIdText;
                // Any use of the pending participant bearer has to pass both the
                // account-generation gate and the session check. It is cleared in the inner
                // finally, whether the receive succeeds or fails.
                prepared.ReadPendingCollectionParticipantBearer(
                    server,
                    owner,
                    device,
                    participant,
                    cancellation,
                    action => _accountGeneration.TryExecuteIfCurrent(
                        context.AccountGeneration,
                        () => ContactBatchContextCurrent(lifecycleContext)
                            && action()));
                try
                {
                    using var manifestResponse = SendContactBatchHttpAsync(
                        prepared,
                        server,
                        context,
                        () => new HttpRequestMessage(
                            HttpMethod.Get,
                            server.TrimEnd('/') + "/api/transfers/" + Uri.EscapeDataString(ManualTransferEncryption.RequireGuid(record.TransferId).ToString("D")) + "/record-body"),
                        cancellation).GetAwaiter().GetResult();
                    var body = manifestResponse.Content.ReadAsStringAsync(cancellation)
                        .GetAwaiter().GetResult();
                    // 5xx, 408 and 429 are marked transient so callers can retry. Any other
                    // non-success status is a permanent relay rejection.
                    if (!manifestResponse.IsSuccessStatusCode)
                    {
                        throw new ManualTransferE2eException(
                            "manual_e2e_manifest_unavailable",
                            "HTTP " + (int)manifestResponse.StatusCode + ": " + body,
                            IsTransientManifestStatus(manifestResponse.StatusCode),
                            nativeCode: "relay_rejected");
                    }

                    // The stored snapshot is loaded before decryption so the coordinator can merge
                    // this manifest with earlier progress. The snapshot is disposed whether or not
                    // persisting succeeds.
                    var persistedBatch = await _receivedContactBatchStore.GetSnapshotAsync(
                        owner,
                        device,
                        participant,
                        ManualTransferEncryption.RequireGuid(record.TransferId),
                        cancellation).ConfigureAwait(false);
                    var manifest = prepared.DecryptContactBatchManifest(body, record);
                    ReceivedContactBatchRecord batch;
                    try
                    {
                        batch = await _contactBatchReceiveCoordinator.PersistVerifiedAsync(
                            persistedBatch,
                            manifest,
                            recordId => Task.Run(
                                () => prepared.DecryptDurablePayloadClaim(recordId),
                                cancellation),
                            cancellation).ConfigureAwait(false);
                    }
                    finally
                    {
                        persistedBatch?.Dispose();
                    }

                    // Checked again after persisting, since the verified batch must not be
                    // published into a session that changed during the await.
                    if (!ContactBatchContextCurrent(lifecycleContext))
                    {
                        throw new ManualTransferE2eException("manual_e2e_session_changed");
                    }

                    var terminal = batch.HasTerminalChildren;
                    // A batch with terminal children is disposed here, and publication then
                    // touches only batch.Slots and the manifest. Only a non-terminal batch is
                    // handed on for durable persistence.
                    if (terminal)
                    {
                        batch.Dispose();
                    }

                    var created = record.CreatedAtUtc;
                    // Runs only inside the generation-gated commit below, so the history rows and
                    // inbox copies change only when the account still matches.
                    Action publication = () =>
                    {
                        ReconcileContactBatchParent(manifest, batch, context, terminal);
                        foreach (var slot in (terminal
                            ? Array.Empty<ReceivedContactBatchSlot>()
                            : batch.Slots)
                            .OrderBy(value => value.Index))
                        {
                            var (child, index) = ProjectContactBatchReceiveSlot(slot, batch, created);
                            _activeTransfers[child.Id] = child;
                            var existing = _receivedTransfers.FirstOrDefault(value => value.Id == child.Id);
                            if (existing is not null)
                            {
                                existing.SizeBytes = child.SizeBytes;
                                existing.SizeText = child.SizeText;
                                existing.NoteText = child.NoteText;
                                existing.BatchStatus = child.BatchStatus;
                                existing.BatchStatusText = child.BatchStatusText;
                                existing.LocalPath = child.LocalPath;
                                existing.IsPendingReceive = terminal;
                                existing.LocalFileMissing = child.LocalFileMissing;
                            }
                            else
                            {
                                _receivedTransfers.Add(child);
                            }

                            var offer = _incomingContactBatchOffers.Offers.FirstOrDefault(value =>
                                value.Summary.BatchId == batch.Manifest.BatchId);
                            if (slot.Logical is not null && offer is not null)
                            {
                                _incomingContactBatchOffers.RecordResolvedSlot(
                                    offer,
                                    slot.Index,
                                    batch.Manifest.Selection.Items[slot.Index],
                                    slot.Logical);
                            }

                            // Copying to the inbox needs a materialized proof and a file that
                            // exists. A path already inside the inbox is skipped so a file is not
                            // copied onto itself.
                            if (slot.Receipt?.HasMaterializedProof == true
                                && File.Exists(slot.Receipt.LocalPath)
                                && !IsInboxCopy(slot.Receipt.LocalPath))
                            {
                                CopyFileToInbox(slot.Receipt.LocalPath, index, resolveOnCollision: false);
                            }
                        }

                        // Runs once per terminal slot. The "Once" in the cleanup call's name
                        // suggests repeated calls for the same record do nothing.
                        foreach (var slot in terminal ? batch.Slots : Array.Empty<ReceivedContactBatchSlot>())
                        {
                            OfferLocalFileCleanupOnce(record);
                        }

                        RequestTransferSummaryRefresh();
                    };
                    var sqliteCommitted = terminal
                        ? await _accountGeneration.TryExecuteIfCurrentAsync(accountGeneration, publication).ConfigureAwait(false)
                        : await _contactBatchReceiveCoordinator.PersistVerifiedAndPublishIfCurrentAsync(
                            batch,
                            accountGeneration,
                            owner,
                            device,
                            participant,
                            Encryption.ExportPrivateKeyBase64(),
                            _manualTransferQuarantine,
                            publication,
                            cancellation).ConfigureAwait(false);
                    // False means the account generation moved before commit, so nothing was
                    // published. That is treated as a session change.
                    if (!sqliteCommitted)
                    {
                        throw new ManualTransferE2eException("manual_e2e_session_changed");
                    }
                }
                finally
                {
                    prepared.ClearPendingCollectionParticipant(participant);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the receive without a status message.
                return;
            }
            catch (Exception ex)
            {
                if (NetworkErrorHelper.IsNetworkError(ex))
                {
                    _status.Text = Loc.T("Status_NoInternet");
                    EmitConsoleLog("NETWORK", "Contact batch participant receive failed: " + ex.Message);
                }
                else
                {
                    _status.Text = Loc.T("Status_SendError") + ex.Message;
                    EmitConsoleLog("MANUAL", "Contact batch participant receive failed: " + ex.Message);
                }
            }
            finally
            {
                _contactBatchReceiveSerial.Release();
            }
        }

        private static bool IsTransientManifestStatus(HttpStatusCode status) =>
            status is >= HttpStatusCode.InternalServerError
                or HttpStatusCode.RequestTimeout
                or HttpStatusCode.TooManyRequests;

        private (TransferViewModel Child, int Index) ProjectContactBatchReceiveSlot(
            ReceivedContactBatchSlot slot,
            ReceivedContactBatchRecord batch,
            DateTimeOffset created)
        {
            // A slot with no relay transfer id gets a synthetic "contact-child:<batchId>:<index>"
            // id, e.g. batch "b1", slot 2 gives "contact-child:b1:2".
            var row = new TransferViewModel
            {
                Id = batch.Manifest.Slots[slot.Index].TransferId
                    ?? "contact-child:" + batch.Manifest.BatchId + ":" + slot.Index,
                Direction = TransferDirection.Received,
                FileName = batch.Manifest.Selection.Items[slot.Index].FileName,
                CreatedAtUtc = created,
                SizeBytes = slot.Logical?.Length,
                SizeText = slot.Logical is { } logicalProjection
                    ? LauncherHelpers.FormatSize(logicalProjection.Length)
                    : "",
                NoteText = batch.Slots.All(value => value.Logical is not null)
                    ? slot.Logical?.Note
                    : null,
                LocalPath = slot.Receipt?.HasMaterializedProof == true
                    && File.Exists(slot.Receipt.LocalPath)
                    ? slot.Receipt.LocalPath
                    : null,
                LocalFileMissing = slot.Receipt?.Materialized == true
                    && !File.Exists(slot.Receipt.LocalPath),
                BatchStatus = ContactBatchHistoryProjection.Child(batch, slot)
            }.WithLocalizedText(child => child.BatchStatusText =
                ContactBatchHistoryProjection.ChildLabel(batch, slot));
            return (row, slot.Index);
        }

        /// <summary>
        /// Throws if the session changed, and does nothing when no parent row exists. The parent
        /// row keeps no size or note of its own, and its status comes from the children.
        /// </summary>
        private void ReconcileContactBatchParent(
            ManualContactBatchManifest manifest,
            ReceivedContactBatchRecord batch,
            ContactBatchParticipantContext context,
            bool terminal)
        {
            if (!ContactBatchContextCurrent(context.TransferContext))
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }

            var row = _receivedTransfers.FirstOrDefault(value => value.Id == manifest.BatchId);
            if (row is null)
            {
                return;
            }

            bool hasLocalTampering = batch.Slots.Any(slot =>
                slot.Status == TransferActivityStatus.RecipientScanTamperingDetected);
            row.IsPendingReceive = !terminal;
            row.SizeBytes = null;
            row.SizeText = "";
            row.NoteText = null;
            // A terminal parent status set for the whole batch takes precedence over the status
            // derived from the slots.
            row.BatchStatus = ManualContactBatchStatus.IsTerminalParent(batch.BatchStatus)
                ? batch.BatchStatus
                : batch.Status;
            row.BatchStatusText = ContactBatchHistoryProjection.Headline(batch);
            _activeTransfers[row.Id] = row;
            if (hasLocalTampering)
            {
                _status.Text = BuildTransferSummaryStatus(Loc.T("Status_ReceivedToInbox"));
                OnTransferActivityChanged(TransferState.Completed);
            }
        }

        /// <summary>
        /// MainWindow owns the one encrypted contact collection consumed by
        /// contact batches. Keep this bridge explicit so the child-extraction
        /// view model stays unaware of saved mappings.
        /// </summary>
        private Task<Guid> AddNewContactFromBatchRecipientAsync(
            string participantIdentityKeysJson,
            IReadOnlyDictionary<string, string> batchDisplayNames) =>
            _contactStore.AddNewContactFromParticipantAsync(
                _auth,
                participantIdentityKeysJson,
                CancellationToken.None,
                batchDisplayNames);

        private string? FindSavedContactForBatchParticipant(string participantIdentityKeysJson) =>
            _contactStore.FindForParticipant(participantIdentityKeysJson);

        private void ConsumeBatchRecipientFromManualView(Guid contactId) =>
            _manualSendView.ConsumeBatchRecipient(contactId);
    }
}
