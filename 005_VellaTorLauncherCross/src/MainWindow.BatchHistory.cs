/*
 * Loads and reconciles the account's sent batch-transfer history for two routes, own-device and
 * contact-account, and drives the local batch-send recovery that runs before it.
 * RecoverBatchSendsAsync runs desktop recovery on a worker thread and commits that result on the
 * UI thread. It then calls RefreshAccountBatchHistoryAsync, which probes the relay's advertised
 * capabilities, replays queued withdrawals through RecallPendingHistoryBatchesAsync, and reads one
 * history page per route. Rows and cursors are built on local copies and written back only inside
 * a dispatcher commit, which each source accepts or rejects against its request and the current
 * transfer context. _pendingHistoryRecalls is shared state: HasFreshHistoryRecall prunes it, and
 * any pending recall lets a refresh bypass the throttle.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Text.Json;
using VellaTor.Core.Localization;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using QRCoder;
using VellaTor.Core;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each source ends in Loading, Succeeded, Unavailable or Failed, and the finally block
        /// hands both states and row lists to their sources. An early return therefore still
        /// publishes Unavailable or a failure. Passing force skips the 15-second throttle.
        /// </summary>
        private async Task RefreshAccountBatchHistoryAsync(CancellationToken ct, bool force = false)
        {
            var context = EnsureTransferSourceOwner();
            // Unforced calls are throttled unless this context still has a queued recall inside
            // its patience window. HasFreshHistoryRecall also prunes expired entries as a side
            // effect of this check.
            if (!force && !HasFreshHistoryRecall(context) && DateTimeOffset.UtcNow < _nextAccountBatchHistoryAt) return;
            // A mutation may occur while this request is off the UI thread. Only
            // a request issued after that observation can prove its tombstone.
            var ownRequest = _ownBatchHistorySource.Begin(context);
            var contactRequest = _contactBatchHistorySource.Begin(context);
            // Loading marks a source this request has not settled yet. The outer catch blocks
            // overwrite only states still in Loading, or Idle on cancellation.
            VellaTor.Launcher.Cross.State.TransferSourceRefreshState ownState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Loading;
            VellaTor.Launcher.Cross.State.TransferSourceRefreshState contactState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Loading;
            // Working copies of the rows already held for this context. ToList keeps the edits
            // below invisible until TryCommit accepts them.
            var ownRows = _ownBatchHistorySource.RowsFor(context).ToList();
            var contactRows = _contactBatchHistorySource.RowsFor(context).ToList();
            // A cursor advances only if its page was read with every row succeeding and the commit
            // is accepted. Otherwise the next refresh re-reads from the old cursor.
            string nextOwnCursor = _ownHistoryCursor;
            string nextContactCursor = _contactHistoryCursor;
            bool ownPageRead = false, contactPageRead = false;
            // The deadline moves before any network work, so a refresh that fails or returns early
            // still holds off unforced refreshes for 15 seconds.
            _nextAccountBatchHistoryAt = DateTimeOffset.UtcNow.AddSeconds(15);
            try
            {
                using var probe = ClientVersionInfo.CreateGuardedClient();
                probe.Timeout = TimeSpan.FromSeconds(30);
                // After this and each later await, ThrowIfBatchHistoryStale re-checks the context
                // and token before any result is used.
                var version = await Services.RelayVersion.ProbeAsync(probe, context.RelayBaseUrl, ct);
                ThrowIfBatchHistoryStale(context, ct);
                if (version == null) throw new IOException("Batch history capability is unavailable.");
                // Own-device history needs both the batch and the batch-recovery capabilities,
                // while contact history needs only its own. Example: a relay advertising just
                // manual-transfer-batch-v1 leaves both routes Unavailable.
                var ownSupported = version.Advertises("manual-transfer-batch-v1") && version.Advertises("manual-transfer-batch-recovery-v1");
                var contactSupported = version.Advertises("manual-transfer-contact-batch-v1");
                ownState = ownSupported ? VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded : VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Unavailable;
                contactState = contactSupported ? VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded : VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Unavailable;
                // With neither route supported, both states are Unavailable, and the finally block
                // commits them with the unchanged rows.
                if (!ownSupported && !contactSupported) return;

                // This executor serves the own-device client and also the contact root lookup
                // further down. Its using scope therefore spans the whole try block.
                using var executor = await VellaTor.Core.Resilience.AuthenticatedRequestExecutor.CreateAsync(
                    () => Session.GetValidAccessTokenAsync(ct),
                    token => CreateApiClient(),
                    token => CheckSessionHybridAsync(context, token));
                ThrowIfBatchHistoryStale(context, ct);
                if (executor == null) throw new VellaTor.Core.Transfers.ManualTransferE2eException("manual_e2e_sign_in_required");

                if (ownSupported)
                {
                    try
                    {
                        var e2e = new VellaTor.Core.Transfers.ManualTransferControl(executor.SendAsync);
                        var ownClient = new Services.OwnBatchTransferClient(context.RelayBaseUrl, e2e, token => ThrowIfBatchHistoryStale(context, token));
                        // A mutation may race with snapshot construction. Recall only local tombstones,
                        // and submit each once to the same observer idempotency namespace as the mutation.
                        var recalledOwnBatchIds = await RecallPendingHistoryBatchesAsync(context, "own-device:", ownClient, ct);
                        // A successful recall is authoritative; do not republish the pre-recall cursor page.
                        var page = await ownClient.AccountHistoryAsync(recalledOwnBatchIds.Count > 0 ? null : _ownHistoryCursor, ct);
                        // Once the page arrives the source counts as Succeeded, until a bad row
                        // demotes it to Failed.
                        ThrowIfBatchHistoryStale(context, ct);
                        ownState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded;
                        // Each returned batch replaces any held row with the same Id, so
                        // re-reading a page updates rows instead of duplicating them.
                        foreach (var batch in page.Batches)
                        {
                            try
                            {
                                // A batch from another route is treated as bad data. That marks
                                // the whole source Failed, but the remaining batches are still
                                // processed.
                                if (batch.Route != "own-device") throw new InvalidDataException("History route mismatch.");
                                var row = Services.BatchSendPresentation.AccountHistoryRow(batch, () =>
                                    LocProxy.T("Send_DeviceOption_Format").Replace("{0}", context.DeviceName), context.DeviceId);
                                // The identity is the route plus the batch id, for example
                                // own-device:abc. This is the same prefixed form used as keys in
                                // the recall queue.
                                row.BatchHistoryIdentity = batch.Route + ":" + batch.BatchId;
                                ownRows.RemoveAll(existing => existing.Id == row.Id);
                                ownRows.Add(row);
                                // Remove runs before the slot check whenever BatchId is non-null.
                                // A batch found on the page therefore always leaves the recalled
                                // set and never reaches the unknown-state toast below.
                                if (batch.BatchId != null && recalledOwnBatchIds.Remove(batch.BatchId)
                                    && !batch.Slots.Any(slot => slot.State is "withdrawn" or "recalled" or "cancelled"))
                                    Dispatcher.UIThread.Post(() => ShowToast(
                                        VellaTor.Core.Localization.Loc.T("Send_Title"),
                                        VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Success")));
                            }
                            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException)
                            {
                                // A bad row still consumes its recall id, so the same batch is not
                                // also reported as an unknown outcome.
                                if (batch.BatchId != null) recalledOwnBatchIds.Remove(batch.BatchId);
                                ownState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
                            }
                        }
                        // Each recalled id missing from the page gets one unknown-state toast.
                        // Empty ids are skipped.
                        foreach (var unmatched in recalledOwnBatchIds.Where(id => id.Length > 0))
                            Dispatcher.UIThread.Post(() => ShowToast(
                                VellaTor.Core.Localization.Loc.T("Send_Title"),
                                VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_UnknownState")));

                        // Records that a page was processed, so a later cancellation does not turn
                        // this source's state into Failed.
                        ownPageRead = true;
                        // Any failed row keeps the old cursor, so the same page is read again next
                        // time.
                        if (ownState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded)
                            nextOwnCursor = page.NextCursor;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentBatchHistoryContext(context)) { throw; }
                    catch (Exception ex) when (IsBatchHistoryFailure(ex))
                    { ownState = BatchHistoryFailureState(ex); DiagLog.Warn("BATCH-HISTORY", "own-history-unavailable"); }
                }

                // Contact history uses a separate E2E service and its own executor. A failure here
                // only sets contactState and leaves the own-device result intact.
                if (contactSupported)
                {
                    try
                    {
                        // A null E2E service is raised as key-unavailable.
                        var service = await PrepareManualTransferE2eAsync(context.RelayBaseUrl, ct)
                            ?? throw new VellaTor.Core.Transfers.ManualTransferE2eException("manual_e2e_key_unavailable");
                        ThrowIfBatchHistoryStale(context, ct);
                        var contact = service.CreateContactBatchClient();
                        // The token read goes through OAuthTokenRefreshCoalescer.SingleFlight,
                        // keyed by relay URL, host and device id. The 30-second HttpClient's
                        // handler routes token refreshes through Session.RefreshAsync.
                        var contactExecutor = await VellaTor.Core.Resilience.AuthenticatedRequestExecutor.CreateAsync(
                            () => OAuthTokenRefreshCoalescer.SingleFlight.RunAsync(
                                "contact-history:" + context.RelayBaseUrl + "|" + context.Host + "|" + context.DeviceId,
                                () => Session.GetValidAccessTokenAsync()),
                            token => new HttpClient(new OAuthTokenRefreshCoalescer.CoalescedTokenHandler(
                                () => Session.RefreshAsync(), new FolderRelaySocketsHttpHandler())) { BaseAddress = new Uri(context.RelayBaseUrl), Timeout = TimeSpan.FromSeconds(30) },
                            ct => CheckSessionHybridAsync(context, ct));
                        // A null executor is raised as sign-in-required; contactExecutor is
                        // disposed in the finally below.
                        if (contactExecutor == null) throw new VellaTor.Core.Transfers.ManualTransferE2eException("manual_e2e_sign_in_required");
                        try
                        {
                            var contactClient = new Services.ContactBatchTransferClient(
                                contact, new VellaTor.Core.Transfers.ManualTransferControl(contactExecutor.SendAsync), token => ThrowIfBatchHistoryStale(context, token));
                            // Receipt lookup is account-owned, so one exact recall also serves this initial read.
                            var recalledOwnBatchIds = await RecallPendingHistoryBatchesAsync(context, "contact-account:", contactClient, ct);
                            // Same restart rule as the own-device read: any successful recall
                            // drops the stored cursor and reads from the first page.
                            var page = await contactClient.SentHistoryAsync(recalledOwnBatchIds.Count > 0 ? null : _contactHistoryCursor, ct);
                            ThrowIfBatchHistoryStale(context, ct);
                            contactState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded;
                            // The registered root is fetched only when the page has batches, using
                            // the own-device executor. Its public key set verifies each manifest's
                            // admission below.
                            var root = page.Batches.Count == 0 ? null
                                : (await service.GetRegisteredStateAsync(new VellaTor.Core.Transfers.ManualTransferControl(executor.SendAsync), ct, requireReadyDevices: true)).Root;
                            foreach (var summary in page.Batches)
                            {
                                try
                                {
                                    // The full manifest is loaded for each summary. Before it is
                                    // shown it must match the summary's batch id and manifest
                                    // identity, name this account's participant as sender, and
                                    // carry one slot per selected item.
                                    var batch = await contactClient.LoadManifestAsync(summary.BatchId, ct);
                                    ThrowIfBatchHistoryStale(context, ct);
                                    if (batch.BatchId != summary.BatchId || batch.Selection.SenderAccount != service.Participant
                                        || batch.ManifestIdentity != summary.ManifestIdentity || batch.Slots.Count != batch.Selection.ItemCount)
                                        throw new InvalidDataException("Contact history binding mismatch.");
                                    // Projection validation and admission verification against the
                                    // relay's key set must both pass. An exception accepted by
                                    // IsBatchHistoryFailure sends the batch to the placeholder
                                    // path below.
                                    VellaTor.Core.Transfers.ManualContactBatchE2eClient.ValidateProjection(batch);
                                    batch.Admission.Verify(root.PublicKeySet(service.Relay));
                                    // The recipient name comes from the current contact targets.
                                    // If the recipient is not listed, the row falls back to the
                                    // generic contacts label.
                                    var counterpartName = _contactSendTargets.FirstOrDefault(target => target.ContactUserId == batch.RecipientUserId)?.DisplayName;
                                    // Wraps the contact manifest in a recovery-lookup record with
                                    // the route fixed to contact-account, which
                                    // BatchSendPresentation.AccountHistoryRow then renders.
                                    var presentation = new VellaTor.Core.Transfers.ManualBatchRecoveryLookup(
                                        1, "found", batch.Selection.ClientBatchId, "contact-account",
                                        null, batch.BatchId, batch.ManifestIdentity, batch.Selection.ItemCount,
                                        batch.CreatedAtUtc, null, batch.ExpiresAtUtc, null, batch.ManifestRevision,
                                        batch.Status, batch.Slots.Select(slot =>
                                        {
                                            // Slot.Index selects the matching entry in both the
                                            // admission items and the selected items. This pairs
                                            // each slot's wire length and hash with its file name.
                                            var item = batch.Admission.Items[slot.Index];
                                            var selected = batch.Selection.Items[slot.Index];
                                            return new VellaTor.Core.Transfers.ManualBatchRecoverySlot(
                                                slot.Index, slot.ClientTransferId, slot.TransferId, selected.FileName,
                                                item.WireLength, item.WireHash, slot.EnvelopeDigest,
                                                slot.State, slot.StateRevision, slot.DeliveryEvidence, slot.VerifiedAtUtc);
                                        }).ToArray());
                                    var row = Services.BatchSendPresentation.AccountHistoryRow(
                                        presentation, () => counterpartName ?? Loc.T("Send_Contacts"), null);
                                    // Uses the same route-prefixed identity form as the
                                    // recall-queue keys, for example contact-account:b1.
                                    row.BatchHistoryIdentity = "contact-account:" + batch.BatchId;
                                    contactRows.RemoveAll(existing => existing.Id == row.Id);
                                    contactRows.Add(row);
                                    // As on the own-device path, Remove always consumes the id
                                    // before the slot check is evaluated.
                                    if (recalledOwnBatchIds.Remove(batch.BatchId)
                                        && !batch.Slots.Any(slot => slot.State is "withdrawn" or "recalled" or "cancelled"))
                                        Dispatcher.UIThread.Post(() => ShowToast(
                                            VellaTor.Core.Localization.Loc.T("Send_Title"),
                                            VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Success")));
                                }
                                catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentBatchHistoryContext(context)) { throw; }
                                catch (Exception ex) when (IsBatchHistoryFailure(ex))
                                {
                                    // Exact recall knows the optimistic row even when its post-delete read
                                    // cannot reconstruct the sealed manifest.
                                    recalledOwnBatchIds.Remove(summary.BatchId);
                                    // A failed batch demotes the whole source to Failed. It gets a
                                    // placeholder row unless a row with children is already held
                                    // for it.
                                    contactState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
                                    // Example: batch id b1 gives account-batch:contact-account:b1
                                    // as the placeholder Id.
                                    var failedId = "account-batch:contact-account:" + summary.BatchId;
                                    // An existing row with children is kept as it is. Only a
                                    // missing or childless row is replaced by the placeholder.
                                    if (contactRows.Any(existing => existing.Id == failedId && existing.Children.Count > 0))
                                        continue;
                                    contactRows.RemoveAll(existing => existing.Id == failedId);
                                    // The placeholder shows the summary's original item count. Its
                                    // time is the parsed creation time, or the default
                                    // DateTimeOffset when the timestamp does not parse.
                                    int itemCount = summary.OriginalItemCount;
                                    contactRows.Add(new TransferViewModel
                                    {
                                        Id = failedId,
                                        Direction = TransferDirection.Sent,
                                        CreatedAtUtc = DateTimeOffset.TryParse(summary.CreatedAtUtc, out var createdAt) ? createdAt : default,
                                        BatchStatus = TransferActivityStatus.Unconfirmed,
                                        BatchHistoryIdentity = "contact-account:" + summary.BatchId
                                    }.WithLocalizedText(row =>
                                    {
                                        row.FileName = VellaTor.Core.Localization.Loc.TF("Send_BatchHistoryTitle", itemCount);
                                        row.DeviceName = VellaTor.Core.Localization.Loc.T("Send_Contacts");
                                        row.BatchStatusText = VellaTor.Core.Localization.Loc.T("Send_BatchHistoryUnavailable");
                                    }));
                                }
                            }

                            // Recalled ids this page did not contain get one unknown-state toast
                            // each.
                            foreach (var unmatched in recalledOwnBatchIds.Where(id => id.Length > 0))
                                Dispatcher.UIThread.Post(() => ShowToast(
                                    VellaTor.Core.Localization.Loc.T("Send_Title"),
                                    VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_UnknownState")));

                            // As on the own-device path, the page counts as read, but the cursor
                            // moves only if no batch failed.
                            contactPageRead = true;
                            if (contactState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded)
                                nextContactCursor = page.NextCursor;
                        }
                        finally { contactExecutor?.Dispose(); }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentBatchHistoryContext(context)) { throw; }
                    catch (Exception ex) when (IsBatchHistoryFailure(ex))
                    { contactState = BatchHistoryFailureState(ex); DiagLog.Warn("BATCH-HISTORY", "contact-history-unavailable"); }
                }
            }
            catch (OperationCanceledException)
                when (ct.IsCancellationRequested || !IsCurrentBatchHistoryContext(context))
            {
                // On cancellation or loss of context, a source that never processed a page and has
                // not settled becomes Failed. The return still runs the finally commit.
                if (!ownPageRead && (ownState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Loading || ownState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Idle)) ownState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
                if (!contactPageRead && (contactState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Loading || contactState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Idle)) contactState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
                return;
            }
            catch (Exception ex) when (IsBatchHistoryFailure(ex))
            {
                // A general failure overwrites only states still in Loading. A source that already
                // Succeeded or was Unavailable keeps that result.
                var failure = BatchHistoryFailureState(ex);
                if (ownState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Loading) ownState = failure;
                if (contactState == VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Loading) contactState = failure;
                DiagLog.Warn("BATCH-HISTORY", "recovery-unavailable");
            }
            finally
            {
                // The commit runs on the UI thread against the context at that moment. Each
                // source's TryCommit decides whether this request may write, and a cursor is
                // stored only for a source that accepted.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var currentContext = CaptureTransferContext();
                    var owned = false;
                    if (_ownBatchHistorySource.TryCommit(ownRequest, currentContext, ownState, ownRows))
                    {
                        owned = true;
                        _ownHistoryCursor = nextOwnCursor;
                    }
                    if (_contactBatchHistorySource.TryCommit(contactRequest, currentContext, contactState, contactRows))
                    {
                        owned = true;
                        _contactHistoryCursor = nextContactCursor;
                    }
                    // Exact own-device recall removes optimistic rows before this commit.
                    if (owned) PublishTransferProjection(currentContext);
                });
            }
        }

        /// <summary>
        /// Scans a snapshot of the recall queue. Entries for other contexts are dropped silently,
        /// and entries for this context older than HistoryRecallPatience are dropped with a failure
        /// toast. Returns true if any entry for this context remains, so calling it also mutates
        /// the queue.
        /// </summary>
        private bool HasFreshHistoryRecall(VellaTor.Launcher.Cross.Services.TransferOperationContext context)
        {
            var active = false;
            foreach (var entry in _pendingHistoryRecalls.ToArray())
            {
                var (entryContext, batchId) = entry.Key;
                var queuedAt = entry.Value;
                if (entryContext != context || DateTimeOffset.UtcNow - queuedAt > HistoryRecallPatience)
                {
                    // The toast fires only when this call won the TryRemove, so two overlapping
                    // scans cannot report the same expired entry twice.
                    if (_pendingHistoryRecalls.TryRemove(entry.Key, out _) && entryContext == context)
                        Dispatcher.UIThread.Post(() => ShowToast(
                            VellaTor.Core.Localization.Loc.T("Send_Title"),
                            VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Failed")));
                    continue;
                }
                active = true;
            }
            return active;
        }

        // Retire the entry before unregister/physical deletion. Transport loss is
        // an unknown outcome, but process death intentionally reads as absent.
        // Any later same-batch recipient response still wins idempotent DONE.
        private async Task<System.Collections.Generic.HashSet<string>> RecallPendingHistoryBatchesAsync(
            VellaTor.Launcher.Cross.Services.TransferOperationContext context,
            string route,
            Services.OwnBatchTransferClient client,
            CancellationToken ct)
        {
            // Holds the bare batch ids whose remote recall succeeded. Queue keys are
            // route-prefixed ids, and TryRemove claims each entry before the call so an
            // overlapping refresh skips it.
            var recalled = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in _pendingHistoryRecalls.ToArray())
            {
                var (entryContext, batchId) = entry.Key;
                var queuedAt = entry.Value;
                if (entryContext != context || !batchId.StartsWith(route, StringComparison.Ordinal)
                    || !_pendingHistoryRecalls.TryRemove(entry.Key, out _)) continue;
                // Example: key own-device:abc123 with route own-device: yields abc123, and the log
                // line shows at most its first eight characters.
                var observedBatchId = batchId[route.Length..];
                try
                {
                    await client.RecallRemoteAsync(observedBatchId, cancellationToken: ct);
                    recalled.Add(observedBatchId);
                    DiagLog.Ok("BATCH-SEND", "history-recall route=" + route.TrimEnd(':')
                        + " batch=" + observedBatchId[..Math.Min(8, observedBatchId.Length)]);
                }
                catch (OperationCanceledException)
                {
                    // Refresh cancellation is not proof that recall/tombstone ended.
                    _pendingHistoryRecalls.TryAdd(entry.Key, queuedAt);
                    // Cancellation still propagates and stops the refresh. The re-added entry
                    // keeps its original queue time, so its patience window is not reset.
                    throw;
                }
                catch (VellaTor.Core.Transfers.ManualTransferE2eHttpException ex)
                when (ex.Status == HttpStatusCode.NotFound || ex.Status == HttpStatusCode.Conflict)
                {
                    // A 404 or 409 is reported as already ended. The id is left out of the result,
                    // so no success or unknown-state toast follows for it.
                    DiagLog.Step("BATCH-SEND", "history-recall-already-ended");
                    Dispatcher.UIThread.Post(() => ShowToast(
                        VellaTor.Core.Localization.Loc.T("Send_Title"),
                        VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_AlreadyEnded")));
                }
                catch (Exception ex) when (IsBatchHistoryFailure(ex))
                {
                    // Other accepted failures are logged by exception type only and end the entry
                    // with a failure toast, and the loop moves on. The entry stays removed from
                    // the queue.
                    DiagLog.Notice("BATCH-SEND", "history-recall-failed " + ex.GetType().Name,
                        "batch-send-history-recall-failed", ex.GetType().Name);
                    Dispatcher.UIThread.Post(() => ShowToast(
                        VellaTor.Core.Localization.Loc.T("Send_Title"),
                        VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Failed")));
                }
            }
            return recalled;
        }

        /// <summary>
        /// Starts a recovery pass without awaiting it. A pending recall both forces and enables the
        /// history refresh; without one, only local recovery runs.
        /// </summary>
        private void ObserveBatchSendsNow()
        {
            var recallPending = HasFreshHistoryRecall(CaptureTransferContext());
            _ = RecoverBatchSendsAsync(recallPending, true, recallPending);
        }

        /// <summary>
        /// TryEnter gates passes: a call that cannot enter returns at once, and a closing window
        /// starts none.
        /// </summary>
        private async Task RecoverBatchSendsAsync(bool forceHistory = false, bool observeNow = false, bool refreshHistory = true)
        {
            if (_isClosing || !_batchSendRecovery.TryEnter(observeNow)) return;
            try
            {
                var context = EnsureTransferSourceOwner();
                // Recovery uses the folder E2E lifecycle token rather than a caller's token, and
                // the same token is passed on to the history refresh.
                var ct = CaptureFolderE2eLifecycleToken();
                // Directory walks must not run in an Avalonia dispatcher context.
                if (_desktopBatchSend != null && TryCaptureBatchSendOwner(out var owner, out var generation))
                {
                    // The security root in effect when recovery starts is recorded, so the commit
                    // can be dropped if the batch profile changes in the meantime.
                    var recoveryRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
                    _batchRecoveryRoot = recoveryRoot;
                    var recoveryRequest = _batchRecoverySource.Begin(context);
                    // Starts as Failed, so every exit path other than a completed RecoverAsync
                    // commits a failure.
                    var recoveryState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
                    try
                    {
                        await Task.Run(() => _desktopBatchSend.RecoverAsync(owner, generation, ct, observeNow), ct);
                        recoveryState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentTransferContext(context))
                    {
                        recoveryState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
                    }
                    catch (Exception ex) when (IsBatchHistoryFailure(ex))
                    {
                        recoveryState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed;
                        DiagLog.Warn("BATCH-SEND", "reconciliation-unavailable");
                    }
                    finally
                    {
                        // Commits on the UI thread only if the batch profile still matches the
                        // recorded root and the source accepts this request. Only then is the
                        // projection republished.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var currentContext = CaptureTransferContext();
                            if (BatchProfileMatches(recoveryRoot)
                                && _batchRecoverySource.TryCommit(recoveryRequest, currentContext, recoveryState))
                                PublishTransferProjection(currentContext);
                        });
                    }
                }
                else
                {
                    // Without a desktop batch sender or a captured owner, the recovery source is
                    // disabled for this context, but the history refresh below still runs.
                    _batchRecoveryRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
                    _batchRecoverySource.Disable(context);
                }
                // The history refresh runs only when it was requested and the context is
                // unchanged. Failures are cleared only after both steps finish without throwing.
                if (refreshHistory && IsCurrentTransferContext(context))
                    await RefreshAccountBatchHistoryAsync(ct, forceHistory);
                ClearBatchRecoveryFailures();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ReportBatchRecoveryFailure(ex); }
            finally
            {
                // When Exit returns true, another pass starts through ObserveBatchSendsNow, which
                // re-evaluates whether a recall is pending.
                if (_batchSendRecovery.Exit() && !_isClosing) ObserveBatchSendsNow();
            }
        }
        /// <summary>
        /// Clock source defaulting to DateTimeOffset.UtcNow; the internal setter allows it to be
        /// replaced.
        /// </summary>
        internal Func<DateTimeOffset> BatchRecoveryNowUtc { get; set; } = () => DateTimeOffset.UtcNow;
        /// <summary>
        /// Locks on the collection itself, so any other code that touches _batchRecoveryFailures
        /// must take the same lock.
        /// </summary>
        private void ClearBatchRecoveryFailures() { lock (_batchRecoveryFailures) _batchRecoveryFailures.Clear(); }
    }
}
