/*
 * Drives the floating upload pill that follows a share-link upload, the share-link overlay's event
 * timeline, and the join-with-link overlay, including moving the device to another account and
 * resuming a stored join approval. The pill fields `_uploadPillState`, `_uploadPillLinkId` and
 * `_uploadPillAdvertisesLink` are set by ShowUploadPill and cleared by HideUploadPill, and the
 * Open button and link-revocation check read them. Join runs all go through RunJoinConfirmAsync;
 * the click handler and StartGuardedJoinConfirmRun check the `_joinInFlight` flag first, while the
 * QA start and the nested retry after a re-home do not. A re-home asks for consent, releases the
 * device (tearing down account state and minting a new device id), then reopens the overlay and
 * runs the join again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
        /// <summary>
        /// Besides the labels, the state picks the pill's placement: Done and Failed put it in grid
        /// row 3 with a 12/8 margin, while Uploading spans rows 0–2 with a bottom-right margin.
        /// `_uploadPillAdvertisesLink` is reset on every call.
        /// </summary>
        internal void ShowUploadPill(MainWindow.UploadPillState state, int pct)
    {
        _uploadPillState = state;
        _uploadPillAdvertisesLink = false;
        UploadPillStopButton.IsVisible = state == MainWindow.UploadPillState.Uploading;
        bool inspector = state is MainWindow.UploadPillState.Done or MainWindow.UploadPillState.Failed;
        Grid.SetRow(UploadPill, inspector ? 3 : 0);
        Grid.SetRowSpan(UploadPill, inspector ? 1 : 3);
        UploadPill.Margin = inspector
            ? new Avalonia.Thickness(12, 8)
            : new Avalonia.Thickness(0, 0, 20, 20);
        UploadPillOpenButton.IsVisible = state != MainWindow.UploadPillState.Failed;
        // Open is enabled only for Done at 100% or more with a known link id; for example, Done at
        // 99 or Done with no link id shows the button but leaves it disabled.
        UploadPillOpenButton.IsEnabled = state == MainWindow.UploadPillState.Done
            && pct >= 100
            && !string.IsNullOrWhiteSpace(_uploadPillLinkId);
        UploadPillTitle.Text = _uploadFileName ?? string.Empty;
        switch (state)
        {
            case MainWindow.UploadPillState.Uploading:
                // Drops any link id from an earlier upload so the pill no longer refers to it
                // while a new upload runs.
                _uploadPillLinkId = null;
                UploadPillLabel.Text = Loc.TF("Main_UploadingPercent", pct);
                UploadPillProgress.IsVisible = true;
                UploadPillProgress.Value = pct;
                UploadPillRetryButton.IsVisible = false;
                break;
            case MainWindow.UploadPillState.Done:
                UploadPillLabel.Text = Loc.T("Main_UploadPillLinkReady");
                UploadPillProgress.IsVisible = false;
                UploadPillRetryButton.IsVisible = false;
                break;
            case MainWindow.UploadPillState.Failed:
                UploadPillLabel.Text = Loc.T("Main_UploadPillFailed");
                UploadPillProgress.IsVisible = false;
                UploadPillRetryButton.IsVisible = true;
                break;
        }
        // Visibility is decided by UpdateUploadPillVisibility rather than set here, unlike
        // HideUploadPill, which sets IsVisible to false directly.
        UpdateUploadPillVisibility();
    }

        /// <summary>
        /// Only the bar and label change; the state and buttons stay as ShowUploadPill left them,
        /// so this fits only after the pill was shown as Uploading.
        /// </summary>
        internal void UpdateUploadPillProgress(int pct)
    {
        UploadPillProgress.IsVisible = true;
        UploadPillProgress.Value = pct;
        UploadPillLabel.Text = Loc.TF("Main_UploadingPercent", pct);
    }

        /// <summary>
        /// Clearing the link id here means that, once the pill is hidden,
        /// RetractUploadPillIfLinkRevoked and the Open handler no longer match any link.
        /// </summary>
        internal void HideUploadPill()
    {
        _uploadPillState = null;
        _uploadPillLinkId = null;
        _uploadPillAdvertisesLink = false;
        UploadPill.IsVisible = false;
    }

        /// <summary>
        /// Hides the pill only when the revoked id equals the pill's link id ignoring case, so
        /// "AB12" retracts a pill showing "ab12". A blank id on either side does nothing.
        /// </summary>
        private void RetractUploadPillIfLinkRevoked(string revokedLinkId)
    {
        if (string.IsNullOrWhiteSpace(revokedLinkId) || string.IsNullOrWhiteSpace(_uploadPillLinkId)) return;
        if (!string.Equals(_uploadPillLinkId, revokedLinkId, StringComparison.OrdinalIgnoreCase)) return;
        HideUploadPill();
    }

        /// <summary>
        /// Only hides the pill; it does not cancel a running upload, which is
        /// UploadPillStopClicked's job.
        /// </summary>
        private void UploadPillCancelClicked(object? sender, RoutedEventArgs e)
    {
        HideUploadPill();
    }

        private void UploadPillStopClicked(object? sender, RoutedEventArgs e)
    {
        if (_uploadInProgress)
        {
            _shareLinkCoordinator.CancelUpload();
        }
    }

        /// <summary>
        /// The sync call changes the overlay only while an upload is running. After a finished
        /// upload whose link is the overlay's current link, the old timeline is cleared and hidden
        /// before a fresh load. The loader's task is not awaited, so the overlay appears first and
        /// the timeline fills in later.
        /// </summary>
        private void UploadPillOpenClicked(object? sender, RoutedEventArgs e)
    {
        SyncShareLinkOverlayToCurrentState(_uploadInProgress, _uploadLastPct);
        ShareLinkOverlay.IsVisible = true;
        if (!_uploadInProgress
            && !string.IsNullOrWhiteSpace(_shareLinkId)
            && string.Equals(_shareLinkId, _uploadPillLinkId, StringComparison.OrdinalIgnoreCase))
        {
            ShareLinkEventsList.ItemsSource = null;
            ShareLinkEventsPanel.IsVisible = false;
            // Prefers the server the upload used and falls back to the text box; trimming and
            // dropping trailing slashes keeps the later "/share-links/..." path from gaining a
            // double slash.
            string serverUrlForEvents = (_uploadServerUrl ?? ServerUrlTextBox.Text ?? "").Trim().TrimEnd('/');
            (ShareLinkEventsLoaderOverride ?? LoadShareLinkEventsAsync)(serverUrlForEvents, _shareLinkId);
        }
    }

        /// <summary>
        /// When set, replaces LoadShareLinkEventsAsync in UploadPillOpenClicked only; the refresh
        /// button always calls the real loader.
        /// </summary>
        internal Func<string, string, Task>? ShareLinkEventsLoaderOverride { get; set; }

        /// <summary>
        /// 404 and 410 are not counted as defects; any other status is, so 500 gives true and 410
        /// gives false.
        /// </summary>
        internal static bool ShareLinkEventsFailureIsDefect(int status)
        => status != (int)System.Net.HttpStatusCode.NotFound
        && status != (int)System.Net.HttpStatusCode.Gone;

        /// <summary>
        /// An email draft message takes priority. Otherwise the text depends on whether the pill
        /// already advertised the link: the pill's "link ready" text, or the created message with
        /// the expiry in local time. When the local recovery copy was not saved, a further sentence
        /// is appended after a space.
        /// </summary>
        internal static string ShareLinkReadyToast(
        string? emailDraftMessage,
        ShareLinkResponse link,
        bool localRecoverySaved,
        bool pillAdvertisesLink)
    {
        string baseToast = emailDraftMessage
            ?? (pillAdvertisesLink
                ? Loc.T("Main_UploadPillLinkReady")
                : Loc.TF("Main_LinkCreatedValidUntil", LauncherHelpers.FormatLocalDateTime(link.ExpiresAtUtc)));
        return localRecoverySaved
            ? baseToast
            : baseToast + " " + Loc.T("Main_ShareLinkRecoveryNotSaved");
    }

        /// <summary>
        /// Does nothing when no upload is running, so the overlay keeps whatever it last showed;
        /// mid-upload it hides the result, shows the last percent and disables Create.
        /// </summary>
        internal void SyncShareLinkOverlayToCurrentState(bool uploadInProgress, int lastPct)
    {
        if (!uploadInProgress) return;
        ShareLinkResultPanel.IsVisible = false;
        ShareLinkStatusText.Text = Loc.TF("Main_UploadingPercent", lastPct);
        ShareLinkStatusText.IsVisible = true;
        ShareLinkCreateButton.IsEnabled = false;
        SetShareLinkStage(showResult: false);
    }

        /// <summary>
        /// Ignored during an upload or when the remembered server URL or file path is blank. A
        /// request that came from Send is retried through the inline path; any other request
        /// restarts with the remembered recipient and expiry. Neither call is awaited.
        /// </summary>
        private void UploadPillRetryClicked(object? sender, RoutedEventArgs e)
    {
        if (_uploadInProgress) return;
        if (string.IsNullOrWhiteSpace(_uploadServerUrl) || string.IsNullOrWhiteSpace(_uploadFilePath)) return;
        if (_shareUploadRequest is { FromSend: true } request)
        {
            StartInlineShareLinkUploadAsync(request);
            return;
        }
        StartShareLinkUploadAsync(_uploadServerUrl, _uploadFilePath, _uploadRecipientEmail, _uploadExpiryHours);
    }

        private async void ShareLinkCopyUrlClicked(object? sender, RoutedEventArgs e)
    {
        string url = ShareLinkUrlTextBox.Text;
        if (string.IsNullOrWhiteSpace(url)) return;
        // The clipboard is null when no top level is found; TrySetTextAsync reports the outcome,
        // and a toast is shown either way.
        bool copied = await ClipboardCopy.TrySetTextAsync(TopLevel.GetTopLevel(this)?.Clipboard, url);
        ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T(copied ? "Main_UrlCopied" : "Main_CopyFailed"));
    }

        /// <summary>
        /// Uses the text box's server, not `_uploadServerUrl`, and reloads the timeline before
        /// refreshing the link list, one after the other.
        /// </summary>
        private async void ShareLinkRefreshEventsClicked(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_shareLinkId)) return;
        string serverUrl = (ServerUrlTextBox.Text ?? "").Trim().TrimEnd('/');
        await LoadShareLinkEventsAsync(serverUrl, _shareLinkId);
        await RefreshShareLinksAsync();
    }

        /// <summary>
        /// Each await is followed by Changed(), which turns true once the window is closing or the
        /// transfer context captured at entry no longer holds, so a late response is never applied
        /// to a different overlay. Failures are only logged; non-success statuses that count as
        /// defects are also reported to telemetry, with a tag that carries the status code.
        /// </summary>
        private async Task LoadShareLinkEventsAsync(string serverUrl, string linkId)
    {
        if (string.IsNullOrWhiteSpace(serverUrl) || _isClosing) return;
        var transferContext = CaptureTransferContext();
        bool Changed() => _isClosing || !BelongsToTransferContext(transferContext);
        if (Changed()) return;
        try
        {
            // The API base is used only to look up the access token; the events request itself
            // goes to `serverUrl`.
            string apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            string token = await _auth.ResolveFreshAccountAccessTokenAsync(apiBaseUrl, BuildSessionCandidateFolders());
            if (Changed()) return;
            using HttpClient http = BuildAccountBearerClient(token, TimeSpan.FromSeconds(10), serverUrl);
            using HttpResponseMessage resp = await http.GetAsync($"{serverUrl}/share-links/{Uri.EscapeDataString(linkId)}/events");
            if (Changed()) return;
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog($"[sharelink] events HTTP {(int)resp.StatusCode}");
                if (ShareLinkEventsFailureIsDefect((int)resp.StatusCode))
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        $"Share-link events timeline did not load: HTTP {(int)resp.StatusCode}",
                        "sharelink",
                        $"sharelink-events-http-{(int)resp.StatusCode}");
                }
                return;
            }
            // Property names are matched ignoring case.
            ShareLinkEventsResponse? result = await resp.Content.ReadFromJsonAsync<ShareLinkEventsResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A null body leaves the panel as it was.
            if (result is null || Changed()) return;
            List<ShareLinkEventViewModel> vms = result.Events.Select(ev => new ShareLinkEventViewModel(ev)).ToList();
            ShareLinkEventsList.ItemsSource = vms;
            ShareLinkEventsPanel.IsVisible = true;
        }
        catch (Exception ex)
        {
            // Token, network and JSON errors all land here and are logged only if the overlay
            // still belongs to this request.
            if (Changed()) return;
            AppendLog($"[sharelink] events error: {ex.Message}");
        }
    }

    private void JoinWithLinkClicked(object? sender, RoutedEventArgs e)
    {
        // The link entry point opens the sign-in dialog rather than the join overlay directly.
        OpenSignInDialog(speakInviteLanguage: true);
    }

    // Paired with the reset in JoinFolderPathChanged: editing the destination path
    // clears the verdict this shows.
    private void ShowJoinDestinationError(string message)
    {
        JoinStatusTextBlock.Text = message;
        _joinStatusIsDestinationVerdict = true;
        // The destination field is the control being asked to change — make it visible
        // even in flows that had hidden it.
        JoinFolderRow.IsVisible = true;
    }

    private void JoinFolderPathChanged(object? sender, TextChangedEventArgs e)
    {
        // Only a destination verdict is cleared by typing, so other status messages stay while the
        // path is edited.
        if (!_joinStatusIsDestinationVerdict) return;
        JoinStatusTextBlock.Text = string.Empty;
        _joinStatusIsDestinationVerdict = false;
    }

    /// <summary>
    /// Opens the join overlay in whichever mode the caller's entry point assumed — the
    /// real scope is only known once the link has been submitted.
    /// </summary>
    /// <param name="updateBrowserStatus">False keeps the status line as it is (a link handed over
    /// from the browser sign-in already says what is happening).</param>
    private void OpenJoinFolderOverlay(string? prefilledUrl = null, bool isAccountLinkAttempt = false,
        bool updateBrowserStatus = true)
    {
        JoinWithLinkTitleText.Text = Loc.T(isAccountLinkAttempt
            ? "Main_JoinThisDevice" : "Main_JoinWithLinkTitle");
        JoinWithLinkSubtitleText.Text = Loc.T(isAccountLinkAttempt
            ? "Main_LinkDeviceSubtitle" : "Main_JoinWithLinkSubtitle");
        JoinLinkTextBox.Text = prefilledUrl ?? string.Empty;
        // Whether or not the status line is rewritten, the mode fields below are always set from
        // the entry point.
        if (updateBrowserStatus)
        {
            JoinStatusTextBlock.Text = isAccountLinkAttempt
                ? Loc.T("Main_ResolvingInvite")
                : string.Empty;
            _joinStatusIsDestinationVerdict = false;
        }
        // What the entry point assumed; what the server reports can overrule it.
        _joinEntryPointDeclaredAccountLink = isAccountLinkAttempt;
        _joinIsAccountLinkAttempt = isAccountLinkAttempt;
        // The destination path is cleared on every open, and the folder row is shown only for
        // folder invites.
        JoinFolderPathTextBox.Text = string.Empty;
        JoinFolderRow.IsVisible = !isAccountLinkAttempt;
        ResetJoinPreview();
        ApplyJoinStatusTone(isError: false);
        // Re-enables Confirm in case an earlier run left it disabled.
        JoinConfirmButton.IsEnabled = true;
        JoinFolderOverlay.IsVisible = true;
    }

    /// <summary>
    /// Reconciles the overlay to the link's REAL scope once the server has said what it
    /// is. Switching modes turns the folder row on or off to match.
    /// </summary>
    private void ApplyJoinLinkScope(string serverScope)
    {
        // IsAccountLinkJoin weighs the entry point's assumption against the server's scope; when
        // the result already matches the current mode, nothing is logged or changed.
        bool actual = InviteScopePolicy.IsAccountLinkJoin(
            _joinEntryPointDeclaredAccountLink, serverScope);
        if (actual == _joinIsAccountLinkAttempt) return;

        DiagLog.Step("JOIN", $"server says this link is scope={serverScope}; "
            + $"treating it as {(actual ? "an account link" : "a folder invite")} "
            + $"(the entry point assumed {(_joinEntryPointDeclaredAccountLink ? "an account link" : "a folder invite")})");
        _joinIsAccountLinkAttempt = actual;
        JoinWithLinkTitleText.Text = Loc.T(actual
            ? "Main_JoinThisDevice" : "Main_JoinWithLinkTitle");
        JoinWithLinkSubtitleText.Text = Loc.T(actual
            ? "Main_LinkDeviceSubtitle" : "Main_JoinWithLinkSubtitle");
        JoinFolderRow.IsVisible = !actual;
    }

    private void CloseJoinFolderOverlayClicked(object? sender, RoutedEventArgs e)
    {
        CloseJoinFolderOverlay();
    }

    /// <summary>
    /// Restores the defaults (folder row shown, Confirm enabled) so the next open starts clean;
    /// OpenJoinFolderOverlay then applies the mode again.
    /// </summary>
    private void CloseJoinFolderOverlay()
    {
        JoinStatusTextBlock.Text = string.Empty;
        ResetJoinPreview();
        ApplyJoinStatusTone(isError: false);
        JoinFolderRow.IsVisible = true;
        JoinConfirmButton.IsEnabled = true;
        JoinFolderOverlay.IsVisible = false;
    }

    private async void JoinBrowseFolderClicked(object? sender, RoutedEventArgs e)
    {
        string startPath = JoinFolderPathTextBox.Text ?? string.Empty;
        // Starts the picker at the typed path if it exists, otherwise at the default folder.
        string suggestedStartPath = Directory.Exists(startPath)
            ? startPath
            : LauncherHelpers.GetDefaultFolder();

        IStorageFolder? firstFolder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Main_Picker_SelectLocalFolderForShared"),
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(suggestedStartPath)
        })).FirstOrDefault();

        // Cancelling the picker leaves the current path untouched.
        if (firstFolder is null)
        {
            return;
        }

        // The picker can return an item with no local path.
        string? localPath = firstFolder.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            DiagLog.Warn("JOIN", $"folder picker returned no local path for '{firstFolder.Name}'");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "The folder picker returned an item with no usable local path, "
                + "so Join had no destination to fill in.",
                "folders",
                "folder-picker-no-local-path-join");
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                Loc.TF("Send_Reject_NoLocalPath", firstFolder.Name));
            return;
        }

        JoinFolderPathTextBox.Text = localPath;
    }

    /// <summary>
    /// The flag blocks a second click until the run ends, and the finally block clears it even if
    /// the join throws. A button press always runs interactively, so the QA flag is cleared first.
    /// </summary>
    private async void JoinConfirmClicked(object? sender, RoutedEventArgs e)
    {
        if (_joinInFlight)
        {
            DiagLog.Step("JOIN", "ignored a second Join while one was still in flight");
            return;
        }

        _joinInFlight = true;
        _joinQaNonInteractive = false;
        try
        {
            await RunJoinConfirmAsync(sender, e);
        }
        finally
        {
            _joinInFlight = false;
        }
    }

    /// <summary>
    /// Bypasses the in-flight guard and leaves the flag alone; OfferDeviceRehomeAsync uses it to
    /// retry the join.
    /// </summary>
    private Task RunNestedJoinConfirmAsync()
    {
        return RunJoinConfirmAsync(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Sets the flag without checking it and keeps `_joinQaNonInteractive` as the caller set it for
    /// the run, clearing both once the run ends.
    /// </summary>
    private async void StartQaJoinConfirmRun()
    {
        _joinInFlight = true;
        try
        {
            await RunJoinConfirmAsync(this, new RoutedEventArgs());
        }
        finally
        {
            _joinInFlight = false;
            _joinQaNonInteractive = false;
        }
    }

    // Shares the same in-flight guard as JoinConfirmClicked.
    private async void StartGuardedJoinConfirmRun()
    {
        // If a run is already active, the request is logged and dropped.
        if (_joinInFlight)
        {
            DiagLog.Step("JOIN", "ignored a second join start while one was still in flight");
            return;
        }
        _joinInFlight = true;
        _joinQaNonInteractive = false;
        try { await RunJoinConfirmAsync(this, new RoutedEventArgs()); }
        finally { _joinInFlight = false; }
    }

    /// <summary>
    /// True only when all three hold: signed out on purpose, no live session, and not an account
    /// link. For example (true, false, false) gives true, while any account-link attempt gives
    /// false.
    /// </summary>
    internal static bool ShouldRecoverAccountBeforeFolderJoin(
        bool signedOutDeliberately, bool hasLiveAccountSession, bool isAccountLinkAttempt)
    {
        return signedOutDeliberately && !hasLiveAccountSession && !isAccountLinkAttempt;
    }

    /// <summary>
    /// A recovered resume may re-submit an invite ONLY when the recovered account
    /// is provably the one that parked it. An absent or blank parked owner, or a
    /// blank restored account, means the parking account is unobservable.
    /// </summary>
    internal static bool ShouldAutoSubmitRecoveredInvite(string? parkedOwnerUserId, string? restoredOwnerUserId)
    {
        // Both ids are trimmed and compared exactly, so " u1 " matches "u1", "U1" does not match
        // "u1", and a null or blank id on either side gives false.
        string recorded = parkedOwnerUserId?.Trim() ?? string.Empty;
        string recovered = restoredOwnerUserId?.Trim() ?? string.Empty;
        return recorded.Length > 0
            && recovered.Length > 0
            && string.Equals(recorded, recovered, StringComparison.Ordinal);
    }

    /// <summary>
    /// Asks whether to move this device onto the other account; with consent, releases
    /// the device and retries the join.
    /// </summary>
    private async Task<bool> OfferDeviceRehomeAsync(string rawLink)
    {
        // The dialog is given the current account email and folder count.
        var dialog = new RehomeDeviceDialog(_accountEmail, _folders.Count);
        await dialog.ShowDialog(this);
        if (dialog.Choice != DeviceRehomeChoice.Rehome)
        {
            DiagLog.Step("JOIN", "re-home declined — device stays on its current account");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Join blocked by device_owned_by_other_account and the user declined to re-home: "
                + "the device stays on its current account and the account link cannot be used here.",
                "launcher-join",
                "launcher-join-device-rehome-declined");
            JoinStatusTextBlock.Text = Loc.T("Main_JoinDeviceOwnedStayed");
            return false;
        }
        // Set before the release; ShowDeviceRehomeReleaseFailure resets it if the release fails.
        _joinRehomeAttempted = true;
        // Retry the join only once the device has actually been released; otherwise stay
        // on the current account with an actionable message.
        try
        {
            if (!await ReleaseDeviceForRehomeAsync())
            {
                ShowDeviceRehomeReleaseFailure();
                return false;
            }
        }
        catch (Exception ex)
        {
            DiagLog.Write($"[JOIN] rehome release threw{Environment.NewLine}{ex}");
            ShowDeviceRehomeReleaseFailure(ex);
            return false;
        }
        // Reopening resets the overlay to account-link mode with the raw link filled in. The retry
        // message is set afterwards because opening sets the "resolving" status.
        OpenJoinFolderOverlay(rawLink, isAccountLinkAttempt: true);
        JoinStatusTextBlock.Text = Loc.T("Main_JoinRetryingAfterRehome");
        // Returns true once the nested join finishes, whatever its outcome.
        await RunNestedJoinConfirmAsync();
        return true;
    }

    private void ShowDeviceRehomeReleaseFailure(Exception? thrown = null)
    {
        _joinRehomeAttempted = false;
        JoinStatusTextBlock.Text = Loc.T("Main_JoinDeviceRehomeFailed");
        // Hand control back to the user: the overlay stays open with its join content.
        JoinConfirmButton.IsEnabled = true;
        var (message, tags) = DeviceRehomeReleaseFailureNotice(thrown);
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(message, "launcher-join", tags);
    }

    internal static (string Message, string[] Tags) DeviceRehomeReleaseFailureNotice(Exception? thrown)
    {
        // The exception is folded into the message as TYPE NAME ONLY (and the tag): never
        // ex.Message, which may carry invite or account-link secrets.
        return thrown is not null
            ? ("Releasing the device for re-home threw " + thrown.GetType().Name + ".",
               ["launcher-join-device-rehome-release-threw", thrown.GetType().Name])
            : ("Could not finish releasing the device for re-home.",
               ["launcher-join-device-rehome-release-failed"]);
    }

        internal bool QaShowDeviceRehomeReleaseFailure()
    {
        // Works only with isolated QA storage and a QA control port; otherwise it returns false
        // without touching the UI.
        if (!LauncherRuntimeOptions.HasIsolatedQaStorage || !LauncherRuntimeOptions.QaControlPort.HasValue)
        {
            return false;
        }
        OpenJoinFolderOverlay(prefilledUrl: null, isAccountLinkAttempt: true);
        ShowDeviceRehomeReleaseFailure();
        return true;
    }

    private async Task<bool> ReleaseDeviceForRehomeAsync()
    {
        // If pinning fails, the method returns false before any account state has changed.
        if (!PinLegacyClipboardKeysToOutgoingOwner(null))
        {
            return false;
        }
        // AdvanceAccountGeneration BEFORE the first await.
        AdvanceAccountGeneration();
        DisposeManagedRemoteDesktop();
        // The leaving user, device and server are captured first because the steps below clear
        // them.
        string? leavingUserId = _verifiedUserId;
        string leavingDeviceId = _deviceId;
        VellaTor.Launcher.Cross.Services.RehomeTransferRecoveryStore.Remember(leavingUserId, leavingDeviceId);
        string leavingServerUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim());
        string? leavingAccessToken = null;
        try
        {
            // A token failure is only logged; retirement then runs with an empty token.
            leavingAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(leavingServerUrl, BuildSessionCandidateFolders());
        }
        catch (Exception ex) { DiagLog.Warn("JOIN", "could not resolve a fresh token before re-home: " + ex.Message); }
        DiagLog.Step("JOIN", "re-homing device off account=" + (leavingUserId ?? "(anonymous)") + " — new device identity");
        // Background work is stopped before any account data is cleared.
        StopAgent();
        _folderRunner.ForgetAll();
        _clipboardSync.Disable();
        _deviceRefreshTimer.Stop();
        // Retiring the previous identity is best effort: the re-home continues either way.
        try
        {
            using CancellationTokenSource retirementTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            // Retirement gets at most 12 seconds, and its result only decides which log line is
            // written.
            bool dropKnownToHaveHappened = await DeviceRehomeRetirement.TryRetireAsync(
                leavingServerUrl,
                leavingAccessToken ?? string.Empty,
                leavingDeviceId,
                AppendLog,
                "device_rehome",
                retirementTimeout.Token);
            if (dropKnownToHaveHappened)
            {
                DiagLog.Ok("JOIN", "retired previous device identity " + leavingDeviceId + " before re-home");
            }
            else
            {
                DiagLog.Warn("JOIN", "could not retire previous device identity " + leavingDeviceId + "; continuing re-home");
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("JOIN", "previous device retirement failed during re-home: " + ex.Message);
        }
        // Folders are parked while the leaving user id is still known, and each folder's auth
        // sessions are cleared by path before the list is emptied.
        ParkLeavingAccountFolders(leavingUserId);
        foreach (FolderEntry folder in _folders)
        {
            _auth.ClearFolderAuthSessions(folder.LocalPath);
        }
        _auth.ClearAccountSession();
        _folders.Clear();
        ParkAccountLocalStores();
        _contactsFolderId = null;
        RefreshFolderViewModels();
        ClearDeviceRoster();
        _settingsView.ClearToken();
        _verifiedUserId = null;
        PreviousAccountFolderIds();
        ForgetDeliveryReceiptsForAccountChange();
        _accountEmail = null;
        _lastDeviceLinkMint = null;
        _lastAccountLinkInvite = null;
        _signedOutDeliberately = false;
        // New device identity so the new account's enrollment and FolderId membership are independent of the old account.
        _deviceId = Guid.NewGuid().ToString("N");
        VellaTor.Core.Diagnostics.ProductAnalytics.Configure(_deviceId, null, _planState?.Plan);
        // Persists the cleared account binding and the new device id.
        SaveSettings();
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "Device re-homed onto another account after device_owned_by_other_account: "
            + "the local account binding was released and a new device identity minted, with the user's consent.",
            "launcher-join",
            "launcher-join-device-rehomed");
        AppendUserLog(Loc.T("Log_DeviceRehomed"));
        return true;
    }

        private async Task ResumePendingJoinIfAnyAsync()
    {
        // With no stored record there is nothing to resume; otherwise the record is kept in memory
        // for the rest of the flow.
        PendingJoinRecord? pending = PendingJoinStore.Load();
        if (pending is null) return;
        _volatilePendingJoin = pending;

        // A request whose cancellation was already asked for is not resumed.
        if (pending.CancellationRequested)
        {
            ShowWaitingForApprovalOverlayWithHint(
                pending.JoiningDeviceName, pending.OldDeviceMayNeedRemoval);
            // If the cancellation already won, the overlay shows that outcome; otherwise the
            // cancel handler runs again for the stored request.
            if (pending.CancellationApprovalWon)
            {
                ShowCancelledJoinApprovalWinner();
                return;
            }
            CancelWaitingForApprovalClicked(null, new RoutedEventArgs());
            return;
        }

        DiagLog.Step("JOIN", "resume pending approval");
        var service = new InviteService(pending.ServerUrl, string.Empty, AppendLog);
        // The polling lease is taken before the overlay is shown; it is then passed to
        // PollForJoinApprovalAsync with the stored request id, poll token, folder and wrap secret.
        PendingJoinPollingOwner.Lease pollingLease = await _pendingJoinPollingOwner.BeginAsync();
        ShowWaitingForApprovalOverlayWithHint(pending.JoiningDeviceName, pending.OldDeviceMayNeedRemoval);
        await PollForJoinApprovalAsync(service, pending.JoinRequestId, pending.PollToken,
            pending.FolderId, pending.JoinFolderInput, pending.WrapSecret, pollingLease);
    }

    private void ShowWaitingForApprovalOverlay(string? joiningDeviceName)
        => ShowWaitingForApprovalOverlayWithHint(joiningDeviceName, false);

    /// <summary>
    /// Every show resets the overlay: the code confirmation, the approval-won flag and the
    /// complete-join button. The fingerprint panel appears only when this device's public key
    /// yields a fingerprint, and Cancel is re-enabled with the dismiss label.
    /// </summary>
    private void ShowWaitingForApprovalOverlayWithHint(string? joiningDeviceName, bool removeOldDeviceHint)
    {
        ResetJoiningCodeConfirmation();
        WaitingForApprovalTitleText.Text = Loc.T("Main_WaitingForApprovalTitle");
        WaitingForApprovalBodyText.IsVisible = true;
        SetWaitingForApprovalHint(joiningDeviceName, removeOldDeviceHint, waitingForQuota: false);
        string? joinerFingerprint = PairingFingerprint.TryFromPublicKeyBase64(TryGetOwnE2ePublicKey());
        WaitingForApprovalFingerprintPanel.IsVisible = joinerFingerprint is not null;
        WaitingForApprovalFingerprintText.Text = joinerFingerprint ?? string.Empty;
        WaitingForApprovalStatusText.Text = Loc.T("Main_WaitingForApproval");
        _joinCancellationApprovalWon = false;
        WaitingForApprovalCompleteJoinButton.IsVisible = false;
        WaitingForApprovalCancelButton.Content = Loc.T("Main_WaitingForApprovalDismiss");
        WaitingForApprovalCancelButton.IsEnabled = true;
        WaitingForApprovalOverlay.IsVisible = true;
    }
}
