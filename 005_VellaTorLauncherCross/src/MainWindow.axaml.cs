/*
 * Holds several window-level flows. One flow recovers this device's own account keys, with an
 * optional confirmation dialog. Another renders join-approval failures as stored render callbacks
 * so the text can be rebuilt when the culture changes. A third checks the bound account
 * participant against the account generation, settings and stored session before any participant
 * id or bearer token is handed out. The rest shows localized toast and notification cards and
 * wires the attention counters. Key recovery shares its busy flag and status with the manual-send
 * and devices views, and rechecks a captured generation and status revision after every await so a
 * stale run stops quietly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Collections;
using VellaTor.Core.Auth;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Entry point for key recovery. When the same-device path runs, it goes through the key gate;
    /// queued activation then runs after the gate returns, whether or not the gate accepted the
    /// work. Passing true lets a "device_key_approval_required" result continue into local recovery
    /// instead of stopping at the blocked-send status.
    /// </summary>
    private async Task RecoverOwnAccountKeysAsync(Boolean allowReplacementForMissingKeys = false)
    {
        // Reentry/teardown is rejected synchronously; no async frame, no dialog.
        if (_accountKeyRecoveryInFlight || _ownDeviceKeyGate.Busy || _isClosing)
        {
            return;
        }

        // When this Mac's own key material is unreadable, the replacement is approved from
        // another device instead of running the local recovery.
        if (IsMacOwnDeviceE2eKeyUnreadable() && CanRequestCrossDeviceAccountKeysFromSettings())
        {
            // Settings is shown first so the approval flow started next is visible; local recovery
            // is skipped entirely on this path.
            Shell.NavigateTo("settings");
            await BeginWindowsApprovedMacReplacementAsync(CancellationToken.None);
            return;
        }

        await _ownDeviceKeyGate.TryRunAsync(() => RecoverOwnAccountKeysCoreAsync(allowReplacementForMissingKeys));
        RunQueuedOwnDeviceKeyActivation();
    }

    private async Task RecoverOwnAccountKeysCoreAsync(Boolean allowReplacementForMissingKeys)
    {
        // These flags are set before the first await so the reentry check in the caller sees this
        // run at once; the finally block clears them.
        _accountKeyRecoveryInFlight = true;
        _manualSendView.SetKeyRecoveryInFlight(true);
        _devicesView.SetKeyRecoveryInFlight(true);
        // Generation, status revision and the send-status flag are captured once, then compared
        // after each await. If any has moved on (sign-out, newer status), the run returns without
        // touching the UI.
        var generation = _accountGeneration.Capture();
        var statusRevision = _manualSendView.StatusRevision;
        var updateSendStatus = _manualSendView.HasKeyRecoveryAction;
        try
        {
            // The status setter returns a Boolean that gates the follow-up recovery offers below;
            // here its result is ignored.
            SetOwnKeyRecoveryStatus(VellaTor.Core.Localization.Loc.T("KeyRecovery_Checking"), false, generation, statusRevision, updateSendStatus);
            var context = await ResolveOwnDeviceKeyContextAsync();
            if (!OwnKeyRecoveryStillCurrent(generation, statusRevision, updateSendStatus))
            {
                return;
            }

            if (context is null)
            {
                FailOwnKeyRecovery(null, generation, statusRevision, updateSendStatus);
                return;
            }

            var coordinator = OwnDeviceKeyCoordinator(context);
            var (keySet, keyError) = await coordinator.EnsureLocalKeySetForManualTransferAsync(CancellationToken.None);
            if (!OwnKeyRecoveryStillCurrent(generation, statusRevision, updateSendStatus))
            {
                return;
            }

            // Recorded before any repair so the final message can tell "repaired" from "was
            // already ready".
            var recoveryNeeded = keySet is null;
            if (recoveryNeeded)
            {
                // Without permission to replace, an approval requirement stops here. The recovery
                // action is offered only if the status write was accepted, and approval-required
                // is noted either way.
                if (keyError == "device_key_approval_required" && !allowReplacementForMissingKeys)
                {
                    if (SetOwnKeyRecoveryStatus(VellaTor.Core.Localization.Loc.T("OwnDeviceKey_SendBlocked"), false, generation, statusRevision, updateSendStatus))
                    {
                        _manualSendView.OfferKeyRecovery("manual_e2e_account_key_approval_required", null);
                    }

                    NoteOwnDeviceKeyApprovalRequired(true);
                    return;
                }

                // Only these five codes are repairable. For example "unauthorized" from the ensure
                // step fails immediately with its own code. "device_key_approval_required" can
                // only reach this point when replacement was allowed.
                if (keyError is not ("local_rekey_required" or "rekey_required" or "state_conflict" or "security_unavailable" or "device_key_approval_required"))
                {
                    FailOwnKeyRecovery(keyError, generation, statusRevision, updateSendStatus);
                    return;
                }

                var recovered = false;
                // Rekey codes try the automatic path first. "state_conflict",
                // "security_unavailable" and allowed approval-required go straight to the dialog.
                if (keyError is "local_rekey_required" or "rekey_required")
                {
                    CheckOwnDeviceKeyContext(context, CancellationToken.None);
                    SetOwnKeyRecoveryStatus(VellaTor.Core.Localization.Loc.T("KeyRecovery_Publishing"), false, generation, statusRevision, updateSendStatus);
                    var autoOutcome = await coordinator.TryAutoRecoverRekeyRequiredAsync(CancellationToken.None);
                    if (!OwnKeyRecoveryStillCurrent(generation, statusRevision, updateSendStatus))
                    {
                        return;
                    }

                    recovered = autoOutcome.Succeeded;
                    // These outcomes end the run with their code. Any other failed automatic
                    // outcome falls through to asking the user for a local repair.
                    if (!recovered && autoOutcome.ErrorCode is "device_key_approval_required" or "device_key_needs_approval"
                        or "device_key_proof_required" or "security_unavailable" or "unauthorized")
                    {
                        FailOwnKeyRecovery(autoOutcome.ErrorCode, generation, statusRevision, updateSendStatus);
                        return;
                    }
                }

                if (!recovered)
                {
                    _ownDeviceKeyGate.CloseCode();
                    var dialog = new ContactSecurityDialog();
                    dialog.ConfigureLocalRecovery(DisplayDeviceName);
                    // The open dialog is kept in a field while shown and cleared in finally, so
                    // the reference never outlives the dialog even if ShowDialog throws.
                    _accountKeyRecoveryDialog = dialog;
                    try
                    {
                        await dialog.ShowDialog(this);
                    }
                    finally
                    {
                        _accountKeyRecoveryDialog = null;
                    }

                    if (!OwnKeyRecoveryStillCurrent(generation, statusRevision, updateSendStatus))
                    {
                        return;
                    }

                    // Any result other than RepairLocal, including a plain close, leaves keys
                    // untouched and offers the local-rekey action again.
                    if (dialog.Result != ContactSecurityDialogResult.RepairLocal)
                    {
                        if (SetOwnKeyRecoveryStatus(VellaTor.Core.Localization.Loc.T("KeyRecovery_Paused"), false, generation, statusRevision, updateSendStatus))
                        {
                            _manualSendView.OfferKeyRecovery("manual_e2e_local_rekey_required", null);
                        }

                        return;
                    }

                    CheckOwnDeviceKeyContext(context, CancellationToken.None);
                    SetOwnKeyRecoveryStatus(VellaTor.Core.Localization.Loc.T("KeyRecovery_Publishing"), false, generation, statusRevision, updateSendStatus);
                    var localOutcome = await coordinator.RecoverLocalKeySetAsync(CancellationToken.None);
                    if (!OwnKeyRecoveryStillCurrent(generation, statusRevision, updateSendStatus))
                    {
                        return;
                    }

                    if (!localOutcome.Succeeded)
                    {
                        FailOwnKeyRecovery(localOutcome.ErrorCode, generation, statusRevision, updateSendStatus);
                        return;
                    }
                }
            }

            // Reached both when a key set already existed and after a successful automatic or
            // local repair. Ready state is applied only after the context check.
            CheckOwnDeviceKeyContext(context, CancellationToken.None);
            _contactClipboardSecurity.Clear();
            _ownDeviceKeySession.RearmReadyCheck();
            NoteOwnDeviceKeyReady();
            var readyText = VellaTor.Core.Localization.Loc.T(recoveryNeeded ? "KeyRecovery_Ready" : "KeyRecovery_AlreadyReady");
            SetOwnKeyRecoveryStatus(readyText, true, generation, statusRevision, updateSendStatus);
            ShowToast(VellaTor.Core.Localization.Loc.T("KeyRecovery_Title"), readyText);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the failure is reported with no code so
            // no exception detail reaches the status.
            DiagLog.Warn("CONTACT-CLIPBOARD", "account key recovery failed type=" + ex.GetType().Name);
            FailOwnKeyRecovery(null, generation, statusRevision, updateSendStatus);
        }
        finally
        {
            // Busy state is cleared on every branch.
            _accountKeyRecoveryInFlight = false;
            _manualSendView.SetKeyRecoveryInFlight(false);
            _devicesView.SetKeyRecoveryInFlight(false);
        }
    }

    /// <summary>
    /// Maps a recovery error code to a tuple: localization key, optional send-view recovery action
    /// id, and a flag that is true only for the two approval codes. For example "rekey_required"
    /// yields ("KeyRecovery_StillRequired", "manual_e2e_local_rekey_required", false). Null or any
    /// unlisted code yields the generic "KeyRecovery_Failed" with no action.
    /// </summary>
    internal static (String, String?, Boolean) OwnAccountKeyRecoveryFailure(String? code) => code switch
    {
        "local_rekey_required" or "rekey_required" => ("KeyRecovery_StillRequired", "manual_e2e_local_rekey_required", false),
        "device_key_approval_required" => ("OwnDeviceKey_SendBlocked", "manual_e2e_account_key_approval_required", true),
        "device_key_proof_required" => ("KeyRecovery_NeedsKeyProof", null, false),
        "device_key_needs_approval" => ("KeyRecovery_NeedsKeyApproval", "manual_e2e_account_key_approval_required", true),
        "state_conflict" => ("KeyRecovery_StateChanged", null, false),
        "security_unavailable" => ("ContactSecurity_Unavailable", null, false),
        "unauthorized" => ("KeyRecovery_AccessNotConfirmed", null, false),
        _ => ("KeyRecovery_Failed", null, false),
    };

    /// <summary>
    /// Returns the join-approval recovery UI to its neutral state. The buttons are re-enabled while
    /// hidden so a later show starts clickable. Dropping the renderer stops culture changes from
    /// rewriting the status text.
    /// </summary>
    internal void ResetJoinGrantRecoveryAction()
    {
        _joinGrantRecoveryRequired = false;
        _joinGrantRecoveryReturned = false;
        _joinGrantRecoveryRequestId = null;
        ApproveJoinKeyRecoveryButton.IsVisible = false;
        ApproveJoinKeyRecoveryButton.IsEnabled = true;
        ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
        ApproveJoinRecoveryComparedCheckBox.IsVisible = false;
        _joinGrantStorageRetryRequestId = null;
        ApproveJoinRetryStorageButton.IsVisible = false;
        ApproveJoinRetryStorageButton.IsEnabled = true;
        _approveJoinStatusRenderer = null;
        _approveJoinStatusRendered = null;
    }

    /// <summary>
    /// Hides only the storage-retry action and leaves key-recovery state and the status renderer as
    /// they are.
    /// </summary>
    internal void RetractJoinGrantStorageRetry()
    {
        _joinGrantStorageRetryRequestId = null;
        ApproveJoinRetryStorageButton.IsVisible = false;
    }

    /// <summary>
    /// Both the callback and its output are kept. Relocalization can then tell whether the visible
    /// text is still this renderer's, or has since been replaced by other code.
    /// </summary>
    private void RenderApproveJoinStatus(Func<String> render)
    {
        _approveJoinStatusRenderer = render;
        _approveJoinStatusRendered = render();
        ApproveJoinStatusText.Text = _approveJoinStatusRendered;
    }

    // Re-renders only while the status text is still the one this renderer produced.
    internal void RelocalizeApproveJoinStatus()
    {
        var render = _approveJoinStatusRenderer;
        if (render is null || !String.Equals(ApproveJoinStatusText.Text, _approveJoinStatusRendered, StringComparison.Ordinal))
        {
            return;
        }

        RenderApproveJoinStatus(render);
    }

    private void RelocalizeApproveJoinStatusOnCultureChange()
    {
        // Posted to the UI thread because the culture-change notification may arrive on another
        // thread and the method writes a control.
        Dispatcher.UIThread.Post(RelocalizeApproveJoinStatus);
    }

    private async void ApproveJoinRetryStorageClicked(Object? sender, RoutedEventArgs e)
    {
        await RetryJoinGrantStorageAsync();
    }

    /// <summary>
    /// A non-null requestId that no longer matches the pending join request is ignored as stale; a
    /// null requestId always applies. Everything is reset first so flags from an earlier failure
    /// can't linger.
    /// </summary>
    internal void ApplyJoinGrantFailureStatus(Boolean keyRequest, String code, String? cause = null, String? requestId = null)
    {
        if (requestId is not null && !String.Equals(requestId, _pendingJoinRequestId, StringComparison.Ordinal))
        {
            return;
        }

        ResetJoinGrantRecoveryAction();
        _joinGrantRecoveryRequired = code is "local_rekey_required" or "rekey_required";
        _joinGrantRecoveryRequestId = _joinGrantRecoveryRequired ? _pendingJoinRequestId : null;
        // A store failure needs both the "security_unavailable" code and a non-empty cause. TryAdd
        // fails on a key already present, so each distinct cause is sent to telemetry once while
        // the collection holds it.
        var storeUnavailable = code == "security_unavailable" && !String.IsNullOrEmpty(cause);
        if (storeUnavailable && ReportedJoinApproveStoreCauses.TryAdd(cause!, 0))
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"join approval blocked: protected key storage unavailable ({cause})",
                "join-approve",
                new[] { "join-approve-store-unavailable", cause! });
        }

        // Copied into locals so the stored renderer reproduces this failure's text on later
        // culture changes, even after the fields change.
        var recoveryRequired = _joinGrantRecoveryRequired;
        var joiningDeviceName = _pendingJoinApprovalRequest?.JoiningDeviceName;
        RenderApproveJoinStatus(() =>
        {
            if (storeUnavailable)
            {
                return String.Format(VellaTor.Core.Localization.Loc.T("Main_ApproveStoreUnavailable"), cause);
            }

            if (code == "device_still_active" && !recoveryRequired)
            {
                return InviteService.DeviceStillActiveMessage(joiningDeviceName);
            }

            // The first matching branch wins. For example "security_unavailable" with an empty
            // cause shows Main_ApproveKeyRequestNoKeys for a key request and Main_ApproveFailed
            // otherwise. A rekey code always shows the recovery text, even for
            // "device_still_active".
            var key = recoveryRequired ? "Main_ApproveAccountKeysNeedRecovery"
                : code == "pending_grant_confirmation" ? "Main_ApprovePreviousPending"
                : code == "device_key_proof_required" ? "Main_ApproveNeedsKeyProof"
                : code == "device_key_needs_approval" ? "Main_ApproveNeedsKeyApproval"
                : keyRequest && (code is "security_unavailable" or "device_key_approval_required") ? "Main_ApproveKeyRequestNoKeys"
                : "Main_ApproveFailed";
            return VellaTor.Core.Localization.Loc.T(key);
        });
        if (code == "device_key_needs_approval")
        {
            NoteOwnDeviceKeyApprovalRequired(true);
        }

        // Retry is tied to the request that failed and shown only with a pending request id. Allow
        // stays disabled while key recovery is required; Deny is always re-enabled.
        _joinGrantStorageRetryRequestId = storeUnavailable ? _pendingJoinRequestId : null;
        ApproveJoinRetryStorageButton.IsVisible = storeUnavailable && !String.IsNullOrEmpty(_pendingJoinRequestId);
        ApproveJoinKeyRecoveryButton.IsVisible = _joinGrantRecoveryRequired;
        ApproveJoinAllowButton.IsEnabled = !_joinGrantRecoveryRequired;
        ApproveJoinDenyButton.IsEnabled = true;
    }

    /// <summary>
    /// Without a recovery requirement, approval is open. Otherwise it needs the recovery to have
    /// returned for the same pending request and the comparison box ticked; IsChecked is nullable,
    /// so an indeterminate box counts as unticked.
    /// </summary>
    internal Boolean JoinGrantRecoveryAllowsApproval()
    {
        if (!_joinGrantRecoveryRequired)
        {
            return true;
        }

        return _joinGrantRecoveryReturned && _joinGrantRecoveryRequestId == _pendingJoinRequestId &&
            ApproveJoinRecoveryComparedCheckBox.IsChecked == true;
    }

    private void ApproveJoinRecoveryComparedChanged(Object? sender, RoutedEventArgs e)
    {
        // When no recovery is required, Allow is left as other code set it; ticking the box only
        // matters during recovery.
        if (_joinGrantRecoveryRequired)
        {
            ApproveJoinAllowButton.IsEnabled = JoinGrantRecoveryAllowsApproval();
        }
    }

    private async void ApproveJoinKeyRecoveryClicked(Object? sender, RoutedEventArgs e)
    {
        await RecoverJoinGrantKeysAsync();
    }

    // Participant-mutating operations use the bound owner/device/server participant, checked
    // against the current account session.
    private Boolean TryGetOwnParticipant(String owner, out Guid participant)
    {
        // Outputs Guid.Empty on every failing path. The binding reference is read once, so all
        // checks and the returned participant come from the same object even if another thread
        // swaps the field.
        participant = Guid.Empty;
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding is null || !ParticipantBindingCurrent(binding) || binding.Owner != owner)
        {
            return false;
        }

        participant = binding.Participant;
        return true;
    }

    /// <summary>
    /// Same as the previous lookup, but validated against a session the caller already holds
    /// instead of reading the stored account session again.
    /// </summary>
    private Boolean TryGetOwnParticipantFromSession(String owner, AgentAuthSessionFile session, out Guid participant)
    {
        participant = Guid.Empty;
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding is null || binding.Owner != owner || !ParticipantBindingMatchesSession(binding, session))
        {
            return false;
        }

        participant = binding.Participant;
        return true;
    }

    // Runtime identity that needs no stored token.
    private Boolean ParticipantBindingLifetimeCurrent(AccountParticipantBinding binding) =>
        !_isClosing && !Volatile.Read(ref _accountTeardownInProgress) && _accountGeneration.IsCurrent(binding.Generation) && _deviceId == binding.Device &&
        _settingsService.Raw?.UserId?.Trim() == binding.Owner && _settingsService.Raw?.SignedOutDeliberately != true;

    /// <summary>
    /// Adds a check against the account session read now; the session matcher repeats the lifetime
    /// checks itself.
    /// </summary>
    private Boolean ParticipantBindingCurrent(AccountParticipantBinding binding) =>
        ParticipantBindingLifetimeCurrent(binding) && ParticipantBindingMatchesSession(binding, _auth.ReadAccountSession());

    /// <summary>
    /// The session must belong to the binding's owner and device and allow the binding's relay. The
    /// configured server URL, after trailing slashes are trimmed and the API base is resolved, must
    /// equal the bound server ignoring case.
    /// </summary>
    private Boolean ParticipantBindingMatchesSession(AccountParticipantBinding binding, AgentAuthSessionFile? session) =>
        ParticipantBindingLifetimeCurrent(binding) && session is not null && session.OwnerUserId == binding.Owner && session.DeviceId == binding.Device &&
        _auth.SessionAllowsRelay(session, binding.Server) &&
        String.Equals(RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')), binding.Server, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every failure throws a ManualTransferE2eException instead of returning an empty token.
    /// </summary>
    private String ReadPreparedParticipantBearer(String server, String owner, String device, Int64 generation, Guid participant)
    {
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding is null || !ParticipantBindingLifetimeCurrent(binding))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }

        // The lifetime is checked again after this read, because teardown can start while it is in
        // progress.
        var (session, custodyUnavailable) = _auth.ReadCustodyBoundAccountContext();
        if (!ParticipantBindingLifetimeCurrent(binding))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }

        if (custodyUnavailable)
        {
            throw new ManualTransferE2eException("manual_e2e_protected_storage_unavailable");
        }
        // Each value the caller prepared (generation, device, owner, participant, server) must
        // still match both the binding and the freshly read session, and the token must not be
        // blank.
        if (binding.Generation != generation || binding.Device != device || binding.Owner != owner ||
            binding.Participant != participant || !ParticipantBindingMatchesSession(binding, session) ||
            session is null || session.OwnerUserId != owner || session.DeviceId != device ||
            !_auth.SessionAllowsRelay(session, server) || String.IsNullOrWhiteSpace(session.AccessToken))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }

        return session.AccessToken;
    }

    // The own participant is the active participant registered with exactly this device's id.
    private Task<Guid> ResolveOwnParticipantAsync(String server, String token, String owner, CancellationToken ct)
    {
        // A provisional binding is built with Guid.Empty as participant and the current UTC time
        // only to carry owner, device, server and generation into the lookup.
        var context = new AccountParticipantBinding(owner, _deviceId, server, _accountGeneration.Capture(), Guid.Empty, DateTimeOffset.UtcNow);
        var folders = _settingsService.Raw?.Folders?.Select(folder => folder.FolderId).ToArray() ?? Array.Empty<String>();
        // The lookup runs on the thread pool with the caller's token. A null result becomes the
        // "manual_e2e_own_device_unavailable" error, with diagnostic text for logs.
        return Task.Run(async () => (await KnownOwnParticipantAsync(context, PollFingerprintsSnapshot(), ct))
            ?? throw new ManualTransferE2eException("manual_e2e_own_device_unavailable", DiagnosticText: "no participant carries the signed-in device id")
        , ct);
    }

    /// <summary>
    /// Tri-state: false during close, sign-out or teardown; null when no probe exists; otherwise
    /// the probe's answer for the current generation, server, verified user and device.
    /// </summary>
    private Boolean? AccountSessionForUi
    {
        get
        {
            // While shutdown or sign-out owns the account session, no new UI read may race it.
            if (_isClosing || _signOutInProgress || _signedOutDeliberately || _accountTeardownInProgress)
            {
                return false;
            }

            // The callback fires when the probe's background read completes so the UI refreshes.
            return _accountSessionUiProbe?.Read(
                new AccountSessionUiContext(_accountGeneration.Capture(), _auth.ServerUrl, _verifiedUserId, _deviceId ?? String.Empty),
                OnAccountSessionUiObserved);
        }
    }

    private void OnAccountSessionUiObserved()
    {
        // Once closing has started, late probe results are ignored so no refresh touches the
        // window during shutdown.
        if (_isClosing)
        {
            return;
        }

        RefreshSyncUiTruth();
        RefreshAccountStatus();
        UpdateThisDeviceCoherence();
        QueueShellMenuRefresh();
    }

    /// <summary>
    /// Uses the server typed in the text box, not the auth service's URL, and trims trailing
    /// slashes before resolving. A blank verified user id becomes null, and a missing device id
    /// becomes empty.
    /// </summary>
    private TransferOperationContext CaptureDevicePresentationContext() => new(
        RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? String.Empty).Trim().TrimEnd('/')),
        String.IsNullOrWhiteSpace(_verifiedUserId) ? null : _verifiedUserId.Trim(),
        _deviceId ?? String.Empty,
        _accountGeneration.Capture());

    private void InitializeLocalizedActionToasts()
    {
        // The culture event belongs to a shared localization instance, so the handler is removed
        // on Closed to keep that instance from calling into a closed window.
        VellaTor.Core.Localization.Loc.Instance.CultureChanged += RelocalizeActionToast;
        Closed += (_, _) => VellaTor.Core.Localization.Loc.Instance.CultureChanged -= RelocalizeActionToast;
    }

    private void ShowLocalizedToast(
        String titleKey,
        String bodyKey,
        Object?[]? args = null,
        Boolean failure = false,
        Boolean userAction = true,
        Boolean error = false,
        Boolean isError = false)
    {
        // error and isError are the names other pieces use for the same failure styling.
        failure = failure || error || isError;
        // Keys and arguments are kept rather than only the rendered text, so the card can be
        // rebuilt in a new language later.
        var values = args ?? Array.Empty<Object?>();
        var title = VellaTor.Core.Localization.Loc.T(titleKey);
        var body = VellaTor.Core.Localization.Loc.TF(bodyKey, values);
        // The callback receives the card's dismissal handle. The snapshot stores it so
        // relocalization can later check that the card is still the one on screen.
        DeliverNotificationCard(
            failure ? NotificationCategory.ShellActionFailed : NotificationCategory.ActionCompleted,
            title,
            body,
            userAction,
            dismissal =>
            {
                _localizedActionToast = new LocalizedActionToast(titleKey, bodyKey, values, failure, dismissal);
                RelocalizeActionToast();
            });
        // The log gets the text in the culture active at display time; later relocalization does
        // not rewrite it.
        AppendLog(body);
    }

    private void RelocalizeActionToast()
    {
        // Culture changes may arrive off the UI thread, so the call re-posts itself to the
        // dispatcher before touching controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RelocalizeActionToast);
            return;
        }

        if (_isClosing || _localizedActionToast is not { } toast)
        {
            return;
        }

        // A newer card has taken the single notification slot; drop the stale snapshot.
        if (!ReferenceEquals(toast.Dismissal, _notificationDismissal) || !InAppNotificationCard.IsVisible)
        {
            _localizedActionToast = null;
            return;
        }

        var title = VellaTor.Core.Localization.Loc.T(toast.TitleKey);
        var body = VellaTor.Core.Localization.Loc.TF(toast.BodyKey, toast.Args);
        InAppNotificationTitle.Text = title;
        InAppNotificationBody.Text = body;
        // The accessibility name combines the localized category label with title and body, so a
        // screen reader hears the whole card in the new language.
        AutomationProperties.SetName(
            InAppNotificationCard,
            $"{VellaTor.Core.Localization.Loc.T(NotificationPresentation(toast.Failure
                ? NotificationCategory.ShellActionFailed
                : NotificationCategory.ActionCompleted).Item3)}: {title}. {body}");
    }

    // Test seam for the add-device clipboard write.
    internal Func<String, Task<Boolean>>? AddDeviceClipboardOverride { get; set; }
    internal Task? PendingAddDeviceCopy { get; private set; }

    /// <summary>
    /// Bumping the generation gives the current copy attempt a new number that differs from any
    /// earlier one. The timer is stopped and the label returns to the plain "Main_Copy" text.
    /// </summary>
    private void ResetAddDeviceCopyFeedback()
    {
        _addDeviceCopyGeneration++;
        _addDeviceCopyFeedbackTimer?.Stop();
        _addDeviceCopyFeedbackKey = "Main_Copy";
        RefreshAddDeviceCopyFeedback();
    }

    // Safe to call from background threads; the update hops to the UI thread.
    private void RefreshAddDeviceCopyFeedback()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshAddDeviceCopyFeedback);
            return;
        }

        // Skipped during close, since a post queued earlier may still run after shutdown begins.
        if (!_isClosing)
        {
            AddDeviceCopyLinkButton.Content = VellaTor.Core.Localization.Loc.T(_addDeviceCopyFeedbackKey);
        }
    }

    /// <summary>
    /// Every card shares CardDuration; only the notification type varies with the category.
    /// </summary>
    internal static Notification BuildCard(NotificationCategory category, String title, String body) =>
        new(title, body, CardType(category), CardDuration);

    /// <summary>
    /// ActionCompleted, used by successful localized toasts, falls to the default and shows as
    /// Information rather than Success.
    /// </summary>
    private static NotificationType CardType(NotificationCategory category) => category switch
    {
        NotificationCategory.Attention or NotificationCategory.ShellActionFailed => NotificationType.Warning,
        NotificationCategory.FileReceived or NotificationCategory.SyncDownload
            or NotificationCategory.ShellActionDone => NotificationType.Success,
        _ => NotificationType.Information,
    };

    // Isolated-profile QA probe: shows one card of the requested category.
    internal (Boolean Success, String? Message) QaShowNotificationCard(String? kind)
    {
        // Both conditions are required: a QA control port alone, or an isolated profile alone, is
        // refused.
        if (LauncherRuntimeOptions.QaControlPort is null || !LauncherRuntimeOptions.IsIsolatedProfile)
        {
            return (false, "notification probe requires an isolated profile and a QA control port");
        }

        // The kind is trimmed and lower-cased first, so " Warning " selects Attention. A null or
        // unknown kind gives a null category and the unsupported reply.
        var category = kind?.Trim().ToLowerInvariant() switch
        {
            "info" => NotificationCategory.Info,
            "success" => NotificationCategory.SyncDownload,
            "warning" => NotificationCategory.Attention,
            "invitation" => NotificationCategory.FolderInvitation,
            "clipboard" => NotificationCategory.ClipboardReceived,
            _ => (NotificationCategory?)null,
        };
        if (category is null)
        {
            return (false, "unsupported notification kind");
        }

        ShowNotificationCard(category.Value, $"QA {kind} notification title", $"QA {kind} notification body", 1);
        return (true, null);
    }

    private void InitializeAttentionModel()
    {
        // Notifier attachment, its Closed cleanup and the overlay hooks are set up even when the
        // attention model is off; only the counting wiring below depends on the flag.
        NativeNotifier.AttachWindow(this);
        NativeNotifier.Activated += OnNativeNotificationActivated;
        Closed += (_, _) =>
        {
            _attentionViewTimer.Stop();
            _notificationBursts.Clear();
            NativeNotifier.Activated -= OnNativeNotificationActivated;
            NativeNotifier.DetachWindow(this);
        };

        LayoutUpdated += (_, _) => UpdateTransientOverlayVisibility();
        Shell.RouteChanged += (_, _) => Dispatcher.UIThread.Post(UpdateTransientOverlayVisibility);

        if (!FeatureFlags.AttentionModel)
        {
            return;
        }

        // Count changes are marshalled to the UI thread and dropped after close. Each change
        // updates that route's badge and the native total.
        _attention.CountChanged += (route, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing)
            {
                return;
            }

            Shell.SetAttentionCount(route, _attention.CountFor(route));
            NativeNotifier.SetAttentionCount(_attention.TotalCount);
        });
        _attentionViewTimer.Tick += (_, _) => ObserveVisibleTransferAttention();
        // Saved attention is restored before the observation timer starts, so the first tick runs
        // after the restore.
        Opened += (_, _) =>
        {
            RestoreAttentionFromDisk();
            _attentionViewTimer.Start();
        };
        Activated += (_, _) => Dispatcher.UIThread.Post(ObserveVisibleTransferAttention);
        // With the flag on, a route change queues both an overlay update and a visibility
        // observation.
        Shell.RouteChanged += (_, _) => Dispatcher.UIThread.Post(ObserveVisibleTransferAttention);
        ApplyQaAttentionSeed();
    }
}
