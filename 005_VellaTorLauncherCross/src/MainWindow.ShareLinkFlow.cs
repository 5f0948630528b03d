using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.State;
using Avalonia.Controls;

namespace VellaTor.Launcher.Cross;


public partial class MainWindow
{
    /// <summary>
    /// Removes the inline progress overlay without claiming an outcome. Used
    /// when the user deliberately cancels an in-flight upload: the server may
    /// have already issued a link, so failure copy would lie in the other
    /// direction.
    /// </summary>
    internal void CancelShareUploadUi(long attempt)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress)
            return;
        // A visible manual file operation in the composer gets its own typed
        // exit; the generic cancellation copy would clear its review state first.
        ShareUploadRequest? cx = _shareUploadRequest;
        // The request is matched by its runtime type name, so the check fails for a renamed or
        // derived type; the kind chosen here decides which composer operation is looked up next.
        ManualSendOperationKind cxKind = cx?.GetType().Name == "FileComposerLinkRequest"
            ? ManualSendOperationKind.FileComposerLink
            : ManualSendOperationKind.File;
        // When the composer shows this upload's own file operation, only the pill is removed and
        // the status text is left alone, so the composer keeps its review state.
        if (_shareUploadOwnsComposer && _manualSendView.HasVisibleFileOperation(cxKind))
        {
            _uploadInProgress = false;
            HideUploadPill();
            return;
        }
        // The flag drops before the pill hides, so progress that arrives late for this attempt
        // finds no upload in progress.
        _uploadInProgress = false;
        HideUploadPill();
        ShareLinkStatusText.Text = Loc.T("Main_UploadCancelled");
        ShareLinkStatusText.IsVisible = true;
        ShareLinkCreateButton.IsEnabled = true;
        // A composer that started the upload gets the cancellation as a retryable failure, so its
        // review state is replaced rather than left showing progress.
        if (_shareUploadOwnsComposer)
            _manualSendView.SetLinkUploadFailed(Loc.T("Main_UploadCancelled"), true);
    }

    /// <summary>
    /// Re-renders the share-link upload's visible surface - the upload pill and
    /// the progress or recovery-warning text - in the current language. Cheap
    /// no-op when nothing is uploading.
    /// </summary>
    private void RelocalizeShareUpload()
    {
        // The pill re-derives its text from its current state, so a language
        // switch mid-upload is not left in the old language.
        if (_uploadPillState is { } pillState)
        {
            // Read before ShowUploadPill, which resets the "link on the clipboard" flag that this
            // block puts back for a finished upload.
            bool hadLink = _uploadPillAdvertisesLink;
            ShowUploadPill(pillState, _uploadLastPct);
            if (hadLink && pillState == UploadPillState.Done)
            {
                // ShowUploadPill cleared the "a link is on the clipboard" claim
                // this finished upload must keep.
                _uploadPillAdvertisesLink = true;
                UpdateUploadPillVisibility();
            }
        }

        if (_uploadInProgress)
        {
            // The current generation is passed, so the re-render counts as the live attempt rather
            // than a stale one.
            ApplyShareUploadProgress(_shareUploadGeneration, _uploadLastPct);
            return;
        }

        // A recovery warning still on screen for the current attempt is
        // re-derived rather than left in the old language.
        if (IsCurrentShareUpload(_shareRecoveryWarningAttempt)
            && ShareLinkStatusText.IsVisible
            && string.Equals(ShareLinkStatusText.Text, _shareRecoveryWarningText, StringComparison.Ordinal))
        {
            ShowShareLinkRecoveryWarning(_shareRecoveryWarningAttempt);
        }
    }

    private void ResetShareUploadUi()
    {
        // Invalidate any completion still in flight before clearing the fields it uses.
        _shareUploadGeneration++;
        _shareRecoveryWarningAttempt = 0;
        _shareRecoveryWarningText = null;

        _uploadInProgress = false;
        _uploadLastPct = 0;
        // Ownership is cleared along with the request, so a later cancel cannot send its copy to a
        // composer this upload no longer holds.
        _shareUploadOwnsComposer = false;
        _shareUploadRequest = null;
        _inlineShareRetryRequest = null;
        _uploadFilePath = _uploadFileName = _uploadServerUrl = _uploadRecipientEmail = null;
        _shareLinkId = null;
        HideUploadPill();

        // The generic window overlay may hold either the progress card or a
        // success banner; both must go with the upload that owns them.
        ShareLinkOverlay.IsVisible = false;
        ShareLinkUrlTextBox.Text = string.Empty;
    }

    /// <summary>
    /// Wires the operating-system menu actions. Requests are posted to the UI
    /// thread. A first start launched by one of those actions starts minimized
    /// and not activated.
    /// </summary>
    private void InitializeShellActions()
    {
        // A start caused by a menu action should not take focus from the file manager the user
        // clicked in, so the window opens minimized and inactive.
        if (App.StartedForShellAction)
        {
            ShowActivated = false;
            Opened += (_, _) => WindowState = WindowState.Minimized;
        }

        // Requests may arrive off the UI thread. Posting them at background priority lets the
        // window's own work run first, and the discarded task depends on RunShellActionAsync
        // catching its own failures.
        Action<Services.ShellActions.ShellActionRequest> sink = request =>
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => _ = RunShellActionAsync(request),
                Avalonia.Threading.DispatcherPriority.Background);
        // The same delegate instance is released on close, so the release matches this
        // registration.
        App.SetShellActionSink(sink);

        InitializeShellSend();

        // Full-menu relabelling goes through the same queue as roster
        // refreshes, so menu writes do not run concurrently.
        Action relocalizeMenu = QueueShellMenuRefresh;
        Loc.Instance.CultureChanged += relocalizeMenu;
        // Unsubscribing on close keeps a culture change from queueing menu writes for a window
        // that is gone.
        Closed += (_, _) =>
        {
            App.ReleaseShellActionSink(sink);
            Loc.Instance.CultureChanged -= relocalizeMenu;
        };
        // One refresh is queued at start, so the menu is labelled even if the culture never
        // changes.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            relocalizeMenu, Avalonia.Threading.DispatcherPriority.Background);
    }

    private async Task RunShellActionAsync(Services.ShellActions.ShellActionRequest request)
    {
        // This check runs before any UI is touched, because a posted request can arrive after
        // closing has begun.
        if (_isClosing)
        {
            // The dying window has nothing to show for a late request.
            return;
        }

        DiagLog.Step("SHELL", $"{request.Verb} for {request.Paths.Count} item(s)");
        try
        {
            // An unknown verb matches no case and ends without a card or log line past the step
            // above.
            switch (request.Verb)
            {
                case "link":
                    await ShareViaLinkFromShellAsync(request.Paths);
                    break;
                case SendRoute:
                    await SendFromShellAsync(request);
                    break;
                case "clip":
                    await SendClipboardFromShellAsync(request);
                    break;
                case "folder":
                    await ShareFolderFromShellAsync(request);
                    break;
                case "signin":
                    SignInFromShell();
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Fail("SHELL", request.Verb, "file could not be read (" + ex.GetType().Name + ")");
            Telemetry.CaptureNotice(
                "Right-click menu action '" + request.Verb + "' could not read the file: " + ex.GetType().Name,
                "shell-action", "shell-action-file-unreadable-" + ex.GetType().Name);
            ShowShellActionResult(
                FailedTitleFor(request.Verb),
                Loc.T("Shell_Link_Unreadable"), failure: true);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHELL", request.Verb, "unexpected failure (" + ex.GetType().Name + ")");
            // An unexplained throw out of the menu is not fire-and-forget: the
            // user's right-click did nothing and the only trace is a dead
            // task.
            Telemetry.CaptureNotice(
                "Right-click menu action '" + request.Verb + "' failed unexpectedly: " + ex.GetType().Name,
                "shell-action", "shell-action-unexpected-" + ex.GetType().Name);
            ShowShellActionResult(
                FailedTitleFor(request.Verb),
                Loc.T("Shell_Action_Unexpected"), failure: true);
        }
    }

    /// <summary>
    /// The failure title for a menu action.
    /// </summary>
    private static string FailedTitleFor(string verb) => verb switch
    {
        SendRoute => Loc.T("Shell_Send_FailedTitle"),
        "clip" => Loc.T("Shell_Clip_FailedTitle"),
        "folder" => Loc.T("Shell_Folder_FailedTitle"),
        _ => Loc.T("Shell_Link_FailedTitle"),
    };

    private async Task ShareViaLinkFromShellAsync(IReadOnlyList<string> paths)
    {
        string failedTitle = Loc.T("Shell_Link_FailedTitle");
        // An empty list is rejected here as well as a multi-selection.
        if (paths.Count != 1)
        {
            // A multi-selection must not reach the single-file share-link flow; silently
            // dropping the request would look like the right-click did nothing.
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_OneFileOnly"), failure: true);
            return;
        }

        string filePath = paths[0];
        if (Directory.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_NotAFile"), failure: true);
            return;
        }

        if (!File.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_FileNoLongerAvailable"), failure: true);
            return;
        }

        // Trailing slashes are removed because the link is later built as serverUrl + "/s/"; left
        // in place, the path would get a double slash.
        string serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_ServerUrlInvalid"), failure: true);
            return;
        }

        // Both guards run before BeginShareUpload, so a refusal leaves the existing upload's state
        // untouched.
        if (ShareLinkOverlay.IsVisible)
        {
            // An open share-link dialog owns the upload surface.
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_DialogOpen"), failure: true);
            return;
        }

        // Any other upload already in progress blocks this one.
        if (_uploadInProgress)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_Busy"), failure: true);
            return;
        }

        long attempt = BeginShareUpload(
            new ShareUploadRequest(serverUrl, filePath, RecipientEmail: null, ShareLinkDefaultExpiryHours));
        // Zero means BeginShareUpload did not start an attempt; it is never a valid attempt id.
        if (attempt == 0)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_Busy"), failure: true);
            return;
        }

        string fileName = Path.GetFileName(filePath);
        ShareLinkUploadOutcome result;
        try
        {
            Task<ShareLinkUploadOutcome> upload = _shareLinkCoordinator.UploadAsync(
                serverUrl, filePath, null, ShareLinkDefaultExpiryHours,
                ShareUploadProgress(attempt));

            // Past a short delay with no result, tell the user the link is being
            // prepared. A fast start settles within the delay and shows nothing new.
            if (await Task.WhenAny(upload, Task.Delay(ShellLinkPreparingNoticeDelay)) != upload
                && IsCurrentShareUpload(attempt))
            {
                ShowNotificationCard(
                    NotificationCategory.ShellActionWorking,
                    Loc.T("Shell_Link_PreparingTitle"), fileName);
            }

            result = await upload;

            // A menu action launched on a fresh start can briefly see no session
            // while the saved one is still being verified. Retry once while
            // start-of-life is still in progress rather than sending a signed-in
            // user to sign-in.
            if (result.NoSession
                && _shellActionsSince.Elapsed < ShellColdStartSessionGrace
                && IsCurrentShareUpload(attempt))
            {
                DiagLog.Step("SHELL", "no account session yet on a fresh start; retrying once");
                await Task.Delay(ShellColdStartSessionRetryDelay);
                // A superseded attempt ends quietly; the newer attempt owns the UI.
                if (!IsCurrentShareUpload(attempt))
                    return;

                // The retry uses the same attempt's progress sink, so the pill keeps tracking one
                // upload.
                result = await _shareLinkCoordinator.UploadAsync(
                    serverUrl, filePath, null, ShareLinkDefaultExpiryHours,
                    ShareUploadProgress(attempt));
            }
        }
        catch (OperationCanceledException)
        {
            CancelShareUploadUi(attempt);
            return;
        }
        catch (Exception ex)
        {
            // File-access errors are told apart from other errors for the inline status only.
            FailShareUploadUi(attempt, ex is IOException or UnauthorizedAccessException
                ? Loc.T("Shell_Link_Unreadable") : Loc.T("Shell_Link_Unexpected"));
            // Rethrown so RunShellActionAsync logs the failure, records telemetry and shows the
            // card; the inline status has already been set here.
            throw;
        }

        // A result for an attempt that is no longer current is dropped, so it cannot overwrite a
        // newer upload's UI.
        if (!IsCurrentShareUpload(attempt))
            return;

        // A LifecycleEnded result clears the UI without a card. Only a user cancel is named.
        if (result.LifecycleEnded || result.Cancelled)
        {
            CancelShareUploadUi(attempt);
            // A cancel is named in the card, so the menu click does not seem
            // to have done nothing.
            if (result.Cancelled)
            {
                ShowShellActionResult(failedTitle,
                    Loc.T("Main_UploadCancelled"), failure: true);
            }
            return;
        }

        // The session outcomes are checked before the blocked-state outcomes and before the
        // null-link failure, so an expired session always leads to sign-in.
        if (result.NoSession || result.Status == HttpStatusCode.Unauthorized)
        {
            FailShareUploadUi(attempt, Loc.T("Main_SessionExpiredCreateLink"));
            SetSessionExpiredBannerVisible(true);
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_SignIn"), failure: true);
            return;
        }

        if (result.PriorAttemptUnconfirmed)
        {
            FailShareUploadUi(attempt, Loc.T("Main_ShareLinkPriorAttemptUnconfirmed"));
            ShowShellActionResult(failedTitle, Loc.T("Main_ShareLinkPriorAttemptUnconfirmed"), failure: true);
            Telemetry.CaptureNotice(
                "Share-link upload blocked: an earlier attempt for this file was never confirmed",
                "sharelink", "sharelink-prior-attempt-unconfirmed");
            return;
        }

        if (result.RetryStateUnavailable)
        {
            FailShareUploadUi(attempt, Loc.T("Main_ShareLinkLocalStateUnavailable"));
            ShowShellActionResult(failedTitle, Loc.T("Main_ShareLinkLocalStateUnavailable"), failure: true);
            Telemetry.CaptureNotice(
                "Share-link upload blocked: the local retry-intent store is unavailable",
                "sharelink", "sharelink-retry-intent-unavailable");
            return;
        }

        ShareLinkResponse? link = result.Link;
        if (link is null)
        {
            // Status, body and the no-response flag go to the same helper that picks the text, the
            // retry choice and the failure record, so all three agree.
            string failureText = Services.ShareLinkUploadPresentation.Failure(
                result.Status, result.Body, result.NoResponse);
            FailShareUploadUi(attempt, failureText,
                Services.ShareLinkUploadPresentation.AllowsRetry(result.Status, result.Body));
            ShowShellActionResult(failedTitle, failureText, failure: true);
            Services.ShareLinkUploadPresentation.RecordFailure(
                result.Status, result.Body, result.NoResponse);
            return;
        }

        DiagLog.Ok("SHELL", "share link created id=" + link.Id);
        Funnel.Event("first_value_done", "kind=b");
        // The URL is serverUrl (trailing slash removed), then "/s/", the token and the fragment,
        // with no separator added before the fragment.
        string url = serverUrl + "/s/" + link.Token + link.E2eFragment;

        ApplyShareLinkCreatedUi(link, serverUrl, string.Empty);

        // Only a confirmed done clears the inline state: a late push for a
        // cancelled/failed attempt must not mark success mid-cleanup.
        CompleteShareUploadUi(attempt, link.Id);

        bool copied = await ClipboardCopy.TrySetTextAsync(
            TopLevel.GetTopLevel(this)?.Clipboard, url);
        AppendUserLog($"[sharelink] created id={link.Id} expires={link.ExpiresAtUtc:u} from the file menu");
        // A failed copy is reported as a failure card under the "created" title, because the link
        // exists even though it is not on the clipboard.
        if (copied)
            DiagLog.Ok("SHELL", $"link copied to the clipboard id={link.Id} saved-on-device={result.LocalRecoverySaved}");
        else
            DiagLog.Fail("SHELL", "copy link", "clipboard refused the link id=" + link.Id);

        if (!copied)
        {
            ShowShellActionResult(Loc.T("Shell_Link_CreatedTitle"),
                Loc.TF("Shell_Link_CopyFailed", fileName), failure: true);
            Telemetry.CaptureNotice(
                "Share link from the file menu was created but could not be copied to the clipboard",
                "shell-action", "shell-sharelink-copy-failed");
        }
        else
        {
            string staleness = Loc.TF("Shell_Link_CopiedBody", fileName,
                LauncherHelpers.FormatDurationWords(link.ExpiresAtUtc - DateTimeOffset.UtcNow));
            // The card warns when the link could not be saved on the device.
            if (!result.LocalRecoverySaved)
                staleness += " " + Loc.T("Shell_Link_RecoveryNotSaved");
            ShowShellActionResult(Loc.T("Shell_Link_CopiedTitle"), staleness, failure: false);
        }

        // A refresh failure is only logged, so the success card already shown is not turned into a
        // failure.
        try
        {
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHELL", "refresh links", "after a menu share link", ex);
        }
    }

    /// <summary>
    /// Shows a menu action's outcome as a notification card and records it in
    /// the log.
    /// </summary>
    private void ShowShellActionResult(string title, string body, bool failure)
    {
        ShowNotificationCard(
            failure ? NotificationCategory.ShellActionFailure : NotificationCategory.ShellActionResult,
            title, body);
        AppendLog(body);
    }

    /// <summary>
    /// Recent recipients for the right-click menu, kept in the app data folder.
    /// </summary>
    private Services.ShellActions.ShellRecents ShellRecentsStore =>
        _shellRecents ??= new Services.ShellActions.ShellRecents(
            Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "shell-recents.json"));

    /// <summary>
    /// Keeps the right-click menu in step with the composer: a change in targets
    /// refreshes it, and a send settled from the window (other than a file or
    /// link send) records its recipient as recent.
    /// </summary>
    private void InitializeShellSend()
    {
        _manualSendView.TargetsChanged += (_, _) => QueueShellMenuRefresh();
        _manualSendView.SendSettled += (_, settled) =>
        {
            // Settlements that happen while a menu send runs are not recorded here, and neither
            // are file or link sends.
            if (!_shellSendRunning && settled.Sent && settled.Kind is not (ManualSendOperationKind.File or ManualSendOperationKind.Link))
                NoteShellRecent(settled.Target);
        };
    }

    /// <summary>
    /// Roster signals arrive in bursts; a refresh already queued absorbs the
    /// rest, and the writes to the menu run one after another.
    /// </summary>
    private void QueueShellMenuRefresh()
    {
        // One pending refresh absorbs a burst of signals. Nothing is queued once closing has
        // started.
        if (_shellMenuRefreshQueued || _isClosing)
            return;

        _shellMenuRefreshQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before the model is composed, so a signal that arrives during
            // this work queues a fresh refresh instead of being lost.
            _shellMenuRefreshQueued = false;
            // && binds tighter than ||: the roster is complete when the account roster is known
            // and either contacts are off, or the contact snapshot is fresh and both capabilities
            // are known.
            bool rosterComplete = _accountRosterKnown
                && (!FeatureFlags.Contacts
                    || _contactStore.Health == ContactSnapshotHealth.Fresh
                        && _contactSendCapability.HasValue
                        && _contactClipboardCapability.HasValue);
            var model = Services.ShellActions.ShellMenuModel.ComposeForRefresh(
                AccountSessionForUi, !string.IsNullOrEmpty(_verifiedUserId),
                _signedOutDeliberately, rosterComplete, ShellRecentsStore.Load(_verifiedUserId),
                _manualSendView.OwnDeviceTargets, _manualSendView.ContactSendTargets,
                _manualSendView.ContactClipboardAvailable);
            // Each write is chained after the previous one on the UI context, so menu writes never
            // overlap. ContinueWith runs even when the previous write faulted, and Unwrap waits
            // for the inner RefreshAsync.
            _shellMenuWrite = _shellMenuWrite
                .ContinueWith(
                    _ => Services.ShellActions.ShellMenuInstaller.RefreshAsync(model),
                    TaskScheduler.FromCurrentSynchronizationContext())
                .Unwrap();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void NoteShellRecent(ManualSendTarget target)
    {
        if (!target.IsSet)
            return;

        // A recent that fails to save still queues a refresh; the menu simply keeps its previous
        // order.
        if (!ShellRecentsStore.Record(
                _verifiedUserId, Services.ShellActions.ShellTarget.Token(target)))
        {
            DiagLog.Warn("SHELL", "recent recipient not saved; the menu keeps its previous order");
        }
        QueueShellMenuRefresh();
    }

    /// <summary>
    /// Sends files from the menu. Without a chosen target the files are loaded
    /// into the composer and the window is brought up; with one, the send runs
    /// behind the menu's send gate.
    /// </summary>
    private async Task SendFromShellAsync(Services.ShellActions.ShellActionRequest request)
    {
        string failedTitle = Loc.T("Shell_Send_FailedTitle");
        if (!IsSignedIn)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Send_SignIn"), failure: true);
            return;
        }
        // One folder in the selection rejects the whole batch. An empty selection passes both
        // checks.
        if (request.Paths.Any(Directory.Exists))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Send_FilesOnly"), failure: true);
            return;
        }
        if (!request.Paths.All(File.Exists))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_FileNoLongerAvailable"), failure: true);
            return;
        }

        if (request.Target is null)
        {
            // A composer that already holds a draft, or cannot take files now,
            // is not overwritten.
            if (_manualSendView.HoldsDraft || !_manualSendView.AcceptsFiles)
            {
                BringWindowUp(SendRoute);
                ShowShellActionResult(failedTitle, Loc.T("Shell_Send_ComposerBusy"), failure: true);
                return;
            }

            await _manualSendView.AcquireFilesAsync(request.Paths.Select(
                path => (path, Path.GetFileName(path))).ToArray());
            BringWindowUp(SendRoute);
            return;
        }

        // A send with a target runs through the send gate.
        await _shellSendGate.RunAsync(() => SendFileFromShellCoreAsync(request));
    }

    /// <summary>
    /// Loads a menu batch into the composer and sends it. If any file could not
    /// be prepared, the batch fails as a whole.
    /// </summary>
    private async Task<Services.ShellActions.ManualSendEnd> SendCollectionFromShellAsync(
        IReadOnlyList<string> paths, ManualSendTarget target)
    {
        await _manualSendView.AcquireFilesAsync(
            paths.Select(path => (path, Path.GetFileName(path))).ToArray());

        // A count mismatch means some files were dropped while being prepared; the batch is failed
        // instead of sending the remainder.
        if (_manualSendView.SelectedFiles.Count != paths.Count
            || _manualSendView.SelectedFiles.Any(file => !file.IsValid))
        {
            _manualSendView.SetSendFailed(Loc.T("Send_BatchPreparationFailed"));
            // The batch failure is reported through the composer, so this returns Settled like a
            // normal send.
            return Services.ShellActions.ManualSendEnd.Settled;
        }

        await SendManualFileAsync(target);
        return Services.ShellActions.ManualSendEnd.Settled;
    }

    private async Task SendClipboardFromShellAsync(Services.ShellActions.ShellActionRequest request)
    {
        string failedTitle = Loc.T("Shell_Clip_FailedTitle");
        if (!IsSignedIn)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Send_SignIn"), failure: true);
            return;
        }

        if (request.Target is null)
        {
            // No own-devices form for clipboard: point at the Contacts tab, where
            // the same verb goes to a contact.
            BringWindowUp(ContactsRoute);
            return;
        }

        if (request.Paths.Count != 1)
        {
            // Clipboard text comes from one selected file.
            ShowShellActionResult(failedTitle, Loc.T("Shell_Clip_OneFileOnly"), failure: true);
            return;
        }

        string filePath = request.Paths[0];
        if (Directory.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Clip_NotAFile"), failure: true);
            return;
        }

        if (!File.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_FileNoLongerAvailable"), failure: true);
            return;
        }

        await _shellSendGate.RunAsync(() => SendClipboardFromShellCoreAsync(request, filePath));
    }

    private async Task ShareFolderFromShellAsync(Services.ShellActions.ShellActionRequest request)
    {
        // Opens the folders page and, for a folder not yet in the list, adds it
        // before opening its invite.
        string failedTitle = Loc.T("Shell_Folder_FailedTitle");
        // Only one path that is an existing directory is accepted; files and multi-selections get
        // the same message.
        if (request.Paths.Count != 1 || !Directory.Exists(request.Paths[0]))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Folder_OneOnly"), failure: true);
            return;
        }

        string folderPath = request.Paths[0];
        // The page is brought up before the sign-in check, so a signed-out user still lands
        // somewhere visible.
        BringWindowUp("folders");

        if (!IsSignedIn)
            return;

        if (FindFolderByRoot(folderPath) is null)
        {
            if (_addFolderInProgress)
            {
                ShowShellActionResult(failedTitle, Loc.T("Shell_Folder_AddBusy"), failure: true);
                return;
            }

            // Direct dispatch: the menu action is the consent for a folder that
            // is not yet in the list.
            string displayName = Path.GetFileName(folderPath.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The flag is set before the await so a second menu request is refused while the add
            // runs, and finally clears it even if the add throws.
            _addFolderInProgress = true;
            SetAddFolderBusy(true);
            try
            {
                await AddFolderCoreAsync(new AddFolderPick(folderPath, displayName));
            }
            finally
            {
                _addFolderInProgress = false;
                SetAddFolderBusy(false);
            }
        }

        // Once the folder is in the list, open its invite.
        if (FindFolderByRoot(folderPath) is { } settled)
            OpenInviteOverlayForFolder(settled.FolderId);
    }

    private void SignInFromShell()
    {
        // A window with no card and no explanation reads as a tray app that
        // silently does nothing when it needs someone to sign in.
        BringWindowUp(HomeRoute);
    }

    private FolderEntry? FindFolderByRoot(string localPath) =>
        _folders.FirstOrDefault(folder => !string.IsNullOrWhiteSpace(folder.LocalPath)
            // A folder nested inside this path, or an ancestor of it, is not this
            // folder.
            && SyncRootOverlapPolicy.Relate(folder.LocalPath!, localPath, null)
                == SyncRootRelation.SameFolder);

    private void BringWindowUp(string route)
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Shell.NavigateTo(route);
    }

    /// <summary>
    /// Waits for a token's target to turn up at the composer, bounded by the
    /// cold-start window. A timeout means the target is gone.
    /// </summary>
    private async Task<ManualSendTarget?> WaitForShellTargetAsync(
        string token, Func<IEnumerable<ManualSendTarget>> available)
    {
        while (true)
        {
            if (Services.ShellActions.ShellTarget.Find(token, available()) is { } found)
                return found;

            // The wait ends at the same grace as the session retry; null tells the caller the
            // target is gone.
            if (_isClosing || _shellActionsSince.Elapsed >= ShellColdStartSessionGrace)
                return default;

            await Task.Delay(ShellTargetWaitPoll);
        }
    }

    /// <summary>
    /// Hands one menu send to the composer and waits for its outcome. A link
    /// settlement from the composer does not count as the send finishing.
    /// </summary>
    private async Task<ShellSendResult> RunShellSendAsync(
        string label, Func<Task<Services.ShellActions.ManualSendEnd>> send)
    {
        // Continuations run asynchronously so awaiting code does not run inline inside the
        // composer's event raise.
        var settled = new TaskCompletionSource<SendSettledEventArgs>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void handler(object? _, SendSettledEventArgs e)
        {
            // Link settlements are ignored, as stated above, so only the file or clipboard outcome
            // completes the wait.
            if (e.Kind != ManualSendOperationKind.Link)
                settled.TrySetResult(e);
        }

        _manualSendView.SendSettled += handler;
        // This flag keeps InitializeShellSend's handler from recording recents while a menu send
        // is in flight; it is cleared in finally.
        _shellSendRunning = true;
        try
        {
            Task<Services.ShellActions.ManualSendEnd> task = send();

            // A fast local send settles without flashing anything here; past the
            // grace with no outcome, show that the send is still running.
            Task first = await Task.WhenAny(task, settled.Task, Task.Delay(ShellLinkPreparingNoticeDelay));
            // Neither the send nor the settlement finished within the delay, so the "sending" card
            // is shown before waiting on without a timeout.
            if (first != task && first != settled.Task)
            {
                ShowNotificationCard(
                    NotificationCategory.ShellActionWorking,
                    Loc.T("Shell_Send_SendingTitle"), label);
                first = await Task.WhenAny(task, settled.Task);
            }

            Services.ShellActions.ManualSendEnd end = Services.ShellActions.ManualSendEnd.Settled;
            if (first == task)
                end = await task;
            else
                _ = task.ContinueWith(
                    t => DiagLog.Fail("SHELL", "menu send", "failed after it was handed over", t.Exception),
                    CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

            // The event result can land in the same breath as the task.
            return new ShellSendResult(settled.Task.IsCompleted ? settled.Task.Result : null, end);
        }
        finally
        {
            // The handler is removed in finally, so a send that fails does not leave it attached
            // to later settlements.
            _manualSendView.SendSettled -= handler;
            _shellSendRunning = false;
        }
    }
}
