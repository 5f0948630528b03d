using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends one file to a device or contact and reports how the attempt ended. NotStarted means no
    /// upload request began, Settled means this call finished handling the result, and Unconfirmed
    /// means the result arrived after the account changed and was dropped.
    /// </summary>
    private async Task<ShellActions.ManualSendEnd> SendFilePathAsync(string filePath, string fileName, ViewModels.ManualSendTarget target,
        string clientTransferId, string? noteText = null)
    {
        // Reset before any await can see it: a drop during the composing round
        // must reach the collection branch, never a stale single-file request.
        _pendingSingleCollection = null;
        ConfigureFileSendCoordinator();
        var url = (ServerUrlTextBox.Text ?? "").Trim().TrimEnd('/');
        // operationStarted and uploadAttempt are set only by the request callback, so they stay
        // false and 0 when the coordinator refuses before building a request.
        var operationStarted = false;
        long uploadAttempt = 0;
        // These snapshots let every exit detect whether the draft or the account changed while the
        // send was awaited.
        long sendDraftRevision = _manualSendView.DraftRevision;
        var accountGeneration = _accountGeneration.Capture();
        try
        {
            var outcome = await _fileSendCoordinator.SendAsync(
                url, filePath, fileName, target, clientTransferId,
                request =>
                {
                    operationStarted = true;
                    uploadAttempt = request.AttemptId;
                    BeginManualUploadProgress(request.AttemptId, uploadAttempt, fileName, url, target);
                },
                noteText,
                ManualUploadProgress(() => uploadAttempt, accountGeneration, fileName));
            // Progress is also ended in finally. This early call clears the bar before any result
            // UI is shown.
            EndManualUploadProgress(uploadAttempt);
            // A stale result (window closing, lifecycle ended, or draft edited since the send
            // began) touches no UI. It still reports Settled if an upload had begun.
            if (_isClosing || outcome.FailureKind == FileSendFailureKind.LifecycleEnded ||
                _manualSendView.DraftRevision != sendDraftRevision)
                return operationStarted ? ShellActions.ManualSendEnd.Settled : ShellActions.ManualSendEnd.NotStarted;
            // A completion from a signed-out account must not drive this
            // account's UI: the error toast, navigation and send panel below
            // would otherwise act on a session that is already gone, and the
            // transfer itself is not represented by the now-empty lists.
            if (!_accountGeneration.IsCurrent(accountGeneration))
            {
                DiagLog.Warn("SEND", $"discarded a manual-transfer result that landed after the account changed file={fileName}");
                return ShellActions.ManualSendEnd.Unconfirmed;
            }
            if (outcome.FailureKind == FileSendFailureKind.InvalidTarget)
            {
                var invalid = target.Kind == ViewModels.ManualSendTargetKind.Contact
                    ? Loc.T("Send_UnknownContactTarget")
                    : "Choose one of your own devices before sending.";
                DiagLog.Warn("SEND", $"refused unknown manual-transfer target kind={target.Kind} id={target.Id}");
                SendStatusText.Text = invalid;
                _manualSendView.SetSendFailed(invalid, false);
                return ShellActions.ManualSendEnd.Settled;
            }
            // Another send already holds the operation, so this call leaves the panel as it is.
            if (outcome.FailureKind == FileSendFailureKind.AlreadyRunning) return ShellActions.ManualSendEnd.NotStarted;
            if (outcome.FailureKind == FileSendFailureKind.InvalidRequest)
            {
                SendStatusText.Text = Loc.T("Main_ServerUrlInvalid");
                _manualSendView.SetSendFailed(Loc.T("Main_ServerUrlInvalid"), true);
                return ShellActions.ManualSendEnd.Settled;
            }
            var selectedTarget = outcome.Request.Target;
            var receiverId = selectedTarget.ReceiverDeviceId;
            // The data phase has returned in every branch below; returning the
            // bar to definite progress lets delivery polling reuse it safely.
            SendProgressBar.IsIndeterminate = false;
            if (outcome.FailureKind == FileSendFailureKind.Cancelled)
            {
                SendStatusText.Text = Loc.T("Main_UploadCancelled");
                _manualSendView.SetSendCancelled(Loc.T("Main_UploadCancelled"));
                DiagLog.Warn("SEND", $"manual transfer cancelled file={fileName} targetKind={target.Kind}");
                return ShellActions.ManualSendEnd.Settled;
            }
            if (outcome.Ok)
            {
                _manualSendOperation = ManualSendOperation.None;
                // Count this transfer's destination as recent before anything below can refresh
                // the peer lists: the refresh sorts by these counts, so the device the user just
                // used must rank at the top of its section even while it is still offline.
                NoteShellRecent(target);
                // Resolve the peer BEFORE the awaited transfer refresh below: a contact has no
                // such peer, and confirmation may rely on presence truth only.
                var peer = target.IsContact ? null : FindManualTransferTarget(receiverId);
                // A delivery confirmation says what is known now — from the server offer state
                // first, presence second. RefreshTransfersAsync may clear a confirmation first
                // seen under THIS send, so it must not decide the message either.
                var deliveryMessage = target.IsContact
                    ? Services.ManualSendDeliveryMessage.OfferedToContact(fileName, target.DisplayName)
                    : Services.ManualSendDeliveryMessage.Waiting(fileName,
                        peer?.DeviceName, peer?.IsOnline ?? true,
                        peer?.StatusText, peer?.StatusLabel,
                        peer?.KeyStoreBlocked ?? false);
                DiagLog.Ok("SEND", target.IsContact
                    ? $"offered file={fileName} to a contact"
                    : $"sent file={fileName} receiver={receiverId} " +
                      $"receiverOnline={peer?.IsOnline.ToString() ?? "unknown"} " +
                      $"receiverPresence={(peer is null ? "UNKNOWN" : peer.StatusLabel)}");
                SendStatusText.Text = deliveryMessage;
                SendProgressBar.Value = 100;
                _manualSendView.SetSendWaiting(deliveryMessage);
                ShowToast(Loc.T("Main_ToastTitle_Send"), deliveryMessage);
                // The previous pending receipt is handed to the outstanding tracker before the
                // fields below are overwritten. Reordering these steps would lose that earlier
                // receipt.
                _outstandingDeliveryReceipts.Track(
                    _pendingDeliveryReceiptScope ?? string.Empty,
                    _pendingDeliveryReceiptId);
                _pendingDeliveryReceiptId = ManualTransferDeliveryReceipt.TryGetTransferId(outcome.SuccessJson);
                // When the server reply has no transfer id, every pending-receipt field is cleared
                // together, so no field keeps a value from an earlier send.
                _pendingDeliveryReceiptScope = _pendingDeliveryReceiptId is null ? null : DeliveryReceiptScope();
                _pendingDeliveryReceiptFileName = _pendingDeliveryReceiptId is null ? null : fileName;
                _pendingDeliveryReceiptReceiverId = _pendingDeliveryReceiptId is null ? null : receiverId;
                _pendingDeliveryReceiptTarget = _pendingDeliveryReceiptId is null
                    ? ViewModels.ManualSendTarget.None : target;
                // A fresh send keeps its result on the panel; a revision or selection
                // change releases it.
                _sendPanelTransferId = _pendingDeliveryReceiptId;
                // Snapshotting the status revision lets a later revision change release the panel,
                // as described above.
                _sendPanelRevision = _manualSendView.StatusRevision;
                // A confirmed contact delivery proves the routing card resolved, however stale
                // the local cache remains: clear that portal's card directly, without waiting
                // for the next card sync to rediscover what this send already established.
                if (target.Kind == ViewModels.ManualSendTargetKind.Contact)
                    _manualSendView.SetContactUnreachable(target.Id, false);
                SentFileLocalStore.Record(_pendingDeliveryReceiptId, filePath);
                // This is not awaited, so receipt polling and the transfer refresh below run at
                // the same time.
                RefreshPendingDeliveryReceiptAsync();
                await RefreshTransfersAsync();
            }
            else if (outcome.NoSession)
            {
                // Extremely common on a restored-but-not-restarted session; never
                // let offline noise read as the cause.
                DiagLog.Warn("SEND", "no usable account session — prompting sign-in instead of POST");
                SendStatusText.Text = Loc.T("Main_SessionExpiredCreateLink");
                _manualSendView.SetSendFailed(Loc.T("Main_SessionExpiredCreateLink"), true);
                SetSessionExpiredBannerVisible(true);
            }
            else
            {
                var e2eCode = ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody);
                var e2eAccountScope = ManualTransferE2eRefusal.TryExtractAccountScope(outcome.ErrorBody);
                // Classification is split from wording by design: the stable
                // enum drives retry state, contact unreachability and
                // privacy-safe fingerprinting below.
                var senderRefusal = ManualSendSenderRefusal.TryClassify(outcome.Status, outcome.ErrorBody);
                // The first matching source wins: classified sender refusal, then upload-limit
                // wording, then end-to-end refusal wording, then a generic message built from the
                // body and status.
                var detail = senderRefusal?.Message
                    ?? DescribeUploadLimitRefusal(outcome.ErrorBody, fileName)
                    ?? ManualTransferE2eRefusal.Describe(e2eCode, e2eAccountScope)
                    ?? ExtractFriendlyErrorMessage(outcome.ErrorBody, outcome.Status);
                // Admission failures and local refusals are logged as warnings only. Only failures
                // the server answered are logged as failures.
                if (outcome.AdmissionFailure is { } admission)
                    DiagLog.Warn("SEND", $"admission-failed cause={admission}");
                else if (outcome.RefusedLocally)
                    DiagLog.Warn("SEND", "refused before upload: daily allowance, nothing uploaded");
                else
                    DiagLog.Fail("SEND", "POST manual-transfer",
                        $"http={(int)outcome.Status} {outcome.Status} " +
                        $"code={ManualTransferE2eRefusal.LogCode(e2eCode)} " +
                        $"origin={(e2eAccountScope is { } own ? (own ? "own-device" : "recipient-device") : "unspecified")}" +
                        (senderRefusal is null ? "" : $" refusal={senderRefusal.Reason}"));
                // This code alone raises the own-device key approval prompt.
                if (e2eCode == "manual_e2e_account_key_approval_required")
                    NoteOwnDeviceKeyApprovalRequired(true);
                SendStatusText.Text = Loc.TF("Main_FailedDetail", detail);
                // An admission failure always stays retryable. Otherwise retry is offered unless
                // the sender refusal says CanRetry is false, or, with no classification, the
                // status and code form a permanent refusal.
                _manualSendView.SetSendFailed(
                    Loc.TF("Main_FailedDetail", detail),
                    !(outcome.AdmissionFailure is null && (senderRefusal is { CanRetry: false }
                        || (senderRefusal is null && ManualTransferE2eRefusal.IsPermanentSendRefusal(outcome.Status, e2eCode)))));
                _manualSendView.OfferKeyRecovery(e2eCode, e2eAccountScope);
                if (target.Kind == ViewModels.ManualSendTargetKind.Contact &&
                    ManualTransferE2eRefusal.IsContactKeyChanged(e2eCode))
                    _manualSendView.OfferSecurityReview(target.Id);
                // A local admission failure says nothing about the contact, so it never marks the
                // contact unreachable.
                if (outcome.AdmissionFailure is null &&
                    target.Kind == ViewModels.ManualSendTargetKind.Contact &&
                    ManualSendSenderRefusal.MarksContactUnreachable(outcome.Status, e2eCode, senderRefusal))
                    _manualSendView.SetContactUnreachable(target.Id, true);
                var e2eFingerprint = ManualTransferE2eRefusal.FingerprintCode(e2eCode);
                // Telemetry is recorded only for failures the server returned. Local refusals and
                // admission failures appear only in the log above.
                if (!outcome.RefusedLocally && outcome.AdmissionFailure is null)
                {
                    if (senderRefusal is not null)
                        Telemetry.CaptureNotice(
                            "Manual transfer send refused for the sender's own state: HTTP " +
                            $"{(int)outcome.Status} refusal={senderRefusal.Reason}",
                            SendRoute, senderRefusal.Fingerprint);
                    else
                        Telemetry.CaptureNotice(
                            $"Manual transfer send failed: HTTP {(int)outcome.Status} " +
                            $"code={ManualTransferE2eRefusal.LogCode(e2eCode)}",
                            SendRoute,
                            e2eCode is null
                                ? $"manual-transfer-send-failed-{(int)outcome.Status}"
                                : $"manual-transfer-send-failed-{(int)outcome.Status}-{e2eFingerprint}");
                }
            }
            return ShellActions.ManualSendEnd.Settled;
        }
        catch (Exception ex)
        {
            // The same staleness rules as the normal path apply, so an exception from a superseded
            // send shows nothing.
            if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration) ||
                _manualSendView.DraftRevision != sendDraftRevision)
                return operationStarted ? ShellActions.ManualSendEnd.Settled : ShellActions.ManualSendEnd.NotStarted;
            SendProgressBar.IsIndeterminate = false;
            // The captured bytes went away after selection (a cloud provider
            // removing an evicted placeholder, or the file deleted outside
            // the app). Over a revision- and source-bound seam the attempt is
            // refused before anything is uploaded and the panel re-chooses
            // only if that same source is still its selection; the source
            // never reaches this message or the diagnostics below.
            if (ex is FileNotFoundException or DirectoryNotFoundException
                && _manualSendView.RecheckSelectedSources(sendDraftRevision))
                return ShellActions.ManualSendEnd.Settled;
            // An admission failure raised as an exception is an expected local refusal, so it is
            // logged as a warning rather than a failure.
            var localAdmission = TransferSendAdmission.FailureOf(ex);
            if (localAdmission is { } localFailure)
                DiagLog.Warn("SEND", $"admission-failed cause={localFailure}");
            else
                DiagLog.Fail("SEND", "POST manual-transfer", "exception", ex);
            SendStatusText.Text = SendFailureText.For(ex, fileName);
            // Whether retry is offered depends on the exception type, through SendFailureText.
            _manualSendView.SetSendFailed(SendStatusText.Text, SendFailureText.IsRetryable(ex));
            return ShellActions.ManualSendEnd.Settled;
        }
        finally
        {
            // This runs on every exit, including early returns and exceptions, so the progress for
            // this attempt is always ended.
            EndManualUploadProgress(uploadAttempt);
            // The button is re-enabled only when this call actually started an upload, so a
            // NotStarted call does not unlock a send another operation owns.
            if (operationStarted && !_isClosing && _accountGeneration.IsCurrent(accountGeneration))
                SendFileButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Revokes the share link shown when the user asked. Every await is followed by a check that
    /// the window is still open and the transfer context is unchanged.
    /// </summary>
    private async void RevokeShareLinkAsync()
    {
        // This returns without action when no link is shown or a revoke is already in flight,
        // because the button stays disabled during a revoke.
        if (string.IsNullOrWhiteSpace(_shareLinkId) || !ShareLinkRevokeButton.IsEnabled) return;
        // Bind to the exact link presented and its transfer scope. Equal IDs
        // in another account or env slot are deliberately not equivalent.
        var linkId = _shareLinkId;
        var context = CaptureTransferContext();
        var server = (ServerUrlTextBox.Text ?? "").Trim().TrimEnd('/');
        // The confirmation dialog can stay open for a long time, so the context is checked again
        // before anything is disabled.
        if (!await ConfirmShareLinkRevokeAsync()) return;
        if (_isClosing || !IsCurrentTransferContext(context)) return;
        // The button is disabled only after confirmation, so cancelling the dialog leaves it
        // usable.
        ShareLinkRevokeButton.IsEnabled = false;
        try
        {
            var api = RelayEndpointResolver.ResolveApiBaseUrl(server);
            var bearer = await ResolveAccountBearerAsync(api);
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            var outcome = await _shareLinkCoordinator.RevokeAsync(server, linkId, bearer);
            // When the lifecycle has ended, the result is dropped with no message.
            if (_isClosing || !IsCurrentTransferContext(context) || outcome.LifecycleEnded) return;
            if (!outcome.Ok)
            {
                var message = outcome.NoSession ? Loc.T("Main_SignInToRevoke")
                    : Loc.TF("Main_RevokeFailedHttp", (int)outcome.Status);
                // The panel is updated only if it still shows the same link, compared
                // case-insensitively. Otherwise the user sees a toast, so a result is never
                // attached to a different link.
                if (string.Equals(_shareLinkId, linkId, StringComparison.OrdinalIgnoreCase))
                {
                    ShareLinkRevokeButton.IsEnabled = true;
                    if (outcome.NoSession) PromptSignInForShareLink(message);
                    else { ShareLinkStatusText.Text = message; ShareLinkStatusText.IsVisible = true; }
                }
                else ShowToast(Loc.T("Main_ToastTitle_Link"), message);
                return;
            }
            // The server has accepted revocation, so diagnostics must not
            // wait on the follow-up refresh.
            ApplyConfirmedShareLinkRevocation(linkId);
            AppendUserLog($"[sharelink] revoked id={linkId}");
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            // The exception is logged before the staleness check, so even a superseded revoke
            // leaves a diagnostic.
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            var message = Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex));
            if (string.Equals(_shareLinkId, linkId, StringComparison.OrdinalIgnoreCase))
            {
                ShareLinkRevokeButton.IsEnabled = true;
                ShareLinkStatusText.Text = message;
                ShareLinkStatusText.IsVisible = true;
            }
            else ShowToast(Loc.T("Main_ToastTitle_Link"), message);
        }
    }
}
