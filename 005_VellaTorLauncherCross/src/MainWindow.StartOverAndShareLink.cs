/*
 * Implements two main-window actions: starting the account over, and creating a share link for a
 * file as a background upload. The reset first resolves a bearer token and stops the sync agent.
 * It then asks the server to reset and only afterwards clears local state and shows the onboarding
 * overlay. If the server refuses, it restarts the folder agents it stopped. The share-link path
 * tags its work with an upload generation from BeginShareUpload and checks IsCurrentShareUpload
 * after each await, so a superseded upload returns without touching the UI. Both catch blocks read
 * _uploadInProgress to tell an upload failure from a later failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Win32;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using QRCoder;
using Timer = System.Timers.Timer;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// An async void click handler, so everything after the bearer lookup sits inside one outer
        /// try. That way no exception escapes to the UI thread.
        /// </summary>
        private async void OnStartOverConfirmClick(object? sender, RoutedEventArgs e)
        {
            var url = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                SetStartOverStatus(Loc.T("Main_ServerUrlInvalidCheckSettings"));
                return;
            }
            // The same base URL is used for the session lookup and for the reset client.
            var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl(url);
            // Disabled against repeat clicks. Every failure path re-enables it. On success it
            // stays disabled while the onboarding overlay replaces the view.
            StartOverConfirmButton.IsEnabled = false;
            string? bearer = null;
            try
            {
                // A failure here stops the reset before anything is changed, so the server
                // account and local state stay as they were.
                bearer = await ResolveAccountBearerAsync(baseUrl);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("ACCOUNT", "could not resolve account session before reset: " + ex.Message);
                SetStartOverStatus(Loc.T("Main_CannotReachServer"));
                StartOverConfirmButton.IsEnabled = true;
                return;
            }
            SetStartOverStatus(Loc.T("Main_ResettingAccount"));
            try
            {
                // Runs before any teardown step, and the generation stays advanced even if the
                // server reset later fails.
                AdvanceAccountGeneration();
                _accountTeardownInProgress = true;
                // Agent activity and the user-stopped flag are captured before StopAgent changes
                // them, so a refused reset can put both back.
                bool hadActivity = _folderRunner.IsRunning || _folderRunner.HasPendingStart;
                bool priorUpdates = _syncStoppedByUser;
                StopAgent();

                // A null or blank bearer skips the server call and goes straight to local
                // teardown.
                if (!string.IsNullOrWhiteSpace(bearer))
                {
                    var r = await new AccountResetClient(baseUrl).ResetAsync(bearer, AccountActionTimeoutPolicy.DestructiveCompletion);
                    // AlreadyDeleted, UnknownAccount and InvalidSession count as success here,
                    // like Ok, so local teardown still runs. Any other outcome aborts the reset.
                    if (r != AccountResetOutcome.Ok && r != AccountResetOutcome.AlreadyDeleted
                        && r != AccountResetOutcome.UnknownAccount && r != AccountResetOutcome.InvalidSession)
                    {
                        // Agents are restarted only if something was running or pending before.
                        // The saved flag is restored first so the restart sees the prior setting.
                        if (hadActivity) { _syncStoppedByUser = priorUpdates; StartAgentsForDiscoveredFolders(bearer); }
                        _accountTeardownInProgress = false;
                        // Outcomes without their own message, such as an unrecognised value, fall
                        // back to the generic reset-failed text.
                        var msg = r switch
                        {
                            AccountResetOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                            AccountResetOutcome.TimedOut => Loc.T("Main_AccountActionTimedOut"),
                            AccountResetOutcome.OwnershipTransferRequired => Loc.T("Main_OwnershipTransferRequired"),
                            _ => Loc.T("Main_ResetFailed"),
                        };
                        SetStartOverStatus(msg);
                        StartOverConfirmButton.IsEnabled = true;
                        return;
                    }
                }

                // Remote reset succeeded (or no session).
                try
                {
                    // The returned failures do not stop onboarding. A non-empty list only switches
                    // the status text to the incomplete-cleanup message.
                    var independentFailures = await CompleteLocalAccountTeardownAndForgetIdAsync();
                    OnboardingSignInView.Reset();
                    OnboardingSignInView.SetStatus(Loc.T(independentFailures.Count > 0
                        ? "Main_AccountResetLocalCleanupIncomplete"
                        : "Main_AccountResetStartFresh"), true);
                    OnboardingEmailStep.IsVisible = true;
                    SyncSignInViewProps(OnboardingSignInView);
                    OnboardingOverlay.IsVisible = true;
                }
                catch (Exception localEx)
                {
                    // Reached after the server already reset, so the button is not re-enabled. The
                    // failure is reported as local cleanup after a server action.
                    _accountTeardownInProgress = false;
                    ShowLocalCleanupFailureAfterServerAction("reset", localEx);
                    return;
                }

                // Written only after local teardown and the onboarding overlay both succeeded.
                AppendUserLog("Account reset (start over). Local sync state cleared; files on disk untouched.");
                ShowAccountActionDone(Loc.T("Main_StartingOverTitle"), Loc.T("Main_StartingOverBody"));
            }
            catch
            {
                // Catches failures from StopAgent, the reset call or the status updates. It clears
                // the teardown flag but restarts no agents.
                _accountTeardownInProgress = false;
                SetStartOverStatus(Loc.T("Main_UnexpectedError"));
                StartOverConfirmButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Outcome flags are checked in a fixed order: lifecycle end, cancellation, missing
        /// session, unconfirmed prior attempt, unavailable retry state, and finally a missing link.
        /// </summary>
        private async Task CreateShareLinkAsync(string serverUrl, string filePath, string? recipientEmail, int expiresInHours)
        {
            // Background job with a pill: a large upload must never freeze the UI.
            long gen = BeginShareUpload(new ShareUploadRequest(
                serverUrl, filePath, recipientEmail, expiresInHours, null, false));
            // A zero generation means no upload was registered, so nothing is touched.
            if (gen == 0) return;
            // The progress callback is bound to this generation.
            var sendProgress = ShareUploadProgress(gen);
            try
            {
                DiagLog.Step("SHARELINK", $"POST /share-links file={_uploadFileName} (background, resumable)");
                var outcome = await _shareLinkCoordinator.UploadAsync(
                    serverUrl, filePath, recipientEmail, expiresInHours, sendProgress, null);
                if (!IsCurrentShareUpload(gen)) return; // sign-out/link change while in flight
                // A lifecycle end goes through CancelShareUploadUi with the generation, instead of
                // the plain cancel handling below.
                if (outcome.LifecycleEnded)
                {
                    CancelShareUploadUi(gen);
                    return;
                }
                if (outcome.Cancelled)
                {
                    _uploadInProgress = false;
                    HideUploadPill();
                    ShareLinkStatusText.Text = Loc.T("Main_UploadCancelled");
                    ShareLinkStatusText.IsVisible = true;
                    ShareLinkCreateButton.IsEnabled = true;
                    DiagLog.Warn("SHARELINK", "background upload cancelled");
                    return;
                }
                // A missing session and a 401 that persisted both lead to a sign-in prompt instead
                // of a failure message.
                if (outcome.NoSession || outcome.Status == HttpStatusCode.Unauthorized)
                {
                    _uploadInProgress = false;
                    HideUploadPill();
                    PromptSignInForShareLink(Loc.T("Main_SessionExpiredCreateLink"));
                    DiagLog.Warn("SHARELINK", outcome.NoSession
                        ? "no usable account session — prompting sign-in instead of POST"
                        : "POST still 401 after refresh — prompting sign-in");
                    return;
                }
                // The create button is re-enabled, but the pill stays in its Failed state at 0
                // instead of being hidden.
                if (outcome.PriorAttemptUnconfirmed)
                {
                    _uploadInProgress = false;
                    ShareLinkStatusText.Text = Loc.T("Main_ShareLinkPriorAttemptUnconfirmed");
                    ShareLinkStatusText.IsVisible = true;
                    ShareLinkCreateButton.IsEnabled = true;
                    ShowUploadPill(UploadPillState.Failed, 0);
                    Telemetry.CaptureNotice(
                        "Share-link upload blocked: an earlier attempt for this file was never confirmed",
                        "sharelink", new[] { "sharelink-prior-attempt-unconfirmed" });
                    return;
                }
                // No request was sent in this case, as the log line records.
                if (outcome.RetryStateUnavailable)
                {
                    _uploadInProgress = false;
                    ShareLinkStatusText.Text = Loc.T("Main_ShareLinkLocalStateUnavailable");
                    ShareLinkStatusText.IsVisible = true;
                    ShareLinkCreateButton.IsEnabled = true;
                    ShowUploadPill(UploadPillState.Failed, 0);
                    DiagLog.Fail("SHARELINK", "POST", "local retry identity unavailable; no request was sent");
                    Telemetry.CaptureNotice(
                        "Share-link upload blocked: the local retry-intent store is unavailable",
                        "sharelink", new[] { "sharelink-retry-intent-unavailable" });
                    return;
                }
                var created = outcome.Link;
                // With every earlier flag false and no link, the message and telemetry come from
                // the status, body and NoResponse values.
                if (created is null)
                {
                    _uploadInProgress = false;
                    ShareLinkStatusText.Text = ShareLinkUploadPresentation.Failure(
                        outcome.Status, outcome.Body, outcome.NoResponse);
                    ShareLinkStatusText.IsVisible = true;
                    ShareLinkCreateButton.IsEnabled = true;
                    ShowUploadPill(UploadPillState.Failed, 0);
                    ShareLinkUploadPresentation.RecordFailure(outcome.Status, outcome.Body, outcome.NoResponse);
                    return;
                }
                DiagLog.Ok("SHARELINK", $"created id={created.Id}");
                Funnel.Event("first_value_done", "kind=b");
                var url = $"{serverUrl.TrimEnd('/')}/s/{created.Token}{created.E2eFragment}";
                bool emailDraftOpened = false;
                if (recipientEmail is not null)
                {
                    try
                    {
                        // Opens a mailto draft through the shell. A failure is only logged and
                        // changes the suffix text; the link itself is already created.
                        Process.Start(new ProcessStartInfo(
                            ShareLinkEmailDraft.CreateMailToUri(recipientEmail, url).AbsoluteUri)
                        {
                            UseShellExecute = true
                        });
                        emailDraftOpened = true;
                    }
                    catch (Exception)
                    {
                        DiagLog.Fail("SHARELINK", "email-draft", "could not open the recipient email draft");
                    }
                }
                // Empty when no recipient was given. Otherwise a space plus the opened or failed
                // draft message, appended to the toast and the log line.
                var emailDraftSuffix = recipientEmail is null
                    ? string.Empty
                    : " " + Loc.T(emailDraftOpened
                        ? "Main_ShareLinkEmailDraftOpened"
                        : "Main_ShareLinkEmailDraftOpenFailed");
                ApplyShareLinkCreatedUi(created, serverUrl, emailDraftSuffix);
                // Read before CompleteShareUploadUi and the refresh, which may run for a while.
                var recoverySaved = outcome.LocalRecoverySaved;
                CompleteShareUploadUi(gen, created.Id);
                // Exceptions from here on land in the general catch, which checks
                // _uploadInProgress before treating them as an upload failure.
                await RefreshShareLinksAsync();

                // A superseded pill belongs to a deleted/other link: never copy then.
                if (!IsCurrentShareUpload(gen) || _uploadPillLinkId != created.Id) return;
                // Copies whatever ShareLinkUrlTextBox currently holds, not the url built above.
                bool copied = await ClipboardCopy.TrySetTextAsync(
                    TopLevel.GetTopLevel(this)?.Clipboard, ShareLinkUrlTextBox.Text);
                // Checked again because the clipboard await can overlap a sign-out or a newer
                // upload.
                if (!IsCurrentShareUpload(gen) || _uploadPillLinkId != created.Id) return;
                // When recovery was not saved, the error toast and warning replace the
                // copied/failed toast. The copy result is then not reported.
                if (!recoverySaved)
                {
                    ShowLocalizedToast(
                        "Main_ToastTitle_Link",
                        "Main_ShareLinkRecoveryNotSaved",
                        null,
                        error: true);
                    ShowShareLinkRecoveryWarning(gen);
                }
                else
                {
                    ShowToast(Loc.T("Main_ToastTitle_Link"),
                        (copied ? Loc.T("Main_LinkCopiedToClipboard") : Loc.T("Main_CopyFailed")) + emailDraftSuffix);
                }
                // The "u" format writes the expiry as a universal sortable timestamp.
                AppendUserLog($"[sharelink] created id={created.Id} expires={created.ExpiresAtUtc:u}{emailDraftSuffix}");
                await LoadShareLinkEventsAsync(serverUrl, created.Id);
            }
            catch (OperationCanceledException)
            {
                // Nothing is shown if the upload is superseded or no longer marked in progress.
                if (!IsCurrentShareUpload(gen) || !_uploadInProgress) return; // user-cancelled
                _uploadInProgress = false;
                HideUploadPill();
                ShareLinkStatusText.Text = Loc.T("Main_UploadCancelled");
                ShareLinkStatusText.IsVisible = true;
                ShareLinkCreateButton.IsEnabled = true;
                DiagLog.Warn("SHARELINK", "upload cancelled by user");
            }
            catch (Exception ex)
            {
                // A superseded generation ignores the error entirely.
                if (!IsCurrentShareUpload(gen)) return;
                // Refresh failure after a successful POST must not mislabel a sent link as a failed upload.
                if (!_uploadInProgress)
                {
                    DiagLog.Fail("SHARELINK", "refresh", "post-upload refresh failed", ex);
                    return;
                }
                _uploadInProgress = false;
                // The message is built from the exception and only the file name, not the full
                // path.
                ShareLinkStatusText.Text = SendFailureText.For(ex, Path.GetFileName(filePath));
                ShareLinkStatusText.IsVisible = true;
                ShareLinkCreateButton.IsEnabled = true;
                ShowUploadPill(UploadPillState.Failed, 0);
                DiagLog.Fail("SHARELINK", "POST", "exception", ex);
            }
        }
    }
}
