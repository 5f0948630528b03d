/*
 * Handles the owner's allow or deny decision on a pending device join or key request, plus the
 * two-step account deletion flow. Approval first runs a device grant step, either the custody path
 * or an injected override, and only contacts the invite service when no grant was needed; denial
 * goes straight to the invite service. After each awaited step the code re-checks the contact
 * clipboard scope captured at the start, so a late result for a changed scope is dropped. Account
 * deletion first requests an emailed code, then confirms it, and on success tears down local state
 * and reopens onboarding.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using VellaTor.Core.Devices;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Auth;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides the pending join request shown in the dialog. retryProtectedStorage is passed
    /// through to the custody grant step. On success the request is removed from the cached list
    /// and banner. A "Shared" grant with a security code then shows that code and tries to
    /// acknowledge it.
    /// </summary>
    private async Task ApproveJoinButton_ClickAsync(bool approve, bool retryProtectedStorage = false)
    {
        // Every path that starts an attempt disables both buttons first, so two disabled buttons
        // mean a decision is already running.
        if (!ApproveJoinAllowButton.IsEnabled && !ApproveJoinDenyButton.IsEnabled)
            return; // a decision is already in flight (double-click guard)
        // Only Allow is disabled here, so the user can still deny while the grant keys need
        // recovery.
        if (approve && !JoinGrantRecoveryAllowsApproval())
        {
            ApproveJoinAllowButton.IsEnabled = false;
            ApproveJoinStatusText.Text = Loc.T("Main_ApproveAccountKeysNeedRecovery");
            return;
        }
        // These fields can be replaced while the method awaits, so the values at click time are
        // copied into locals and used throughout.
        string requestId = _pendingJoinRequestId;
        string token = _pendingJoinApprovalAccessToken;
        string serverUrl = _pendingJoinApprovalApiServerUrl;
        // Without an id, token and server there is nothing to send, so the dialog is simply
        // closed.
        if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(serverUrl))
        {
            ApproveJoinOverlay.IsVisible = false;
            return;
        }
        // The lifecycle and generation are captured before any await. Every later
        // IsCurrentContactClipboardScope check compares against them. Owner, device and request
        // are also snapshotted for the later acknowledgement.
        var lifecycle = CaptureContactClipboardLifecycle(out var approvalGeneration);
        var approvalOwner = _auth.ReadAccountSession()?.OwnerUserId;
        var approvalDevice = _deviceId;
        var approvalRequest = _pendingJoinApprovalRequest;
        if (!IsCurrentContactClipboardScope(lifecycle, serverUrl, approvalGeneration))
            return;
        Guid? ownParticipantId = null;
        // The attempt is still in flight only while the same request stays
        // pending; a late result must not hide another request's UI.
        bool IsAttemptInFlight() => _pendingJoinRequestId == requestId;
        // Denying withdraws any pending protected-storage retry before the network call.
        if (!approve)
            RetractJoinGrantStorageRetry();
        // This disables the Allow, Deny and Retry Storage buttons, which arms the guard at the top
        // of the method.
        ApproveJoinAllowButton.IsEnabled = false;
        ApproveJoinDenyButton.IsEnabled = false;
        ApproveJoinRetryStorageButton.IsEnabled = false;
        ApproveJoinStatusText.Text = approve
            ? Loc.T("Main_Approving")
            : Loc.T("Main_Denying");

        var invite = new InviteService(serverUrl, string.Empty, AppendLog);
        string? sasCode = null;
        // This is read before the await so the toast and status texts match the request as it was
        // when clicked.
        bool isKeyRequest = _pendingJoinApprovalIsKeyRequest;
        InviteResult<bool> response;
        if (approve)
        {
            var durableRequest = _pendingJoinApprovalRequest;
            // Approval needs the stored request to match requestId (ordinal) and the fingerprint
            // on screen to equal the pending fingerprint. Otherwise the attempt fails and all
            // three buttons are re-enabled.
            if (durableRequest is null
                || !string.Equals(durableRequest.JoinRequestId, requestId, StringComparison.Ordinal)
                || !string.Equals(ApproveJoinFingerprintText.Text, _pendingJoinApprovalFingerprint, StringComparison.Ordinal))
            {
                ApproveJoinStatusText.Text = Loc.T("Main_ApproveFailed");
                ApproveJoinRetryStorageButton.IsEnabled = true;
                ApproveJoinAllowButton.IsEnabled = true;
                ApproveJoinDenyButton.IsEnabled = true;
                return;
            }
            ContactClipboardDeviceGrantOutcome grant;
            // When JoinGrantStepOverride is set, it replaces the custody call completely.
            if (JoinGrantStepOverride is { } grantOverride)
                grant = await grantOverride(durableRequest).ConfigureAwait(true);
            else
                grant = await ApproveJoinWithContactCustodyAsync(
                    durableRequest,
                    _pendingJoinApprovalFingerprint ?? string.Empty,
                    serverUrl,
                    token,
                    CancellationToken.None,
                    retryProtectedStorage,
                    durableRequest.BearerBound == false).ConfigureAwait(true);
            if (!IsCurrentContactClipboardScope(lifecycle, serverUrl, approvalGeneration))
                return;
            // A shared grant counts as an approval without calling ApproveJoinRequestAsync. Its
            // security code is kept to show after success.
            if (grant.Status == ContactClipboardDeviceGrantStatus.Shared)
            {
                response = InviteResult<bool>.Ok(true);
                sasCode = grant.SecurityCode;
                // If the own participant cannot be resolved, the method stops here, before any
                // success handling or UI update.
                if (TryGetOwnParticipant(approvalOwner, out var participantId))
                    ownParticipantId = participantId;
                else
                    return;
            }
            else if (grant.Status == ContactClipboardDeviceGrantStatus.NoGrantNeeded)
            {
                // When the grant step reports nothing to share, approval goes directly to the
                // server.
                response = await invite.ApproveJoinRequestAsync(requestId, token).ConfigureAwait(true);
            }
            else
            {
                // Never approve the joiner after the local share step failed.
                DiagLog.Warn("JOIN", $"approve failed at the device grant: {grant.ErrorCode} cause={grant.Cause ?? "-"}");
                // A revoked requester and a gone link (used, revoked or expired invite) each get
                // their own dismissal. Any other grant error goes to the generic failure status.
                if (grant.ErrorCode == "requester_revoked")
                {
                    DismissRevokedRequesterRequest(requestId, approvalRequest?.JoiningDeviceName);
                    return;
                }
                if (grant.ErrorCode is "already_used"
                    or "invite_revoked"
                    or "invite_expired")
                {
                    DismissLinkGoneRequest(requestId, approvalRequest?.JoiningDeviceName, isKeyRequest, grant.ErrorCode == "invite_expired");
                    return;
                }
                ApplyJoinGrantFailureStatus(isKeyRequest, grant.ErrorCode, grant.Cause, requestId);
                return;
            }
        }
        else
        {
            response = await invite.DenyJoinRequestAsync(requestId, token).ConfigureAwait(true);
        }
        if (!IsCurrentContactClipboardScope(lifecycle, serverUrl, approvalGeneration)) return;
        // This is evaluated after all awaits, so it is false if a different request became pending
        // in the meantime.
        bool attemptInFlight = IsAttemptInFlight();

        if (response.IsSuccess)
        {
            // Clear only the matching request; other pending requests stay listed.
            if (attemptInFlight || _pendingJoinRequestId == requestId)
            {
                ApproveJoinOverlay.IsVisible = false;
                ClearPendingJoinDecision();
            }
            // Only the decided id is filtered out (ordinal match); other pending requests stay in
            // the list.
            _pendingJoinRequests = _pendingJoinRequests
                .Where(r => !string.Equals(r.JoinRequestId, requestId, StringComparison.Ordinal))
                .ToList();
            // Dropping the id from the auto-shown set means the same id is not treated as already
            // shown if it appears again.
            _autoShownJoinRequestIds.Remove(requestId);
            UpdateJoinRequestBanner();
            DiagLog.Ok("JOIN", $"{(approve ? "approved" : "denied")} joinRequest={requestId}");
            ShowToast(Loc.T("Main_ToastTitle_Device"),
                approve ? Loc.T(isKeyRequest ? "Main_KeyRequestApproved" : "Main_DeviceApproved") : Loc.T("Main_JoinRequestDenied"));
            // The device refresh is started but not awaited.
            RefreshDevicesAsync().ConfigureAwait(false);
            // The add-device link is marked consumed only for device joins, never key requests,
            // and only when the decided request used the link currently shown.
            if (!isKeyRequest && DecidedRequestWasMadeWithShownLink(approvalRequest))
                MarkAddDeviceLinkConsumed(wasDenied: !approve);
            // Show the one-time security code so both devices can confirm
            // they see the same digits.
            if (!string.IsNullOrWhiteSpace(sasCode))
            {
                // The flag stays set while the code is displayed. The finally block clears it even
                // if display or acknowledgement throws.
                _showingRecoveredContactDeviceGrantCode = true;
                try
                {
                    await ShowContactDeviceGrantCodeAsync(
                        sasCode,
                        asKeyRequest: false,
                        keyApproved: isKeyRequest,
                        CancellationToken.None,
                        requestId: Guid.TryParse(requestId, out var protocolRequestId) ? protocolRequestId : null,
                        apiServerUrl: serverUrl,
                        joiningDeviceName: approvalRequest?.JoiningDeviceName).ConfigureAwait(true);
                    if (!IsCurrentContactClipboardScope(lifecycle, serverUrl, approvalGeneration)) return;
                    // Acknowledgement needs the participant id resolved earlier. Without it, or if
                    // acknowledging fails, only a warning is logged.
                    if (ownParticipantId is not { } participantId
                        || !AcknowledgeContactDeviceGrant(serverUrl, approvalOwner, approvalDevice, approvalGeneration, participantId, lifecycle, Guid.Parse(requestId)))
                    {
                        DiagLog.Warn("CONTACT-CLIPBOARD", "device grant code acknowledgement remains pending");
                    }
                }
                finally
                {
                    _showingRecoveredContactDeviceGrantCode = false;
                }
            }
        }
        else
        {
            // Another device already answered this join: drop the card and
            // the cached row.
            if (response.FailureReason == InviteFailureReason.JoinAlreadyDecided)
            {
                // An already-decided request is cleaned up exactly like a success, but the toast
                // says it was handled elsewhere.
                if (attemptInFlight || _pendingJoinRequestId == requestId)
                {
                    ApproveJoinOverlay.IsVisible = false;
                    ClearPendingJoinDecision();
                }
                _pendingJoinRequests = _pendingJoinRequests
                    .Where(r => !string.Equals(r.JoinRequestId, requestId, StringComparison.Ordinal))
                    .ToList();
                _autoShownJoinRequestIds.Remove(requestId);
                UpdateJoinRequestBanner();
                DiagLog.Ok("JOIN", $"join already decided on another device joinRequest={requestId} — dismissed");
                ShowToast(Loc.T("Main_ToastTitle_Device"), Loc.T("Main_JoinAlreadyHandled"));
                // Here the link is marked consumed as not denied, because this device does not
                // know the other device's answer.
                if (DecidedRequestWasMadeWithShownLink(approvalRequest))
                    MarkAddDeviceLinkConsumed(wasDenied: false);
                RefreshDevicesAsync().ConfigureAwait(false);
            }
            else if (approve && InviteService.IsLinkGoneApproveRefusal(response.FailureReason))
            {
                // The share link can no longer be used: treat as a link-gone purge.
                DismissLinkGoneRequest(requestId, approvalRequest?.JoiningDeviceName, keyRequest: isKeyRequest,
                    expiredInvite: response.FailureReason == InviteFailureReason.InviteExpired);
            }
            else if (attemptInFlight)
            {
                ApproveJoinStatusText.Text = InviteService.JoinDecisionFailureMessage(response.FailureReason, approve, approvalRequest?.JoiningDeviceName);
                ApproveJoinRetryStorageButton.IsEnabled = true;
                ApproveJoinAllowButton.IsEnabled = JoinGrantRecoveryAllowsApproval();
                ApproveJoinDenyButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Second deletion step: confirms the emailed code. The email is trimmed but not re-validated
    /// here; step one validated it before advancing.
    /// </summary>
    private async void DeleteAccountStep2_Click(object? sender, RoutedEventArgs e)
    {
        var email = (DeleteAccountEmailTextBox.Text ?? string.Empty).Trim();
        var code = (DeleteAccountCodeTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            DeleteAccountStep2Status.Text = Loc.T("Main_EnterConfirmationCode");
            DeleteAccountStep2Status.IsVisible = true;
            return;
        }
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();

        // The confirm button stays disabled while the request runs. Every failure branch
        // re-enables it; success leaves it off.
        DeleteAccountConfirmButton.IsEnabled = false;
        DeleteAccountStep2Status.Text = Loc.T("Main_DeletingAccount");
        DeleteAccountStep2Status.IsVisible = true;

        try
        {
            var client = new AccountDeleteClient(serverUrl);
            var result = await client.ConfirmAsync(
                email,
                code,
                AccountActionTimeoutPolicy.DestructiveCompletion).ConfigureAwait(true);

            if (result == AccountDeleteOutcome.Success)
            {
                try
                {
                    // The teardown returns the items it could not clean up. A non-empty result
                    // switches the onboarding status to the incomplete-cleanup message.
                    var unresolved = await CompleteLocalAccountTeardownAndForgetIdAsync().ConfigureAwait(true);
                    OnboardingSignInView.Reset(false);
                    OnboardingSignInView.SetStatus(
                        Loc.T(unresolved.Count > 0
                            ? "Main_AccountDeletedLocalCleanupIncomplete"
                            : "Main_AccountDeletedCreateNew"),
                        true);
                    OnboardingEmailStep.IsVisible = true;
                    SyncSignInViewProps(OnboardingSignInView);
                    OnboardingOverlay.IsVisible = true;
                }
                catch (Exception teardownEx)
                {
                    // If teardown throws after the server deleted the account, the in-progress
                    // flag is cleared and a cleanup failure is shown. The return skips the
                    // "deleted" confirmation.
                    _accountTeardownInProgress = false;
                    ShowLocalCleanupFailureAfterServerAction("delete", teardownEx);
                    return;
                }
                AppendUserLog("Account deleted. All local sessions cleared.");
                ShowAccountActionDone(Loc.T("Main_AccountDeletedTitle"), Loc.T("Main_AccountDeletedBody"));
            }
            else
            {
                // Keyed off the typed outcome rather than the message text.
                DeleteAccountStep2Status.Text = result switch
                {
                    AccountDeleteOutcome.InvalidCode => Loc.T("Main_CodeIncorrect"),
                    AccountDeleteOutcome.CodeExpired => Loc.T("Main_CodeExpiredRequestNew"),
                    AccountDeleteOutcome.TooManyAttempts => Loc.T("Main_TooManyAttemptsRequestCode"),
                    AccountDeleteOutcome.OwnershipTransferRequired => Loc.T("Main_OwnershipTransferRequired"),
                    AccountDeleteOutcome.TimedOut => Loc.T("Main_AccountActionTimedOut"),
                    AccountDeleteOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                    _ => Loc.T("Main_DeletionFailed"),
                };
                DeleteAccountConfirmButton.IsEnabled = true;
            }
        }
        catch
        {
            // Any exception from the client or the UI updates falls back to a generic error and
            // lets the user try again.
            DeleteAccountStep2Status.Text = Loc.T("Main_UnexpectedError");
            DeleteAccountConfirmButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// First deletion step: validates the email and requires an absolute server URL before any
    /// network call, then requests the code.
    /// </summary>
    private async void DeleteAccountSendCode_Click(object? sender, RoutedEventArgs e)
    {
        var emailRaw = (DeleteAccountEmailTextBox.Text ?? string.Empty).Trim();
        if (!EmailAuthValidation.IsValidEmail(emailRaw))
        {
            DeleteAccountStep1Status.Text = Loc.T("Main_EnterValidEmail");
            DeleteAccountStep1Status.IsVisible = true;
            return;
        }

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(serverUrl) ||
            !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            DeleteAccountStep1Status.Text = Loc.T("Main_ServerUrlInvalidCheckSettings");
            DeleteAccountStep1Status.IsVisible = true;
            return;
        }

        // The send button is disabled during the request and re-enabled on every failure path.
        DeleteAccountSendCodeButton.IsEnabled = false;
        DeleteAccountStep1Status.Text = Loc.T("Main_SendingCode");
        DeleteAccountStep1Status.IsVisible = true;

        try
        {
            var client = new AccountDeleteClient(serverUrl);
            var result = await client.RequestOtpAsync(
                emailRaw,
                AccountActionTimeoutPolicy.OtpRequest).ConfigureAwait(true);

            if (result == AccountDeleteOutcome.Success)
            {
                // On success the hint names the address the code went to, and the view switches
                // from step one to step two.
                DeleteAccountStep2Hint.Text = Loc.TF("Main_DeleteAccountCodeSent", emailRaw);
                DeleteAccountStep1.IsVisible = false;
                DeleteAccountStep2.IsVisible = true;
            }
            else
            {
                // Only timeout and unreachable server get specific messages; every other outcome
                // says the code could not be sent.
                DeleteAccountStep1Status.Text = result switch
                {
                    AccountDeleteOutcome.TimedOut => Loc.T("Main_AccountActionTimedOut"),
                    AccountDeleteOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                    _ => Loc.T("Main_CouldNotSendCode"),
                };
                DeleteAccountSendCodeButton.IsEnabled = true;
            }
        }
        catch
        {
            DeleteAccountStep1Status.Text = Loc.T("Main_UnexpectedError");
            DeleteAccountSendCodeButton.IsEnabled = true;
        }
    }
}
