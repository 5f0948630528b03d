/*
 * Loads and edits the set of devices subscribed to a folder in a scope overlay, lists a folder's
 * file events in a second overlay, and carries out the member, role, invite, leave and accept
 * actions raised from the contacts views. Nearly every async path captures the transfer context
 * before awaiting and rechecks it afterwards, so a result that arrives after the window has moved
 * on is dropped. The scope overlay also rechecks `_scopeScenarioGeneration` and `_scopeFolderId`,
 * and the file-events overlay rechecks `_fileEventsFolderId`. Leave and accept take a folder
 * operation lease from `BeginFolderOperation`, release it in `finally`, and only reapply folder
 * operation states while their context is still current.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async Task PopulateScopeAsync(string serverUrl, string accessToken, string folderId)
    {
        // The context and scenario generation are taken before the request, so the check after it
        // can tell whether the overlay was closed, reopened or switched while the server was
        // answering.
        var operationContext = CaptureTransferContext();
        var scenario = _scopeScenarioGeneration;
        // The subscription fetch is given 15 seconds, and the outcome enum rather than an
        // exception reports a failure.
        var (outcome, subs) = await new FolderSubscriptionClient(serverUrl)
            .GetSubscriptionsAsync(accessToken, folderId, TimeSpan.FromSeconds(15));
        // Any one mismatch drops the result silently. Closing the overlay bumps
        // `_scopeScenarioGeneration`, and opening another folder changes `_scopeFolderId`, so
        // stale lists never overwrite the current one.
        if (!IsCurrentTransferContext(operationContext) ||
            scenario != _scopeScenarioGeneration ||
            _scopeFolderId != folderId) return;
        // A non-Ok outcome, or an Ok outcome with a null payload, ends in a status message and
        // leaves the device list as it was.
        if (outcome != SubscriptionOutcome.Ok || subs == null)
        {
            FolderScopeLoadingText.IsVisible = false;
            var reason = outcome switch
            {
                SubscriptionOutcome.Denied => Loc.T("Main_NoFolderAccess"),
                SubscriptionOutcome.NotFound => Loc.T("Main_FolderNoLongerExists"),
                SubscriptionOutcome.Unauthorized => Loc.T("Main_SessionExpiredSignInAgain"),
                SubscriptionOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                _ => Loc.T("Main_CouldNotLoadSubscriptions"),
            };
            SetFolderScopeStatus(reason);
            return;
        }
        // The snapshot is stored and pushed to the folder card before the overlay rows are
        // rebuilt, so the card reflects the same server read as the overlay.
        StoreFolderSubscriptionSnapshot(folderId, subs);
        ApplyFolderSubscriptionSnapshotToCard(folderId, subs);
        // While this flag is set, `ScopeDeviceToggleClicked` returns at once, so building and
        // pre-checking rows does not clear the status line as a user toggle would.
        _scopeSuppressEvents = true;
        try
        {
            _scopeDevices.Clear();
            // The local device is put first. Names are then made distinct over that order, and a
            // device missing from the resolved map falls back to its raw id.
            var orderedDevices = FolderScopeOrdering.OrderSelfFirst(subs.Devices, _deviceId);
            var resolvedNames = DeviceViewModel.ResolveDistinctNames(
                orderedDevices, d => d.DeviceId, d => d.DeviceName);
            var initialDraft = new List<FolderDeviceSubViewModel>();
            foreach (var device in orderedDevices)
            {
                // The local device is matched case-insensitively against `_deviceId`.
                var isThisDevice = string.Equals(
                    device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase);
                var vm = new FolderDeviceSubViewModel
                {
                    DeviceId = device.DeviceId,
                    DisplayName = resolvedNames.TryGetValue(device.DeviceId, out var n) ? n : device.DeviceId,
                    Platform = device.Platform,
                    IsThisDevice = isThisDevice,
                    IsSource = FolderScopeSourceBadge.ShouldShow(subs, device.DeviceId),
                    SupportsFullFolderSync = device.SupportsFullFolderSync,
                };
                // Each row starts from the server's `Enabled` value.
                vm.SetEnabledSilently(device.Enabled);
                initialDraft.Add(vm);
            }
            // The draft is captured while every row still holds the server's enabled value.
            // Forcing source rows on happens only after this call.
            _scopeDraft.Capture(initialDraft);
            // When the scope requires a source, every source row is switched on, and
            // `NewFolderScopePolicy` decides whether it may still be toggled.
            if (_scopeRequiresSource)
                foreach (var item in initialDraft.Where(device => device.IsSource))
                {
                    item.SetEnabledSilently(true);
                    item.CanToggle = NewFolderScopePolicy.CanToggle(_scopeRequiresSource, item.IsSource);
                }
            // Rows are added to the bound collection only once they are fully set up, and still
            // inside the suppressed block.
            foreach (var vm in initialDraft)
                _scopeDevices.Add(vm);
        }
        finally { _scopeSuppressEvents = false; }

        FolderScopeLoadingText.IsVisible = false;
        // The empty hint shows only when the server returned no devices at all.
        FolderScopeNoDevicesText.IsVisible = _scopeDevices.Count == 0;
        // This routine hide leaves a persistent status in place, because `SetFolderScopeStatus`
        // ignores non-persistent hides while one is shown.
        SetFolderScopeStatus(string.Empty, visible: false);
    }

    /// <summary>
    /// `_scopeDraft.EnableAll` marks every listed device. The status tells the user that the change
    /// still has to be confirmed with Done.
    /// </summary>
    private void SyncAllDevicesClicked(object sender, RoutedEventArgs e)
    {
        _scopeDraft.EnableAll(_scopeDevices);
        SetFolderScopeStatus(Loc.T("Main_ScopeAllSelectedPressDone"));
    }

    private void ScopeDeviceToggleClicked(object sender, RoutedEventArgs e)
    {
        // Toggles raised while rows are being populated, or from a sender that is not a device row
        // checkbox, are ignored.
        if (_scopeSuppressEvents || sender is not CheckBox { DataContext: FolderDeviceSubViewModel device })
            return;
        SetFolderScopeStatus(string.Empty, visible: false);
    }

    /// <summary>
    /// Called when the server accepted a scope change but a follow-up read still showed the old
    /// state for the listed devices. It logs the mismatch, reloads the overlay and then shows an
    /// error.
    /// </summary>
    private async Task ReportUnappliedScopeChangesAsync(
        string folderId,
        IReadOnlyList<FolderScopeUnappliedChange> unapplied,
        string serverUrl,
        string accessToken)
    {
        var operationContext = CaptureTransferContext();
        var scenario = _scopeScenarioGeneration;
        var summary = string.Join(", ", unapplied.Select(u => u.DeviceName));
        // True when no unapplied device supports full folder sync. An empty list also gives true
        // through `All`, which selects the no-folder-sync message and skips telemetry.
        var allSupport = unapplied.All(u => !u.SupportsFullFolderSync);
        // For example, with two unapplied devices named A and B where one supports full sync,
        // `allSupport` is false and the message is built from the summary "A, B".
        var message = allSupport
            ? Loc.T("Main_ScopeDeviceNoFolderSync")
            : Loc.TF("Main_ScopeChangeDidNotStick", summary);
        // The diagnostic line lists each device as id->requested state, for example "d1->True,
        // d2->False".
        DiagLog.Fail(
            "SCOPE",
            "read-back",
            $"folder={folderId} server did not apply: {string.Join(", ", unapplied.Select(u => $"{u.DeviceId}->{u.RequestedEnabled}"))}");
        // A telemetry notice is raised only when at least one device supports full folder sync.
        // Its fixed fingerprint groups all such notices together.
        if (!allSupport)
            Telemetry.CaptureNotice(
                "Folder scope change was accepted by the server but the follow-up read reported the old state for: " +
                string.Join(", ", unapplied.Select(u => u.DeviceId)),
                category: "folder-scope",
                fingerprintParts: new[] { "folder-scope-change-not-applied" });
        // The reload runs first because population ends by hiding the status line. Setting the
        // error message before it would have it hidden again.
        await PopulateScopeAsync(serverUrl, accessToken, folderId);
        // `PopulateScopeAsync` may return early on a stale context, so the same three checks are
        // repeated before touching the overlay.
        if (!IsCurrentTransferContext(operationContext) ||
            scenario != _scopeScenarioGeneration ||
            _scopeFolderId != folderId)
            return;
        SetFolderScopeStatus(message, visible: true, isError: true);
        RefreshFolderViewModels();
    }
    /// <summary>
    /// Pushes a subscription snapshot onto the matching folder card, if one exists, together with
    /// the online state of every known device.
    /// </summary>
    private void ApplyFolderSubscriptionSnapshotToCard(string folderId, FolderSubscriptions subscriptions)
    {
        var folder = _folderViewModels.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder == null)
            return;
        // Online flags come first from the device catalog and then from `_devices`, so for a
        // device id found in both, `_devices` wins. `ToList` makes a copy, so the loops do not
        // enumerate the live collections directly.
        var onlineByDeviceId = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in _deviceCatalog.Devices.ToList())
            if (!string.IsNullOrWhiteSpace(device.DeviceId))
                onlineByDeviceId[device.DeviceId] = device.IsOnline;
        foreach (var device in _devices.ToList())
            if (!string.IsNullOrWhiteSpace(device.DeviceId))
                onlineByDeviceId[device.DeviceId] = device.IsOnline;
        // The outcome is fixed to Ok because this path only runs with a successful snapshot.
        ApplyFolderSubscriptionState(
            folder,
            SubscriptionOutcome.Ok,
            subscriptions,
            onlineByDeviceId,
            folder.IsShared);
    }
    private void CloseFolderScopeOverlayClicked(object sender, RoutedEventArgs e)
        => CloseFolderScopeOverlay();

    private void CloseFolderScopeOverlay()
    {
        // Bumping the generation makes any scope load or unapplied-change report that is still in
        // flight drop its result.
        _scopeScenarioGeneration++;
        FolderScopeOverlay.IsVisible = false;
        _scopeDevices.Clear();
        _scopeDraft.Clear();
        _scopeFolderId = null;
        _scopeRequiresSource = false;
        // Clearing the persistence flag lets the next status call hide or replace the message
        // freely.
        _folderScopeStatusPersistent = false;
    }

    private void SetFolderScopeStatus(string text, bool visible = true, bool isError = false, bool persistent = false)
    {
        // A persistent message outlives the overlay's routine clears; only a new message or closing
        // the overlay replaces it.
        if (_folderScopeStatusPersistent && !persistent && !visible)
            return;
        // Persistence is kept only for a message that is also visible. A persistent hide therefore
        // clears the flag instead of setting it.
        _folderScopeStatusPersistent = persistent && visible;
        FolderScopeStatusText.Text = text;
        // Blank or whitespace text keeps the line hidden even when `visible` is true.
        FolderScopeStatusText.IsVisible = visible && !string.IsNullOrWhiteSpace(text);
        // The brush stands in the theme dictionaries, so it is looked up under the window's theme.
        if (isError && this.TryFindResource("DangerTextBrush", ActualThemeVariant, out var brush) && brush is IBrush danger)
            FolderScopeStatusText.Foreground = danger;
        else
            FolderScopeStatusText.ClearValue(TextBlock.ForegroundProperty);
        // The muted class and the error brush are mutually exclusive: a non-error status gets the
        // muted style with its foreground cleared.
        FolderScopeStatusText.Classes.Set("muted", !isError);
    }

    // --------------------------- File events ---------------------------

    private async Task OpenFileEventsOverlayAsync(string folderId)
    {
        // The folder id is set before the load so that `LoadFileEventsAsync` can tell whether the
        // overlay still shows this folder when the events arrive.
        _fileEventsFolderId = folderId;
        // The header is filled, the old list and empty hint are cleared, and loading is shown
        // before the overlay becomes visible, so no earlier folder's data flashes.
        FileEventsFolderNameText.Text = ResolveFolderDisplayLabel(folderId, null);
        FileEventsLoadingText.IsVisible = true;
        FileEventsList.ItemsSource = null;
        FileEventsEmptyText.IsVisible = false;
        FileEventsOverlay.IsVisible = true;
        await LoadFileEventsAsync(folderId);
    }

    private async Task LoadFileEventsAsync(string folderId)
    {
        var serverUrlFromInput = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // The token is looked up for the API base URL that the relay resolver derives from the
        // typed server URL.
        var apiToken = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrlFromInput));

        var events = await FolderFileEventsClient.GetAsync(
            serverUrlFromInput, apiToken, folderId, AppendLog);
        // Results are dropped when the overlay was closed, which sets the id to null, or was
        // reopened for another folder while the request ran.
        if (_fileEventsFolderId != folderId) return;

        FileEventsLoadingText.IsVisible = false;
        var viewModels = events
            .Select(ev => new FolderFileEventViewModel(ev))
            .ToList();
        FileEventsList.ItemsSource = viewModels;
        // Each event becomes a row view model. The empty hint shows only for a zero-length result.
        FileEventsEmptyText.IsVisible = viewModels.Count == 0;
    }

    private async void FileEventsRefreshClicked(object sender, RoutedEventArgs e)
    {
        // A refresh with no folder open does nothing.
        if (string.IsNullOrWhiteSpace(_fileEventsFolderId))
            return;
        FileEventsLoadingText.IsVisible = true;
        FileEventsEmptyText.IsVisible = false;
        await LoadFileEventsAsync(_fileEventsFolderId);
    }

    private void CloseFileEventsOverlayClicked(object sender, RoutedEventArgs e)
    {
        FileEventsOverlay.IsVisible = false;
        // Clearing the id also makes any load still in flight discard its result.
        _fileEventsFolderId = null;
        FileEventsList.ItemsSource = null;
    }

    private void InviteRequestedFromContactsView(object sender, EventArgs e)
    {
        OpenInviteOverlayForFolder(_contactsFolderId);
    }

    private void ManageMembersRequestedFromFolderMembersView(object sender, string folderId)
    {
        // With the contacts feature off, member management is not opened and a toast is shown
        // instead. The drawer open call is not awaited.
        if (FeatureFlags.Contacts)
            OpenFolderAccessDrawerAsync(folderId, requestMemberManagement: true);
        else
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_MemberManagementDeferred"));
    }

    private async void RemoveMemberRequestedFromContactsView(object sender, string userId)
    {
        var folderId = _contactsFolderId;
        // Both the folder shown in the contacts view and the user id must be present.
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(userId))
            return;

        var serverUrlFromInput = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // Only an absolute URI is accepted. A relative or malformed entry shows a toast and sends
        // no request.
        if (string.IsNullOrWhiteSpace(serverUrlFromInput) ||
            !Uri.TryCreate(serverUrlFromInput, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        try
        {
            // The client is disposed when the handler leaves the `try`.
            using var http = _auth.BuildFolderScopedClient(serverUrlFromInput);

            // The request is sent only if the built client carries either an `X-Api-Token` header
            // or an Authorization header. Otherwise the attempt is only logged.
            if (!http.DefaultRequestHeaders.Contains("X-Api-Token")
                && http.DefaultRequestHeaders.Authorization == null)
            {
                AppendUserLog("Cannot remove member: no API token or device access token is configured.");
                return;
            }

            // Both path segments are escaped, so ids containing slashes or spaces stay within
            // their own segment.
            var removeUrl =
                $"{serverUrlFromInput}/folders/{Uri.EscapeDataString(folderId)}/members/{Uri.EscapeDataString(userId)}";
            var removeResponse = await http.DeleteAsync(removeUrl);
            if (removeResponse.IsSuccessStatusCode)
            {
                AppendUserLog($"Removed member '{userId}' from folder '{folderId}'.");
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_MemberRemoved"));
            }
            else
            {
                // A non-success status is logged and shown with its numeric code, for example 403.
                AppendUserLog($"Could not remove member '{userId}': HTTP {(int)removeResponse.StatusCode}");
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.TF("Main_MemberRemoveFailed", (int)removeResponse.StatusCode));
            }
        }
        catch (Exception ex)
        {
            // Exceptions such as network failures are logged but not shown as a toast. The
            // contacts refresh below still runs.
            AppendUserLog($"Could not remove member '{userId}': {ex.Message}");
        }

        // The refresh runs after success, an HTTP failure or an exception, but not after the early
        // returns above.
        await RefreshContactsAsync(folderId);
    }

    private async void ChangeRoleRequestedFromContactsView(object sender, (string UserId, string Role) request)
    {
        var folderId = _contactsFolderId;
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(request.UserId))
            return;

        var serverUrlFromInput = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrlFromInput);
        // A fresh account access token is resolved for the API base URL. Without one the user sees
        // the session-not-found toast and no request is made.
        var deviceAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
            apiServerUrl, BuildSessionCandidateFolders());
        if (string.IsNullOrWhiteSpace(deviceAccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
            return;
        }

        var inviteService = new InviteService(apiServerUrl, string.Empty, AppendLog);
        // The outcome is returned rather than thrown. On failure the log uses the server's message
        // when present and otherwise the failure reason name.
        var result = await inviteService.UpdateFolderMemberRoleAsync(
            folderId, request.UserId, request.Role, deviceAccessToken);
        if (!result.IsSuccess)
            AppendUserLog($"Could not change role for '{request.UserId}': {result.ErrorMessage ?? result.FailureReason.ToString()}");

        // Refresh regardless so the row reflects server truth.
        await RefreshContactsAsync(folderId);
    }

    private async void CancelInviteRequestedFromContactsView(object sender, string inviteId)
    {
        var folderId = _contactsFolderId;
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(inviteId))
            return;

        // The context is checked after each await below, so a cancel that finishes after the
        // account or window changed has no effect on local state.
        var operationContext = CaptureTransferContext();
        var serverUrlFromInput = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrlFromInput);
        var deviceAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
            apiServerUrl, BuildSessionCandidateFolders());
        if (!IsCurrentTransferContext(operationContext)) return;
        if (string.IsNullOrWhiteSpace(deviceAccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
            return;
        }

        var inviteService = new InviteService(apiServerUrl, string.Empty, AppendLog);
        var result = await inviteService.RevokeInviteAsync(
            inviteId, "Cancelled from People", deviceAccessToken);
        if (!IsCurrentTransferContext(operationContext)) return;
        if (result.IsSuccess)
        {
            // On success the invite is removed from the local outgoing list and the pending
            // surfaces are redrawn at once, before the server refresh below.
            _outgoingInvitations.Remove(folderId, inviteId);
            RenderPendingInvitationSurfaces();
        }
        else
        {
            AppendUserLog($"Could not cancel invite '{inviteId}': {result.ErrorMessage ?? result.FailureReason.ToString()}");
        }

        await RefreshContactsAsync(folderId);
    }

    private async void LeaveFolderRequestedFromContactsView(object sender, EventArgs e)
    {
        var folderId = _contactsFolderId;
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        var operationContext = CaptureTransferContext();
        // When the policy forbids leaving, the folder's action controls are refreshed so they
        // match the policy, and nothing else happens.
        if (!ResolveCurrentFolderActionPolicy(folderId, true).CanLeave)
        {
            UpdateContactsFolderActionControls(folderId);
            return;
        }

        // The user's confirmation is awaited on the UI context, and the context is checked again
        // afterwards because the dialog can stay open for a long time.
        if (!await ConfirmLeaveFolderAsync(folderId).ConfigureAwait(true)) return;
        if (!IsCurrentTransferContext(operationContext)) return;

        // Without a lease nothing is done. The lease is held across the whole leave.
        using var lease = BeginFolderOperation(
            operationContext, [folderId], "FolderOperation_Leaving");
        if (lease is null) return;
        try
        {
            await LeaveFolderAsync(folderId, operationContext).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
            when (!IsCurrentTransferContext(operationContext))
        {
            return;
        }
        finally
        {
            // Releasing the folder claim must not be stranded behind a
            // failed leave attempt. Then restore the owning context, and
            // only reinstate controls when nothing has taken that context
            // over — a leave that outlived its own close must not ungate
            // the folder now behind someone else's operation.
            lease.Dispose();
            if (IsCurrentTransferContext(operationContext))
                ApplyFolderOperationStates();
        }
    }

    /// <summary>
    /// Same flow as the contacts-view leave, started from the folder access drawer with the folder
    /// id passed in.
    /// </summary>
    private async void FolderAccessLeaveFolderRequested(object sender, string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        var operationContext = CaptureTransferContext();
        if (!ResolveCurrentFolderActionPolicy(folderId, true).CanLeave)
        {
            UpdateContactsFolderActionControls(folderId);
            return;
        }
        if (!await ConfirmLeaveFolderAsync(folderId).ConfigureAwait(true)) return;
        if (!IsCurrentTransferContext(operationContext)) return;
        using var lease = BeginFolderOperation(
            operationContext, [folderId], "FolderOperation_Leaving");
        if (lease is null) return;
        // The drawer is closed only after the confirmation and the lease succeed, so a declined or
        // blocked leave leaves it open.
        CloseFolderAccessDrawer();
        try
        {
            await LeaveFolderAsync(folderId, operationContext).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
            when (!IsCurrentTransferContext(operationContext))
        {
            return;
        }
        finally
        {
            lease.Dispose();
            if (IsCurrentTransferContext(operationContext))
                ApplyFolderOperationStates();
        }
    }

    private async void AcceptMembershipRequestedFromContactsView(object sender, EventArgs e)
    {
        var folderId = _contactsFolderId;
        // The verified user id is read here. Without a folder or a verified id the handler returns
        // before any request.
        var myUserId = _verifiedUserId;   // only call after identity verification
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(myUserId))
            return;

        await AcceptMembershipWithSingleFlightAsync(folderId, myUserId);
    }

    private async Task<bool> AcceptMembershipWithSingleFlightAsync(
        string folderId,
        string myUserId,
        bool showSuccessFeedback = true,
        bool useDefaultDestination = false,
        Action<InviteFailureReason> onFailure = null,
        Action onMembershipAccepted = null,
        bool autoAcceptPeerGrantRequests = false,
        bool useKeyRecoveryPath = false,
        bool expectedSenderVerified = false,
        bool clipboardResultToast = true,
        Action<InviteFailureReason>? reportFailure = null)
    {
        // reportFailure is the newer callers' name for onFailure; both are told. A caller that
        // turns the result toast off also turns the success feedback off, and a caller that
        // auto-accepts what the peer granted takes the default destination without a dialog.
        onFailure = onFailure is null ? reportFailure : onFailure + reportFailure;
        showSuccessFeedback &= clipboardResultToast;
        useDefaultDestination |= autoAcceptPeerGrantRequests;
        // The contact check runs only for callers that expect a verified sender. A removed or
        // blocked sender is reported as `RequestDenied`, and nothing is sent.
        if (expectedSenderVerified && IsMembershipSenderInactiveContact(folderId))
        {
            AppendUserLog($"Invitation to folder '{folderId}' was not accepted: its sender was removed or blocked as a contact.");
            onFailure?.Invoke(InviteFailureReason.RequestDenied);
            return false;
        }
        var operationContext = CaptureTransferContext();
        // The account generation and cancellation token are captured so that both the pre-check
        // and the later recovery step can tell whether the account changed in between.
        var accountGeneration = _accountGeneration.Capture(myUserId);
        var accountToken = _membershipAcceptCancellation.Token;
        if (!IsMembershipAcceptanceCurrent(accountGeneration, myUserId, accountToken))
            return false;
        // The key joins generation, folder and user with newlines, for example "3\nf1\nu9", so the
        // same folder can be accepted again under a newer account generation.
        var operationKey = $"{accountGeneration.Value}\n{folderId}\n{myUserId}";
        // `Add` returns false for a key that is already present. A second concurrent accept of the
        // same folder therefore logs and returns false, and `onFailure` is not called.
        lock (_acceptMembershipInFlight)
        {
            if (!_acceptMembershipInFlight.Add(operationKey))
            {
                AppendUserLog($"Accepting folder '{folderId}' is already in progress.");
                return false;
            }
        }
        using var operationLease = BeginFolderOperation(
            operationContext, [folderId], "FolderOperation_Accepting");
        // If no lease is granted, the in-flight key is removed at once so that a later attempt is
        // not blocked.
        if (operationLease is null)
        {
            lock (_acceptMembershipInFlight)
                _acceptMembershipInFlight.Remove(operationKey);
            return false;
        }
        try
        {
            var accepted = await AcceptMembershipCoreAsync(
                folderId,
                myUserId,
                showSuccessFeedback,
                useDefaultDestination,
                onFailure,
                accountGeneration,
                accountToken,
                onMembershipAccepted);
            // The key recovery path re-reads this account's own keys right after the accept, so
            // the folder key the sender shared to the account is usable at once.
            if (accepted && useKeyRecoveryPath && IsMembershipAcceptanceCurrent(accountGeneration, myUserId, accountToken))
                await RecoverOwnAccountKeysAsync(false);
            return accepted;
        }
        finally
        {
            // The key is released in `finally` whatever the result or exception. Folder operation
            // states are reapplied only while the captured context is still current.
            lock (_acceptMembershipInFlight)
                _acceptMembershipInFlight.Remove(operationKey);
            operationLease.Dispose();
            if (IsCurrentTransferContext(operationContext))
                ApplyFolderOperationStates();
        }
    }
}
