using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Members of MainWindow that its pieces call and no piece declares: the self-name and
/// folder-card steps of the members refresh, the single-collection send's endings, the shell
/// menu's send cores, the join and approval entry points, the Mac custody checks and the QA and
/// native tester hooks.
/// </summary>
public partial class MainWindow
{
    // ----- transfer context -----

    /// <summary>
    /// The owner context a rename attempt captured is still the live one and the caller's own
    /// check (when it gave one) still holds. No captured context is never current.
    /// </summary>
    private bool IsTransferContextCurrent(TransferOperationContext? owner, Func<bool>? isCurrent)
        => owner is { } context
           && IsTransferContextCurrent(context, isCurrent ?? (static () => true));

    // ----- self name -----

    /// <summary>
    /// The server's record of this device's name wins when no rename is queued here: the local
    /// name, its label, the device list and the saved settings take it.
    /// </summary>
    private void AdoptServerSelfName(string serverName)
    {
        var name = (serverName ?? string.Empty).Trim();
        if (name.Length == 0 || string.Equals(_deviceName, name, StringComparison.Ordinal)) return;
        DiagLog.Step("AUTH", $"adopting the server's name for this device '{name}'");
        _deviceName = name;
        ThisDeviceNameTextBlock.Text = DisplayDeviceName;
        RefreshDevicesView();
        SaveSettings();
        _settingsView.UpdateDeviceName(name);
    }

    // ----- folder members refresh -----

    /// <summary>
    /// The bearer for a folder's member and subscription reads: the unexpired token its agent holds
    /// for the relay, else a session refreshed for it. Null when the folder has no local binding
    /// or no session can be had.
    /// </summary>
    private async Task<string?> BuildFolderApiTokenAsync(string folderId, string apiBase)
    {
        var folder = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var folderPath = folder?.LocalPath;
        if (string.IsNullOrWhiteSpace(folderPath)) return null;
        var token = _auth.GetFolderAccessTokenForRelay(folderPath, apiBase);
        if (!string.IsNullOrWhiteSpace(token)) return token;
        var refreshed = await _auth.TryRefreshSessionAsync(apiBase, folderPath).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(refreshed?.AccessToken) ? null : refreshed.AccessToken;
    }

    /// <summary>
    /// A share this account only reads (viewer role) and that this device never bound to a local
    /// folder: taking part here is optional, so its card shows no member count of its own.
    /// </summary>
    private static bool IsFolderMembershipOptionalViewOnly(FolderViewModel vm)
        => vm.OwnershipKnown
           && !vm.IsOwner
           && vm.MyRole is FolderRole.Reader or FolderRole.Viewer
           && string.IsNullOrWhiteSpace(vm.LocalPath);

    /// <summary>Repaints a card's shared flag from a measured roster; a change refreshes its presence.</summary>
    private void SetFolderSharedness(FolderViewModel vm, bool hasActiveCollaborator)
    {
        if (vm.IsShared == hasActiveCollaborator) return;
        vm.IsShared = hasActiveCollaborator;
        DiagLog.Step("FOLDER-MEMBERS", $"folder={vm.FolderId} shared={hasActiveCollaborator}");
    }

    /// <summary>
    /// A folder whose device list could not be measured (no credential, a failed read) keeps no
    /// old subscription list: the stored snapshot is dropped and the card shows no devices of
    /// other people's making until a measured list arrives.
    /// </summary>
    private void SetUnmeasuredDeviceListLocal(FolderViewModel vm, string reason)
    {
        _folderSubscriptionSnapshots.Remove(vm.FolderId);
        vm.DeviceChips.Clear();
        vm.OverflowCount = 0;
        vm.DeviceSummary = string.Empty;
        DiagLog.Step("FOLDER-MEMBERS", $"device list not measured folder={vm.FolderId}: {reason}");
    }

    /// <summary>
    /// Publishes one subscription read onto the folder's card: a listing replaces the stored
    /// snapshot and repaints the card; no listing leaves the card unmeasured with the reason.
    /// </summary>
    private void PublishMeasuredSubscriptionState(FolderViewModel vm, FolderSubscriptions? subscriptions, string reason)
    {
        if (subscriptions is null)
        {
            SetUnmeasuredDeviceListLocal(vm, reason);
            return;
        }

        _folderSubscriptionSnapshots[vm.FolderId] = subscriptions;
        ApplyFolderSubscriptionSnapshotToCard(vm.FolderId, subscriptions);
    }

