/*
 * Drives the remove-folder overlay and the folder-wide confirmation dialog that resets or deletes
 * a folder for everyone. It also handles the shared rename/nickname dialog and the remote SSH
 * tunnel actions raised from the devices view. A reset or delete first checks the folder action
 * policy, loads the server's deletion impact, and records the choice in _pendingRemoveFolderId and
 * _pendingFolderWideConfirmation. CanConfirmFolderWideAction reads those fields to gate the
 * confirm button, and the confirm handler clears them before it calls the server. The flags
 * _folderDeleteImpactLoading, _folderDeleteSubmitting and _remoteTunnelRefreshActive keep
 * overlapping async runs from stacking up.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.DesktopUpdate;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Revocation outranks expiry. For example, sessionExpired=true alone yields Expired, but if
    /// identityBlocked is also true the result is Revoked. Valid is returned only when all four
    /// flags are false.
    /// </summary>
    internal static FolderSessionState ResolveFolderActionSessionState(
        bool deviceRevoked,
        bool identityBlocked,
        bool sessionExpired,
        bool signedOut)
    {
        if (deviceRevoked || identityBlocked)
            return FolderSessionState.Revoked;
        if (sessionExpired || signedOut)
            return FolderSessionState.Expired;
        return FolderSessionState.Valid;
    }

    /// <summary>
    /// Pushes the current policy's leave and manage-people permissions into the contacts view, so
    /// its buttons follow the same policy as the overlay.
    /// </summary>
    private void UpdateContactsFolderActionControls(string folderId)
    {
        FolderActionPolicyResult policy = ResolveCurrentFolderActionPolicy(folderId, true);
        _contactsView.SetCanLeaveFolder(policy.CanLeave);
        _contactsView.SetCanInvite(policy.CanManagePeople);
    }

    /// <summary>
    /// The projection refresh is awaited first. By the time it ends, the user may have closed the
    /// overlay or picked another folder, so the controls are updated only if the overlay still
    /// shows this folder id.
    /// </summary>
    private async Task RefreshRemoveFolderOwnershipAsync(string folderId)
    {
        await RefreshContactProjectionAsync(true);
        if (RemoveFolderOverlay.IsVisible
            && string.Equals(_pendingRemoveFolderId, folderId, StringComparison.Ordinal))
        {
            UpdateRemoveFolderOwnershipControls(folderId);
        }
    }

    /// <summary>
    /// Both pending fields are cleared so a later confirm or stop-here click can no longer act on
    /// this folder.
    /// </summary>
    private void CloseRemoveFolderOverlayClicked(object? sender, RoutedEventArgs e)
    {
        RemoveFolderOverlay.IsVisible = false;
        _pendingRemoveFolderId = null;
        _pendingFolderWideConfirmation = null;
        RestoreRemoveFolderKeyboardFocus();
    }

    /// <summary>
    /// Either permission is enough to proceed. If neither holds, the click is ignored and the
    /// overlay stays open.
    /// </summary>
    private async void RemoveFolderStopHereClicked(object? sender, RoutedEventArgs e)
    {
        // The id is copied into a local before _pendingRemoveFolderId is nulled, because
        // RemoveFolderByIdAsync still needs it after the clear.
        string folderId = _pendingRemoveFolderId;
        FolderActionPolicyResult policy = ResolveCurrentFolderActionPolicy(folderId, true);
        if (!policy.CanStopHere && !policy.CanCleanUpLocally)
        {
            return;
        }

        RemoveFolderOverlay.IsVisible = false;
        AbandonRemoveFolderKeyboardFocus();
        _pendingRemoveFolderId = null;
        await RemoveFolderByIdAsync(folderId);
    }

    /// <summary>
    /// When set, TryLoadFolderImpactAsync returns whatever this delegate yields and skips the
    /// server URL and access token checks entirely.
    /// </summary>
    internal Func<string, Task<FolderDeletionImpact?>>? FolderImpactLoaderOverride { get; set; }

    /// <summary>
    /// Yields null for an invalid server URL, a missing token, any non-Ok outcome or any exception
    /// other than cancellation. Cancellation propagates to the caller, so
    /// LoadAndShowResetConfirmationAsync relies on its finally block to clear the loading flag.
    /// </summary>
    private async Task<FolderDeletionImpact?> TryLoadFolderImpactAsync(string folderId)
    {
        try
        {
            if (FolderImpactLoaderOverride is { } overrideLoader)
                return await overrideLoader(folderId);
            string serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
                return null;
            // Null results from here on are logged through DiagLog. An exception instead goes to
            // telemetry, which records only its type name.
            string accessToken = await ResolveFolderManagementAccessTokenAsync(serverUrl, folderId);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                Diagnostics.DiagLog.Warn("FOLDERS", "reset impact lookup: no access token");
                return null;
            }
            // The lookup is bounded by a 10-second timeout; outcome and impact come back as a
            // pair.
            var (outcome, impact) = await new FolderSubscriptionClient(serverUrl)
                .GetDeletionImpactAsync(accessToken, folderId, TimeSpan.FromSeconds(10));
            if (outcome != SubscriptionOutcome.Ok)
                Diagnostics.DiagLog.Warn("FOLDERS", $"reset impact lookup outcome={outcome}");
            // Impact data attached to a non-Ok outcome is discarded.
            return outcome == SubscriptionOutcome.Ok ? impact : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception's type name is sent, not its message.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "reset folder impact lookup failed: " + ex.GetType().Name, "folders", "reset-impact-lookup");
            return null;
        }
    }

    /// <summary>
    /// An empty pending id is reported with the same not-owner toast as a missing reset permission.
    /// </summary>
    internal async Task RemoveFolderResetEveryoneAsync()
    {
        string folderId = _pendingRemoveFolderId;
        if (string.IsNullOrWhiteSpace(folderId) || !ResolveCurrentFolderActionPolicy(folderId, true).CanResetEveryone)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderResetNotOwner"));
            return;
        }

        await LoadAndShowResetConfirmationAsync(folderId);
    }

    /// <summary>
    /// _folderDeleteImpactLoading drops a second request that arrives while a lookup is still
    /// running, without any feedback. The finally block resets the flag even when the lookup
    /// throws.
    /// </summary>
    internal async Task LoadAndShowResetConfirmationAsync(string folderId)
    {
        if (_folderDeleteImpactLoading)
        {
            return;
        }

        _folderDeleteImpactLoading = true;
        FolderDeletionImpact? impact;
        try
        {
            impact = await TryLoadFolderImpactAsync(folderId);
        }
        finally
        {
            _folderDeleteImpactLoading = false;
        }

        // The lookup is awaited, and the overlay may have been closed or switched to another
        // folder during that time. In that case the result is thrown away instead of opening a
        // dialog for a folder the user left.
        if (!RemoveFolderOverlay.IsVisible
            || !string.Equals(_pendingRemoveFolderId, folderId, StringComparison.Ordinal))
        {
            return;
        }

        // A null impact still opens the reset dialog; ApplyFolderWideConfirmationText then hides
        // the impact text.
        ShowFolderWideConfirmation(new PendingFolderWideConfirmation(
            folderId,
            ResolveFolderUserFacingName(folderId),
            IsReset: true,
            impact));
    }

    private async void RemoveFolderResetEveryoneClicked(object? sender, RoutedEventArgs e)
    {
        await RemoveFolderResetEveryoneAsync();
    }

    /// <summary>
    /// The display name from the server impact replaces the caller's name unless it is blank.
    /// </summary>
    private void ShowFolderDeleteConfirmation(
        string folderId,
        string name,
        FolderDeletionImpact impact)
    {
        name = string.IsNullOrWhiteSpace(impact.DisplayName) ? name : impact.DisplayName;
        ShowFolderWideConfirmation(new PendingFolderWideConfirmation(folderId, name, IsReset: false, impact));
    }

    /// <summary>
    /// Picks the private wording only when impact is non-null, every external count is zero and
    /// ExternalPeople is a non-null empty list. For example, a single pending invitation or a null
    /// impact selects the general key.
    /// </summary>
    internal static string TypeFolderNameKey(FolderDeletionImpact? impact)
    {
        bool sole = impact is not null
            && impact.ActiveExternalAccountCount == 0
            && impact.ExternalDeviceCount == 0
            && impact.PendingInvitationCount == 0
            && impact.LiveShareLinkCount == 0
            && impact.ExternalPeople is { Count: 0 };
        return sole ? "Main_RemoveFolder_TypeFolderNamePrivate" : "Main_RemoveFolder_TypeFolderName";
    }

    /// <summary>
    /// The "alone" wording applies when there are no external people, accounts or devices. Pending
    /// invitations and share links do not prevent it, unlike in TypeFolderNameKey; they are only
    /// passed as counts.
    /// </summary>
    internal static string FolderDeletionImpactSummaryText(FolderDeletionImpact impact)
    {
        if (impact.ExternalPeople.Count == 0
            && impact.ActiveExternalAccountCount == 0
            && impact.ExternalDeviceCount == 0)
        {
            return Loc.TF(
                "Main_RemoveFolder_ImpactSummaryAlone",
                impact.OwnerDeviceCount,
                impact.PendingInvitationCount,
                impact.LiveShareLinkCount);
        }

        // If accounts or devices exist but the people list is empty, the localized "nobody" text
        // is used. Otherwise display names are joined with ", ", so two people appear as "First,
        // Second".
        string people = impact.ExternalPeople.Count == 0
            ? Loc.T("Main_RemoveFolder_ImpactNobody")
            : string.Join(", ", impact.ExternalPeople.Select(person => person.DisplayName));
        return Loc.TF(
            "Main_RemoveFolder_ImpactSummary",
            impact.OwnerDeviceCount,
            impact.ActiveExternalAccountCount,
            people,
            impact.ExternalDeviceCount,
            impact.PendingInvitationCount,
            impact.LiveShareLinkCount);
    }

    /// <summary>
    /// Fills every text of the dialog from the stored confirmation, so it can be re-run at any
    /// time, as RelocalizeFolderWideConfirmation does after a language change.
    /// </summary>
    private void ApplyFolderWideConfirmationText(PendingFolderWideConfirmation confirmation)
    {
        var impact = confirmation.DeletionImpact;
        string name = confirmation.Name;
        if (confirmation.IsReset)
        {
            // The reset title is built by concatenation, "title · name", while the delete title
            // uses a format key with the name as its argument.
            RemoveFolderConfirmDeleteTitle.Text = Loc.T("Main_RemoveFolder_ResetEveryoneTitle") + " · " + name;
        }
        else
        {
            RemoveFolderConfirmDeleteTitle.Text = Loc.TF("Main_RemoveFolder_ConfirmDeleteTitle", name);
        }

        RemoveFolderConfirmDeleteBody.Text =
            Loc.T(confirmation.IsReset
                ? "Main_RemoveFolder_ResetEveryoneBody"
                : "Main_RemoveFolder_ConfirmDeleteBody");
        RemoveFolderConfirmDeleteButton.Content =
            Loc.T(confirmation.IsReset ? "Main_RemoveFolder_ResetEveryoneTitle" : "Main_RemoveFolder_DeleteConfirm");

        // Without impact data the summary line is hidden, and the busy text keeps whatever it held
        // before.
        RemoveFolderDeletionImpactText.IsVisible = impact != null;
        if (impact != null)
        {
            RemoveFolderDeletionImpactText.Text = FolderDeletionImpactSummaryText(impact);
            RemoveFolderDeletionBusyText.Text =
                Loc.TF(impact.WillCancelTransfers
                    ? "Main_RemoveFolder_ImpactCancelTransfers"
                    : "Main_RemoveFolder_ImpactBusy",
                    impact.ActiveTransferCount);
        }
        // The busy warning appears only for a delete whose impact reports CanDelete false; it is
        // never shown for a reset.
        RemoveFolderDeletionBusyText.IsVisible = !confirmation.IsReset && impact != null && !impact.CanDelete;
        // The type-the-name panel is shown only for a reset. CanConfirmFolderWideAction checks the
        // typed name only in that case.
        RemoveFolderDeleteNamePanel.IsVisible = confirmation.IsReset;
        RemoveFolderDeleteNameInstruction.Text =
            Loc.TF(TypeFolderNameKey(impact), name);
    }

    /// <summary>
    /// The confirmation is captured now and re-applied on a later UI-thread pass only if it is
    /// still the same instance. If the dialog was confirmed, cancelled or replaced in between, the
    /// stale text is not written.
    /// </summary>
    private void RelocalizeFolderWideConfirmation()
    {
        PendingFolderWideConfirmation confirmation = _pendingFolderWideConfirmation;
        if (confirmation is null)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_pendingFolderWideConfirmation, confirmation))
            {
                ApplyFolderWideConfirmationText(confirmation);
            }
        });
    }

    /// <summary>
    /// Both pending fields are set before the text is applied. The typed name is cleared so earlier
    /// input cannot already satisfy the reset check.
    /// </summary>
    private void ShowFolderWideConfirmation(PendingFolderWideConfirmation confirmation)
    {
        _pendingRemoveFolderId = confirmation.FolderId;
        _pendingFolderWideConfirmation = confirmation;
        ApplyFolderWideConfirmationText(confirmation);
        RemoveFolderDeleteNameTextBox.Text = string.Empty;
        RemoveFolderOverlay.IsVisible = false;
        AbandonRemoveFolderKeyboardFocus();
        // The overlay is made visible before the button state is computed, because
        // CanConfirmFolderWideAction returns false while the overlay is hidden.
        RemoveFolderConfirmDeleteOverlay.IsVisible = true;
        UpdateFolderDeleteConfirmEnabled();
    }

    /// <summary>
    /// Every keystroke re-evaluates the button, since a reset enables it only when the typed text
    /// matches the name.
    /// </summary>
    private void RemoveFolderDeleteNameChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateFolderDeleteConfirmEnabled();
    }

    private void UpdateFolderDeleteConfirmEnabled()
    {
        RemoveFolderConfirmDeleteButton.IsEnabled = CanConfirmFolderWideAction();
    }

    /// <summary>
    /// Returns false while a submit is running, when the dialog is hidden or empty, or when the
    /// pending id no longer matches. For a reset it also fails unless the typed text equals the
    /// name exactly and case-sensitively, so "photos" does not match "Photos". The policy is
    /// re-read on each call, so losing ownership disables the button.
    /// </summary>
    private bool CanConfirmFolderWideAction()
    {
        PendingFolderWideConfirmation confirmation = _pendingFolderWideConfirmation;
        if (_folderDeleteSubmitting
            || !RemoveFolderConfirmDeleteOverlay.IsVisible
            || confirmation is null
            || string.IsNullOrWhiteSpace(confirmation.Name)
            || !string.Equals(_pendingRemoveFolderId, confirmation.FolderId, StringComparison.Ordinal)
            || (confirmation.IsReset
                && !string.Equals(RemoveFolderDeleteNameTextBox.Text, confirmation.Name, StringComparison.Ordinal)))
        {
            return false;
        }

        FolderActionPolicyResult policy = ResolveCurrentFolderActionPolicy(confirmation.FolderId, true);
        if (confirmation.IsReset)
        {
            return policy.CanResetEveryone;
        }

        // A delete also needs impact data that reports CanConfirmDelete. A null impact always
        // yields false.
        return (confirmation.DeletionImpact?.CanConfirmDelete ?? false) && policy.CanDeleteEveryone;
    }

    /// <summary>
    /// Clears the pending state and typed name. The remove-folder overlay is left as
    /// ShowFolderWideConfirmation set it (hidden).
    /// </summary>
    private void RemoveFolderCancelDeleteClicked(object? sender, RoutedEventArgs e)
    {
        RemoveFolderConfirmDeleteOverlay.IsVisible = false;
        _pendingRemoveFolderId = null;
        _pendingFolderWideConfirmation = null;
        RemoveFolderDeleteNameTextBox.Text = string.Empty;
    }

    /// <summary>
    /// The guard is re-checked because the button may still be enabled after conditions changed. If
    /// the guard fails, the button is only refreshed.
    /// </summary>
    private async void RemoveFolderConfirmDeleteClicked(object? sender, RoutedEventArgs e)
    {
        if (!CanConfirmFolderWideAction())
        {
            UpdateFolderDeleteConfirmEnabled();
            return;
        }

        // The confirmation is captured before the fields are cleared. The clearing makes any
        // repeated click fail the guard while the server call is in flight.
        PendingFolderWideConfirmation confirmation = _pendingFolderWideConfirmation;
        _folderDeleteSubmitting = true;
        UpdateFolderDeleteConfirmEnabled();
        RemoveFolderConfirmDeleteOverlay.IsVisible = false;
        _pendingRemoveFolderId = null;
        _pendingFolderWideConfirmation = null;
        RemoveFolderDeleteNameTextBox.Text = string.Empty;

        try
        {
            if (confirmation.IsReset)
            {
                await ResetFolderForEveryoneAsync(confirmation.FolderId);
            }
            else
            {
                // The guard has already ensured DeletionImpact is non-null on this path. Its
                // revision and cancel-transfers flag are forwarded to the deletion.
                await DeleteFolderForEveryoneAsync(
                    confirmation.FolderId,
                    confirmation.DeletionImpact.DeleteRevision,
                    confirmation.DeletionImpact.SendsCancelTransfers);
            }
        }
        finally
        {
            // The submit flag is reset even when the call throws, so the button can be evaluated
            // again.
            _folderDeleteSubmitting = false;
            UpdateFolderDeleteConfirmEnabled();
        }
    }

    /// <summary>
    /// Uses the cached account token for the relay first. Only when that is blank and a live
    /// account session exists does it request a fresh token with the candidate folders.
    /// LauncherHelpers then chooses between this token and the folder's own token.
    /// </summary>
    private async Task<string> ResolveFolderManagementAccessTokenAsync(string serverUrl, string folderId)
    {
        string liveToken = _auth.GetAccountAccessTokenForRelay(serverUrl);
        if (string.IsNullOrWhiteSpace(liveToken) && _auth.HasLiveAccountSession())
        {
            liveToken = await _auth.ResolveFreshAccountAccessTokenAsync(serverUrl, BuildSessionCandidateFolders());
        }

        return VellaTor.Launcher.Cross.Helpers.LauncherHelpers
            .ResolveFolderManagementAccessToken(liveToken, GetAccessTokenForFolder(folderId, serverUrl));
    }

    /// <summary>
    /// Forwards to ExecuteFolderDeletionAsync. Transfers are not cancelled unless the caller asks
    /// for it.
    /// </summary>
    private Task DeleteFolderForEveryoneAsync(
        string folderId,
        string impactRevision,
        bool cancelTransfers = false) =>
        ExecuteFolderDeletionAsync(folderId, impactRevision, cancelTransfers);

    /// <summary>
    /// The policy is checked again here because time has passed since the dialog was confirmed. The
    /// folder operation lease covers just this folder and carries the "resetting" label. A null
    /// lease means the reset does not run at all.
    /// </summary>
    private async Task ResetFolderForEveryoneAsync(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }
        if (!ResolveCurrentFolderActionPolicy(folderId, true).CanResetEveryone)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderResetNotOwner"));
            return;
        }

        TransferOperationContext context = CaptureTransferContext();
        using FolderOperationCoordinator.Lease lease = BeginFolderOperation(
            context,
            [folderId],
            "FolderOperation_Resetting");
        if (lease == null)
        {
            return;
        }

        try
        {
            await ResetFolderForEveryoneCoreAsync(folderId, context);
        }
        finally
        {
            // After the lease is released, folder states are re-applied only if the transfer
            // context that started the reset is still current.
            lease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
            }
        }
    }

    /// <summary>
    /// After every await the transfer context is checked again. If it changed, the method returns
    /// without a toast or log for a session that no longer applies.
    /// </summary>
    private async Task ResetFolderForEveryoneCoreAsync(string folderId, TransferOperationContext context)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        string serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        string accessToken = await ResolveFolderManagementAccessTokenAsync(serverUrl, folderId);
        if (!IsCurrentTransferContext(context))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderActionSessionExpired"));
            return;
        }

        string name = ResolveFolderUserFacingName(folderId);

        try
        {
            FolderSubscriptionClient client = new FolderSubscriptionClient(serverUrl);
            // The reset call is bounded by 60 seconds.
            SubscriptionOutcome outcome = await client.ResetFolderAsync(
                accessToken,
                folderId,
                TimeSpan.FromSeconds(60));
            if (!IsCurrentTransferContext(context))
            {
                return;
            }
            // Known failures map to shared management messages (isDelete false selects the reset
            // variants). Any other non-Ok outcome falls through to the reset-specific fallback
            // key.
            string failureKey = LauncherHelpers.ResolveFolderManagementFailureKey(outcome, isDelete: false);
            if (failureKey != null)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(failureKey));
                return;
            }
            if (outcome != SubscriptionOutcome.Ok)
            {
                string resetFallbackKey = LauncherHelpers.ResolveFolderResetFallbackKey(outcome);
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(resetFallbackKey));
                return;
            }

            Diagnostics.DiagLog.Ok("FOLDER", "folder=" + folderId + " reset for everyone (sync state wiped; no files deleted)");

            RefreshFolderViewModels();
            AppendUserLog($"Reset folder '{folderId}' for everyone — starting over from each device's files; nothing deleted.");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderResetEveryone", name));
        }
        catch (Exception ex)
        {
            if (!IsCurrentTransferContext(context))
            {
                return;
            }
            AppendUserLog($"Could not reset folder '{folderId}': {ex.Message}");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderResetFailed", ex.Message));
        }
    }

    /// <summary>
    /// One overlay serves three modes: a set nickname id means nickname mode, and a set device id
    /// means device rename. This path clears the nickname id and targets the local device with its
    /// current name.
    /// </summary>
    private void RenameThisDeviceClicked(object? sender, RoutedEventArgs e)
    {
        _pendingNicknameContactUserId = null;
        _pendingRenameDeviceId = _deviceId;
        _pendingRenameDeviceName = _deviceName;

        RenameDeviceTitleText.Text = Loc.T("Main_RenameDeviceTitle");
        RenameDeviceBodyText.Text = Loc.T("Main_RenameThisDeviceBody");
        RenameDeviceTextBox.Text = string.IsNullOrWhiteSpace(_deviceName) ? string.Empty : _deviceName;
        ValidateRenameInput();
        RenameDeviceOverlay.IsVisible = true;
    }

    /// <summary>
    /// Blank ids are ignored. The member is matched case-insensitively, and the box starts empty
    /// when no member or name is found.
    /// </summary>
    private void NicknameRequestedFromContactsView(object? sender, string contactUserId)
    {
        if (string.IsNullOrWhiteSpace(contactUserId)) return;
        _pendingNicknameContactUserId = contactUserId;
        _pendingRenameDeviceId = null;
        _pendingRenameDeviceName = null;

        MemberViewModel old = _memberViewModels
            .FirstOrDefault(m => string.Equals(m.UserId, contactUserId, StringComparison.OrdinalIgnoreCase));

        RenameDeviceTitleText.Text = Loc.T("Main_NicknameContactTitle");
        RenameDeviceBodyText.Text = Loc.T("Main_NicknameContactBody");
        RenameDeviceTextBox.Text = old?.DisplayName ?? string.Empty;
        ValidateRenameInput();
        RenameDeviceOverlay.IsVisible = true;
    }

    /// <summary>
    /// The local device id, compared case-insensitively, is redirected to the this-device rename
    /// path. An unknown device falls back to its id in the title, while the text box starts empty.
    /// </summary>
    private void RenameRequestedFromDevicesView(object? sender, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_DeviceIdMissing"));
            return;
        }

        if (string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            RenameThisDeviceClicked(sender, new RoutedEventArgs());
            return;
        }

        DeviceViewModel old = _devices
            .FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        string oldName = old?.DeviceName ?? deviceId;
        _pendingRenameDeviceId = deviceId;
        _pendingRenameDeviceName = oldName;

        RenameDeviceTitleText.Text = Loc.TF("Main_RenameDeviceTitleNamed", oldName);
        RenameDeviceBodyText.Text = Loc.T("Main_RenameRemoteDeviceBody");
        RenameDeviceTextBox.Text = old?.DeviceName ?? string.Empty;
        ValidateRenameInput();
        RenameDeviceOverlay.IsVisible = true;
    }

    /// <summary>
    /// The task is discarded, so this handler does not wait for the connection attempt.
    /// </summary>
    private void RemoteConnectRequestedFromDevicesView(object? sender, string deviceId)
        => _ = RemoteConnectToDeviceAsync(deviceId);

    /// <summary>
    /// The device id stands in for the display name when the device is not listed. If StopTunnel
    /// returns false, only the roster is re-synced with the tunnel state and no toast is shown.
    /// </summary>
    private void RemoteDisconnectRequestedFromDevicesView(object? sender, string deviceId)
    {
        string deviceName = _devices
            .FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            ?.DeviceName
            ?? deviceId;

        if (_remoteAccess.StopTunnel(deviceId))
        {
            ShowToast(
                Loc.T("Main_ToastTitle_ConnectSsh"),
                Loc.TF("Main_TunnelClosed", deviceName));
            return;
        }

        ApplyTunnelStateToRoster();
    }

    /// <summary>
    /// The clipboard step is handed in as a callback, and the roster is re-synced after every
    /// completed copy attempt. A copy without a username gets the username-unavailable intro text,
    /// not the success text. Offline and unverified targets share the no-response text, a closed
    /// tunnel and an unavailable listener share one text, and any other result gets the generic
    /// failure.
    /// </summary>
    private async void RemoteCopySshCommandRequestedFromDevicesView(object? sender, string deviceId)
    {
        DeviceViewModel target = _devices
            .FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        string displayName = target?.DeviceName ?? deviceId;

        try
        {
            (string ServerUrl, string AccessToken)? context = await ResolveRemoteAccessContextAsync();
            if (context == null)
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_ConnectSsh"),
                    Loc.T("Main_SshCommandCopyFailed"));
                return;
            }

            RemoteAccessCommandCopyResult result = await _remoteAccess.CopySshCommandAsync(
                deviceId,
                context.Value.ServerUrl,
                context.Value.AccessToken,
                _deviceCatalog.LocalDeviceId,
                TryCopyRemoteAccessCommandAsync);
            ApplyTunnelStateToRoster();

            if (result == RemoteAccessCommandCopyResult.Copied)
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_ConnectSsh"),
                    Loc.T("Main_SshCommandCopied"));
                return;
            }

            if (result == RemoteAccessCommandCopyResult.CopiedWithoutUsername)
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_ConnectSsh"),
                    Loc.TF("Main_RemoteAccessUsernameUnavailableIntro", displayName));
                return;
            }

            string message = result switch
            {
                RemoteAccessCommandCopyResult.TargetOffline => Loc.TF("Main_DeviceNoResponse", displayName),
                RemoteAccessCommandCopyResult.UsernameUnavailable => Loc.TF("Main_RemoteAccessUsernameUnavailableIntro", displayName),
                RemoteAccessCommandCopyResult.TargetUnverified => Loc.TF("Main_DeviceNoResponse", displayName),
                RemoteAccessCommandCopyResult.TunnelClosed
                    or RemoteAccessCommandCopyResult.ListenerUnavailable => Loc.TF("Main_TunnelClosedUnexpectedly", displayName),
                _ => Loc.T("Main_SshCommandCopyFailed")
            };
            ShowToast(Loc.T("Main_ToastTitle_ConnectSsh"), message);
        }
        catch (Exception ex)
        {
            Diagnostics.DiagLog.Warn("REMOTE", "row command copy failed: " + ex.GetType().Name + ": " + ex.Message);
            ShowToast(
                Loc.T("Main_ToastTitle_ConnectSsh"),
                Loc.T("Main_SshCommandCopyFailed"));
        }
    }

    /// <summary>
    /// Unlike the folder paths, trailing slashes are not removed here. The bootstrap session is
    /// started with the raw text, while the returned URL is the resolved one. The result is null
    /// when the URL is blank or no non-blank token can be found.
    /// </summary>
    private async Task<(string ServerUrl, string AccessToken)?> ResolveRemoteAccessContextAsync()
    {
        string rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(rawServerUrl))
        {
            return null;
        }

        string serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        string accessToken = _auth.GetCurrentFolderAccessTokenForRelay(serverUrl);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            accessToken = (await EnsureBootstrapSessionAsync(rawServerUrl))?.AccessToken?.Trim();
        }

        return string.IsNullOrWhiteSpace(accessToken)
            ? null
            : (serverUrl, accessToken);
    }

    /// <summary>
    /// Interlocked.Exchange sets the flag to 1 and returns its old value. A non-zero old value
    /// means a refresh is already running, so this call leaves without touching the flag. When no
    /// tunnels are open the exchange is never reached and the flag stays as it was.
    /// </summary>
    private async Task RefreshOpenRemoteTunnelStatesAsync()
    {
        if (!_remoteAccess.HasOpenTunnels
            || Interlocked.Exchange(ref _remoteTunnelRefreshActive, 1) != 0)
        {
            return;
        }

        try
        {
            (string ServerUrl, string AccessToken)? context = await ResolveRemoteAccessContextAsync();
            if (context == null)
            {
                return;
            }

            await _remoteAccess.RefreshTunnelTargetsAsync(
                context.Value.ServerUrl,
                context.Value.AccessToken,
                _deviceCatalog.LocalDeviceId);
        }
        catch (Exception ex)
        {
            Diagnostics.DiagLog.Warn("REMOTE", "tunnel target refresh skipped: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _remoteTunnelRefreshActive, 0);
        }
    }
}
