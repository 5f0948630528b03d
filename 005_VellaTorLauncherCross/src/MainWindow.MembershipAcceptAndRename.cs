/*
 * Accepts folder-share invitations, renames folders, and drives the device-revoke,
 * account-deletion, start-over and sign-out dialogs on the main window, along with a few hooks for
 * scripted QA runs. Acceptance saves a staging record holding the chosen local path, asks the
 * relay to accept, publishes the role locally, then activates the folder. After every await it
 * checks an account-generation snapshot, so a sign-out or account switch partway through stops the
 * flow. Renaming holds a folder-operation lease and a rename-tracker operation around a PATCH to
 * the relay. Both are released in a finally block. The local folder list is updated only if the
 * account and lifecycle are still current. The last method pins legacy clipboard keys to the
 * outgoing owner before an account switch, and reports whether switching may go on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the relay accepted, the role handoff and folder activation succeeded,
    /// and the starting account is still current at the end. onFailure is called only for failures
    /// the relay reports. Earlier local stops return false with just a log entry, a toast or
    /// telemetry. onMembershipAccepted fires on relay success even if this method later returns
    /// false.
    /// </summary>
    private async Task<bool> AcceptMembershipCoreAsync(
        string folderId,
        string myUserId,
        bool showSuccessFeedback = true,
        bool useDefaultDestination = false,
        Action<InviteFailureReason>? onFailure = null,
        AccountGenerationSnapshot account = default,
        CancellationToken cancellationToken = default,
        Action? onMembershipAccepted = null)
    {
        // Checked before staging is read, so a caller whose account is already stale changes
        // nothing.
        if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken))
        {
            return false;
        }

        var staging = PendingFolderStagingStore.Get(folderId);
        // When the policy says a destination is still needed, a path is chosen and saved as new
        // staging. Otherwise the existing staging record is reused unchanged for activation.
        if (PendingMembershipActivationPolicy.NeedsDestination(staging))
        {
            // This lookup ignores case, unlike the ordinal matches in the rename code. The folder
            // may be absent, so display and owner names fall back through null.
            var folder = _contactStore.Current.Folders.FirstOrDefault(f =>
                string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            var displayName = AcceptShareDestination.ResolveDisplayName(staging?.DisplayName, folder?.DisplayName);
            var defaultDestination = AcceptShareDestination.Default(displayName, folder?.OwnerDisplayName);
            // With useDefaultDestination the dialog is skipped, so acceptance can finish without
            // user input.
            var destination = useDefaultDestination
                ? defaultDestination
                : await ChooseAcceptDestinationAsync(displayName, defaultDestination);
            if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken))
            {
                return false;
            }

            // An empty destination means the dialog was cancelled. No staging is written, so the
            // next attempt asks again.
            if (string.IsNullOrWhiteSpace(destination))
            {
                AppendUserLog("Invitation to folder '" + folderId + "' remains pending because no local destination was chosen.");
                Telemetry.CaptureNotice(
                    "Folder-share acceptance stopped before the network call because the destination dialog was cancelled.",
                    "launcher-membership",
                    new[] { "membership-accept-destination-cancelled" });
                await RefreshContactsAsync(folderId);
                return false;
            }

            // There are two collision passes. The interactive one may return empty, which is later
            // treated as invalid. The second gives both the final path and whether an existing
            // directory may be reused.
            destination = await ResolveIncomingFolderPathCollisionInteractiveAsync(destination, folderId, displayName);
            if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken))
            {
                return false;
            }

            var resolution = string.IsNullOrWhiteSpace(destination)
                ? null
                : await ResolveAcceptDestinationCollisionAsync(destination, folderId, displayName, useDefaultDestination);
            if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken))
            {
                return false;
            }

            // A null resolution or an empty Path reduces the destination to empty, which lands in
            // the invalid branch below.
            destination = resolution?.Path ?? string.Empty;
            var conflict = string.IsNullOrWhiteSpace(destination)
                ? null
                : SyncRootOverlapPolicy.FindConflict(destination, ActiveRootPaths(folderId), (Func<string, string>?)null);
            // Stops on an empty path, a path the session-path check rejects, or an overlap with an
            // active sync root. Only an overlap gets its own message from Describe; the other
            // cases show the generic still-pending text.
            if (string.IsNullOrWhiteSpace(destination)
                || !AuthTokenService.IsSafeFolderSessionPath(destination)
                || conflict is not null)
            {
                var reason = conflict is null
                    ? Loc.T("Main_InvitationStillPending")
                    : SyncRootOverlapPolicy.Describe(conflict);
                AppendUserLog("Activation of folder '" + folderId + "' is still pending: " + reason);
                Telemetry.CaptureNotice(
                    "Folder-share acceptance stopped before the network call because the local destination was invalid.",
                    "launcher-membership",
                    new[] { "membership-accept-invalid-destination" });
                ShowToast(Loc.T("Main_ToastTitle_Folders"), reason);
                await RefreshContactsAsync(folderId);
                return false;
            }

            AppendUserLog($"Invitation to '{displayName}' will be set up at '{destination}'.");
            // Staging is saved before the network call. A later exit (relay success with a failed
            // role handoff or activation, or an account change) then leaves the chosen path in
            // place for a retry.
            staging = new PendingFolderStagingRecord(folderId, destination, displayName, resolution?.AllowExistingDirectory ?? false);
            PendingFolderStagingStore.Save(staging);
        }

        // Trailing slashes are trimmed and only absolute-URI syntax is checked here. The rename
        // path also requires http or https.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return false;
        }

        // The API base is derived once and used both for the token lookup and for InviteService.
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, BuildSessionCandidateFolders());
        if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken))
        {
            return false;
        }

        // The folder relay token is used only when no fresh account token could be resolved.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            accessToken = _auth.GetCurrentFolderAccessTokenForRelay(apiServerUrl);
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            Telemetry.CaptureNotice(
                "Folder-share acceptance stopped before the network call because no account session was available.",
                "launcher-membership",
                new[] { "membership-accept-no-session" });
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
            return false;
        }

        var inviteService = new InviteService(apiServerUrl, string.Empty, AppendLog, null);
        // The relay call gets CancellationToken.None, so cancellationToken only acts at the check
        // after it. A request already sent still completes on the server.
        var result = await inviteService.AcceptMembershipAsync(folderId, myUserId, accessToken, CancellationToken.None);
        if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken))
        {
            // If the account changed while the request ran, a success is recorded only as
            // telemetry. Nothing is activated and the staging stays.
            if (result.IsSuccess)
            {
                Telemetry.CaptureNotice(
                    "Folder-share acceptance reached the relay after the initiating account changed; local activation was left staged for that account.",
                    "launcher-membership",
                    new[] { "membership-accept-stale-account-completion" });
            }
            return false;
        }

        if (result.IsSuccess)
        {
            onMembershipAccepted?.Invoke();
            var accepted = result.Value;
            // A null accepted body counts as not ready, just like a failed publish of the role to
            // the handoff path.
            var roleReady = accepted is not null
                && FolderRunnerService.TryPublishAuthoritativeRole(
                    FolderRunnerService.GetFolderRoleHandoffPath(folderId),
                    folderId,
                    myUserId,
                    accepted.Role);
            // Membership now exists on the server, but local sync cannot start. Staging is kept
            // and the toast reports a pending join.
            if (!roleReady)
            {
                AppendUserLog("Accepted membership of folder '" + folderId + "', but its role is not ready locally yet. Sync remains paused until activation is retried.");
                Telemetry.CaptureNotice(
                    "Folder-share acceptance reached the server but local role handoff was not ready.",
                    "launcher-membership",
                    new[] { "membership-accept-role-handoff-not-ready" });
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_JoinedPendingAccept"));
                await RefreshContactsAsync(folderId);
                return false;
            }

            AppendUserLog("Accepted membership of folder '" + folderId + "'.");
            if (showSuccessFeedback)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_MembershipAccepted"));
            }

            // A staging record that allows an existing directory is used as is. Otherwise
            // collisions are resolved again, because the path may have been taken since it was
            // staged.
            var localPath = staging.AllowExistingDirectory
                ? staging.LocalPath
                : ResolveIncomingFolderPathCollision(staging.LocalPath, folderId);
            // If activation fails, the method returns false and the staging record stays for a
            // retry.
            if (!await UpsertAndActivateFolderCoreAsync(localPath, folderId, staging.DisplayName, true, cancellationToken, null, false))
            {
                return false;
            }

            if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken))
            {
                return false;
            }

            // Staging is removed only after activation and a final currency check, so every
            // earlier exit leaves it in place.
            _knownLiveServerFolderIds.Add(folderId);
            PendingFolderStagingStore.Remove(folderId);
            SaveSettings();
            // Agents start with the same token that performed the acceptance. The device refresh
            // after this is not awaited.
            await StartAgentsAfterJoin(accessToken, null, _auth.ReadAccountSession(), false, null);
            _ = RefreshDevicesAsync();
        }
        else
        {
            // FolderNotFound is the only failure that discards staging, since there is no folder
            // left to retry against.
            if (result.FailureReason == InviteFailureReason.FolderNotFound)
            {
                PendingFolderStagingStore.Remove(folderId);
                Telemetry.CaptureNotice(
                    "Folder-share acceptance discarded stale staging for deleted folder '" + folderId + "'.",
                    "launcher-membership",
                    new[] { "membership-accept-folder-not-found" });
            }

            onFailure?.Invoke(result.FailureReason);
            // A failure reason with no message key falls back to the relay's error message, then
            // to the enum value's name.
            var messageKey = PendingMembershipActivationPolicy.AcceptFailureMessageKey(result.FailureReason);
            var message = messageKey == null
                ? result.ErrorMessage ?? result.FailureReason.ToString()
                : Loc.T(messageKey);
            AppendUserLog("Could not accept membership of folder '" + folderId + "': " + message);
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_AcceptMembershipFailed", message));
        }

        await RefreshContactsAsync(folderId);
        // A relay success still returns false if the account changed during the final contacts
        // refresh.
        return result.IsSuccess && IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken);
    }

    /// <summary>
    /// Needs all three: no cancellation, the snapshot's generation still current for the verified
    /// user, and an ordinal match of the snapshot principal against the expected id. Only
    /// expectedUserId is trimmed, so "abc " matches "abc" but "ABC" does not.
    /// </summary>
    private bool IsMembershipAcceptanceCurrent(AccountGenerationSnapshot account, string expectedUserId, CancellationToken cancellationToken)
    {
        return !cancellationToken.IsCancellationRequested
            && _accountGeneration.IsCurrent(account, _verifiedUserId)
            && string.Equals(account.PrincipalId, expectedUserId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// QA hook that drives the normal join overlay with the path filled in and the non-interactive
    /// flag set. It checks the link, then the path, then whether a join is in flight, and returns
    /// (false, reason) at the first failure.
    /// </summary>
    internal (bool, string?) QaStartFolderJoin(string joinUrl, string localPath)
    {
        var link = (joinUrl ?? string.Empty).Trim();
        var path = (localPath ?? string.Empty).Trim();
        if (!InviteService.TryParseInviteLink(link, out var parsed) || parsed is null)
        {
            return (false, "folder invite link is invalid");
        }

        // IsPathRooted accepts "/data" on Unix but rejects a relative "data".
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
        {
            return (false, "local path must be absolute");
        }

        if (_joinInFlight)
        {
            return (false, "a join is already in flight");
        }

        OpenJoinFolderOverlay(link, false);
        JoinFolderPathTextBox.Text = path;
        // Set after the overlay opens and before the run starts, so the run treats this join as
        // non-interactive.
        _joinQaNonInteractive = true;
        StartQaJoinConfirmRun();
        return (true, null);
    }

    /// <summary>
    /// Does nothing unless a QA control port is configured. A blank id falls back to the first
    /// folder, or to null when there are no folders.
    /// </summary>
    internal void QaOpenRecoverDeleted(string folderId)
    {
        if (!LauncherRuntimeOptions.QaControlPort.HasValue)
        {
            return;
        }

        var targetFolderId = string.IsNullOrWhiteSpace(folderId)
            ? _folders.FirstOrDefault()?.FolderId
            : folderId.Trim();
        _ = OpenRecoverDeletedDialogAsync(targetFolderId);
    }

    /// <summary>
    /// Rename is allowed only when the user has not deliberately signed out, the window is not
    /// closing, and a view row whose id matches the trimmed id ordinally allows renaming.
    /// </summary>
    private bool CanRenameFolder(string? folderId)
    {
        return !_signedOutDeliberately
            && !_isClosing
            && !string.IsNullOrWhiteSpace(folderId)
            && _folderViewModels.Any(row =>
                string.Equals(row.FolderId, folderId.Trim(), StringComparison.Ordinal) && row.CanRename);
    }

    private void OpenRenameFolderOverlay(string folderId)
    {
        // Refused while another operation holds this folder, while a rename is in flight, or when
        // the folder is not renamable.
        if (RefuseWhileFolderOperationBusy(folderId) || _renameInFlight || !CanRenameFolder(folderId))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        // The trimmed id is stored and opened on the rename tracker before the text box is filled,
        // so the validation below sees this folder.
        _pendingRenameFolderId = folderId.Trim();
        _folderRenameOperations.Open(_pendingRenameFolderId);
        var folder = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, _pendingRenameFolderId, StringComparison.Ordinal));
        RenameFolderTextBox.Text = folder?.DisplayName ?? string.Empty;
        // Hidden first. ValidateRenameFolderInput shows it again if the prefilled name is already
        // invalid.
        RenameFolderValidationText.IsVisible = false;
        ValidateRenameFolderInput();
        RenameFolderOverlay.IsVisible = true;
    }

    private void CloseRenameFolderOverlayClicked(object? sender, RoutedEventArgs e)
    {
        _folderRenameOperations.Close();
        RenameFolderOverlay.IsVisible = false;
        _pendingRenameFolderId = null;
        RenameFolderValidationText.IsVisible = false;
    }

    private void RenameFolderTextChanged(object? sender, TextChangedEventArgs e)
    {
        ValidateRenameFolderInput();
    }

    /// <summary>
    /// Recomputes the error text, the enabled states and the button label, and returns whether a
    /// save may go ahead. Checks run in order: permission, empty name, length over 100, then
    /// allowed characters. For example, a 101-character name yields the too-long message with 100.
    /// While a rename is busy, Save stays disabled even for a valid name.
    /// </summary>
    private bool ValidateRenameFolderInput()
    {
        var canRename = CanRenameFolder(_pendingRenameFolderId);
        var name = (RenameFolderTextBox.Text ?? string.Empty).Trim();
        string? error = null;
        if (!canRename)
        {
            error = Loc.T("Main_RenameFolderFootnote");
        }
        else if (name.Length == 0)
        {
            error = Loc.T("Main_EnterFolderName");
        }
        else if (name.Length > 100)
        {
            error = Loc.TF("Main_FolderNameTooLong", 100);
        }
        else if (!FolderDisplayNameLimits.IsValid(name))
        {
            error = Loc.T("Main_FolderNameInvalidCharacters");
        }

        RenameFolderValidationText.Text = error ?? string.Empty;
        RenameFolderValidationText.IsVisible = !string.IsNullOrWhiteSpace(error);
        RenameFolderSaveButton.IsEnabled = canRename && string.IsNullOrWhiteSpace(error) && !_folderRenameOperations.IsBusy;
        RenameFolderTextBox.IsEnabled = canRename && !_folderRenameOperations.IsBusy;
        // The button label switches to the saving text while a rename is running.
        RenameFolderSaveButton.Content = Loc.T(_folderRenameOperations.IsBusy ? "Main_ScopeSaving" : "Main_Save");
        return canRename && string.IsNullOrWhiteSpace(error);
    }

    /// <summary>
    /// Checks length only: a 100-character name returns null and a 101-character name returns the
    /// message. An empty name also returns null.
    /// </summary>
    internal static string? ValidateAddFolderDisplayName(string displayName)
    {
        if (displayName.Length <= 100)
        {
            return null;
        }

        return Loc.TF("Main_FolderNameTooLong", 100);
    }

    /// <summary>
    /// Validates the input and server URL, takes a folder-operation lease, and starts a tracked
    /// rename bound to the account generation and server URL. It then sends the PATCH, checks the
    /// reply and updates the local folder list.
    /// </summary>
    private async void RenameFolderSaveClicked(object? sender, RoutedEventArgs e)
    {
        var newName = (RenameFolderTextBox.Text ?? string.Empty).Trim();
        if (!ValidateRenameFolderInput())
        {
            return;
        }

        var folderId = _pendingRenameFolderId;
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // Unlike the acceptance path, the scheme must be http or https.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri)
            || (serverUri.Scheme != Uri.UriSchemeHttps && serverUri.Scheme != Uri.UriSchemeHttp))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        var context = CaptureTransferContext();
        // A null lease means the folder is busy with another operation, so there is nothing to
        // undo.
        var lease = BeginFolderOperation(context, [folderId], "FolderOperation_Saving");
        if (lease == null)
        {
            return;
        }

        var accountGeneration = _accountGeneration.Capture(_verifiedUserId);
        // If the tracker refuses, the lease is released at once. Operation states are reapplied
        // only if the transfer context is still current.
        var operation = _folderRenameOperations.TryBegin(accountGeneration.Value, serverUrl);
        if (operation is null)
        {
            lease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
            }
            return;
        }

        _renameInFlight = true;
        // From here the operation's folder id is used, so later changes to the pending id do not
        // affect this request.
        folderId = operation.FolderId;
        var lifecycleToken = CaptureFolderE2eLifecycleToken();
        // Runs after the tracker started, so the busy label and disabled inputs show during the
        // request.
        ValidateRenameFolderInput();

        // Three levels of check. Only the lifecycle must be alive to skip swallowed cancellations.
        // Changes to local state also need the same account. User-visible messages and closing the
        // overlay also need the same transfer context.
        bool IsLifecycleAlive() => !lifecycleToken.IsCancellationRequested;
        bool IsRenameCurrent() => IsLifecycleAlive() && _accountGeneration.IsCurrent(accountGeneration, _verifiedUserId);
        bool CanReportRename() => IsRenameCurrent() && IsCurrentTransferContext(context);

        try
        {
            using var http = _auth.BuildFolderScopedClient(context.RelayBaseUrl);
            // With neither an API-token header nor an Authorization header, the request is never
            // sent and the user sees 401.
            if (!http.DefaultRequestHeaders.Contains("X-Api-Token") && http.DefaultRequestHeaders.Authorization == null)
            {
                if (CanReportRename())
                {
                    AppendUserLog("Cannot rename folder: no API token or device access token is configured.");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRenameFailed", 401));
                }
                return;
            }

            // The id is escaped as one path segment. The body carries only the new displayName.
            var url = serverUrl + "/folders/" + Uri.EscapeDataString(folderId);
            using var content = JsonContent.Create(new { displayName = newName });
            if (!IsRenameCurrent())
            {
                return;
            }

            using var resp = await http.PatchAsync(url, content, lifecycleToken);
            if (!IsRenameCurrent())
            {
                return;
            }

            if (!resp.IsSuccessStatusCode)
            {
                if (CanReportRename())
                {
                    AppendUserLog($"Could not rename folder '{folderId}': HTTP {(int)resp.StatusCode}");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRenameFailed", (int)resp.StatusCode));
                }
                return;
            }

            var renamed = await resp.Content.ReadFromJsonAsync<FolderRenameResponse>(lifecycleToken);
            if (!IsRenameCurrent())
            {
                return;
            }

            // The reply must echo the same id and a non-blank, valid name. Otherwise the thrown
            // exception reaches the general catch and is shown as a rename failure.
            if (renamed is null
                || !string.Equals(renamed.FolderId, folderId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(renamed.DisplayName)
                || !FolderDisplayNameLimits.IsValid(renamed.DisplayName))
            {
                throw new InvalidDataException("The relay returned an invalid folder rename result.");
            }

            // The list is updated even when the transfer context has changed, as long as the
            // lifecycle and account are current. Only the UI steps that follow need the context.
            var index = _folders.FindIndex(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
            if (index >= 0)
            {
                _folders[index] = _folders[index] with { DisplayName = renamed.DisplayName };
                SaveSettings();
                RefreshFolderViewModels();
            }

            if (!CanReportRename())
            {
                return;
            }

            RenameFolderOverlay.IsVisible = false;
            _pendingRenameFolderId = null;
            _folderRenameOperations.Close();
            AppendUserLog($"Renamed folder '{folderId}' to '{renamed.DisplayName}'.");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRenamed", renamed.DisplayName));
        }
        catch (OperationCanceledException) when (!IsLifecycleAlive())
        {
        }
        catch (Exception ex)
        {
            // Also catches cancellations while the lifecycle is still alive, such as an HTTP
            // timeout, because the filter above lets only lifecycle-ended cancellations through
            // silently.
            if (CanReportRename())
            {
                AppendUserLog("Could not rename folder '" + folderId + "': " + ex.Message);
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderRenameFailed", ex.Message));
            }
        }
        finally
        {
            // Runs on every exit once the tracker has started, including early returns, so the
            // tracker, the in-flight flag and the lease are released each time.
            _folderRenameOperations.Complete(operation);
            _renameInFlight = false;
            lease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
            }
            // Inputs are re-enabled unless the window is closing.
            if (!_isClosing)
            {
                ValidateRenameFolderInput();
            }
        }
    }

    /// <summary>
    /// Clears the pending device and re-enables Confirm, ready for the next time the dialog opens.
    /// </summary>
    private void CloseRevokeDeviceOverlayClicked(object? sender, RoutedEventArgs e)
    {
        RevokeDeviceOverlay.IsVisible = false;
        _pendingRevokeDeviceId = null;
        _pendingRevokeDeviceName = null;
        RevokeDeviceConfirmButton.IsEnabled = true;
    }

    /// <summary>
    /// Step 1 shows only when an email is bound, and the prerequisite shows only when none is.
    /// Exactly one of the two is visible, and step 2 always starts hidden.
    /// </summary>
    private void OnDeleteAccountRequested(object? sender, EventArgs e)
    {
        DeleteAccountEmailTextBox.Text = string.Empty;
        DeleteAccountCodeTextBox.Text = string.Empty;
        DeleteAccountStep1Status.Text = string.Empty;
        DeleteAccountStep1Status.IsVisible = false;
        DeleteAccountStep2Status.Text = string.Empty;
        DeleteAccountStep2Status.IsVisible = false;
        DeleteAccountEmailPrerequisite.IsVisible = MustBindEmailBeforeAccountDeletion(IsEmailBound);
        DeleteAccountStep1.IsVisible = IsEmailBound;
        DeleteAccountStep2.IsVisible = false;
        DeleteAccountSendCodeButton.IsEnabled = true;
        DeleteAccountConfirmButton.IsEnabled = true;
        DeleteAccountOverlay.IsVisible = true;
    }

    private void CloseDeleteAccountOverlayClicked(object? sender, RoutedEventArgs e)
    {
        DeleteAccountOverlay.IsVisible = false;
        DeleteAccountEmailTextBox.Text = string.Empty;
        DeleteAccountCodeTextBox.Text = string.Empty;
    }

    private void DeleteAccountAddEmailClicked(object? sender, RoutedEventArgs e)
    {
        // Closing first clears both inputs. Then the sign-in dialog opens so an email can be
        // bound.
        CloseDeleteAccountOverlayClicked(sender, e);
        OpenSignInDialog(false);
    }

    internal static bool MustBindEmailBeforeAccountDeletion(bool isEmailBound)
    {
        return !isEmailBound;
    }

    /// <summary>
    /// Confirm starts disabled with an empty confirmation box.
    /// </summary>
    private void OnStartOverRequested(object? sender, EventArgs e)
    {
        StartOverConfirmTextBox.Text = string.Empty;
        StartOverStatus.Text = string.Empty;
        StartOverStatus.IsVisible = false;
        StartOverConfirmButton.IsEnabled = false;
        StartOverOverlay.IsVisible = true;
    }

    private async void OnSignOutRequested(object? sender, EventArgs e)
    {
        // Signed-out users skip the dialog. Signed-in users get the variant that
        // ShouldWarnBeforeSignOut picks from their email state.
        if (!IsSignedIn)
        {
            ForgetStartFreshMint();
            await PerformSignOutAsync();
            return;
        }

        ShowSignOutConfirm(ShouldWarnBeforeSignOut(IsSignedIn, IsEmailBound));
    }

    /// <summary>
    /// Both variants share one overlay. anonymousWarning shows the warning set with its add-email
    /// button and hides the plain confirmation set, or the other way round. Bindings are set again
    /// on every open.
    /// </summary>
    private void ShowSignOutConfirm(bool anonymousWarning)
    {
        // The dialog's texts follow the language like the skip-email warning's.
        SignOutWarnTitleText.Bind(TextBlock.TextProperty, TrExtension.Binding("Main_SignOutWarnTitle"));
        SignOutWarnSubtitleText.Bind(TextBlock.TextProperty, TrExtension.Binding("Main_SignOutWarnSubtitle"));
        SignOutWarnWarningText.Bind(TextBlock.TextProperty, TrExtension.Binding("Main_SignOutWarnWarning"));
        SignOutConfirmTitleText.Bind(TextBlock.TextProperty, TrExtension.Binding("Main_SignOutConfirmTitle"));
        SignOutConfirmSubtitleText.Bind(TextBlock.TextProperty, TrExtension.Binding("Main_SignOutConfirmSubtitle"));
        SignOutConfirmBodyText.Bind(TextBlock.TextProperty, TrExtension.Binding("Main_SignOutConfirmBody"));
        SignOutWarnTitleText.IsVisible = anonymousWarning;
        SignOutWarnSubtitleText.IsVisible = anonymousWarning;
        SignOutWarnWarningText.IsVisible = anonymousWarning;
        SignOutWarnAddEmailButton.IsVisible = anonymousWarning;
        SignOutWarnConfirmButton.IsVisible = anonymousWarning;
        SignOutConfirmTitleText.IsVisible = !anonymousWarning;
        SignOutConfirmSubtitleText.IsVisible = !anonymousWarning;
        SignOutConfirmBodyText.IsVisible = !anonymousWarning;
        SignOutConfirmButton.IsVisible = !anonymousWarning;
        SignOutWarnOverlay.IsVisible = true;
    }

    private void CloseSignOutWarnOverlayClicked(object? sender, RoutedEventArgs e)
    {
        SignOutWarnOverlay.IsVisible = false;
    }

    private void SignOutWarnAddEmailClicked(object? sender, RoutedEventArgs e)
    {
        SignOutWarnOverlay.IsVisible = false;
        OpenSignInDialog(false);
    }

    private async void SignOutWarnConfirmClicked(object? sender, RoutedEventArgs e)
    {
        SignOutWarnOverlay.IsVisible = false;
        // Same teardown order as the signed-out path in OnSignOutRequested.
        ForgetStartFreshMint();
        await PerformSignOutAsync();
    }

    /// <summary>
    /// Returns true without touching the key store when there is no outgoing owner, or when the
    /// incoming user is that owner after trimming. For example, outgoing "u1" and incoming " u1 "
    /// match. Otherwise it returns true only if pinning reports success. A false result or an
    /// exception returns false, and the log tells the user that account switching is paused.
    /// </summary>
    private bool PinLegacyClipboardKeysToOutgoingOwner(string? incomingUserId = null)
    {
        var outgoingOwner = _auth.ReadAccountSession()?.OwnerUserId?.Trim();
        if (string.IsNullOrWhiteSpace(outgoingOwner))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(incomingUserId)
            && string.Equals(outgoingOwner, incomingUserId.Trim(), StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            // Created on first need and kept in the field. If Create throws, the field stays null
            // and the next call tries again.
            _folderKeyStore ??= FolderKeyStore.Create();
            if (_folderKeyStore.PinLegacyAccountKeysTo(outgoingOwner))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("legacy clipboard key pin failed while protecting the outgoing account", ex);
        }

        AppendUserLog("Could not verify the protected clipboard key store; account switching is paused to protect the previous account.");
        Telemetry.CaptureNotice(
            "legacy clipboard key pin failed; outgoing account identity was preserved",
            "account-teardown",
            new[] { "legacy-account-key-pin-unverified" });
        return false;
    }
}