    /// <summary>Removes the only-on-this-device banner from a folder's card.</summary>
    private void ClearBannerFromCard(string folderId)
    {
        var vm = FolderCard(folderId);
        if (vm is null || !vm.ShowAddDevices) return;
        vm.ShowAddDevices = false;
        if (string.Equals(vm.DeviceSummary, Loc.T("Dash_DeviceSummary_OnlyThis"), StringComparison.Ordinal))
            vm.DeviceSummary = string.Empty;
    }

    /// <summary>
    /// A folder whose measured device list holds no enabled device but this one, and that nobody
    /// else shares, is orphaned here: its card offers adding devices. Otherwise the banner goes.
    /// </summary>
    private void PublishOrphanBannerForFolder(string folderId)
    {
        var vm = FolderCard(folderId);
        if (vm is null) return;
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var subscriptions))
        {
            ClearBannerFromCard(folderId);
            return;
        }

        var otherEnabled = subscriptions.Devices.Any(device => device.Enabled
            && !string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase));
        if (otherEnabled || vm.IsShared || vm.IsPaused)
        {
            ClearBannerFromCard(folderId);
            return;
        }

        vm.ShowAddDevices = true;
        vm.DeviceSummary = Loc.T("Dash_DeviceSummary_OnlyThis");
    }

    private FolderViewModel? FolderCard(string folderId)
        => _folderViewModels.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));

    // ----- send target dropdown -----

    /// <summary>The (id, name) list the device dropdown last showed; the dropdown is rebuilt only when it changes.</summary>
    private string? _sendTargetDropdownSignature;

    /// <summary>
    /// Rebuilds the device dropdown of the send panel from the reconciled transfer targets when
    /// their ids or names changed, keeping the selected device when it is still listed.
    /// </summary>
    private void RefreshSendTargetDropdownIfChanged()
    {
        // The dropdown lives in a hosted view that may not carry it; without it there is nothing to refresh.
        if (SendTargetDeviceComboBox is not { } combo) return;
        var targets = _manualTransferTargets
            .Where(device => !device.IsThisDevice && !string.IsNullOrWhiteSpace(device.DeviceId))
            .ToList();
        var signature = string.Join("\n", targets.Select(device => device.DeviceId + "\t" + device.DeviceName));
        if (string.Equals(signature, _sendTargetDropdownSignature, StringComparison.Ordinal)) return;
        _sendTargetDropdownSignature = signature;

        var selectedId = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
        var items = targets
            .Select(device => new ComboBoxItem
            {
                Tag = device.DeviceId,
                Content = string.IsNullOrWhiteSpace(device.DeviceName) ? device.DeviceId : device.DeviceName,
            })
            .ToList();
        combo.ItemsSource = items;
        combo.SelectedItem = items.FirstOrDefault(item =>
            string.Equals(item.Tag as string, selectedId, StringComparison.OrdinalIgnoreCase));
    }

    // ----- join approval -----

    /// <summary>Approves or denies the pending join request shown in the approval overlay.</summary>
    private Task DecidePendingJoinAsync(bool approved, bool allowSharedKeyStorageRetry)
        => ApproveJoinButton_ClickAsync(approved, allowSharedKeyStorageRetry);

    // ----- shell menu sends -----

    /// <summary>A menu send of files to a named target, run behind the menu's send gate.</summary>
    private Task SendFileFromShellCoreAsync(Services.ShellActions.ShellActionRequest request)
        => new ShellSendRequest
        {
            window = this,
            request = request,
            failedTitle = Loc.T("Shell_Send_FailedTitle"),
        }.SendAsync();

    /// <summary>
    /// A menu send of one file's text to a contact's clipboard: the named contact must turn up
    /// among the contacts the clipboard can reach, then the file goes through the clipboard send.
    /// </summary>
    private async Task SendClipboardFromShellCoreAsync(Services.ShellActions.ShellActionRequest request, string filePath)
    {
        var closure = new ShellClipboardSendRequest
        {
            window = this,
            request = request,
            failedTitle = Loc.T("Shell_Clip_FailedTitle"),
            filePath = filePath,
        };
        if (_isClosing || string.IsNullOrWhiteSpace(request.Target)) return;
        if (closure.IsComposerBusy())
        {
            ShowShellActionResult(closure.failedTitle, Loc.T("Shell_Send_ComposerBusy"), true);
            return;
        }

        if (await WaitForShellTargetAsync(request.Target, closure.ContactTargets) is not { } target)
        {
            ShowShellActionResult(closure.failedTitle, _manualSendView.ContactClipboardAvailable
                ? Loc.T("Shell_Send_TargetGone")
                : Loc.T("Shell_Clip_Unavailable"), true);
            return;
        }

        await RunShellClipboardFileSendAsync(closure.failedTitle, filePath, target);
    }

    // ----- Mac key custody -----

    /// <summary>
    /// A Mac key recovery may go on only while the window is open, the account generation and
    /// principal it started under are still current, and the settings still name this account
    /// and device and were not signed out deliberately.
    /// </summary>
    private bool CurrentAccountStillAllowsMacKeyRecovery(AccountGenerationSnapshot generation)
    {
        if (_isClosing || _signOutInProgress) return false;
        var owner = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(owner) || !_accountGeneration.IsCurrent(generation, owner)) return false;
        var raw = _settingsService.Raw;
        return raw is not null
            && string.Equals(raw.UserId, owner, StringComparison.Ordinal)
            && string.Equals(raw.DeviceId, _deviceId, StringComparison.Ordinal)
            && !raw.SignedOutDeliberately;
    }

    /// <summary>Aborts a staged custody generation on its own budget, independent of any caller's cancellation.</summary>
    private static Task AbortMacCustodyWithIndependentBudgetAsync(MacOwnKeyPreparedGeneration prepared)
        => MacOwnKeyActivation.AbortWithIndependentBudgetAsync(prepared);

    // ----- QA and native tester hooks -----

    /// <summary>QA: accepts this account's pending folder membership (the self-serve accept).</summary>
    internal Task<(bool Ok, string? Detail)> QaAcceptPendingMembershipAsync()
        => SelfServeInviteAcceptAsync();

    /// <summary>QA: mints an invite to a folder (the self-serve mint) and answers its join link.</summary>
    internal Task<(bool Ok, string? Detail, string? JoinUrl)> QaCreateFolderInviteAsync(string? folderId)
        => SelfServeInviteMintAsync(folderId);

    /// <summary>The native tester's proof of one manual transfer for the given challenge.</summary>
    internal Task<NativeTesterManualProof?> GetNativeTesterManualProofAsync(
        string challenge, string profilePath, DateTimeOffset processStartedAtUtc, string? transferId)
        => RefreshNativeTesterManualProofAsync(profilePath, challenge, processStartedAtUtc, transferId);

    // ----- account link (approved join) -----

    /// <summary>
    /// The folder checks an approved account link must pass before its session is applied: the
    /// approval names the folder the request waited on, and the new bearer's own folder list
    /// proves membership of it.
    /// </summary>
    internal static class AccountLinkRehomeAuthorization
    {
        /// <summary>Both ids are present and name the same folder (ids compare without case).</summary>
        public static bool MatchesPendingFolder(string? pendingFolderId, string? returnedFolderId)
        {
            var pending = (pendingFolderId ?? string.Empty).Trim();
            var returned = (returnedFolderId ?? string.Empty).Trim();
            return pending.Length > 0
                && returned.Length > 0
                && string.Equals(pending, returned, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The folder ids the server listed for the new bearer include the pending folder.</summary>
        public static bool HasFreshMembership(string? pendingFolderId, IReadOnlySet<string>? bearerFolderIds)
        {
            var pending = (pendingFolderId ?? string.Empty).Trim();
            return pending.Length > 0
                && bearerFolderIds is { Count: > 0 }
                && bearerFolderIds.Any(id => string.Equals(id?.Trim(), pending, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Writes the approved device's session into every local folder of this profile whose folder
    /// the new bearer is a member of (real, non-internal paths with access). False on the first
    /// folder that could not be written, on unreadable token expiries, or once cancelled.
    /// </summary>
    private bool WriteAccountLinkFolderSessions(
        ConsumeInviteDeviceResponse device,
        InviteService service,
        IReadOnlySet<string> rehomeFolderIds,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return false;
        if (!TryParseUtc(device.AccessTokenExpiresAtUtc, out var accessExpires)
            || !TryParseUtc(device.RefreshTokenExpiresAtUtc, out var refreshExpires))
        {
            DiagLog.Fail("JOIN", "session-write", "approved device tokens carry no readable expiry", null);
            return false;
        }

        foreach (var folder in _folders.ToList())
        {
            if (string.IsNullOrWhiteSpace(folder.LocalPath)
                || IsInternalVellatorPath(folder.LocalPath)
                || folder.AccessRemovalReason != FolderAccessRemovalReason.None
                || !rehomeFolderIds.Contains(folder.FolderId))
                continue;
            if (cancellationToken.IsCancellationRequested) return false;
            if (!_auth.WriteAgentAuthSession(
                    device.AccessToken,
                    accessExpires,
                    device.RefreshToken,
                    refreshExpires,
                    folder.LocalPath,
                    _deviceId,
                    device.UserId,
                    false,
                    true,
                    service.ServerUrl))
            {
                DiagLog.Fail("JOIN", "session-write", "folder session not written folder=" + folder.FolderId, null);
                return false;
            }
        }

        return true;
    }

    private static bool TryParseUtc(string? text, out DateTimeOffset value)
        => DateTimeOffset.TryParse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out value);

    // ----- anonymous first-run account -----

    /// <summary>The user id of the anonymous account this process minted last (null until one is minted).</summary>
    private string? _freshlyMintedAccountUserId;

    /// <summary>
    /// Records that this process minted a new anonymous account, so the steps that seed a fresh
    /// account's key custody can tell it from an account that existed before.
    /// </summary>
    private void NoteAnonymousAccountMinted(EmailVerifyOutcome? minted)
    {
        if (minted is null || string.IsNullOrWhiteSpace(minted.UserId)) return;
        _freshlyMintedAccountUserId = minted.UserId.Trim();
        DiagLog.Step("ONBOARD", "anonymous account minted; fresh account key custody may be seeded");
    }

    // ----- single collection endings -----

    /// <summary>The failure code of a collection pass that did not send every file.</summary>
    private static string FailureCode(SingleCollectionRunResult result)
    {
        if (result.AllSucceeded) return string.Empty;
        var outcome = result.Collection.LastOutcome;
        if (outcome is { AdmissionFailure: not null } or { RefusedLocally: true }) return "CollectionAdmissionRefused";
        if (outcome is { NoSession: true }) return "CollectionNoSession";
        return "CollectionSendFailed";
    }

    /// <summary>
    /// Ends the pending single collection as failed: a cancelled one says so, an admission refusal
    /// cannot be retried as it stands, and a failed send is described from its last outcome.
    /// </summary>
    private void OnSingleCollectionFailed(string failureCode)
    {
        var pending = _pendingSingleCollection;
        if (pending is null) return;
        var cancelled = string.Equals(failureCode, "CollectionCancelled", StringComparison.Ordinal);
        var admission = string.Equals(failureCode, "CollectionAdmissionRefused", StringComparison.Ordinal);
        SingleCollectionFailed(
            pending,
            canRetry: !admission,
            cancelled: cancelled,
            useOutcome: !cancelled);
    }

    /// <summary>
    /// Shows the finished collection's sent/delivered line and keeps it as the receipt holder, so
    /// later delivery receipts keep updating the line.
    /// </summary>
    private void FinishSingleCollectionSuccess()
    {
        var pending = _pendingSingleCollection;
        if (pending is null) return;
        _singleCollectionReceipt = pending;
        _manualSendView.SetSendCompleted(SingleCollectionText(pending.Plan));
        _singleCollectionStatusRevision = _manualSendView.StatusRevision;
        DiagLog.Ok("SEND", "individual-collection-sent count=" + pending.Plan.Count);
    }

    // ----- join approval key recovery -----

    /// <summary>
    /// The approval overlay's key recovery: runs this device's own account key recovery for the
    /// pending request, then, while that request is still the one shown, offers the comparison
    /// checkbox; Allow opens only once the user confirms the comparison.
    /// </summary>
    private async Task RecoverJoinGrantKeysAsync()
    {
        if (!_joinGrantRecoveryRequired || _joinGrantRecoveryRequestId is not { } requestId) return;
        ApproveJoinKeyRecoveryButton.IsEnabled = false;
        try
        {
            await RecoverOwnAccountKeysAsync(allowReplacementForMissingKeys: true);
        }
        finally
        {
            ApproveJoinKeyRecoveryButton.IsEnabled = true;
        }

        // A request that changed, or a recovery no longer required, keeps Allow as it is.
        if (_isClosing || !_joinGrantRecoveryRequired
            || !string.Equals(requestId, _pendingJoinRequestId, StringComparison.Ordinal))
            return;
        _joinGrantRecoveryReturned = true;
        ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
        ApproveJoinRecoveryComparedCheckBox.IsVisible = true;
        ApproveJoinAllowButton.IsEnabled = JoinGrantRecoveryAllowsApproval();
    }
}
