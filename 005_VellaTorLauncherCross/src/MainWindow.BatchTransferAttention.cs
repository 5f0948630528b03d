/*
 * Drives the batch-transfer side of the main window: it keeps the incoming-attention stores, the
 * received-record store and the attention ledger in step, and turns them into pending and stuck
 * incoming rows that leave out receipts already counted as saved. Batch attention updates change
 * state inside one UI-thread dispatch, and the notifications they produce are published only after
 * that dispatch ends. Batch sending is wired once at startup: a protected journal feeds a
 * coordinator whose update and progress events are filtered by account owner and execution
 * generation before they touch the send view. A recovery timer then retries batch sends
 * periodically. A QA-gated probe toggles slot banners, and a static predicate decides whether a
 * batch recall has nothing left to do.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>Test-only: set/hide the in-pane slot banners through the same ApplyState/Show/Hide
    /// calls and visibility flips the production paths use, without waiting for production conditions.
    /// Gated exactly like the QA control port: isolated profile + QA port, else refused.</summary>
    internal (bool Accepted, string? Reason) QaSetSlotBanner(string id, bool visible, bool mandatory)
    {
        // Both conditions must hold; otherwise the probe is refused with a reason and no banner
        // changes.
        if (!(LauncherRuntimeOptions.QaControlPort.HasValue && LauncherRuntimeOptions.IsIsolatedProfile))
            return (false, "banner probe requires an isolated profile and a QA control port");
        // Each fixed banner is driven through its own show or hide method, and any match here is
        // reported as accepted.
        switch (id)
        {
            case "UpdateBannerControl":
                if (visible)
                    UpdateBannerControl.ApplyState(true, mandatory ? "9.9.9" : "9.9.8",
                        DefaultServerUrl.TrimEnd('/') + "/download", mandatory, string.Empty, false, "", "", false,
                        true, "");
                else
                    UpdateBannerControl.IsVisible = false;
                return (true, null);
            case "SecondDeviceBanner":
                if (visible) SecondDeviceBanner.ShowLocalized("second_device", "success_banner", "Moment_SecondDeviceConnected");
                else SecondDeviceBanner.Hide();
                return (true, null);
            // This case matches only when showing, so a hide request for this id falls through to
            // the generic slot lookup below and is accepted only if that control sits in a
            // bannerSlotItem panel.
            case "SupervisorGiveUpBanner" when visible:
                ShowSupervisorGiveUpBannerIfNeeded("qa");
                return (true, null);
            case "SessionExpiredBanner":
                SetSessionExpiredBannerVisible(visible);
                return (true, null);
        }
        // The in-pane Moment_* lane banners: every named element that is a direct child of a panel
        // carrying the scoped `bannerSlotItem` class. Reading the markup's own classes keeps the
        // probe incapable of revealing an arbitrary control.
        var control = this.FindControl<Control>(id);
        // A control that is not found, or whose parent is not a Panel carrying bannerSlotItem, is
        // refused with the reason below.
        if (control?.Parent is Panel { Classes: { } classes } && classes.Contains("bannerSlotItem"))
        {
            control.IsVisible = visible;
            return (true, null);
        }
        return (false, $"no slot banner '{id}'");
    }
    /// <summary>
    /// This is the single "already saved" test; every row builder and the batch update below use it
    /// to drop items the user has already received.
    /// </summary>
    static bool IsMaterializedReceipt(ReceivedTransferRecord record) =>
        ReceivedTransferMaterialization.CountsAsSaved(record);

    /// <summary>
    /// There are three outcomes. A record that is not materialized gives (null, false). A
    /// materialized record whose file exists gives (path, false). A materialized record whose file
    /// is gone gives (null, true). fileExists can be injected and defaults to File.Exists.
    /// </summary>
    internal static (string? Path, bool Missing) ReceivedRowFile(ReceivedTransferRecord record,
        Func<string, bool>? fileExists = null)
    {
        if (!IsMaterializedReceipt(record)) return (null, false);
        return (fileExists ?? File.Exists)(record.LocalPath) ? (record.LocalPath, false) : (null, true);
    }

    void ApplyStuckIncoming(
        TransferOperationContext pollContext, IReadOnlyList<ManualTransferDto> stuck)
    {
        // IDs are captured before the replace so that new arrivals can be told apart from items
        // already shown.
        var before = _stuckIncomingAttention.ItemsFor(pollContext).Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        // If the store refuses the replacement, nothing is logged.
        if (!_stuckIncomingAttention.TryReplace(pollContext, CaptureTransferContext(), stuck)) return;

        // Side effects belong only to IDs newly entering this exact owner's projection.
        foreach (var item in stuck.Where(item => !before.Contains(item.Id)))
        {
            // Only IDs new to this owner's projection are logged, so repeated polls that return
            // the same stuck item warn only once.
            DiagLog.Warn("RECV",
                $"incoming transfer left out transfer={item.Id} " +
                $"code={ManualTransferE2eRefusal.LogCode(item.E2eRefusal)}");

        }
    }

    /// <summary>
    /// Manual items come first in the concatenation, so when an Id appears in both stores
    /// DistinctBy keeps the manual item.
    /// </summary>
    IEnumerable<TransferViewModel> PendingIncomingRows(
        TransferOperationContext context)
    {
        var saved = _receivedStore.ForOwner(context)
            .Where(IsMaterializedReceipt)
            .Select(record => record.Id)
            .ToHashSet(StringComparer.Ordinal);
        return _manualIncomingAttention.ItemsFor(context)
            .Concat(_batchIncomingAttention.ItemsFor(context))
            .DistinctBy(item => item.Id, StringComparer.Ordinal)
            .Where(item => !saved.Contains(item.Id))
            .Select(item =>
            {
                // An unparseable timestamp becomes default(DateTimeOffset), and that value is
                // still passed to FormatTimeAgo.
                var createdAt = DateTimeOffset.TryParse(item.CreatedAtUtc, out var value)
                    ? value : default;
                return new TransferViewModel
                {
                    Id = item.Id,
                    Direction = TransferDirection.Received,
                    IsPendingReceive = true,
                    FileName = item.OriginalFileName,
                    CreatedAtUtc = createdAt,
                    TimeAgo = LauncherHelpers.FormatTimeAgo(createdAt),
                    DeviceName = TransferCounterpartName.ResolveForContact(
                        item.CounterpartUserId, LookupContactNickname,
                        item.SenderDisplayName, item.SenderDeviceName,
                        Loc.T("Transfers_Offers_UnknownSender")),
                    SizeBytes = item.SizeBytes,
                    SizeText = ContactOfferPresentation.FormatOfferSize(item.SizeBytes),
                    NoteText = item.NoteText,
                    Status = "pending"
                };
            });
    }

    /// <summary>
    /// This uses the same saved-receipt filter as the pending rows, but over the stuck store. Each
    /// row gets a delegate, so the name is resolved only if the presentation asks for it.
    /// </summary>
    IEnumerable<TransferViewModel> StuckIncomingRows(
        TransferOperationContext context)
    {
        var saved = _receivedStore.ForOwner(context)
            .Where(IsMaterializedReceipt)
            .Select(record => record.Id)
            .ToHashSet(StringComparer.Ordinal);
        return _stuckIncomingAttention.ItemsFor(context)
            .Where(item => !saved.Contains(item.Id))
            .Select(item => IncomingRefusalPresentation.Row(
                item, () => TransferCounterpartName.ResolveForContact(
                    item.CounterpartUserId, LookupContactNickname,
                    item.SenderDisplayName, item.SenderDeviceName,
                    Loc.T("Transfers_Offers_UnknownSender"))));
    }

    /// <summary>
    /// All store, ledger and projection changes happen in one UI-thread invocation. Notifications
    /// are collected there and then published one at a time after it returns, with
    /// ConfigureAwait(false) so that publishing does not resume on the UI thread.
    /// </summary>
    async Task ApplyBatchTransferAttentionAsync(BatchTransferAttentionUpdate update)
    {
        var notifications = new List<(string Kind, string Identity, string Outcome,
            string Sender, int Items, int Received)>();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Ownership is read once, so every branch of this update sees the same answer.
            bool currentOwner = IsCurrentTransferContext(update.Context);
            // An outcome for a non-current owner throws OperationCanceledException out of
            // InvokeAsync and out of this method, so nothing is removed and no notification is
            // published.
            if (update.Stage == BatchTransferAttentionStage.V2Outcome)
            {
                if (!currentOwner)
                    throw new OperationCanceledException("Batch attention owner changed.");
                var receipt = update.V2Receipt
                    ?? throw new InvalidDataException("Missing batch outcome.");
                // Only terminal slots that carry a transfer id are cleared from both attention
                // stores; slots still in progress stay visible.
                var slotTransferIds = receipt.Manifest.Slots
                    .Where(slot => ManualTransferBatchV2.IsTerminal(slot.State) &&
                                   slot.TransferId != null)
                    .Select(slot => slot.TransferId!)
                    .ToArray();
                _batchIncomingAttention.Remove(update.Context, slotTransferIds);
                _manualIncomingAttention.Remove(update.Context, slotTransferIds);
                PublishTransferProjection(update.Context);
                notifications.Add((
                    "own-v2",
                    receipt.Manifest.BatchId,
                    receipt.OutcomeKey,
                    receipt.Manifest.SenderDeviceName,
                    receipt.Manifest.OriginalItemCount,
                    receipt.ReceivedCount));
                return;
            }
            // A local-copy change only shows a toast, and only to the current owner; stores and
            // ledger stay unchanged.
            if (update.Stage == BatchTransferAttentionStage.LocalCopyChanged)
            {
                if (currentOwner)
                    ShowToast(Loc.T("Transfers_BatchLocalCopyChanged_Title"),
                        Loc.T("Transfers_BatchLocalCopyChanged_Body"));
                return;
            }
            // Without a ledger for this context, the update is dropped entirely, including
            // notifications.
            var batchLedger = AttentionLedgerForContext(update.Context);
            if (batchLedger == null) return;
            var records = _receivedStore.ForOwner(update.Context);
            var saved = records.Where(IsMaterializedReceipt).Select(record => record.Id)
                .ToHashSet(StringComparer.Ordinal);
            IReadOnlyList<ManualTransferDto> batchCandidates;
            // A snapshot replaces the batch store for the current owner and lets the ledger
            // observe every listed id against the saved set. Only unsaved items become candidates.
            // Any other stage treats all items as candidates and removes them from the store.
            if (update.Stage == BatchTransferAttentionStage.Snapshot)
            {
                if (currentOwner)
                    _batchIncomingAttention.TryReplace(
                        update.Context, CaptureTransferContext(), update.Items);
                batchLedger?.ObserveBatchSnapshot(update.Items.Select(item => item.Id),
                    saved, update.SnapshotStartedUtc);
                batchCandidates = update.Items.Where(item => !saved.Contains(item.Id)).ToArray();
            }
            else
            {
                batchCandidates = update.Items;
                if (currentOwner)
                    _batchIncomingAttention.Remove(
                        update.Context, batchCandidates.Select(item => item.Id));
            }
            // Ledger noting is gated by the feature flag and stamped with the current time.
            if (FeatureFlags.AttentionModel)
                batchLedger?.Note(batchCandidates.Select(item => item.Id), DateTimeOffset.UtcNow);

            // Items without a BatchId produce no notification, and items in the same batch
            // collapse into one.
            if (currentOwner)
            foreach (var group in update.Items.Where(item => item.BatchId != null).GroupBy(item => item.BatchId!))
            {
                var first = group.First();
                // The declared batch size wins; only when it is absent does the count of items in
                // this update stand in for it.
                int total = first.BatchItemCount ?? group.Count();
                // Received counts this owner's records in the batch that are saved and whose local
                // copy has not changed. For example, with total 3, a received count of 3 gives
                // "complete", 1 gives "partial" and 0 gives "incoming".
                int received = records.Count(record => record.BatchId == group.Key && IsMaterializedReceipt(record) && !record.LocalCopyChanged);
                var sender = TransferCounterpartName.ResolveForContact(
                    first.CounterpartUserId, LookupContactNickname,
                    first.SenderDisplayName, first.SenderDeviceName,
                    Loc.T("Transfers_Offers_UnknownSender"));
                notifications.Add((
                    "own-v1",
                    group.Key,
                    received == total ? "complete" : received > 0 ? "partial" : "incoming",
                    sender,
                    total,
                    received));
            }
            // The attention projection and the transfer projection are refreshed once, after every
            // store change in this update.
            if (currentOwner)
            {
                SyncAttentionProjection();
                PublishTransferProjection(update.Context);
            }
        });
        foreach (var notification in notifications)
            await PublishBatchNotificationAsync(
                update.Context, notification.Kind, notification.Identity,
                notification.Outcome, notification.Sender,
                notification.Items, notification.Received).ConfigureAwait(false);
    }

    /// <summary>
    /// Setup failures of the three caught kinds only mark custody as unavailable. The recovery
    /// timer and the first recovery pass below still start in every case.
    /// </summary>
    void InitializeBatchSend()
    {
        string? contactRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
        // The root is stored before the try, even when it is null, so the recovery-state check can
        // tie a custody failure to this profile.
        _batchSendCustodyRoot = contactRoot;
        try
        {
            if (contactRoot == null)
                throw new IOException("Protected batch security storage is unavailable.");
            NativeReceiveDurability.EnsureProtectedDirectoryDurably(contactRoot, null);
            // The journal is kept under a "batch-send-v1" subfolder, and its callback runs an
            // action only if the captured account generation is still current.
            var journal = new BatchSendJournalStore(
                Path.Combine(contactRoot, "batch-send-v1"),
                null,
                (generation, action) => _accountGeneration.TryExecuteIfCurrent(generation, action));

            _desktopBatchSend = new DesktopBatchSendCoordinator(
                journal,
                (snapshot, ct, recordCreated) => CreateBatchSendRuntimeAsync(snapshot, ct, recordCreated),
                (owner, generation) => IsCurrentBatchSendOwner(owner, generation),
                row =>
                {
                    var manualClient = GetManualTransferE2eClient();
                    var manualControl = new ManualTransferControl((_, _) =>
                        throw new InvalidOperationException("Cleanup does not issue requests."));
                    return new BatchPayloadProvider(manualClient, manualControl,
                        row.RouteKind == "contact-account"
                            ? manualClient.CreateContactBatchClient() : null);
                },
                null,
                null);
            // Events arrive off the UI thread and are posted to it. An event is ignored when the
            // owner or execution generation no longer matches the current one.
            _desktopBatchSend.Updated += batch => Dispatcher.UIThread.Post(() =>
            {
                if (!TryCaptureBatchSendOwner(out var owner, out var generation) ||
                    owner != batch.Owner || generation != batch.ExecutionGeneration) return;
                PublishTransferProjection(CaptureTransferContext());
                // Only the foreground batch drives the send view; any other batch only gets its
                // released card reworded.
                if (_foregroundBatchOperationId != batch.OperationId)
                {
                    RewordReleasedKeyStoreBatch(batch);
                    return;
                }
                _manualSendView.ObserveBatchPhase(batch);
                // The foreground is released once the batch has a durable handoff or is terminal,
                // unless it is still waiting for a cancelled outcome.
                bool releaseForeground = batch.HasDurableHandoff || batch.IsTerminal;
                if (releaseForeground && !BatchSendPresentation.AwaitingCancelledOutcome(batch))
                {
                    // A refusal before admission, or a batch that this view neither owns nor sees
                    // cancelled, goes through the preparation-failure path. Otherwise the view
                    // releases the foreground with the release text and tracks the batch. Every
                    // branch clears the foreground id afterwards.
                    if (BatchSendPresentation.RefusedBeforeAdmission(batch))
                        ReleaseBatchPreparationFailureNoting(
                            batch.OperationId,
                            BatchSendPresentation.RefusalText(batch),
                            batch.LastErrorCode == "batch_preparation_failed",
                            batch.LastErrorCode);
                    else if (_manualSendView.OwnsBatchForeground(batch.OperationId) || batch.Phase == "Cancelled")
                    {
                        var release = BatchSendPresentation.ForegroundRelease(WithRosterKeyStore(batch));
                        _manualSendView.ReleaseBatchForeground(
                            batch.OperationId, release.Text, batch.Phase == "Cancelled", release.RemembersText);
                        TrackReleasedKeyStoreBatch(WithRosterKeyStore(batch), release);
                    }
                    else
                        ReleaseBatchPreparationFailureNoting(
                            batch.OperationId,
                            BatchSendPresentation.RefusalText(batch),
                            batch.LastErrorCode == "batch_preparation_failed",
                            batch.LastErrorCode);
                    _foregroundBatchOperationId = null;
                    return;
                }
                // While not yet released, the view shows status text, and the in-progress flag is
                // true only in the "Uploading" phase.
                _manualSendView.SetSendInProgress(BatchSendPresentation.StatusText(
                    WithRosterKeyStore(batch), false), batch.Phase == "Uploading");
            });
            // Progress is shown only for the foreground batch of the current owner and generation.
            _desktopBatchSend.ProgressChanged += (batch, progress) => Dispatcher.UIThread.Post(() =>
            {
                if (_foregroundBatchOperationId != batch.OperationId ||
                    !TryCaptureBatchSendOwner(out var owner, out var generation) ||
                    owner != batch.Owner || generation != batch.ExecutionGeneration) return;
                _manualSendView.SetFileUploadProgress(
                    progress,
                    Loc.TF("Send_BatchHistoryTitle", batch.Items.Count),
                    BatchSendPresentation.StatusText(batch, false));
            });
            _transfersView.BatchRecallRequested += async (_, row) =>
            {
                // Account batches are queued for recall and handled by the recovery pass; every
                // other row is recalled from local history.
                if (row.Id.StartsWith("account-batch:", StringComparison.Ordinal) &&
                    row.BatchHistoryIdentity is { } localBatchId)
                {
                    // The key is (owner, local batch id). TryAdd keeps the first request time if
                    // the user clicks twice, and the button is disabled before the recovery pass
                    // runs with all three flags set.
                    _pendingHistoryRecalls.TryAdd((EnsureTransferSourceOwner(), localBatchId),
                        DateTimeOffset.UtcNow);
                    row.CanRecallBatch = false;
                    await RecoverBatchSendsAsync(true, true, true);
                    return;
                }
                await RecallLocalBatchHistoryRowAsync(row);
            };
            _transfersView.BatchStopRequested += async (_, row) =>
            {
                await RunBatchHistoryCommandAsync(row, (owner, operationId, generation) =>
                    _desktopBatchSend.StopAsync(owner, operationId, generation));
            };
            _transfersView.BatchSendAsNewRequested += async (_, row) =>
            {
                // The context is captured before the await, so the failure toast appears only if
                // the user is still in that context. Cancellation is silent, and exception types
                // not listed propagate.
                var context = CaptureTransferContext();
                try
                {
                    await SendBatchAsNewAsync(row);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex) when (
                    ex is IOException || ex is InvalidDataException ||
                    ex is ManualTransferE2eException || ex is InvalidOperationException)
                {
                    DiagLog.Notice("BATCH-SEND", "send-as-new-failed " + ex.GetType().Name, new[]
                    {
                        "batch-send-as-new-failed", ex.GetType().Name
                    });
                    if (IsCurrentTransferContext(context))
                        ShowToast(Loc.T("Send_Title"),
                            Loc.T("Send_BatchPreparationFailed"));
                }
            };
            // These are delegates, so owner and generation are read when the send view asks for
            // them, not when this method runs.
            _manualSendView.SelectionOwnerIdentity = () => CaptureTransferContext().ToString();
            _manualSendView.SelectionOwnerGeneration = () => _accountGeneration.Capture();
            _transfersView.BatchResumeRequested += async (_, row) =>
                await RunBatchHistoryCommandAsync(row, (owner, operationId, generation) =>
                    _desktopBatchSend.ResumeAsync(owner, operationId, generation));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                   ex is InvalidOperationException)
        {
            MarkBatchCustodyUnavailable();
        }
        // Recovery runs every 15 seconds and also once immediately. The immediate task is
        // discarded, so startup does not wait for it.
        _batchSendRecoveryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _batchSendRecoveryTimer.Tick += async (_, _) =>
            await RecoverBatchSendsAsync(false, false, true);
        _batchSendRecoveryTimer.Start();
        _ = RecoverBatchSendsAsync(false, false, true);
    }

    /// <summary>
    /// Two null roots compare equal. Paths are compared case-insensitively on Windows and exactly
    /// elsewhere.
    /// </summary>
    bool BatchProfileMatches(string? root) => string.Equals(
        root, LauncherRuntimeOptions.TryGetContactSecurityRoot(),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// A custody failure for this same profile reports Failed. Otherwise the recovery source's
    /// state is used only if its root matches the current profile, and NotSupported is reported if
    /// it does not.
    /// </summary>
    TransferSourceRefreshState BatchRecoveryStateForCurrentProfile(
        TransferOperationContext context)
    {
        if (_batchSendCustodyUnavailable && BatchProfileMatches(_batchSendCustodyRoot))
            return TransferSourceRefreshState.Failed;
        return BatchProfileMatches(_batchRecoveryRoot)
            ? _batchRecoverySource.StateFor(context)
            : TransferSourceRefreshState.NotSupported;
    }

    void MarkBatchCustodyUnavailable()
    {
        _batchSendCustodyUnavailable = true;
        DiagLog.Notice("BATCH-SEND", "protected-journal-unavailable", new[] { "batch-send-protected-journal-unavailable" });
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the last clause requires a Recalled or Cancelled phase,
    /// at least one item and no item withdrawn, recalled or cancelled. For example, a Recalled
    /// snapshot whose two items are both "delivered" counts as ended, one "recalled" item makes it
    /// not ended, and an empty item list is not ended.
    /// </summary>
    internal static bool IsBatchRecallAlreadyEnded(BatchSendOperationSnapshot? snapshot) =>
        snapshot is null ||
        snapshot.Phase is "Delivered" or "Declined" or "Expired" or "Revoked" ||
        snapshot.Phase == "OutcomeUnknown" && snapshot.LastErrorCode == "no_retained_record" ||
        snapshot.Phase is "Recalled" or "Cancelled" &&
        snapshot.Items.Count > 0 && !snapshot.Items.Any(item =>
            item.SlotState is "withdrawn" or "recalled" or "cancelled");
}
