using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Net.Http.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Localization;
using VellaTor.Core.Quota;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using System.Net;
using System.Security.Cryptography;
using VellaTor.Launcher.Cross.ViewModels;
using Window = Avalonia.Controls.Window;
using Line = Avalonia.Controls.Shapes.Line;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async Task CaptureSendClipboardSnapshotAsync()
    {
        // A negative revision means the view refused to start a capture, so nothing is begun and
        // no generation is consumed.
        var draftRevision = _manualSendView.BeginClipboardCapture();
        if (draftRevision < 0) return;

        // Begins a new generation and cancels any targeted send in flight, so a snapshot taken now
        // cannot race an older publish.
        var generation = BeginTargetedClipboardOperation();
        var diagnostics = new ManualCaptureDiagnostics();
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            diagnostics.CompleteUnavailable();
            DiagLog.Write("[SEND] " + diagnostics.Format());
            // The failure is shown only if this capture is still the current one. A stale capture
            // must not overwrite a newer draft.
            if (IsCurrentTargetedClipboardOperation(generation) &&
                !_isClosing && _manualSendView.IsCurrentClipboardCapture(draftRevision))
            {
                _manualSendView.SetClipboardSnapshotFailed(Loc.T("Send_ClipboardUnavailable"),
                    allowRetry: true);
            }
            return;
        }

        try
        {
            // The clipboard is a platform resource owned by the window. Assembling
            // and resolving its representations must not block the Avalonia thread.
            var result = await ClipboardSyncService.CaptureLocalBundleAsync(clipboard,
                () => IsCurrentTargetedClipboardOperation(generation) &&
                      !_isClosing && _manualSendView.IsCurrentClipboardCapture(draftRevision),
                diagnostics);
            var bundle = result?.Bundle;
            // The user, a close or a newer capture may have moved on during the await. The bundle
            // is then unowned, so it is disposed here and nothing is committed to the view.
            if (!IsCurrentTargetedClipboardOperation(generation) ||
                _isClosing || !_manualSendView.IsCurrentClipboardCapture(draftRevision))
            {
                bundle?.Dispose();
                diagnostics.Advance(ManualCaptureStage.UiCommit);
                diagnostics.CompleteCanceled();
                return;
            }
            // A null bundle and text that is only whitespace count the same way: empty, with no
            // retry offered, because retrying would read the same clipboard.
            if (bundle is null ||
                ClipboardSharingPolicy.IsBlankTextSnapshot(bundle))
            {
                bundle?.Dispose();
                diagnostics.CompleteEmpty();
                _manualSendView.SetClipboardSnapshotFailed(Loc.T("Send_ClipboardEmpty"),
                    allowRetry: false);
                return;
            }
            // A new snapshot retires any pending send request and its client event id, so an older
            // id is never reused for different content.
            _pendingTargetedClipboardSend = null;
            _targetedClipboardClientEventId = null;
            diagnostics.Advance(ManualCaptureStage.UiCommit);
            // Only reached when result is non-null, because a null result gives a null bundle and
            // returns above.
            _manualSendView.SetClipboardSnapshot(bundle, result!.RichWasDiscarded);
            diagnostics.CompleteSuccess();
        }
        catch (Exception ex)
        {
            diagnostics.CompleteException(ex);
            DiagLog.Warn("SEND", "clipboard snapshot rejected: " +
                ClipboardSyncService.FormatExceptionForLog(ex));
            if (IsCurrentTargetedClipboardOperation(generation) &&
                !_isClosing && _manualSendView.IsCurrentClipboardCapture(draftRevision))
            {
                _manualSendView.SetClipboardSnapshotFailed(
                    ClipboardCaptureFailureText(ex), allowRetry: true);
            }
        }
        finally
        {
            // Runs on every path, including cancel and exception, so each capture leaves exactly
            // one diagnostics line.
            DiagLog.Write("[SEND] " + diagnostics.Format());
        }
    }

    /// <summary>
    /// Only the size-limit exception gets its own text, naming the byte limit. Every other
    /// exception maps to one generic message.
    /// </summary>
    internal static string ClipboardCaptureFailureText(Exception ex)
    {
        if (ex is ClipboardBundleTooLargeException tooLarge)
        {
            return Loc.TF("Send_ClipboardTooLarge",
                RelayTransferLimits.Describe(tooLarge.LimitBytes));
        }
        return Loc.T("Send_ClipboardCaptureFailed");
    }

    private long BeginTargetedClipboardOperation()
    {
        var generation = _targetedClipboardGeneration.Begin();
        _targetedClipboardSendCts?.Cancel();
        return generation;
    }

    private void CancelTargetedClipboardOperation()
    {
        // Keep the request rollback-capable across an in-flight publish response.
        // The HTTP outcome remains authoritative: if the device can still accept
        // the pointer, do not overwrite success or send a second one.
        var publishInFlight = _targetedClipboardSendCts is not null &&
                              _manualSendOperation == ManualSendOperation.Clipboard &&
                              _manualSendView.IsSendInFlight;

        // Bumping the generation makes every captured generation stale. Any awaiting capture or
        // publish then drops its result instead of painting the view.
        _targetedClipboardGeneration.Begin();
        _targetedClipboardSendCts?.Cancel();
        // The contact account lease is generation-scoped by intent. A shell reset,
        // sign-out or identity change retires it; a normal visible-result cancel
        // may keep the same operation id for an idempotent retry.
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend = null;
        // With no visible publish, or while the window is closing, nothing was shown, so no cancel
        // message or toast is raised.
        if (!publishInFlight || _isClosing) return;
        _manualSendOperation = ManualSendOperation.None;
        _manualSendView.SetSendCancelled(Loc.T("Send_ClipboardCancelled"));
        ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Send_ClipboardCancelled"));
    }

    private bool IsCurrentTargetedClipboardOperation(long generation) =>
        _targetedClipboardGeneration.IsCurrent(generation);

    private async Task SendTargetedClipboardAsync(TargetedClipboardSendRequest request,
        string clientEventId, long generation)
    {
        if (!IsCurrentTargetedClipboardOperation(generation) || _isClosing) return;

        // Replace under the UI-serialized generation gate. The displaced runtime
        // does not own or dispose the new source, so its cancellation check reads
        // an explicit shared indirection instead of a locally captured token.
        var operationCts = new CancellationTokenSource();
        // Swap in the new token source and cancel whichever runtime held the slot before. The
        // exchange is atomic, so two overlapping sends can never both keep a live source, and the
        // displaced one sees cancellation through its own token.
        Interlocked.Exchange(ref _targetedClipboardSendCts, operationCts)?.Cancel();
        var cancellationToken = operationCts.Token;
        // The generation can move on between the caller's check and the exchange. Here no finally
        // block runs yet, so the source is disposed and the slot cleared by hand, and only if it
        // still holds this source.
        if (!IsCurrentTargetedClipboardOperation(generation) || _isClosing)
        {
            operationCts.Dispose();
            // Clear the slot only if it still points at this source. A newer runtime may already
            // have replaced it and must keep its own.
            Interlocked.CompareExchange(ref _targetedClipboardSendCts, null, operationCts);
            return;
        }
        _sendPanelTransferId = null;
        _manualSendView.SetSendInProgress(
            Loc.TF("Send_SendingClipboardTo", request.TargetDisplayName),
            showProgress: false);

        try
        {
            var result = await _clipboardSync.PublishSnapshotToDeviceAsync(
                request.Bundle, request.TargetDeviceId, clientEventId, cancellationToken);
            // A result that arrives after a cancel, a newer operation or a close is dropped
            // without touching the view.
            if (!IsCurrentTargetedClipboardOperation(generation) || _isClosing) return;
            if (result.Succeeded)
            {
                _manualSendOperation = ManualSendOperation.None;
                _pendingTargetedClipboardSend = null;
                _targetedClipboardClientEventId = null;
                _manualSendView.SetSendCompleted(
                    TargetedClipboardSuccessMessage(result.WasPlainTextFallback,
                        result.WasFormatUnconfirmed, request.TargetDisplayName));
                return;
            }

            var (message, allowRetry) = DescribeTargetedClipboardFailure(result.FailureReason);
            _manualSendView.SetSendFailed(message, allowRetry,
                explainTargetFormatLimit: true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (IsCurrentTargetedClipboardOperation(generation) &&
                !_isClosing) _manualSendView.SetSendCancelled(
                    Loc.T("Send_ClipboardCancelled"));
        }
        catch (Exception ex)
        {
            DiagLog.Warn(
                "SEND",
                "targeted clipboard send failed: " +
                    ClipboardSyncService.FormatExceptionForLog(ex));
            if (IsCurrentTargetedClipboardOperation(generation) &&
                !_isClosing) _manualSendView.SetSendFailed(
                    Loc.T("Send_ClipboardSendFailed"), allowRetry: true,
                    explainTargetFormatLimit: true);
        }
        finally
        {
            // Compare by identity so a replacement runtime's CancellationTokenSource is
            // not clobbered when an obsolete runtime reaches finally later.
            Interlocked.CompareExchange(ref _targetedClipboardSendCts, null, operationCts);
            operationCts.Dispose();
        }
    }

    private (string Message, bool AllowRetry) DescribeTargetedClipboardFailure(
        string? reason)
    {
        var blockingDevices = TargetedClipboardFailurePolicy
            .DevicesBlockingAccountE2e(_manualTransferTargets.Select(device =>
                new ClipboardCapability(device.DeviceName, device.ClipboardEnabled,
                    device.ClipboardE2eReady, device.ClipboardE2eSupported)));
        // The devices-blocking message is used only when the server reason is
        // account_e2e_unavailable and at least one listed device blocks. Otherwise the generic
        // mapping applies.
        var accountBlocked = blockingDevices.Count > 0 &&
                             string.Equals(reason, "account_e2e_unavailable",
                                 StringComparison.Ordinal);
        var message = accountBlocked
            ? Loc.TF("Send_ClipboardE2EBlockedByDevices",
                string.Join(", ", blockingDevices))
            : TargetedClipboardFailureMessage(reason);
        return (message, TargetedClipboardFailurePolicy.AllowsRetry(reason, accountBlocked));
    }

    /// <summary>
    /// Two-argument overload: treats the format as confirmed.
    /// </summary>
    internal static string TargetedClipboardSuccessMessage(bool wasPlainTextFallback,
        string targetDisplayName) =>
        TargetedClipboardSuccessMessage(wasPlainTextFallback, false, targetDisplayName);

    internal static string TargetedClipboardSuccessMessage(bool wasPlainTextFallback,
        bool wasFormatUnconfirmed, string targetDisplayName) =>
        Loc.TF(wasPlainTextFallback ? "Send_ClipboardSentToPlainText" :
                wasFormatUnconfirmed ? "Send_ClipboardFormatUnconfirmed" :
                "Send_ClipboardSentTo", targetDisplayName);

    /// <summary>
    /// Explicit reason codes are matched before the permanent-target set, so a code listed in both
    /// keeps its own message. Unknown or null reasons fall through to the generic send failure.
    /// </summary>
    internal static string TargetedClipboardFailureMessage(string? reason) => reason switch
    {
        "authentication_required" => Loc.T("Send_ClipboardSignInRequired"),
        "account_identity_unavailable" => Loc.T("Send_ClipboardAccountUnavailable"),
        "account_e2e_unavailable" => Loc.T("Send_ClipboardE2EUnavailable"),
        "sender_key_store_unavailable" => Loc.T("Send_ClipboardKeyStoreUnavailable"),
        "account_key_envelope_pending" => Loc.T("Send_ClipboardKeyEnvelopePending"),
        "account_e2e_policy_unavailable" => Loc.T("Send_ClipboardPolicyUnavailable"),
        "account_e2e_policy_auth_required" => Loc.T("Send_ClipboardSignInRequired"),
        "account_e2e_policy_invalid" => Loc.T("Send_ClipboardPolicyInvalid"),
        "account_e2e_policy_timeout" => Loc.T("Send_ClipboardPolicyTimeout"),
        "account_e2e_policy_unreachable" => Loc.T("Send_ClipboardPolicyUnreachable"),
        "target_e2e_incompatible" => Loc.T("Send_ClipboardTargetIncompatible"),
        "apply_unconfirmed" => Loc.T("Send_ClipboardApplyUnconfirmed"),
        "target_never_confirmed" => Loc.T("Send_ClipboardTargetNeverConfirmed"),
        "clipboard_disabled" or "http_409_clipboard_disabled" => Loc.T("Send_ClipboardSenderDisabled"),
        "target_skipped_clipboard" => Loc.T("Send_ClipboardTargetSkipped"),
        "target_unsupported_format" => Loc.T("Send_ClipboardTargetUnsupportedFormat"),
        "delivery_status_unavailable" or
            "operation_id_conflict" => Loc.T("Send_ClipboardSendFailed"),
        string code when TargetedClipboardFailurePolicy.PermanentTargetReasons.Contains(code) =>
            Loc.T("Send_ClipboardTargetUnavailable"),
        "clipboard_snapshot_cleared" => Loc.T("Send_ClipboardTakeAgain"),
        "server_url_invalid" => Loc.T("Main_ServerUrlInvalid"),
        _ => Loc.T("Send_ClipboardSendFailed")
    };

    // Inline desktop link creation. The menu names only the chosen file; relay,
    // server session, recipient email, expiry, and encryption remain hidden until
    // the user asks. The selected email and expiry are the same Send-screen state
    // used by encrypted device transfers, so the page does not keep two controls
    // for the same thing. A retry resubmits the snapshot that failed.
    private async Task StartInlineShareLinkUploadAsync(ShareUploadRequest? retry = null)
    {
        // Links are made for a single file only, so a batch is refused before any request is
        // built.
        if (_manualSendView.SelectedFiles.Count > 1)
        {
            _manualSendView.SetSendFailed(Loc.T("Send_BatchLinkUnavailable"), allowRetry: false,
                explainTargetFormatLimit: true);
            return;
        }
        // The trailing slash is trimmed so that appending "/s/" later gives a single slash.
        var request = retry ?? new ShareUploadRequest(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'),
            _manualSendView.SelectedFilePath ?? string.Empty,
            _manualSendView.SelectedLinkEmail,
            _manualSendView.SelectedLinkExpiryHours,
            _manualSendView.Draft.Note.Text,
            SendLinkEmail: true);
        // Only a queued attempt may repaint a composer that has since left the file
        // behind. A direct attempt is refused instead so a foreign draft is never
        // rewritten; queued lifecycle of the visible file still uses this same path.
        var paintComposer = retry is null || MatchesShareUploadDraft(request);
        // Only one share upload may run at a time. A composer-painting attempt is also blocked
        // while a device send owns the composer.
        if (_uploadInProgress || (paintComposer && _manualSendView.IsSendInFlight))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Send_UploadAlreadyRunning"));
            return;
        }
        var filePath = request.FilePath;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            ReportShareLinkPreflightFailure(request, paintComposer,
                Loc.T("Main_FileNoLongerAvailable"));
            return;
        }
        var serverUrl = request.ServerUrl;
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ReportShareLinkPreflightFailure(request, paintComposer, Loc.T("Main_ServerUrlInvalid"));
            return;
        }
        var recipientEmail = request.SendLinkEmail ? request.RecipientEmail : null;
        var expiryHours = request.ExpiryHours;

        // Total 0 is truthful for a zero-byte file and still lets the card stop
        // describing a request that has begun.
        var attempt = BeginShareUpload(request, paintComposer);
        // Zero means no attempt was started, so there is nothing to settle or cancel.
        if (attempt == 0) return;
        var progress = ShareUploadProgress(attempt);

        try
        {
            var outcome = await _shareLinkCoordinator.UploadAsync(
                serverUrl,
                filePath,
                recipientEmail,
                expiryHours,
                progress,
                request.NoteText);
            // A sign-out or account switch invalidated this attempt while the POST — and
            // any 401 self-heal — was awaiting. The captured session already repainted
            // the composer away, so this outcome describes an account the new window
            // never chose: no second summary, toast or last-link advert, and no shadowed
            // refresh of a composer that belongs to someone else.
            if (!IsCurrentShareUpload(attempt)) return;
            if (outcome.LifecycleEnded)
            {
                CancelShareUploadUi(attempt);
                return;
            }
            if (outcome.Cancelled)
            {
                CancelShareUploadUi(attempt);
                return;
            }
            // A missing session and a 401 are handled alike: fail with retry allowed, and raise
            // the session-expired banner.
            if (outcome.NoSession || outcome.Status == HttpStatusCode.Unauthorized)
            {
                FailShareUploadUi(attempt, Loc.T("Main_SessionExpiredCreateLink"), allowRetry: true);
                SetSessionExpiredBannerVisible(true);
                return;
            }
            if (outcome.PriorAttemptUnconfirmed)
            {
                FailShareUploadUi(attempt,
                    Loc.T("Main_ShareLinkPriorAttemptUnconfirmed"), allowRetry: true);
                Telemetry.CaptureNotice(
                    "Share-link upload blocked: an earlier attempt for this file was never confirmed",
                    "sharelink", new[] { "sharelink-prior-attempt-unconfirmed" });
                return;
            }
            if (outcome.RetryStateUnavailable)
            {
                FailShareUploadUi(attempt,
                    Loc.T("Main_ShareLinkLocalStateUnavailable"), allowRetry: true);
                DiagLog.Fail("SHARELINK", "POST", "local retry identity unavailable; no request was sent", null);
                Telemetry.CaptureNotice(
                    "Share-link upload blocked: the local retry-intent store is unavailable",
                    "sharelink", new[] { "sharelink-retry-intent-unavailable" });
                return;
            }
            if (outcome.Link is not { } link)
            {
                FailShareUploadUi(attempt,
                    ShareLinkUploadPresentation.Failure(outcome.Status, outcome.Body, outcome.NoResponse),
                    ShareLinkUploadPresentation.AllowsRetry(outcome.Status, outcome.Body));
                ShareLinkUploadPresentation.RecordFailure(outcome.Status, outcome.Body, outcome.NoResponse);
                return;
            }

            // Created. Clear only the composer still showing this file; a queued attempt
            // may outlive the draft it started from.
            if (paintComposer) _manualSendOperation = ManualSendOperation.None;
            // The E2E fragment is appended after the token. A fragment stays in the browser and is
            // not sent to the server in HTTP requests.
            var url = serverUrl + "/s/" + link.Token + link.E2eFragment;
            var localRecoverySaved = outcome.LocalRecoverySaved;
            var vm = new ShareLinkSummaryViewModel
            {
                Id = link.Id,
                FileName = link.OriginalFileName,
                SizeBytes = link.SizeBytes,
                RecipientLabel = string.IsNullOrWhiteSpace(link.RecipientEmail)
                    ? Loc.T("Main_ShareLinkPublic")
                    : Loc.TF("Main_ShareLinkTo", link.RecipientEmail),
                IsActive = true,
                StatsText = Loc.TF("Main_ShareLinkStats", 0, 0),
                MetaText = Loc.TF("Main_ShareLinkMeta",
                    LauncherHelpers.FormatTimeAgo(link.CreatedAtUtc),
                    Loc.TF("Main_ShareLinkExpires",
                        LauncherHelpers.FormatDuration(link.ExpiresAtUtc - DateTimeOffset.UtcNow))),
                Url = url,
                SourcePath = filePath
            };
            if (paintComposer) _manualSendView.SetShareLinkResult(vm, url);

            var emailOpened = false;
            if (!string.IsNullOrWhiteSpace(recipientEmail))
            {
                try
                {
                    var mailTo = ShareLinkEmailDraft.CreateMailToUri(recipientEmail, url);
                    Process.Start(new ProcessStartInfo(mailTo.AbsoluteUri) { UseShellExecute = true });
                    emailOpened = true;
                }
                catch (Exception)
                {
                    // The link and usable relay state are independent. A missing mail
                    // handler must not resubmit or falsely report an email attempt.
                    DiagLog.Fail("SHARELINK", "email-draft", "could not open the recipient email draft", null);
                }
            }
            var emailDraftMessage = string.IsNullOrWhiteSpace(recipientEmail)
                ? null
                : Loc.T(emailOpened ? "Main_ShareLinkEmailDraftOpened" : "Main_ShareLinkEmailDraftOpenFailed");

            // The empty string is passed as the third argument.
            ApplyShareLinkCreatedUi(link, serverUrl, string.Empty);
            // Drop the reference before the refresh's final apply: a card captured
            // mid-progress still reads Uploading and would keep the pill 'Sending…'.
            CompleteShareUploadUi(attempt, link.Id);
            await RefreshShareLinksAsync();
            // Toast and pill advert only for the first attempt: a settle that
            // landed after a queued retry already began must not claim — or
            // advertise — the finished link over the attempt now showing.
            if (IsCurrentShareUpload(attempt) && _uploadPillLinkId == link.Id)
                ShowToast(Loc.T("Main_ToastTitle_Link"),
                    ShareLinkReadyToast(emailDraftMessage, link, localRecoverySaved,
                        AdvertiseFinishedLinkOnPill()));
        }
        catch (OperationCanceledException)
        {
            CancelShareUploadUi(attempt);
        }
        catch (Exception ex)
        {
            if (!IsCurrentShareUpload(attempt)) return;
            // Already settled by the refresh above: the created link is shown and the
            // file may be legitimately gone, so describing it as 'missing' would be a
            // lie about success. Only a failure that arrived before the server read it
            // is reported as one.
            if (!_uploadInProgress)
            {
                // The body is already settled and rendered; a failure here is the
                // post-upload refresh, not the user's upload.
                DiagLog.Fail("SHARELINK", "refresh", "post-upload refresh failed", ex);
                return;
            }
            FailShareUploadUi(attempt,
                SendFailureText.For(ex, Path.GetFileName(filePath)), allowRetry: true);
            ReportShareUploadFailure(ex);
        }
    }

    // A failure after the server answered is not networking noise and must not arrive
    // identical to desktop startup. Pre-request refusal stays out of Sentry, and
    // cancellation is not an error. Type chain + closed cause class only; the error
    // string never leaves the machine.
    internal static void ReportShareUploadFailure(Exception ex)
    {
        var (message, tags) = ShareUploadFailureReport(ex);
        if (tags is null)
        {
            Telemetry.AddBreadcrumb(message, "sharelink", Sentry.BreadcrumbLevel.Info);
            return;
        }
        Telemetry.CaptureNotice(message, "sharelink", tags);
    }

    internal static (string Message, string[]? Tags) ShareUploadFailureReport(Exception ex)
    {
        var cause = SendFailureText.CauseClass(ex);
        var chain = SendFailureText.TypeChain(ex);
        // Local refusals become breadcrumbs only. Any other cause becomes a tagged notice that
        // carries the type chain, never the message text.
        if (cause is "local_unreadable" or "too_large")
        {
            return ($"Share-link upload refused locally ({cause}, {chain})", null);
        }
        return (cause == "network"
                ? $"Share-link upload could not reach the server ({chain})"
                : $"Share-link upload failed unexpectedly ({chain})",
            new[] { "sharelink-upload-exception", cause, chain });
    }

    // Share-link rows on the send screen only handle link-specific actions.
    // File retransmit/delete are deliberately NOT offered here: the row carries
    // no device transfer id, and the confirm copy would mislabel a public link
    // as encrypted-device history (dishonest lifecycle controls are a bug).
    private void OnSendViewRevealShareFile(object? sender, ShareLinkSummaryViewModel vm)
    {
        if (string.IsNullOrWhiteSpace(vm.SourcePath) || !FolderOpener.TryRevealInFolder(vm.SourcePath))
            ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Main_FileNoLongerHere"));
    }

    private async void OnSendViewRevokeShareLink(object? sender, ShareLinkSummaryViewModel vm)
    {
        if (string.IsNullOrWhiteSpace(vm.Id)) return;
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl)) return;
        var linkId = vm.Id;
        var context = CaptureTransferContext();
        // A revoke confirmed after a context change or a close is abandoned.
        if (!await ConfirmShareLinkRevokeAsync(vm.FileName) || _isClosing ||
            !IsCurrentTransferContext(context)) return;
        try
        {
            var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            var bearer = await ResolveAccountBearerAsync(apiBaseUrl);
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            var outcome = await _shareLinkCoordinator.RevokeAsync(serverUrl, linkId, bearer);
            if (_isClosing || !IsCurrentTransferContext(context) || outcome.LifecycleEnded) return;
            if (outcome.NoSession)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.T("Main_SignInToRevoke"));
                return;
            }

            if (!outcome.Ok)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeFailedHttp", (int)outcome.Status));
                return;
            }

            // Optimistic Relay-card debit on the success path only: the body that
            // returned 200 already reconciled the shared byte classes, and the follow-up
            // /relay/quota read is the authority. A failed revoke changed no quota.
            ApplyShareLinkRevokedToRelayCard(vm.SizeBytes);
            ApplyConfirmedShareLinkRevocation(linkId);
            AppendUserLog($"[sharelink] revoked id={linkId} (send screen)");
            await RefreshRelayUsageAsync();
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (_isClosing || !IsCurrentTransferContext(context)) return;
            ShowToast(Loc.T("Main_ToastTitle_Relay"),
                Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex)));
        }
    }

    // ============================================================
    // Subscription plan state.
    //
    // Exposes the server's plan identity, admission limits and current
    // usage through an event posted to the UI thread, so surfaces render
    // limit state.
    // ============================================================

    private event Action<PlanState>? PlanStateChanged;

    private void UpdatePlanState(MeQuotaDto dto)
    {
        var plan = dto.Plan;
        // A blank plan leaves the previous state in place instead of publishing a partial one.
        if (string.IsNullOrWhiteSpace(plan)) return;
        var normalized = PlanEntitlements.Normalize(plan);
        // Older profile builds omit effective limit fields. Retain the compile
        // seed only while limits are absent; a complete server snapshot remains
        // authoritative even after a later downgrade.
        var limits = dto.Limits is { } l
            ? new PlanLimits(l.Devices, l.RelayBytes, l.RetentionHours,
                              l.ActiveShareLinks, l.TransfersPerDay, l.SavedClips,
                              l.RemoteBrowse, l.ActiveCollaborators)
            : PlanEntitlements.Limits(normalized);
        var usage = dto.Usage is { } u
            ? new PlanUsage(u.Devices, u.ActiveShareLinks, u.ActiveCollaborators)
            : new PlanUsage(-1, -1, -1);
        var state = new PlanState(
            normalized, dto.SalesLive, dto.PaymentsMode,
            dto.AvailablePlans ?? Array.Empty<string>(),
            dto.FounderLifetimeRemaining, limits, usage,
            dto.EffectiveQuotaBytes, dto.UserUsedBytes, dto.AvailableBytes,
            dto.Subscription is { } s
                ? new PlanSubscriptionState(s.Status, s.ScheduledAction, s.PeriodEndsAt)
                : null);
        _planState = state;
        ProductAnalytics.Configure(_deviceId, _verifiedUserId, normalized);
        // The handler is copied first so an unsubscribe between the check and the post cannot null
        // the delegate that gets invoked.
        var change = PlanStateChanged;
        if (change is not null)
        {
            Dispatcher.UIThread.Post(() => change(state));
        }
    }

    // Paint the quota card from a /relay/quota body. Percentage and byte
    // breakdown are distinct, truthfully named lines: the breakdown names the
    // staged and share-link bytes so the visible formula is complete.
    private void RenderRelayUsage(RelayQuotaResponse quota)
    {
        _lastRelayQuota = quota;
        var effective = quota.EffectiveBytes;
        // A zero or negative effective quota reads as 0% rather than dividing by zero. Example:
        // 300 used of 1000 effective gives 30%.
        var percent = effective <= 0
            ? 0
            : Math.Clamp((double)quota.UsedBytes * 100 / effective, 0, 100);
        var breakdown = BuildRelayUsageBreakdown(quota);
        RelayUsagePercentText.Text = $"{percent:0}%";
        RelayUsageText.Text = breakdown;
        ManageRelayUsageText.Text = breakdown;
        // The banner is purely informational at cap; the purchase path is the
        // separate always-present button below it.
        UpdateRelayUpgradeBanner(percent);
        UpdateRelayGetMoreSpaceButton();
    }

    private static string BuildRelayUsageBreakdown(RelayQuotaResponse quota) =>
        Loc.TF("Dash_Relay_UsageBreakdown",
            LauncherHelpers.FormatBytes(quota.UsedBytes),
            LauncherHelpers.FormatBytes(quota.EffectiveBytes),
            LauncherHelpers.FormatBytes(quota.StagedBytes),
            LauncherHelpers.FormatBytes(quota.ShareLinkBytes));

    // True whenever usage knowledge is missing or stale: a 401 (session expired /
    // device bearer orphaned), any transport failure, a non-success body or
    // malformed JSON. A cached breakdown stays truthful but stale; with no cache
    // the unknown placeholder owns both card and manage panel. Neither value is a
    // fake zero, and neither is read back as truth.
    internal static string ComposeRelayUsageUnavailableText(string? lastKnownBreakdown)
    {
        if (!string.IsNullOrWhiteSpace(lastKnownBreakdown))
            return Loc.TF("Dash_Relay_UsageStaleFmt", lastKnownBreakdown);
        return Loc.T("Dash_Relay_UsageUnknown");
    }

    private void RenderRelayUsageUnavailable(string reason, bool failureAlreadyReported = false)
    {
        var text = ComposeRelayUsageUnavailableText(
            _lastRelayQuota is null ? null : BuildRelayUsageBreakdown(_lastRelayQuota));
        // An honest em dash only when there is nothing stale to show either.
        if (_lastRelayQuota is null) RelayUsagePercentText.Text = "—";
        RelayUsageText.Text = text;
        ManageRelayUsageText.Text = text;
        // Each reason is reported once per set entry, so repeated refreshes do not flood
        // telemetry.
        if (!failureAlreadyReported && _relayUsageUnavailableReported.Add(reason))
        {
            Telemetry.CaptureNotice(
                "Relay usage card is showing an unknown/stale state: " + reason,
                "quota", new[] { "relay-usage-unavailable" });
        }
    }

    // Revoke success path only: debit the share-link byte class and derived bars
    // every shared consumer reads.
    private void ApplyShareLinkRevokedToRelayCard(long freedBytes)
    {
        // Without a cached quota there is nothing to debit. A non-positive size leaves the card as
        // it is.
        if (_lastRelayQuota is null || freedBytes <= 0) return;
        var newLink = Math.Max(0L, _lastRelayQuota.ShareLinkBytes - freedBytes);
        // Used is recomputed as staged plus share-link bytes, not by subtracting from the old used
        // total, so other byte classes never drift.
        var newUsed = _lastRelayQuota.StagedBytes + newLink;
        var newAvailable = Math.Max(0L, _lastRelayQuota.EffectiveBytes - newUsed);
        RenderRelayUsage(_lastRelayQuota with
        {
            ShareLinkBytes = newLink,
            UsedBytes = newUsed,
            AvailableBytes = newAvailable
        });
    }
}
