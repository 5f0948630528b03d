/*
 * Applies an approved account-link join for a pending folder request. It refuses to continue
 * unless the folder binding, user id, destination path and fresh bearer folder membership all
 * check out. It then switches the local account stores, writes the agent auth session and rewrites
 * sessions for the re-homed folders, and only after that commits the store switch. Next it
 * activates the folder, stores the folder key, updates settings and the UI, materializes folders,
 * refreshes contacts and starts agents. Currency is rechecked after most awaits, so a superseded
 * or cancelled join stops before any further side effects.
 */
using System.IO;
using VellaTor.Core.Auth;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private async Task ApplyApprovedAccountJoinAsync(
        PendingJoinPollingOwner.Lease? pollingLease,
        ConsumeInviteDeviceResponse device,
        InviteService service,
        JoinApprovalPollResponse? approval,
        string? folderId,
        string? joinFolderInput,
        string inviteOrRequestId,
        string? wrapSecret)
    {
        // Cancels when either the polling lease or the folder E2E lifecycle ends; without a lease,
        // only the lifecycle token applies.
        using var metadataCts = CancellationTokenSource.CreateLinkedTokenSource(
            pollingLease?.Token ?? CancellationToken.None,
            CaptureFolderE2eLifecycleToken());
        var metadataCancellation = metadataCts.Token;
        // Assigned from the server response before WriteRehomedFolderSessions is first invoked,
        // which is why the local function can capture it here.
        IReadOnlySet<string> accountLinkRehomeFolderIds;

        // True only while the lease still owns this join and neither linked token has been
        // cancelled.
        bool IsStillCurrent() => IsPendingJoinStillCurrent(pollingLease, metadataCancellation);
        bool WriteRehomedFolderSessions() =>
            WriteAccountLinkFolderSessions(device, service, accountLinkRehomeFolderIds, metadataCancellation);

        // Sets the overlay status and the join text to the same message and re-enables the confirm
        // button.
        void ShowApprovedNoSession()
        {
            SetWaitingForApprovalStatus(Loc.T("Main_ApprovedNoSession"), true);
            JoinStatusTextBlock.Text = Loc.T("Main_ApprovedNoSession");
            JoinConfirmButton.IsEnabled = true;
        }

        // Without an approval there is no contact custody to import.
        var custodyImported = approval == null;
        if (!IsStillCurrent())
        {
            return;
        }

        // An empty pending folder id is always refused. The returned id is compared only when an
        // approval exists.
        var pendingFolderId = (folderId ?? string.Empty).Trim();
        var returnedFolderId = (approval?.FolderId ?? string.Empty).Trim();
        if (pendingFolderId.Length == 0
            || approval != null && !AccountLinkRehomeAuthorization.MatchesPendingFolder(pendingFolderId, returnedFolderId))
        {
            DiagLog.Fail("JOIN", "approval",
                "refusing to apply unbound folder session pending=" + pendingFolderId + " returned=" + returnedFolderId);
            ShowApprovedNoSession();
            return;
        }

        var userId = (device.UserId ?? string.Empty).Trim();
        if (userId.Length == 0)
        {
            DiagLog.Fail("JOIN", "approval",
                "refusing to apply account session without userId folder=" + pendingFolderId);
            ShowApprovedNoSession();
            return;
        }

        var destination = (joinFolderInput ?? string.Empty).Trim();
        if (!await _auth.WaitForFolderMetadataAsync(destination, IsStillCurrent, metadataCancellation))
        {
            return;
        }

        // The path check is skipped for an empty destination; a non-empty one must pass before any
        // session is written to it.
        if (!string.IsNullOrWhiteSpace(destination) && !AuthTokenService.IsSafeFolderSessionPath(destination))
        {
            DiagLog.Fail("JOIN", "destination",
                "refusing auth-session write through a symlink/reparse-point path=" + destination);
            ShowApprovedNoSession();
            return;
        }

        var serverUrl = service.ServerUrl;
        // Membership is read with the new device's access token. The resulting set later serves as
        // proof, as the folder list for session rewrites and as the argument for starting agents.
        accountLinkRehomeFolderIds = await LoadAuthoritativeBearerFolderIdsAsync(serverUrl, device.AccessToken);
        if (!IsStillCurrent())
        {
            return;
        }

        if (!AccountLinkRehomeAuthorization.HasFreshMembership(pendingFolderId, accountLinkRehomeFolderIds))
        {
            DiagLog.Fail("JOIN", "approval",
                "refusing account-link session without fresh bearer folder proof folder=" + pendingFolderId);
            ShowApprovedNoSession();
            return;
        }

        if (approval != null)
        {
            // Receives a snapshot array of the membership set and can stop early through the same
            // currency check and token.
            custodyImported = await ImportJoinedContactCustodyAsync(
                serverUrl,
                device.AccessToken,
                userId,
                inviteOrRequestId,
                accountLinkRehomeFolderIds.ToArray(),
                IsStillCurrent,
                metadataCancellation);
        }

        // A failed custody import does not abort the join; it only keeps the pending-join record
        // at the end.
        if (!custodyImported)
        {
            DiagLog.Warn("JOIN", "account join continues without Contact Clipboard custody; clipboard stays fail-closed");
        }

        if (!string.IsNullOrWhiteSpace(destination))
        {
            // The destination may be rewritten here, so the metadata wait and the path safety
            // check are repeated on the resolved path before it is shown in the text box.
            destination = ResolveAccountLinkJoinDestination(destination, pendingFolderId, userId);
            if (!await _auth.WaitForFolderMetadataAsync(destination, IsStillCurrent, metadataCancellation))
            {
                return;
            }

            if (!AuthTokenService.IsSafeFolderSessionPath(destination))
            {
                DiagLog.Fail("JOIN", "destination",
                    "refusing auth-session write through a substituted path=" + destination);
                ShowApprovedNoSession();
                return;
            }

            JoinFolderPathTextBox.Text = destination;
        }

        if (!IsStillCurrent())
        {
            return;
        }

        // Disposed when the method exits. Every return before Complete below leaves the switch
        // uncommitted.
        using var storeSwitch = await SwitchAccountLocalStoresAsync(_verifiedUserId, userId, null);
        if (storeSwitch == null || !IsStillCurrent())
        {
            return;
        }

        _settingsView.SetToken(device.AccessToken);
        try
        {
            // Failures are ignored, including the exception for an empty destination; the session
            // write below decides whether to continue.
            Directory.CreateDirectory(destination);
        }
        catch
        {
        }

        var sessionWritten = await _auth.WriteAgentAuthSessionWhenAvailableAsync(
            destination,
            new AgentAuthSessionFile(
                device.AccessToken,
                device.AccessTokenExpiresAtUtc,
                device.RefreshToken,
                device.RefreshTokenExpiresAtUtc,
                _deviceId,
                userId,
                service.ServerUrl),
            IsStillCurrent,
            metadataCancellation);
        // A failed write stops the join before the verified user id or any settings change.
        if (!sessionWritten)
        {
            DiagLog.Fail("JOIN", "session-write",
                "refusing to complete account link because the session could not be written folder=" + destination);
            ShowApprovedNoSession();
            return;
        }

        // Logs only when the joined account differs from the one currently verified.
        if (!string.Equals(_verifiedUserId, userId, StringComparison.Ordinal))
        {
            DiagLog.Step("JOIN", $"adopting re-homed account userId '{userId}' (was '{_verifiedUserId ?? "<none>"}')");
        }

        _verifiedUserId = userId;
        NoteSignInCommitted(userId, _deviceId);
        SolicitedAuthLinkTracker.Default.Clear();
        PreviousAccountFolderIds();
        if (!IsStillCurrent())
        {
            return;
        }

        // Takes local paths of folders that are set, not internal and have no access-removal
        // reason; these receive the re-homed sessions.
        var localFolderPaths = _folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder.LocalPath)
                && !IsInternalVellatorPath(folder.LocalPath)
                && folder.AccessRemovalReason == FolderAccessRemovalReason.None)
            .Select(folder => folder.LocalPath)
            .ToArray();
        // Runs WriteRehomedFolderSessions once metadata is available for these paths. A false
        // result means at least one folder session was not written.
        if (!await _auth.RunWhenFolderMetadataAvailableAsync(
                localFolderPaths,
                WriteRehomedFolderSessions,
                IsStillCurrent,
                metadataCancellation))
        {
            DiagLog.Fail("JOIN", "session-write",
                "account link applied only partially because one or more folder sessions could not be written");
            ShowApprovedNoSession();
            return;
        }

        if (!IsStillCurrent())
        {
            return;
        }

        // The store switch is committed only after every session write has succeeded; a refused
        // commit ends the join silently.
        if (!storeSwitch.Complete())
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(destination))
        {
            var displayName = string.IsNullOrWhiteSpace(_folderDisplayName)
                ? Loc.T("Main_SharedFolderDefault")
                : _folderDisplayName;
            // Activation runs only for a non-empty destination and uses the lease token, or no
            // token when there is no lease.
            var activated = await UpsertAndActivateFolderForPendingJoinAsync(
                destination,
                pendingFolderId,
                displayName,
                pollingLease?.Token ?? default);
            if (!IsStillCurrent())
            {
                return;
            }

            if (!activated)
            {
                return;
            }
        }

        var keyImport = TryStoreJoinedFolderKeyCore(
            pendingFolderId,
            approval?.E2eFolderKeyCiphertext,
            approval?.E2eFolderKeyNonce,
            wrapSecret,
            destination);
        // The outcome is recorded per folder. StoreUnavailable also changes the toast below to the
        // key-pending message.
        NotePendingFolderKeyImport(pendingFolderId, keyImport);

        var inheritedEmail = approval?.AccountEmail;
        // The approving device's email is adopted only when no email is set locally.
        if (!string.IsNullOrWhiteSpace(inheritedEmail) && string.IsNullOrWhiteSpace(_accountEmail))
        {
            _accountEmail = inheritedEmail.Trim();
            AppendUserLog("Inherited account email " + _accountEmail + " from the approving device.");
        }

        if (!IsStillCurrent())
        {
            return;
        }

        _signedOutDeliberately = false;
        SignedOutBanner.IsVisible = false;
        SaveSettings();
        DiagLog.Ok("JOIN", "joined folder=" + pendingFolderId + " request=" + inviteOrRequestId);
        Funnel.Event("first_value_done", "kind=c");
        HideWaitingForApprovalOverlay();
        CloseJoinFolderOverlay();
        ShowToast(
            Loc.T("Main_ToastTitle_DeviceAdded"),
            keyImport == FolderKeyImportOutcome.StoreUnavailable
                ? Loc.T("Main_JoinedKeyPending")
                : Loc.T("Main_ApprovedYoureIn"));

        // With no approval, custodyImported stayed true from the start, so the pending join is
        // cleared. After a failed custody import the record is kept.
        if (custodyImported)
        {
            _volatilePendingJoin = null;
            PendingJoinStore.Clear();
        }

        AppendUserLog($"Joined account/folder {pendingFolderId} after approval ({inviteOrRequestId}).");
        SetSessionExpiredBannerVisible(false);
        MarkAccountSessionRecovered();
        _clipboardSync.NotifySessionRepaired();
        // Clipboard sync is re-enabled only when the user has it checked and no self-disable is
        // pending.
        if (ClipboardSyncCheckBox.IsChecked == true && !_clipboardSelfDisablePending)
        {
            _clipboardSync.Enable();
        }

        NoticeClipboardOffForNewAccount();
        RefreshAccountStatus();
        UpdateEmailReminderBanner();
        ResumeAccountBackgroundServicesAfterJoin();

        try
        {
            // Materialization errors are logged and swallowed because the join is already
            // committed at this point.
            await MaterializeEnabledFoldersForPendingJoinAsync(device.AccessToken, service.ServerUrl, pollingLease);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("JOIN", "materialize-after-join", "best-effort", ex);
        }

        if (!IsStillCurrent())
        {
            return;
        }

        // With a lease, the lease-aware refresh variant is used; otherwise the plain contact
        // refresh runs.
        if (pollingLease != null)
        {
            await RefreshContactsForPendingJoinAsync(pendingFolderId, pollingLease);
        }
        else
        {
            await RefreshContactsAsync(pendingFolderId);
        }

        if (!IsStillCurrent())
        {
            return;
        }

        // Agents start with the same session values that were written to the destination, plus the
        // fresh membership set.
        await StartAgentsAfterJoin(
            device.AccessToken,
            service.ServerUrl,
            new AgentAuthSessionFile(
                device.AccessToken,
                device.AccessTokenExpiresAtUtc,
                device.RefreshToken,
                device.RefreshTokenExpiresAtUtc,
                _deviceId,
                userId,
                service.ServerUrl),
            true,
            accountLinkRehomeFolderIds);
    }
}
