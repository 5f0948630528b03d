/*
 * Signs this device out of its account and polls the relay for a pending device-join approval.
 * Sign-out resolves a fresh token, stops the agent, remote desktop, clipboard sync and folder
 * runner, asks the relay to retire the device id, clears folder and account sessions, mints a new
 * device id and returns the window to onboarding. `_signOutInProgress` is raised for the whole
 * sign-out and cleared in `finally`. The join poller runs under a lease from
 * `_pendingJoinPollingOwner` and re-checks it after every await, so a superseded poll returns
 * without touching UI or stored state. The lease is completed on every exit.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Logging;
using Avalonia.Markup.Xaml;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
                private async Task SignOutDeviceAsync()
                {
                    // If the legacy clipboard keys cannot be pinned, sign-out is abandoned before
                    // any state changes, so neither the in-progress flag nor the `finally` below
                    // is reached.
                    if (!PinLegacyClipboardKeysToOutgoingOwner(null)) return;
                    _startFreshFolders = null;
                    // A fresh registration on THIS device starts with an empty contacts folder.
                    _startFreshContactFoldersLeftOut = 0;
                    // Raised before the `try` so the `finally` clears it on every path, including
                    // an exception thrown partway through the teardown.
                    _signOutInProgress = true;
                    // Captured before `ForgetClipboardSwitchForAccountChange` runs below, so the
                    // `finally` can restore clipboard state from the value that held before
                    // sign-out began.
                    bool clipboardBaselineForgotten = _clipboardBaselineForgotten;
                    try
                    {
                        ((Control)OnboardingOverlay).IsVisible = true;
                        ((Control)EmailReminderBanner).IsVisible = false;
                        SetSessionExpiredBannerVisible(false);
                        string deviceId = _deviceId;
                        // A null server text becomes an empty string before the base URL is
                        // resolved.
                        string apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(ServerUrlTextBox.Text?.Trim() ?? string.Empty);
                        string? accessToken = null;
                        // A fresh token is needed to retire this device's membership.
                        try
                        {
                            // The token is resolved while `_folders` and the folder sessions still
                            // exist, because its candidates come from
                            // `BuildSessionCandidateFolders` and those sessions are cleared
                            // further down. A failure is only logged: `accessToken` stays null and
                            // retirement is still attempted with an empty token.
                            accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiBaseUrl, BuildSessionCandidateFolders());
                        }
                        catch (Exception tokenError)
                        {
                            DiagLog.Warn("AUTH", $"could not resolve a fresh token before sign-out: {tokenError.Message}");
                        }
                        AdvanceAccountGeneration();
                        DisposeManagedRemoteDesktop();
                        StopAgent();
                        _syncStoppedByUser = false;

                        // Also drop the auto-drive session: forget every folder's
                        // record of being "started by the app" so the next account starts clean,
                        // and stop the clipboard sync — all before the local session and folder list below go.
                        _folderRunner.ForgetAll();
                        _clipboardSync.Disable();
                        ForgetClipboardSwitchForAccountChange(disableSync: true);
                        _deviceRefreshTimer.Stop();

                        try
                        {
                            using CancellationTokenSource retirementCancellation = new(TimeSpan.FromSeconds(12));
                            // Retirement is capped at 12 seconds by the cancellation source. A
                            // false result, a timeout or any other exception is only logged, and
                            // sign-out continues locally either way.
                            if (!await DeviceRehomeRetirement.TryRetireAsync(
                                    apiBaseUrl,
                                    accessToken ?? string.Empty,
                                    deviceId,
                                    AppendLog,
                                    "device_sign_out",
                                    retirementCancellation.Token))
                            {
                                DiagLog.Warn("AUTH", $"could not retire device identity {deviceId} during sign-out");
                            }
                        }
                        catch (Exception retirementError)
                        {
                            DiagLog.Warn("AUTH", $"device retirement failed during sign-out: {retirementError.Message}");
                        }

                        // Uses `_verifiedUserId` before it is nulled, and runs before `_folders`
                        // is cleared below.
                        ParkLeavingAccountFolders(_verifiedUserId);
                        // Per-folder sessions are cleared while the folder list still exists; the
                        // account session goes afterwards.
                        foreach (FolderEntry folder in _folders)
                        {
                            _auth.ClearFolderAuthSessions(folder.LocalPath);
                        }
                        _auth.ClearAccountSession();
                        _folders.Clear();
                        // Local stores are parked only after the folder list is emptied.
                        ParkAccountLocalStores();
                        // Desktop preferences are account-scoped.
                        _remoteDesktopPreferences.Clear();
                        _contactsFolderId = null;
                        // Rebuilt after `_folders.Clear()` so the folder UI shows the empty list.
                        RefreshFolderViewModels();
                        ClearDeviceRoster();
                        _manualSendView.ResetForSignOut();
                        _settingsView.ClearToken();
                        // Nulled only after `ParkLeavingAccountFolders` above has used it.
                        _verifiedUserId = null;
                        PreviousAccountFolderIds();
                        ForgetDeliveryReceiptsForAccountChange();

                        _accountEmail = null;
                        // The relay retired this device id above; the next sign-in registers a
                        // new one, as a re-home does (a retired id stays refused to other accounts).
                        _deviceId = Guid.NewGuid().ToString("N");
                        VellaTor.Core.Diagnostics.ProductAnalytics.Configure(_deviceId, null, _planState?.Plan);
                        // Cleared so a link minted for the old account is not reused.
                        _lastDeviceLinkMint = null;          // a new account needs its own link mint
                        _lastAccountLinkInvite = null;       // a new account needs its own invitation
                        _signedOutDeliberately = true;
                        SaveSettingsWithEmailSkipped(false);
                        _settingsView.ShowSignedOutIdentity();
                        OnboardingSignInView.Reset(false);
                        // Passes `true` here, as `DropPendingJoin` below does for its final
                        // statuses, unlike the `false` used while a join is still waiting.
                        OnboardingSignInView.SetStatus(Loc.T("Main_SignedOutStatus"), true);
                        ((Control)OnboardingEmailStep).IsVisible = true;
                        SyncSignInViewProps(OnboardingSignInView);
                        ((Control)OnboardingOverlay).IsVisible = true;
                        // Runs after the overlay and email step are shown, leaving onboarding as
                        // the visible surface.
                        CloseSignInDialogAfterOtherRouteSignIn();
                        AppendUserLog("Signed out. This device was removed from the account; your account and files are kept.");
                        UpdateEmailReminderBanner();
                    }
                    finally
                    {
                        _signOutInProgress = false;
                        // Runs on success and on failure alike, with the baseline value captured
                        // before the teardown.
                        RestoreClipboardStateAfterAbortedSignOut(clipboardBaselineForgotten);
                    }
                }

                /// <summary>
                /// Polls a join request until the relay gives a verdict, the lease is cancelled or
                /// the lease stops being current. Each round waits the policy delay for the current
                /// attempt, then polls. Retryable failures are counted and retried, and other
                /// failures end the join with a message. A successful response resets the failure
                /// count and is classified: approved sessions are checked and applied, a denial
                /// drops the join, and pending updates the waiting text before the next round.
                /// </summary>
                private async Task PollJoinApprovalAsync(
                    InviteService service,
                    string joinRequestId,
                    string pollToken,
                    string folderId,
                    string joinFolderInput,
                    string wrapSecret,
                    PendingJoinPollingOwner.Lease pollingLease)
                {
                    // This lease token cancels both the delay and the poll request, which ends the
                    // loop through the `OperationCanceledException` handler.
                    CancellationToken cancellation = pollingLease.Token;

                    // Ends the pending join with a final status the user can act on.
                    void DropPendingJoin(string messageKey)
                    {
                        _volatilePendingJoin = null;
                        PendingJoinStore.Clear();
                        SetWaitingForApprovalStatus(Loc.T(messageKey), true);
                        JoinStatusTextBlock.Text = Loc.T(messageKey);
                        ((InputElement)JoinConfirmButton).IsEnabled = true;
                    }

                    try
                    {
                        try
                        {
                            // `consecutiveFailures` resets on any successful response.
                            // `retryStreakReported` is never reset, so the streak notice fires at
                            // most once per poll run. For example, the 20th failure in a row
                            // reports; if a success follows and then 20 more failures, nothing is
                            // reported.
                            int consecutiveFailures = 0;
                            bool retryStreakReported = false;
                            long attempt = 0;
                            while (true)
                            {
                                // The delay also comes before the first poll, with `attempt` at 0.
                                await Task.Delay(PendingJoinPollingPolicy.DelayForAttempt(attempt), cancellation);
                                InviteResult<JoinApprovalPollResponse> poll =
                                    await service.PollJoinRequestAsync(joinRequestId, pollToken, cancellation);
                                // After the awaited poll, a superseded lease returns at once, so a
                                // newer poll owns the UI. The `finally` still completes this
                                // lease.
                                if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;

                                if (!poll.IsSuccess || poll.Value is null)
                                {
                                    // Only failures the policy marks retryable loop here; every
                                    // other reason ends the join below.
                                    if (PendingJoinPollingPolicy.ShouldRetry(poll.FailureReason))
                                    {
                                        consecutiveFailures++;
                                        if (!retryStreakReported && consecutiveFailures >= 20)
                                        {
                                            retryStreakReported = true;
                                            DiagLog.Warn("JOIN", $"approval poll retrying reason={poll.FailureReason} consecutive={consecutiveFailures}");
                                            Telemetry.CaptureNotice(
                                                $"Device join poll has failed {consecutiveFailures} times in a row without a " +
                                                $"server verdict (reason={poll.FailureReason}); the join is still waiting.",
                                                "invite",
                                                new[] { $"join-poll-retry-streak-{poll.FailureReason}" });
                                        }
                                        // The attempt advances on retry too, so the delay keeps
                                        // following the policy schedule even without a server
                                        // verdict.
                                        attempt = PendingJoinPollingPolicy.NextAttempt(attempt);
                                        continue;
                                    }

                                    if (poll.FailureReason == InviteFailureReason.InviteRevoked)
                                    {
                                        if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                        DiagLog.Fail("JOIN", "approval", "request ended: its link was revoked", null);
                                        DropPendingJoin("Main_JoinLinkRevokedElsewhere");
                                        return;
                                    }

                                    // Missing, expired and already-decided requests share one
                                    // "request expired" message.
                                    if (poll.FailureReason is InviteFailureReason.NotFound
                                        or InviteFailureReason.Expired
                                        or InviteFailureReason.JoinAlreadyDecided)
                                    {
                                        if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                        DiagLog.Fail("JOIN", "approval", "request not found / expired", null);
                                        DropPendingJoin("Main_RequestExpired");
                                        return;
                                    }

                                    // Any remaining non-retryable reason is terminal. It is also
                                    // sent as telemetry, tagged with the reason.
                                    if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                    DiagLog.Fail("JOIN", "approval", $"terminal poll failure reason={poll.FailureReason}", null);
                                    Telemetry.CaptureNotice(
                                        $"Device join poll ended on a terminal server verdict (reason={poll.FailureReason}); the pending join was dropped.",
                                        "invite",
                                        new[] { $"join-poll-terminal-verdict-{poll.FailureReason}" });
                                    DropPendingJoin("Main_RequestExpired");
                                    return;
                                }

                                // Any successful response clears the streak, so only uninterrupted
                                // failures reach the count of 20.
                                consecutiveFailures = 0;
                                switch (PendingJoinPollingPolicy.ClassifyStatus(poll.Value.Status))
                                {
                                    case PendingJoinPollStatus.Approved:
                                    {
                                        // An approval counts only with a device that carries both
                                        // an access and a refresh token; otherwise the join ends.
                                        if (poll.Value.Device is null
                                            || string.IsNullOrWhiteSpace(poll.Value.Device.AccessToken)
                                            || string.IsNullOrWhiteSpace(poll.Value.Device.RefreshToken))
                                        {
                                            if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                            DiagLog.Fail("JOIN", "approval", "approved but no session tokens", null);
                                            DropPendingJoin("Main_ApprovedNoSession");
                                            return;
                                        }

                                        // A null folder id becomes empty and is trimmed before it
                                        // is compared with the folder this join was waiting for.
                                        string approvedFolderId = (poll.Value.FolderId ?? string.Empty).Trim();
                                        if (!AccountLinkRehomeAuthorization.MatchesPendingFolder(folderId, approvedFolderId))
                                        {
                                            if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                            DiagLog.Fail("JOIN", "approval", $"approved folder mismatch pending={folderId} returned={approvedFolderId}", null);
                                            DropPendingJoin("Main_ApprovedNoSession");
                                            return;
                                        }

                                        if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                        // A null scope means the lease could not enter the
                                        // application step, and the poll returns without applying.
                                        // The scope is disposed once `ApplyJoinedDeviceSession`
                                        // finishes.
                                        using (PendingJoinPollingOwner.ApplicationScope? scope =
                                               await _pendingJoinPollingOwner.EnterApplicationAsync(pollingLease))
                                        {
                                            if (scope is null) return;
                                            await ApplyJoinedDeviceSession(
                                                service,
                                                poll.Value.Device,
                                                approvedFolderId,
                                                joinFolderInput,
                                                joinRequestId,
                                                poll.Value,
                                                wrapSecret,
                                                pollingLease);
                                        }
                                        // The poll ends after an approval whether or not it was
                                        // applied.
                                        return;
                                    }
                                    case PendingJoinPollStatus.Denied:
                                        if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                        DiagLog.Fail("JOIN", "approval", "denied by trusted device", null);
                                        DropPendingJoin("Main_OtherDeviceDeclined");
                                        return;
                                    case PendingJoinPollStatus.Pending:
                                    {
                                        // The waiting text shows the upcoming attempt number, or
                                        // the recovery hint once the policy asks for it. It is
                                        // shown as non-final (`false`), and the loop goes on to
                                        // advance `attempt` at the bottom.
                                        long nextAttempt = PendingJoinPollingPolicy.NextAttempt(attempt);
                                        string waitingStatus = PendingJoinPollingPolicy.NeedsRecoveryHint(nextAttempt)
                                            ? Loc.T("Main_WaitingForApprovalRecoveryHint")
                                            : Loc.TF("Main_WaitingForApprovalAttempt", nextAttempt);
                                        SetWaitingForApprovalStatus(waitingStatus, false);
                                        JoinStatusTextBlock.Text = waitingStatus;
                                        break;
                                    }
                                    // An unrecognised status, or a missing one logged as
                                    // `<missing>`, is treated as a terminal approval failure.
                                    default:
                                        if (!_pendingJoinPollingOwner.IsCurrent(pollingLease)) return;
                                        DiagLog.Fail("JOIN", "approval", $"invalid poll status={poll.Value.Status ?? "<missing>"}", null);
                                        DropPendingJoin("Main_ApprovedNoSession");
                                        return;
                                }

                                attempt = PendingJoinPollingPolicy.NextAttempt(attempt);
                            }
                        }
                        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                        {
                            DiagLog.Step("JOIN", $"approval poll cancelled joinRequest={joinRequestId}");
                        }
                    }
                    finally
                    {
                        // Completes the lease on every exit: returns, cancellation and exceptions.
                        _pendingJoinPollingOwner.Complete(pollingLease);
                    }
                }
}
