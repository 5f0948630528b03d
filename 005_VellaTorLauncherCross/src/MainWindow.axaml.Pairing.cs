using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Pulls the current account device roster (/me/devices), reconciles the clipboard panel's
    /// device list, and mirrors this device's remote clipboard-enable flag into settings.
    /// Reconciling in place (never clearing) preserves the selected item across periodic refreshes.
    /// </summary>
    private async Task<IReadOnlyList<AccountDeviceInfo>> ReconcileClipboardDevicesAsync(string apiServerUrl, string accessToken, long generation, Action<IReadOnlyList<AccountDeviceInfo>>? rosterReady = null, Action<InviteFailureReason>? rosterFailure = null, CancellationToken cancellationToken = default)
    {
        // An empty URL or token ends the pull before any request; callers get null, the same as
        // for a failed pull, never an empty list.
        if (string.IsNullOrWhiteSpace(apiServerUrl) || string.IsNullOrWhiteSpace(accessToken))
            return null!;    // null so callers can tell a failed pull from a confirmed-empty roster.

        // Captured before the await: a superseded clipboard owner's pull writes nothing.
        var clipboardOwner = CaptureTransferContext();
        try
        {
            // The service is built fresh on every pull with an empty second argument; only the
            // server URL, the token passed per call and the log sink matter here.
            var inviteService = new InviteService(apiServerUrl, string.Empty, message => AppendLog(message));
            var rosterResult = await inviteService.GetMyDevicesAsync(accessToken, cancellationToken, bypassCache: true);
            // Checked after the await: a cancelled pull, an account switch or a newer clipboard
            // owner makes this result stale, so it must not touch any list or setting.
            if (cancellationToken.IsCancellationRequested || !_accountGeneration.IsCurrent(generation) || !IsCurrentClipboardFlagOwner(clipboardOwner))
                return null!;

            // A success without a value is treated as a failure, but it passes on whatever failure
            // reason the result carries.
            if (!rosterResult.IsSuccess || rosterResult.Value is null)
            {
                // Report the call's own classified failure (only when it ran).
                rosterFailure?.Invoke(rosterResult.FailureReason);
                return null!;
            }

            // Identity guard: never apply another account's roster; every apply site inherits this one guard.
            var sessionOwnerUserId = _auth.ReadAccountSession()?.OwnerUserId;
            // The roster is applied when its user id matches either the verified user or the
            // stored session owner; any other owner wipes every roster-derived list below.
            if (!ManualTransferTargetPolicy.IsRosterOwnedByAnyKnownIdentity(rosterResult.Value.UserId, _verifiedUserId, sessionOwnerUserId))
            {
                DiagLog.Warn("ACCOUNT", "discarding /me/devices roster for a different account");
                // Notice, not error: the discard would otherwise stay invisible on our side.
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "The account device roster came back owned by a different account and was discarded; "
                    + "clipboard sharing and Send have no targets until it recovers "
                    + $"(roster={rosterResult.Value.UserId}, verified={_verifiedUserId}, session={sessionOwnerUserId}).",
                    "launcher-account", "launcher-foreign-account-roster");
                // Clears lists that an earlier pull may have filled from the same window, so Send
                // and clipboard rows from the old roster cannot linger.
                ClearForeignAccountRoster();
                return null!;
            }

            // The owner is bound only after every discard path above, so a rejected or stale
            // roster never claims the flag-write tracker.
            _clipboardFlagWrites.BindOwner(clipboardOwner);
            var accountDevices = rosterResult.Value.Devices;
            // A confirmed roster proves we're paired even while the identity verify is merely
            // inconclusive — otherwise Send/Send-link stay disabled until the next poll.
            SetAccountRosterKnown(true);
            ObserveAccountPresence(accountDevices, DateTimeOffset.UtcNow, rosterResult.Value.ServerClockOffset);
            // Synchronous with the fetch, before any suspension point.
            rosterReady?.Invoke(accountDevices);

            // Counts only live, real devices, including this one; revoked rows and placeholder ids
            // would inflate the count the email banner reads.
            _accountDeviceCount = accountDevices.Count(d => !d.IsRevoked && !AuthTokenService.IsPlaceholderDeviceId(d.DeviceId));
            UpdateEmailReminderBanner();

            // Self row: mirror the server's value into settings when a remote device changed it
            // (a genuine cross-device change) — but never undo a local toggle still persisting.
            var self = accountDevices.FirstOrDefault(d => d.IsThisDevice && !d.IsRevoked);
            // With no live self row, nothing on the clipboard master switch changes and only the
            // other devices' rows are reconciled.
            if (self is not null)
            {
                NoticeClipboardResetIfFreshIdentity(self);
                _clipboardSelfDeviceId = self.DeviceId;
                var localMaster = ClipboardSyncCheckBox.IsChecked == true;
                var masterStamp = self.ClipboardEnabledUpdatedMs;
                // Recorded before any decision below, so the tracker can drop a desired value the
                // server now confirms and the later TryGetDesired checks see that.
                _clipboardFlagWrites.ObserveConfirmed(self.DeviceId, self.ClipboardEnabled, masterStamp);
                // A newer observed enable wins a pending master-off — supersession is
                // stamp-vs-stamp, never a wall-clock grace.
                if (_clipboardSelfDisablePending
                    && SavedOffSupersededByNewerOn(_clipboardPendingOffStampMs, self.ClipboardEnabled, masterStamp))
                {
                    // Dropping the saved off also zeroes its stamp, so the next pull cannot
                    // compare against a stale off stamp.
                    DiagLog.Step("CLIPBOARD", $"saved OFF (taken at server stamp {_clipboardPendingOffStampMs}) dropped: another device turned it ON at {masterStamp}.");
                    _clipboardSelfDisablePending = false;
                    _clipboardPendingOffStampMs = 0;
                }
                // This branch outranks every server value: while an off is unacknowledged, the
                // checkbox, the dashboard visual and the poller all stay off.
                if (_clipboardSelfDisablePending)
                {
                    // A master-off whose save hasn't been acked yet stays authoritative: keep the
                    // checkbox off and the poller detached until the disable lands.
                    _clipboardReconciling = true;
                    // The guard flag is set around the assignment so the checkbox's change handler
                    // treats this as a reconcile, not a user toggle; finally restores it even if
                    // the set throws.
                    try
                    {
                        ClipboardSyncCheckBox.IsChecked = false;
                    }
                    finally
                    {
                        _clipboardReconciling = false;
                    }
                    _dashboard.SetClipboardMasterVisual(false);
                    _clipboardSync.Disable();
                    // A new off push is sent only when no desired value is already parked for this
                    // device, so repeated pulls do not queue duplicate pushes.
                    if (!_clipboardFlagWrites.TryGetDesired(self.DeviceId, out _)) // a parked value outlives the saved-OFF wait.
                        _ = PushSelfClipboardFlagAsync(false);
                }
                else if (_clipboardFlagWrites.TryGetDesired(self.DeviceId, out var desired))
                {
                    // A push is pending or was never acked: make the toggle agree with the desired value.
                    if (localMaster != desired)
                    {
                        _clipboardReconciling = true;
                        try
                        {
                            // Only the toggle is aligned here; the server stamp is not adopted,
                            // because the pending push has not been acknowledged yet.
                            ClipboardSyncCheckBox.IsChecked = desired;
                        }
                        finally
                        {
                            _clipboardReconciling = false;
                        }
                        _dashboard.SetClipboardMasterVisual(desired);
                    }
                }
                else
                {
                    // Staleness gate: a server value not newer than our own write's server stamp
                    // is not attributed to "another device".
                    var stampAttributable = ClipboardSharingPolicy.CanAttributeToAnotherDevice(_clipboardSelfServerStampMs);
                    // Applies only when no off is pending and no desired value is parked; the
                    // policy weighs the server value and stamp against the local checkbox and our
                    // last known server stamp.
                    switch (ClipboardSharingPolicy.ResolveSelfMasterReconcile(localMaster, self.ClipboardEnabled, masterStamp, _clipboardSelfServerStampMs))
                    {
                        case ClipboardSharingPolicy.SelfReconcileAction.AdoptEnableLocal:
                            // Another device switched sharing on for this device.
                            _clipboardReconciling = true;
                            try
                            {
                                ClipboardSyncCheckBox.IsChecked = true;
                            }
                            finally
                            {
                                _clipboardReconciling = false;
                            }
                            _dashboard.SetClipboardMasterVisual(true);
                            // Adopting the stamp makes the next pull compare against this change,
                            // so the same remote enable is not announced again.
                            AdoptSelfClipboardServerStamp(masterStamp);
                            AppendUserLog("Clipboard sharing for this device was turned on from another device.");
                            // The wording depends on whether the stamp could be attributed to
                            // another device; without a usable stamp the card just states the new
                            // state.
                            ShowNotificationCard(
                                NotificationCategory.Info,
                                Loc.T("Clipboard_HelpTitle"),
                                stampAttributable ? Loc.T("Main_ClipboardTurnedOnRemotely") : Loc.T("Main_ClipboardNowOn"),
                                1);
                            break;

                        case ClipboardSharingPolicy.SelfReconcileAction.AdoptDisableLocal:
                            // Another device switched the whole feature off: stop watching, tell the user.
                            _clipboardReconciling = true;
                            try
                            {
                                ClipboardSyncCheckBox.IsChecked = false;
                            }
                            finally
                            {
                                _clipboardReconciling = false;
                            }
                            _dashboard.SetClipboardMasterVisual(false);
                            // As for an enable, the adopted stamp keeps the next pull from
                            // reporting the same remote disable twice.
                            AdoptSelfClipboardServerStamp(masterStamp);
                            AppendUserLog("Clipboard sharing for this device was turned off from another device.");
                            ShowNotificationCard(
                                NotificationCategory.Info,
                                Loc.T("Clipboard_HelpTitle"),
                                stampAttributable ? Loc.T("Main_ClipboardTurnedOffRemotely") : Loc.T("Main_ClipboardNowOff"),
                                1);
                            break;

                        case ClipboardSharingPolicy.SelfReconcileAction.ReassertLocalToServer:
                            // Server value is stale (zero, or older than our own settings write): re-assert
                            // the local value so the dashboard row and the settings master checkbox agree.
                            DiagLog.Step("CLIPBOARD", $"self flag stale (server={self.ClipboardEnabled} stamp={masterStamp} <= ours={_clipboardSelfServerStampMs}, local={localMaster}) — re-asserting local value to server.");
                            // Fire-and-forget: the pull does not wait for the push, and its
                            // outcome is not observed here.
                            _ = PushSelfClipboardFlagAsync(localMaster);
                            break;

                        case ClipboardSharingPolicy.SelfReconcileAction.None:
                            // Adopt a server stamp that aligns with the value we already hold, so
                            // rows opened later seed a comparable baseline instead of 0.
                            AdoptSelfClipboardServerStamp(masterStamp);
                            break;
                    }
                }
            }

            // Relative presence against the actual last-pull instant; never local "now" minus a
            // server-clock offset, which ages server timestamps by the clock difference.
            var pull = DateTimeOffset.UtcNow;
            // Names are disambiguated over all live devices, this one included, so a remote row
            // cannot reuse this device's label unmarked.
            var onlineWindow = VellaTor.Core.Devices.DevicePresencePolicy.OnlineWindow;
            var disambiguated = DeviceViewModel.ResolveDistinctNames(accountDevices.Where(d => !d.IsRevoked && !AuthTokenService.IsPlaceholderDeviceId(d.DeviceId)), d => d.DeviceId, d => d.DeviceName);
            var targets = new List<ClipboardDeviceViewModel>();
            foreach (var d in accountDevices.Where(d => !d.IsThisDevice && !d.IsRevoked && !AuthTokenService.IsPlaceholderDeviceId(d.DeviceId)))
            {
                // Every remote row's confirmed value is recorded too, letting the tracker release
                // pending toggles the server has now echoed.
                _clipboardFlagWrites.ObserveConfirmed(d.DeviceId, d.ClipboardEnabled, d.ClipboardEnabledUpdatedMs);
                // Status is measured against the pull time taken just above, not against the
                // server clock offset.
                var (isOnline, statusText, _, statusColor) = DeviceViewModel.FormatStatus(d.LastSeenAtUtc, pull, onlineWindow, true);
                // A pending (unacked) toggle wins over the echoing poll; a device never written
                // this session shows the server's value.
                targets.Add(new ClipboardDeviceViewModel
                {
                    DeviceId = d.DeviceId,
                    DeviceName = disambiguated.TryGetValue(d.DeviceId, out var label) ? label : d.DeviceName,
                    PlatformText = string.IsNullOrWhiteSpace(d.Platform) ? "device" : VellaTor.Core.Devices.DevicePlatform.DisplayName(d.Platform),
                    IsOn = _clipboardFlagWrites.TryGetDesired(d.DeviceId, out var desired) ? desired : d.ClipboardEnabled,
                    IsOnline = isOnline,
                    StatusText = statusText,
                    StatusColor = statusColor,
                    LastSeenUtcMs = d.LastSeenAtUtc.ToUnixTimeMilliseconds()
                });
            }

            // In-place reconcile (never Clear+Add): surviving rows are UPDATED, so the selected
            // item — and the user's place in the list — survive every roster tick.
            _clipboardReconciling = true;
            // Handlers are detached and re-attached around the reconcile so that added rows get
            // exactly one handler and removed rows keep none.
            try
            {
                foreach (var vm in _clipboardDevices)
                    vm.PropertyChanged -= ClipboardDeviceToggled;
                // Keys are compared ignoring case, so ids differing only in case are treated as
                // the same row.
                ObservableCollectionReconciler.ReconcileByKey(
                    _clipboardDevices, targets,
                    device => device.DeviceId,
                    (existing, updated) => existing.UpdateFrom(updated),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var vm in _clipboardDevices)
                    vm.PropertyChanged += ClipboardDeviceToggled;
            }
            finally
            {
                _clipboardReconciling = false;
            }

            UpdateClipboardDevicesVisibility();
            // Persist only on a semantic change.
            PersistClipboardRosterCacheIfChanged();
            // Re-checked at the end: if the account changed during this synchronous work, callers
            // get null even though local lists were already updated.
            return !_accountGeneration.IsCurrent(generation) ? null! : accountDevices;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and returned as null; no failure
            // callback is raised for it.
            DiagLog.Warn("CLIPBOARD", $"reconcile my-devices failed: {ex.Message}");
            return null!;
        }
    }

    /// <summary>
    /// Reconciles the manual-Send device dropdown from the given account roster, in place so the
    /// dropdown's selected item survives roster refreshes.
    /// </summary>
    private void ReconcileManualTransferTargets(IReadOnlyList<AccountDeviceInfo> accountDevices)
    {
        var reconciled = ManualTransferTargetPolicy.FromAccountDevices(
            accountDevices, _deviceCatalog.LocalDeviceId, DateTimeOffset.UtcNow);

        // Reconcile in place rather than Clear()+Add, so the Send dropdown's selected item
        // survives a roster update the same way the clipboard panel's does.
        ObservableCollectionReconciler.ReconcileByKey(
            _manualTransferTargets, reconciled,
            device => device.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated),
            StringComparer.OrdinalIgnoreCase);
        // The view receives the reconciled collection itself, not a copy of the policy output.
        _manualSendView.LoadDevices(_manualTransferTargets);
        RefreshSendTargetDropdownIfChanged();
    }

    /// <summary>
    /// Records the roster snapshot and projects it onto the Manage Devices page's own collection.
    /// </summary>
    private void ReconcileAccountDevicesPage(IReadOnlyList<AccountDeviceInfo> accountDevices)
    {
        // The snapshot is stamped with time and account generation, so later readers can tell
        // whether it is old or belongs to an earlier account.
        _accountRosterSnapshot = accountDevices;
        _accountRosterSnapshotAtUtc = DateTimeOffset.UtcNow;
        _accountRosterSnapshotGeneration = _accountGeneration.Capture();

        var reconciled = ManualTransferTargetPolicy.ForDevicesPage(accountDevices, _deviceCatalog.LocalDeviceId, DateTimeOffset.UtcNow);
        ObservableCollectionReconciler.ReconcileByKey(
            _devices, reconciled,
            device => device.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated),
            StringComparer.OrdinalIgnoreCase);
        RefreshDevicesView();
        // An empty result shows the Empty state, unlike the foreign-roster path, which shows
        // Error.
        _devicesView.SetScreenState(_devices.Count == 0
            ? DevicesScreenState.Empty
            : DevicesScreenState.Content);
    }

    /// <summary>
    /// Drops every roster-derived list after a roster owned by another account was discarded.
    /// </summary>
    private void ClearForeignAccountRoster()
    {
        // The snapshot generation is left as it was; only the data and its time are cleared.
        _accountRosterSnapshot = Array.Empty<AccountDeviceInfo>();
        _accountRosterSnapshotAtUtc = null;
        _accountDeviceCount = 0;
        _devices.Clear();
        RefreshDevicesView();
        _devicesView.SetScreenState(DevicesScreenState.Error);
        _clipboardDevices.Clear();
        SetAccountRosterKnown(false);
        UpdateClipboardDevicesVisibility();
        // Reusing the normal reconcile with an empty roster empties the Send list and refreshes
        // its dropdown the same way a real update would.
        ReconcileManualTransferTargets(Array.Empty<AccountDeviceInfo>());
        UpdateEmailReminderBanner();
    }

    private async Task MaybePromptPendingJoinAsync(InviteService service, string apiServerUrl, string accessToken, CancellationToken cancellationToken, Func<bool> isCurrent)
    {
        if (!isCurrent())
            return;

        var pending = await service.ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        // The current check repeats after every await, because the account or session may have
        // changed while the request was in flight.
        if (!isCurrent() || !pending.IsSuccess || pending.Value is null)
            return;

        // The token and server URL are stored next to the list so that approvals act against the
        // same session the list came from.
        _pendingJoinRequests = PendingJoinRequestsToOffer(ExcludeOwnDeviceKeyRequests(pending.Value.Requests, apiServerUrl));
        _pendingJoinAccessToken = accessToken;
        _pendingJoinApiServerUrl = apiServerUrl;

        try
        {
            var recoverGrant = RecoveredDeviceGrantStepOverride ?? TryShowRecoveredContactDeviceGrantCodeAsync;
            // Runs on the server's raw request list, before the own-device filter. A failure here
            // is logged but never stops the pending list from showing below.
            await recoverGrant(apiServerUrl, accessToken, PendingJoinRequestIds(pending.Value.Requests), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            var errorType = ex.GetType().Name;
            DiagLog.Warn("JOIN", "prepared-grant recovery failed; still listing pending requests: " + errorType);
            // Telemetry is sent once per exception type, while the warning log is written on every
            // failure.
            if (_pendingJoinPollFailureReported.Add("recovered-grant:" + errorType))
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Prepared device-grant recovery threw during the pending-join poll (" + errorType + "); pending requests are still listed.",
                    "launcher-join", "launcher-pending-join-recovered-grant-failed", errorType);
            }
        }

        if (!isCurrent())
            return;

        // Forget auto-shown ids the server no longer lists, and close a prompt decided elsewhere.
        var liveIds = new HashSet<string>(_pendingJoinRequests.Select(r => r.JoinRequestId), StringComparer.Ordinal);
        _autoShownJoinRequestIds.RemoveWhere(id => !liveIds.Contains(id));
        // An open prompt whose id the server no longer lists was decided elsewhere, so it is
        // closed and its cached token and request are dropped.
        if (ApproveJoinOverlay.IsVisible && !string.IsNullOrWhiteSpace(_pendingJoinRequestId) && !liveIds.Contains(_pendingJoinRequestId))
        {
            ApproveJoinOverlay.IsVisible = false;
            ClearPendingJoinDecision();
            DiagLog.Ok("JOIN", "open approval prompt was decided on another device — dismissed");
            ShowToast(Loc.T("Main_ToastTitle_Device"), Loc.T("Main_JoinAlreadyHandled"));
        }

        UpdateJoinRequestBanner();
        if (_pendingJoinRequests.Count == 0)
            return;

        // An open connect-server dialog is closed before prompting, so the approval overlay is not
        // hidden behind it.
        if (_connectServerDialog is not null && !ApproveJoinOverlay.IsVisible && !_autoShownJoinRequestIds.Contains(_pendingJoinRequests[0].JoinRequestId))
        {
            _connectServerDialog.Close();
            _connectServerDialog = null;
            Activate();
        }

        // An open prompt is never replaced; new requests wait behind the banner.
        if (ApproveJoinOverlay.IsVisible)
            return;

        // Each request is prompted automatically only once; later ones wait behind the banner.
        var first = _pendingJoinRequests[0];
        if (_autoShownJoinRequestIds.Contains(first.JoinRequestId))
            return;

        // The id is marked before the overlay opens, so a poll that overlaps this one does not
        // reopen it.
        _autoShownJoinRequestIds.Add(first.JoinRequestId);
        ShowApproveJoinOverlayFor(first);
        DiagLog.Ok("JOIN", "prompt approval");
    }

    private void UpdateJoinRequestBanner()
    {
        var count = _pendingJoinRequests.Count;
        if (count == 0)
        {
            JoinRequestBanner.IsVisible = false;
            return;
        }

        var first = _pendingJoinRequests[0];
        var platform = string.IsNullOrWhiteSpace(first.JoiningPlatform) ? Loc.T("Main_DevicePlatformFallback") : first.JoiningPlatform;
        // With one request the text names its platform; with several it shows the first name and
        // the count of others, e.g. three requests give "+2".
        JoinRequestBannerText.Text = count == 1
            ? Loc.TF(IsOwnAccountDeviceKeyRequest(first) ? "Main_KeyRequestBannerOne" : "Main_JoinRequestBannerOne", first.JoiningDeviceName, platform)
            : Loc.TF("Main_JoinRequestBannerMany", first.JoiningDeviceName, count - 1);
        JoinRequestBanner.IsVisible = true;
    }

    private void ShowApproveJoinOverlayFor(PendingJoinRequest req)
    {
        ResetJoinGrantRecoveryAction();
        // The request is copied with a with-expression, so later list updates do not change the
        // request being decided.
        _pendingJoinApprovalRequest = req with { };
        _pendingJoinRequestId = _pendingJoinApprovalRequest.JoinRequestId;
        // The token and URL are copied onto the decision state, so the approval still uses this
        // session even if a later poll replaces the pending-list values.
        _pendingJoinApprovalAccessToken = _pendingJoinAccessToken;
        _pendingJoinApprovalApiServerUrl = _pendingJoinApiServerUrl;

        var platform = string.IsNullOrWhiteSpace(req.JoiningPlatform) ? Loc.T("Main_DevicePlatformFallback") : req.JoiningPlatform;
        var match = ClassifyJoinRequestAgainstRoster(req);
        _pendingJoinApprovalIsKeyRequest = match == OwnDeviceKeyApprovalRequest.RosterMatch.KeyRequest;

        // Bound to localized text instead of set once, so the title and warning follow a language
        // change while the prompt is open.
        ApproveJoinTitleText.Bind(TextBlock.TextProperty, Localization.TrExtension.Binding(_pendingJoinApprovalIsKeyRequest ? "Main_ApproveKeyRequestTitle" : "Main_ApproveJoinTitle"));
        ApproveJoinWarningText.Bind(TextBlock.TextProperty, Localization.TrExtension.Binding(_pendingJoinApprovalIsKeyRequest ? "Main_ApproveKeyRequestWarning" : "Main_ApproveJoinWarning"));

        var body = Loc.TF(_pendingJoinApprovalIsKeyRequest ? "Main_ApproveKeyRequestBody" : "Main_ApproveJoinBody", req.JoiningDeviceName, platform);
        var rosterNote = match switch
        {
            OwnDeviceKeyApprovalRequest.RosterMatch.ExistingDeviceNotItsSession => "\n\n" + Loc.T("Main_ApproveJoinExistingDevice"),
            OwnDeviceKeyApprovalRequest.RosterMatch.SameDeviceOtherKey => "\n\n" + Loc.T("Main_ApproveJoinIdMismatch"),
            _ => string.Empty,
        };
        ApproveJoinBodyText.Text = body + rosterNote;

        // When no code can be derived for the request, the code is hidden and the hint tells
        // the approver it is unavailable, instead of showing an empty code.
        SetApproveJoinCode(null);
        _ = ShowJoiningDeviceCodeAsync(_pendingJoinApprovalRequest);

        ApproveJoinStatusText.Text = string.Empty;
        // Both buttons are re-enabled, because a previous decision may have left them disabled.
        ApproveJoinAllowButton.IsEnabled = true;
        ApproveJoinDenyButton.IsEnabled = true;
        ApproveJoinOverlay.IsVisible = true;
    }

    /// <summary>
    /// Shows the joining device's grant security code: the one the approval checks and the
    /// joining device shows, worked out by the contact-clipboard coordinator under this device's
    /// key. A join into the account (not bound to its bearer) is admitted without a grant: it
    /// shows the joining key's pairing code, the one the joining device shows while it waits.
    /// Nothing is shown once another request is being decided.
    /// </summary>
    private async Task ShowJoiningDeviceCodeAsync(PendingJoinRequest req)
    {
        string? code = null;
        if (req.BearerBound == false)
            code = VellaTor.Core.Crypto.PairingFingerprint.TryFromPublicKeyBase64(req.JoiningE2ePublicKey);
        else if (Guid.TryParse(req.JoinRequestId, out var joinRequestId)
            && VellaTor.Core.Crypto.PairingFingerprint.TryFromPublicKeyBase64(req.JoiningE2ePublicKey) is not null)
        {
            try
            {
                var (coordinator, _) = await TryCreateContactClipboardCoordinatorAsync(CancellationToken.None).ConfigureAwait(true);
                _folderKeyStore ??= FolderKeyStore.Create();
                using var grantingDevice = _folderKeyStore.GetOrCreateDeviceKeyPair();
                code = coordinator?.JoiningDeviceSecurityCode(joinRequestId, req.JoiningDeviceId, req.JoiningE2ePublicKey, grantingDevice);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or FormatException or ArgumentException)
            {
                DiagLog.Warn("JOIN", $"security code for joinRequest={req.JoinRequestId} unavailable: {ex.Message}");
            }
        }
        if (ReferenceEquals(req, _pendingJoinApprovalRequest))
            SetApproveJoinCode(code);
    }

    private void SetApproveJoinCode(string? code)
    {
        _pendingJoinApprovalFingerprint = code ?? string.Empty;
        ApproveJoinFingerprintText.Text = code ?? string.Empty;
        ApproveJoinFingerprintText.IsVisible = code is not null;
        ApproveJoinFingerprintHintText.Text = code is not null
            ? Loc.T("Main_PairingCodeExplainApprover")
            : Loc.T("Main_PairingCodeUnavailable");
    }

    private void JoinRequestReviewClicked(object? sender, RoutedEventArgs e)
    {
        if (_pendingJoinRequests.Count == 0)
        {
            JoinRequestBanner.IsVisible = false;
            return;
        }

        var first = _pendingJoinRequests[0];
        // Opening a request by hand also counts as shown, so the poll will not auto-prompt it
        // again.
        _autoShownJoinRequestIds.Add(first.JoinRequestId);
        ShowApproveJoinOverlayFor(first);
        DiagLog.Ok("JOIN", "review approval");
    }

    private async void ApproveJoinClicked(object? sender, RoutedEventArgs e)
    {
        await DecidePendingJoinAsync(true, false);
    }

    private async void DenyJoinClicked(object? sender, RoutedEventArgs e)
    {
        await DecidePendingJoinAsync(false, false);
    }

    private void ApproveJoinLaterClicked(object? sender, RoutedEventArgs e)
    {
        // Later only closes the prompt; the request stays in the list and banner, and it stays
        // marked as shown, so it is not auto-prompted again.
        ApproveJoinOverlay.IsVisible = false;
        ClearPendingJoinDecision();
        ApproveJoinStatusText.Text = string.Empty;
        ApproveJoinAllowButton.IsEnabled = true;
        ApproveJoinDenyButton.IsEnabled = true;
    }

    internal Func<PendingJoinRequest, Task<ContactClipboardDeviceGrantOutcome>>? JoinGrantStepOverride { get; set; }

    internal void DismissLinkGoneRequest(string requestId, string joiningDeviceName, bool keyRequest, bool expired = false, bool expiredInvite = false)
    {
        // A relay refusal naming the invite as expired is the expired-link case.
        expired |= expiredInvite;
        DropDecidedJoinRequest(requestId);
        DiagLog.Warn("JOIN", "approve refused: the link of joinRequest=" + requestId + " was used or revoked — dismissed");
        // The add-device link is marked as used only when a join link is gone, never for key
        // requests or expired links.
        if (!keyRequest && !expired)
            MarkAddDeviceLinkConsumed(false);
        ShowToast(Loc.T("Main_ToastTitle_Device"), expired ? InviteService.LinkExpiredMessage(joiningDeviceName) : InviteService.LinkGoneMessage(joiningDeviceName));
    }

    private void DropDecidedJoinRequest(string requestId)
    {
        // The overlay is closed only when it shows the request being dropped; any other open
        // prompt stays.
        if (string.Equals(_pendingJoinRequestId, requestId, StringComparison.Ordinal))
        {
            ApproveJoinOverlay.IsVisible = false;
            ClearPendingJoinDecision();
            ApproveJoinStatusText.Text = string.Empty;
            ApproveJoinAllowButton.IsEnabled = true;
            ApproveJoinDenyButton.IsEnabled = true;
        }

        _pendingJoinRequests = _pendingJoinRequests
            .Where(r => !string.Equals(r.JoinRequestId, requestId, StringComparison.Ordinal))
            .ToList();
        // The shown-mark is cleared, so if the server lists the id again it can be prompted again.
        _autoShownJoinRequestIds.Remove(requestId);
        UpdateJoinRequestBanner();
    }

    internal void DismissRevokedRequesterRequest(string requestId, string joiningDeviceName)
    {
        if (string.Equals(_pendingJoinRequestId, requestId, StringComparison.Ordinal))
        {
            ApproveJoinOverlay.IsVisible = false;
            ClearPendingJoinDecision();
            ApproveJoinStatusText.Text = string.Empty;
            ApproveJoinAllowButton.IsEnabled = true;
            ApproveJoinDenyButton.IsEnabled = true;
        }

        _pendingJoinRequests = _pendingJoinRequests
            .Where(r => !string.Equals(r.JoinRequestId, requestId, StringComparison.Ordinal))
            .ToList();
        _autoShownJoinRequestIds.Remove(requestId);
        UpdateJoinRequestBanner();

        DiagLog.Warn("JOIN", "approve refused: the device behind joinRequest=" + requestId + " was removed from the account — dismissed");
        // Reported once per session.
        if (Interlocked.Exchange(ref _revokedRequesterReported, 1) == 0)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "join approval refused: the requesting device was removed from the account; the request was dismissed",
                "join-approve", "launcher-approve-requester-revoked");
        }
        ShowToast(Loc.T("Main_ToastTitle_Device"), InviteService.RequesterRevokedMessage(joiningDeviceName));
    }

    private void ClearPendingJoinDecision()
    {
        ResetJoinGrantRecoveryAction();
        _pendingJoinRequestId = null;
        _pendingJoinApprovalRequest = null;
        _pendingJoinApprovalFingerprint = null;
        _pendingJoinApprovalAccessToken = null;
        _pendingJoinApprovalApiServerUrl = null;
    }

    private void ClipboardDeviceToggled(object? sender, PropertyChangedEventArgs e)
    {
        // Rows updated by a roster reconcile are not user toggles.
        if (_clipboardReconciling)
            return;
        // Only changes to IsOn are pushed; other property changes on a row are ignored.
        if (e.PropertyName != "IsOn")
            return;
        if (sender is not ClipboardDeviceViewModel device)
            return;

        AppendUserLog($"Clipboard sharing {(device.IsOn ? "enabled" : "disabled")} for {device.DeviceName}.");
        _ = PushDeviceClipboardFlagAsync(device.DeviceId, device.IsOn, false);
    }

    private Task PushSelfClipboardFlagAsync(bool enabled)
    {
        // Falls back to the local device id until a pull has found this device's row in the
        // roster.
        var selfDeviceId = string.IsNullOrWhiteSpace(_clipboardSelfDeviceId) ? _deviceId : _clipboardSelfDeviceId;
        return PushDeviceClipboardFlagAsync(selfDeviceId, enabled, true);
    }

    private void AdoptSelfClipboardServerStamp(long serverStamp)
    {
        if (serverStamp == _clipboardSelfServerStampMs)
            return;

        _clipboardSelfServerStampMs = serverStamp;
        // Only a non-zero stamp clears the forgotten-baseline flag; adopting zero leaves it set.
        if (serverStamp != 0)
            _clipboardBaselineForgotten = false;
        // Settings are saved only when the stamp actually changed, because of the early return
        // above.
        SaveSettingsWithFolderRefresh(false);
    }
}
