/*
 * Handles the main window's manual multi-file send, its status text and retry, counting of
 * conflict copies, and incoming contact batches. One pending collection is held in two fields: one
 * serves retry and the other serves receipt polling and status repaint. Every async path captures
 * the transfer context or account generation before it awaits and checks it again afterwards, so a
 * result that arrives after a relay, account or draft change is dropped. Status repaints also
 * compare the view's status revision, so that text written by other code is not overwritten.
 * Conflict counting and receipt polling each allow only one run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using VellaTor.Core;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Groups identical failures by a hash of the full exception text, including the stack
        /// trace. A failure with the same message but a different stack starts its own entry.
        /// </summary>
        private void ReportBatchRecoveryFailure(Exception ex)
        {
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ex.ToString())));
            var now = BatchRecoveryNowUtc();
            long count;
            lock (_batchRecoveryFailures)
            {
                _batchRecoveryFailures.TryGetValue(key, out var earlier);
                // A missing entry (default Count 0), a clock that moved backwards or an entry five
                // minutes old restarts the count at 1. Example: failures at 0, 1 and 2 minutes
                // give counts 1, 2 and 3, and a failure at 6 minutes gives 1 again with a new
                // first-seen time.
                count = earlier.Count == 0 || now < earlier.FirstSeen || now - earlier.FirstSeen >= TimeSpan.FromMinutes(5)
                    ? 1
                    : earlier.Count + 1;
                // Caps the table at 64 keys by evicting the entry with the oldest first-seen time,
                // but only when a new key would be added.
                if (!_batchRecoveryFailures.ContainsKey(key) && _batchRecoveryFailures.Count >= 64)
                    _batchRecoveryFailures.Remove(_batchRecoveryFailures.MinBy(item => item.Value.FirstSeen).Key);
                // The first-seen time moves forward only when the count restarts, so the
                // five-minute window is measured from the first failure in the run.
                _batchRecoveryFailures[key] = (count == 1 ? now : earlier.FirstSeen, count);
            }
            // The first failure carries the full exception, so a genuine fault is never absorbed; the same
            // fault repeating every poll is kept to the first failure, each power-of-two repeat, and each new fault in full.
            // The throttle resets after five minutes so a long session keeps reporting a recurring fault.
            if (count == 1) DiagLog.Fail("BATCH-SEND", "recovery-pass", "batch-send-recovery-pass-failed", ex);
            else if ((count & (count - 1)) == 0) DiagLog.Warn("BATCH-SEND",
                $"recovery-pass-failed-again type={ex.GetType().Name} count={count}");
        }
        /// <summary>
        /// Stops the recovery timer and then disposes the batch-send runtime. Either may be null if
        /// batch send was never set up.
        /// </summary>
        private void DisposeBatchSend()
        {
            _batchSendRecoveryTimer?.Stop();
            _desktopBatchSend?.Dispose();
        }

        /// <summary>
        /// Returns the validated files, or null when nothing was picked, the picker was cancelled,
        /// validation threw, or the transfer context changed during any await.
        /// </summary>
        private async Task<IReadOnlyList<SendFileDraftItem>?> PickCollectionForManualSendAsync()
        {
            var context = CaptureTransferContext();
            try
            {
                IReadOnlyList<(string Path, string DisplayName)> selected;
                // A queued preset list replaces the system picker, and each file's display name is
                // the file-name part of its path.
                if (QaPickerBridge.TryDequeueFiles(out var preset))
                {
                    selected = preset.Select(path => (path, Path.GetFileName(path))).ToArray();
                }
                else
                {
                    var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = Loc.T("Main_Picker_SelectFileToSend"),
                        AllowMultiple = true
                    });
                    // Checked right after the dialog closes, because the user may have switched
                    // account or relay while it was open.
                    if (picked.Count == 0 || !IsCurrentTransferContext(context)) return null;
                    // TryGetLocalPath can return null for items with no local path. The validator
                    // receives that value as it is.
                    selected = picked.Select(file => (file.TryGetLocalPath(), file.Name)).ToArray();
                }
                var validated = await new DesktopFileSelectionValidator().ValidateAsync(
                    selected, GetManualPickedFileMaxUploadBytes(), CaptureFolderE2eLifecycleToken());
                // Validation is also awaited, so the context is checked once more before the
                // result is returned.
                return IsCurrentTransferContext(context) ? validated : null;
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception ex)
            {
                DiagLog.Fail("SEND", "file-picker", ex.GetType().Name, ex);
                // The failure is always logged, but the toast appears only while the same transfer
                // context is still current.
                if (IsCurrentTransferContext(context)) ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchSelectionFailed"));
                return null;
            }
        }

        // Marginal status only: a select or clear must not keep an earlier composer result.
        internal void ResetSendStatusText(string text) => SendStatusText.Text = text;

        /// <summary>
        /// One refusal code also marks that this device's key needs approval, before the failure is
        /// passed to the send view.
        /// </summary>
        private void ReleaseBatchPreparationFailureNoting(
            string operationId,
            string message,
            bool checkSources,
            string? refusalCode)
        {
            if (refusalCode == "manual_e2e_account_key_approval_required")
                NoteOwnDeviceKeyApprovalRequired(true);
            _manualSendView.ReleaseBatchPreparationFailure(operationId, message, checkSources, refusalCode);
        }

        /// <summary>
        /// Delegates to the shared collection runner and supplies CreateBatchSendRuntimeAsync as
        /// the runtime factory.
        /// </summary>
        private Task SendDesktopCollectionWithFallbackAsync(
            IReadOnlyList<SendFileDraftItem> files,
            ManualSendTarget target,
            string? note)
            => RunDesktopCollectionWithFallbackAsync(files, target, note, CreateBatchSendRuntimeAsync);

        /// <summary>
        /// On account change, abandons any prepared local send without awaiting it. It then clears
        /// both the retry and receipt references and withdraws the view's retry option.
        /// </summary>
        private void ReleaseSingleCollectionForAccountChange()
        {
            if (_pendingSingleCollection is { } released)
                _ = AbandonLocalSendAsync((released.Collection, ExportRootFor("files")));
            _pendingSingleCollection = null;
            _singleCollectionReceipt = null;
            _manualSendView?.ReleaseSingleCollectionRetry();
        }

        /// <summary>
        /// Returns false only when there is nothing to retry. A retry abandoned because the
        /// context, account generation or draft revision changed still returns true after clearing
        /// the pending state.
        /// </summary>
        private async Task<bool> RetrySingleCollectionAsync()
        {
            var pending = _pendingSingleCollection;
            if (pending == null) return false;
            if (!IsCurrentTransferContext(pending.Context) ||
                !_accountGeneration.IsCurrent(pending.Generation) ||
                _manualSendView.DraftRevision != pending.DraftRevision)
            {
                _pendingSingleCollection = null;
                DiagLog.Step("SEND", "collection Retry abandoned — account, relay or draft changed");
                _manualSendView.AbandonSingleCollectionRetry(Loc.T("Send_BatchPreparationFailed"));
                return true;
            }
            using var cancellation = new CancellationTokenSource();
            // Publishing the token source lets other code cancel the run, and it lets
            // RepaintSingleCollectionStatus treat this plan as in progress.
            _singleCollectionCancellation = cancellation;
            try { await ContinueSingleCollectionAsync(pending, cancellation); }
            finally { if (_singleCollectionCancellation == cancellation) _singleCollectionCancellation = null; }
            return true;
        }

        /// <summary>
        /// Stores the failure on a new copy of the pending record and keeps that copy both for
        /// retry and for receipt-driven repaint. It records the view's status revision so later
        /// repaints know the failure text is still the view's. Logging splits into cancellation,
        /// admission refusal, and other failures keyed by whether the note was sendable.
        /// </summary>
        private void SingleCollectionFailed(
            PendingSingleCollection pending,
            bool canRetry,
            bool cancelled = false,
            bool useOutcome = false,
            TransferAdmissionFailure? admissionCause = null,
            Exception? cause = null)
        {
            pending = pending with
            {
                Failure = new SingleCollectionFailure(canRetry, cancelled, useOutcome, cause)
            };
            _pendingSingleCollection = pending;
            _singleCollectionReceipt = pending;
            _manualSendView.SetSingleCollectionFailed(
                SingleCollectionFailureText(pending),
                canRetry);
            _singleCollectionStatusRevision = _manualSendView.StatusRevision;
            if (cancelled) DiagLog.Step("SEND", "individual-collection-send-cancelled");
            else if (admissionCause is not null ||
                     useOutcome && (pending.Plan.LastOutcome?.AdmissionFailure is not null ||
                                    pending.Plan.LastOutcome?.RefusedLocally == true))
            {
                DiagLog.Warn("SEND", "individual-collection-admission-failed");
            }
            else
            {
                // Keyed by the metadata class only — the offending text never reaches a log.
                var reasonCode = _manualSendView.CanSendFileNote(pending.Plan.NoteText)
                    ? "individual-collection-send-failed"
                    : "individual-collection-note-unsupported";
                DiagLog.Notice("SEND", reasonCode, reasonCode);
                if (cause != null)
                    DiagLog.Fail("SEND", "individual-collection", "exception", cause);
            }
        }

        /// <summary>
        /// Picks the reason in this order: cancelled; otherwise, from the last outcome, an expired
        /// session, a classified sender refusal, an end-to-end refusal, an upload limit, or the
        /// generic text; otherwise the exception's text. An unsendable note overrides any of these.
        /// </summary>
        private string SingleCollectionFailureText(PendingSingleCollection pending)
        {
            var failure = pending.Failure;
            var message = failure.Cancelled
                ? Loc.T("Main_UploadCancelled")
                : Loc.T("Send_TransferFailed");
            if (failure.UseOutcome && !failure.Cancelled &&
                pending.Plan.LastOutcome is { } outcome)
            {
                message = outcome.NoSession
                    ? Loc.T("Main_SessionExpiredCreateLink")
                    : ManualSendSenderRefusal.TryClassify(outcome.Status, outcome.ErrorBody)?.Message
                      ?? ManualTransferE2eRefusal.Describe(
                          ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody),
                          ManualTransferE2eRefusal.TryExtractAccountScope(outcome.ErrorBody))
                      ?? DescribeUploadLimitRefusal(outcome.ErrorBody,
                          pending.Plan.CurrentFileName ?? "")
                      ?? Loc.T("Send_TransferFailed");
            }
            else if (failure.Cause is { } exception && !failure.Cancelled)
                message = SendFailureText.For(exception, pending.Plan.CurrentFileName ?? "");
            if (!_manualSendView.CanSendFileNote(pending.Plan.NoteText))
                message = Loc.T("Send_CommentUnsupportedByRelay");
            // The named-file reason is one sentence; a second copy of the file name
            // after it reads as a duplicate. Bare reasons are still located by name.
            var fileName = pending.Plan.CurrentFileName;
            // Example: for file "a.txt", a reason that already contains "a.txt" is shown as it is,
            // while a bare generic reason becomes "a.txt: " followed by that reason.
            return SingleCollectionText(pending.Plan) + "\n" +
                   (fileName is { Length: > 0 } && message.Contains(fileName, StringComparison.Ordinal)
                       ? message
                       : $"{pending.Plan.CurrentFileName}: {message}");
        }

        /// <summary>
        /// The first line always shows sent and delivered counts out of the total. One extra detail
        /// follows: the file being sent, the undelivered file, or a waiting-for-device note.
        /// Example: 3 files with 3 sent and 2 delivered gives both counts plus the waiting note,
        /// because 2 &lt; 3.
        /// </summary>
        private static string SingleCollectionText(
            SingleTransferCollection plan,
            bool sending = false)
        {
            var lines = Loc.TF("Send_CollectionSentCount", plan.SentCount, plan.Count) + " · " +
                        Loc.TF("Send_BatchDeliveredCount", plan.DeliveredCount, plan.Count);
            if (sending && plan.CurrentFileName is { } current)
                return lines + "\n" + Loc.TF("Main_SendingFile", current);
            if (plan.UndeliveredFile is { } failed)
                return lines + "\n" + failed + ": " + Loc.T("Send_TransferFailed");
            return plan.DeliveredCount >= plan.SentCount
                ? lines
                : lines + " · " + Loc.T("Send_BatchWaitingDevice");
        }

        /// <summary>
        /// Ignores receipts from another scope, transfer context or account generation, so a late
        /// poll for an older collection cannot change the current counts.
        /// </summary>
        private void ApplySingleCollectionReceipts(string scope, string json)
        {
            var pending = _singleCollectionReceipt;
            if (pending == null ||
                pending.ReceiptScope != scope ||
                !IsCurrentTransferContext(pending.Context) ||
                !_accountGeneration.IsCurrent(pending.Generation)) return;
            pending.Plan.ApplyReceipts(json);
            RepaintSingleCollectionStatus(pending);
        }

        /// <summary>
        /// Recomposes the status text, for example after a language change, using the same guards
        /// as a receipt update.
        /// </summary>
        private void RelocalizeSingleCollectionStatus()
        {
            if (_singleCollectionReceipt is { } pending) RepaintSingleCollectionStatus(pending);
        }

        /// <summary>
        /// Skips the repaint if the view's status revision has moved since this collection last
        /// wrote. That means other code now owns the status line.
        /// </summary>
        private void RepaintSingleCollectionStatus(PendingSingleCollection pending)
        {
            if (!IsCurrentTransferContext(pending.Context) ||
                !_accountGeneration.IsCurrent(pending.Generation) ||
                _singleCollectionStatusRevision != _manualSendView.StatusRevision) return;
            if (pending.Failure is not null)
            {
                // A failure banner the user has already dismissed must not snap back
                // when the text is recomposed; the view says whether it still holds it.
                if (!_manualSendView.RetainsSingleCollectionFailure) return;
                _manualSendView.SetSendStatusFailure(
                    SingleCollectionFailureText(pending),
                    pending.Failure.CanRetry);
            }
            else if (_singleCollectionCancellation != null &&
                     ReferenceEquals(_pendingSingleCollection?.Plan, pending.Plan))
                _manualSendView.SetSendInProgress(SingleCollectionText(pending.Plan, true), false);
            else if (pending.Plan.Complete)
            {
                var text = SingleCollectionText(pending.Plan);
                if (pending.Plan.UndeliveredFile != null)
                    _manualSendView.SetSendStatusFailure(text, false);
                else if (!_manualSendView.SetSendStatusMessage(text)) return;
            }
            else return;
            // Recording the revision after writing lets the next receipt or relocalize repaint
            // pass the ownership check.
            _singleCollectionStatusRevision = _manualSendView.StatusRevision;
        }

        private async Task RefreshSingleCollectionReceiptsAsync()
        {
            var pending = _singleCollectionReceipt;
            if (pending == null || !IsCurrentTransferContext(pending.Context) || !_accountGeneration.IsCurrent(pending.Generation)) return;
            // Only receipt ids that are still outstanding are sent, joined with commas into one
            // request. With none left, no request is made.
            var ids = pending.Plan.PendingReceiptIds;
            if (ids.Count == 0) return;
            // Only one poll runs at a time. A call that finds the flag already set returns at once
            // instead of waiting.
            if (Interlocked.CompareExchange(ref _singleCollectionReceiptPolling, 1, 0) != 0) return;
            try
            {
                var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(pending.ServerUrl);
                var bearers = CreateManualTransferBearerProviders(apiBase, default, true);
                var result = await ManualTransferReceiver.FetchSentAsync(
                    apiBase, pending.Context.DeviceId, string.Join(',', ids),
                    bearers.GetAccessTokenAsync, token => bearers.CreateHttpClient(token, RelayRequestTimeout),
                    refreshAccessTokenAsync: bearers.RefreshAccessTokenAsync);
                // The await may outlast a newer failure record or a context switch. In that case
                // the response is discarded.
                if (_singleCollectionReceipt != pending || !IsCurrentTransferContext(pending.Context)) return;
                if (!result.Ok)
                {
                    NoteOutstandingReceiptPollFailed("collection-receipt");
                    return;
                }
                ApplySingleCollectionReceipts(
                    pending.ReceiptScope, result.Json);
            }
            catch (Exception ex) { NoteOutstandingReceiptPollFailed("collection-" + ex.GetType().Name); return; }
            finally { Volatile.Write(ref _singleCollectionReceiptPolling, 0); }
        }

        /// <summary>
        /// Recounts on a folder's first report or when the count changed. A previous value of null
        /// against 0 counts as changed.
        /// </summary>
        internal static bool ShouldRecountOnStatus(bool firstFolderReport, int? previousConflicts, int conflicts)
            => firstFolderReport || previousConflicts != conflicts;
        internal static bool ShouldRecountOnAttention(int trackerConflicts, int displayedConflicts)
            => trackerConflicts != displayedConflicts;
        internal static void PublishConflictInventory(SyncTelemetryTracker telemetry, int count)
            => telemetry.SyncConflictCount(count);
        /// <summary>
        /// Marks a refresh as wanted and starts the loop only if none is running. Requests made
        /// during a scan are picked up by the running loop.
        /// </summary>
        private void RequestConflictCountRefresh()
        {
            _conflictCountRefreshRequested = true;
            if (!_conflictCountRefreshRunning && !_isClosing) _ = RefreshConflictCountAsync();
        }
        private async Task RefreshConflictCountAsync()
        {
            _conflictCountRefreshRunning = true;
            try
            {
                // Several requests made during one scan collapse into a single extra pass, because
                // the flag is cleared before each scan.
                while (_conflictCountRefreshRequested && !_isClosing)
                {
                    _conflictCountRefreshRequested = false;
                    // `_folders` is a live collection mutated by overlay add/remove and setup apply
                    // on the UI thread; the background scan must walk a stable snapshot.
                    var generation = _accountGeneration.Capture();
                    var folders = _folders.Select(f => (f.DisplayName, f.LocalPath)).ToArray();
                    // The guard is a predicate over folder roots. Folders that fail it now are
                    // left out of the count.
                    var currentRoot = CaptureConflictRootGuard(folders);
                    var eligible = folders.Where(f => currentRoot(f.LocalPath)).ToArray();
                    // Counting walks the file system, so it runs off the UI thread.
                    var total = await Task.Run(() => eligible.Sum(f => ConflictReview.Count(f.LocalPath)));
                    // The total is published only if the window is open, the account is unchanged,
                    // and every counted root still passes the guard. Otherwise the stale total is
                    // dropped.
                    if (!_isClosing && _accountGeneration.IsCurrent(generation) &&
                        !eligible.Any(f => !currentRoot(f.LocalPath)))
                    {
                        _conflictFileCount = total;
                        RenderSyncCounters();
                        PublishConflictInventory(_telemetry, total);
                    }
                }
            }
            catch (Exception ex) { Core.Diagnostics.Telemetry.CaptureError("Conflict-copy inventory refresh failed", ex); }
            finally { _conflictCountRefreshRunning = false; }
        }

        private void InitializeContactBatchReceive()
        {
            _transfersView.ContactBatchAcceptRequested += async (_, row) => await ContactBatchDecisionAsync(row, true);
            _transfersView.ContactBatchDeclineRequested += async (_, row) => await ContactBatchDecisionAsync(row, false);
            // Outgoing rows open a file-key review for the contact. Incoming rows need a current
            // context, a live offer with the same batch id, and the polling service; otherwise
            // nothing happens.
            _transfersView.BatchSecurityReviewRequested += async (_, row) =>
            {
                if (row.Direction == TransferRowDirection.OutgoingSend &&
                    row.BatchSecurityReviewUserId is { } user)
                {
                    await RefreshContactClipboardSecurityAsync(
                        user, true, ContactSecurityReviewOrigin.FileKeyChange, false);
                    return;
                }
                if (row.BatchSecurityReviewUserId is not { } ownerUserId ||
                    _contactBatchIncomingContext is not { } context ||
                    !IsCurrentTransferContext(context) ||
                    !_contactBatchIncoming.Any(offer => offer.Summary.BatchId == row.BatchRemoteId) ||
                    _contactBatchReceive is not { } polling) return;
                // Linked to the folder lifecycle token, and disposed when the handler ends.
                using var lifecycle = CancellationTokenSource.CreateLinkedTokenSource(
                    CaptureFolderE2eLifecycleToken());
                await polling.ReviewAsync(context, () => IsCurrentTransferContext(context),
                    () => RefreshContactClipboardSecurityAsync(
                        ownerUserId, true, ContactSecurityReviewOrigin.OfferKeyChange, false),
                    () =>
                    {
                        if (IsCurrentTransferContext(context)) ShowToast(Loc.T("Batch_Title"), Loc.T("Batch_RetryPending"));
                    }, lifecycle.Token);
            };
            // The polling service reports offer lists and finished records through callbacks. Both
            // callbacks move to the UI thread before they touch window state.
            _contactBatchReceive = new ContactBatchPollingService(
                CaptureContactBatchSessionAsync,
                async (context, incoming) =>
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!IsCurrentTransferContext(context)) return;
                        // A different context clears every remembered decision. The same context
                        // keeps only decisions for batch ids still offered.
                        if ((_contactBatchIncomingContext is not { } earlier ||
                             !earlier.Matches(context)))
                            _contactBatchDecided.Clear();
                        else _contactBatchDecided.RemoveWhere(
                            id => incoming.All(offer => offer.Summary.BatchId != id));
                        _contactBatchIncoming = incoming;
                        _contactBatchIncomingContext = context;
                        PublishTransferProjection(context);
                    });
                },
                async (TransferOperationContext context, ReceivedContactBatchRecord record) =>
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    { if (IsCurrentTransferContext(context)) PublishTransferProjection(context); });
                    await PublishBatchNotificationAsync(context, "contact-v1", record.Manifest.BatchId,
                        record.Outcome, record.SenderLabel,
                        record.Manifest.Selection.ItemCount, record.LocalVerifiedCount);
                },
                enabled: true)
            { ManualPollEpisodeOpen = (context, fingerprint) => _manualPollEpisodes.IsOpen(context, fingerprint) };
        }

        private void DisposeContactBatchReceive() => _contactBatchReceive?.Dispose();

        /// <summary>Whether a durable batch mutation may still be published for the given
        /// transfer context.</summary>
        private bool ContactBatchContextCurrent(TransferOperationContext context)
            => !_isClosing &&
               !Volatile.Read(ref _accountTeardownInProgress) &&
               _accountGeneration.IsCurrent(context.AccountGeneration) &&
               _deviceId == context.DeviceId &&
               _settingsService.Raw?.SignedOutDeliberately != true &&
               _settingsService.Raw?.UserId?.Trim() == context.OwnerAccountId &&
               _auth.ReadAccountSession() is { } session &&
               session.OwnerUserId == context.OwnerAccountId &&
               session.DeviceId == context.DeviceId &&
               _auth.SessionAllowsRelay(session, context.RelayBaseUrl) &&
               string.Equals(RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')),
                   context.RelayBaseUrl, StringComparison.OrdinalIgnoreCase);
    }
}
