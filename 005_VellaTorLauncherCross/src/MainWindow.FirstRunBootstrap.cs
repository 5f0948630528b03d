using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using VellaTor.Launcher.Cross.Services;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Layout;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// The first-run anonymous mint against the relay, retried until it
    /// succeeds, the relay refuses it, or it is cancelled (the user signed
    /// in some other way, or the window closes). Network errors, timeouts
    /// and 5xx retry; a refusal reports an error and stops retrying.
    /// </summary>
    private async Task<bool> BootstrapFirstRunAnonymouslyCoreAsync()
    {
        string rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        EmailVerifyDeviceInfo device = ResolveDeviceInfoForAuth();
        // Set once a failed attempt has shown the onboarding overlay, so
        // later retries do not show it again.
        bool overlayShown = false;
        // The flight of the most recent attempt, so a shared result can
        // wait for that flight to settle.
        AnonymousMintFlight? lastFlight = null;
        // TryStart returns null when a retry is already running. In that case nothing new starts,
        // and this call reports false.
        var firstRun = _firstRunMintRetry.TryStart(
            device,
            async pinned =>
            {
                // This is checked at the start of every attempt, not just once, because a sign-in
                // by another route can land during the delay between retries.
                if (IsSignedIn)
                {
                    // The user signed in another way between attempts.
                    CancelFirstRunMintRetry("signed in by another path");
                    // Error is passed only as a placeholder for the attempt. The cancel just
                    // issued makes the retry end as Cancelled.
                    return new AnonymousMintAttempt(EmailAuthOutcome.Error, null, null, null);
                }
                AnonymousMintFlight attemptFlight;
                EmailVerifyOutcome? outcome = await JoinOrStartAnonymousMint(
                    rawServerUrl, newAccountChosen: false, deviceIdKnownRefused: false, pinned, out attemptFlight);
                // Each attempt keeps its flight, so only the last attempt's flight is waited on
                // after the retry ends.
                lastFlight = attemptFlight;
                // When the mint gives no outcome, the flight's status, Retry-After and error code
                // are passed on so the retry can pick its delay and decide whether to stop.
                return new AnonymousMintAttempt(
                    outcome is null ? attemptFlight.Outcome : EmailAuthOutcome.Ok,
                    outcome,
                    outcome is null ? attemptFlight.HttpStatus : null,
                    outcome is null ? attemptFlight.RetryAfter : null,
                    outcome is null ? attemptFlight.ErrorCode : null,
                    Shared: attemptFlight.Joined);
            },
            _firstRunMintDelay,
            onFailedAttempt: (last, wait) =>
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("ONBOARD",
                    $"first-run anonymous mint failed (outcome={last.Outcome}, status={last.HttpStatus?.ToString() ?? "-"}); retrying in {wait.TotalSeconds:0}s");
                if (!overlayShown)
                {
                    overlayShown = true;
                    ShowFirstRunOnboardingOverlay();
                }
                OnboardingSignInView.SetLocalizedStatus("SignIn_Status_FirstRunRetrying");
                SetFirstRunSetupActive(false);
            },
            onSustainedFailure: (attempts, last) =>
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Notice("ONBOARD",
                    $"first-run anonymous mint still failing after {attempts} attempts (last outcome={last.Outcome}); retrying in background",
                    new[] { "anon-first-run-mint-retry-persistent" }));
        if (firstRun is null)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD", "first-run anonymous mint already retrying — not starting another");
            return false;
        }
        var (result, final) = await firstRun;
        if (final.Shared && lastFlight is not null)
        {
            // The attempt joined another flight: wait (bounded) for that
            // flight to settle before acting on its result.
            try
            {
                // The wait is bounded at 60 s so that a joined flight that never settles cannot
                // hang onboarding. After a timeout, the result is acted on anyway.
                await lastFlight.Settled.Task.WaitAsync(TimeSpan.FromSeconds(60));
            }
            catch (TimeoutException)
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("ONBOARD",
                    "a gate that joined the first-run mint did not settle within 60 s");
            }
            // A held mint of the same account is no longer held.
            if (final.Value is { } mintedOutcome && _heldFirstRunMint?.Item1.UserId == mintedOutcome.UserId)
            {
                _heldFirstRunMint = null;
            }
        }
        // This check must come before the Cancelled check below. A mint that succeeded during
        // close still gets persisted, and it is not dropped as a stopped retry.
        if (result == FirstRunMintRetryResult.Succeeded && _isClosing)
        {
            // The mint succeeded while the window was closing: the session
            // is persisted for the teardown, never adopted by a window that
            // is going away.
            if (!IsSignedIn)
            {
                // A placeholder device id from the relay is replaced by this process's device id,
                // so the stored session names a real device.
                PersistVerifiedProfileSession(_auth, final.Value!,
                    AuthTokenService.IsPlaceholderDeviceId(final.Value!.DeviceId)
                        ? _deviceId
                        : final.Value!.DeviceId);
            }
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
                "first-run anonymous mint finished while closing; session persisted");
            return false;
        }
        if (result == FirstRunMintRetryResult.Cancelled || _isClosing)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
                "first-run anonymous mint retry stopped (signed in or window closing)");
            return false;
        }
        // A refusal that arrives after another sign-in is expected, so it is logged only and no
        // overlay is shown over the signed-in window.
        if (result == FirstRunMintRetryResult.Refused && IsSignedIn)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
                "first-run anonymous mint refused after another path signed in; nothing to show");
            return false;
        }
        if (result == FirstRunMintRetryResult.Refused)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("ONBOARD", "anon-first-run",
                $"relay refused the anonymous mint (outcome={final.Outcome}, status={final.HttpStatus?.ToString() ?? "-"}); not retrying");
            // A refused mint is not retried in place, so the overlay shows
            // the reason for the refusal.
            ShowFirstRunOnboardingOverlay();
            // The refusal reason picks the status text. An existing device comes first, then the
            // client-too-old block, and everything else gets the generic refusal text.
            OnboardingSignInView.SetLocalizedStatus(
                final.Outcome == EmailAuthOutcome.ExistingDevice
                    ? "SignIn_Status_ExistingDeviceRecovery"
                    : final.ErrorCode == "client_too_old"
                        ? "ClientBlock_DefaultMessage"
                        : "SignIn_Status_FirstRunRefused");
            return false;
        }
        if (IsSignedIn)
        {
            // Another path signed in while this mint was in flight; a mint
            // of a different account is reported as orphaned.
            var adoptedUserId = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
            // Ordinal comparison of user ids. If the mint is the same account that signed in,
            // nothing is orphaned.
            if (!string.Equals(adoptedUserId, final.Value!.UserId, StringComparison.Ordinal))
            {
                ReportOrphanedFirstRunMint("succeeded after another sign-in completed");
            }
            return false;
        }
        if (UserInSignInFlow())
        {
            // The user is in the email flow: the mint is held instead of
            // hiding the sign-in card under them.
            HoldFirstRunMint(final.Value!, device.DeviceId,
                "the user is in the email flow");
            return false;
        }
        if (overlayShown)
        {
            // The retrying status is cleared only when a failed attempt put it there. Otherwise
            // the card's status is left alone.
            OnboardingSignInView.SetStatus(string.Empty);
        }
        HandleSignedIn(final.Value!, showWelcome: false, isFirstRunAnonymousAdoption: true);
        return true;
    }

    /// <summary>
    /// Decides whether an open sign-in dialog should close because another
    /// route signed this process in: only when it is visible, the user is
    /// not in the flow, and no verify request is in flight. Pure, so the
    /// predicate is table-testable without the window.
    /// </summary>
    internal static bool ShouldCloseSignInDialogAfterOtherRouteSignIn(
        bool dialogVisible, bool userInFlow, bool verifyInFlight)
    {
        // All three conditions must hold. A visible card where the user is mid-flow or has a
        // verify running is never closed under them.
        return dialogVisible && !userInFlow && !verifyInFlight;
    }

    /// <summary>
    /// Hides the sign-in dialog overlay for a skip mint when the shared
    /// close predicate allows it. Returns whether it was hidden.
    /// </summary>
    private bool HideSignInDialogForSkipMint()
    {
        if (!ShouldCloseSignInDialogAfterOtherRouteSignIn(
            ((global::Avalonia.Visual)SignInDialogOverlay).IsVisible,
            SignInDialogView.IsUserInFlowForClose,
            SignInDialogView.IsVerifyInFlight))
        {
            return false;
        }
        ((global::Avalonia.Visual)SignInDialogOverlay).IsVisible = false;
        return true;
    }

    /// <summary>
    /// The post-mint finalize for a hidden skip mint, as a pure decision:
    /// <paramref name="dialogVisibleAgain"/> is the card's visibility read
    /// after the mint; only a still-hidden card is finalized.
    /// </summary>
    internal static bool ShouldFinalizeHiddenSkipMintDialog(bool dialogVisibleAgain)
    {
        return !dialogVisibleAgain;
    }

    /// <summary>
    /// Completes the skip mint's dialog hide — but only while the card is
    /// still hidden, read after the mint.
    /// </summary>
    private void CloseHiddenSignInDialogAfterSkipMint()
    {
        // The card may have been shown again while the mint ran. A visible card is left exactly as
        // it is.
        if (!ShouldFinalizeHiddenSkipMintDialog(
            ((global::Avalonia.Visual)SignInDialogOverlay).IsVisible))
        {
            return;
        }
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("AUTH", "sign-in completed by another route; the sign-in dialog hidden for the mint is closed");
        SignInDialogView.Reset();
        _pendingAfterSignIn = null;
        _signInDialogReturnFocus = null;
        // Bumping the generation makes any pending focus-return for the old dialog stale.
        _signInDialogFocusGeneration++;
    }

    /// <summary>
    /// Closes an open sign-in dialog overlay because some other route signed
    /// this process in while the dialog card is still visible. Returns
    /// whether it closed one. The dialog is reset directly rather than
    /// through its own Close, so the pending after-sign-in action is dropped.
    /// </summary>
    private bool CloseSignInDialogAfterOtherRouteSignIn()
    {
        if (!ShouldCloseSignInDialogAfterOtherRouteSignIn(
            ((global::Avalonia.Visual)SignInDialogOverlay).IsVisible,
            SignInDialogView.IsUserInFlowForClose,
            SignInDialogView.IsVerifyInFlight))
        {
            return false;
        }
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("AUTH", "sign-in completed by another route; closing the open sign-in dialog");
        ((global::Avalonia.Visual)SignInDialogOverlay).IsVisible = false;
        SignInDialogView.Reset();
        _pendingAfterSignIn = null;
        _signInDialogReturnFocus = null;
        _signInDialogFocusGeneration++;
        return true;
    }

    /// <summary>
    /// Hides a visible first-run card and closes an open sign-in dialog once
    /// the process is signed in.
    /// </summary>
    private void ShowSignedInAfterSkip()
    {
        if (((global::Avalonia.Visual)OnboardingOverlay).IsVisible)
        {
            OnboardingSignInView.SetStatus(string.Empty);
            ((global::Avalonia.Visual)OnboardingOverlay).IsVisible = false;
        }
        CloseSignInDialogAfterOtherRouteSignIn();
    }

    /// <summary>
    /// Whether either sign-in surface has a verify request in flight.
    /// </summary>
    private bool VerifyInFlight()
    {
        return OnboardingSignInView.IsVerifyInFlight || SignInDialogView.IsVerifyInFlight;
    }

    /// <summary>
    /// Whether the user is in the sign-in flow on a visible first-run card
    /// or sign-in dialog.
    /// </summary>
    private bool UserInSignInFlow()
    {
        return (((global::Avalonia.Visual)OnboardingOverlay).IsVisible
                && OnboardingSignInView.IsUserInFlow)
            || (((global::Avalonia.Visual)SignInDialogOverlay).IsVisible
                && SignInDialogView.IsUserInFlow);
    }

    /// <summary>
    /// Holds a first-run mint that arrived while the user was in the email
    /// flow (see <see cref="UserInSignInFlow"/>), together with the device
    /// id it belongs to.
    /// </summary>
    private void HoldFirstRunMint(EmailVerifyOutcome value, string pinnedDeviceId, string reason)
    {
        // A placeholder device id in the mint is replaced by the device pinned for the attempt.
        // This lets ReleaseHeldFirstRunMint compare real device ids.
        _heldFirstRunMint = (
            value,
            AuthTokenService.IsPlaceholderDeviceId(value.DeviceId)
                ? pinnedDeviceId
                : value.DeviceId);
        OnboardingSignInView.ClearLocalizedStatus(
            "SignIn_Status_FirstRunRetrying");
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
            "anonymous account held, not adopted: " + reason);
    }

    /// <summary>
    /// Takes the held first-run account, but only when it was minted on the
    /// relay being signed into; the hold is spent when it is taken.
    /// </summary>
    private EmailVerifyOutcome? TakeHeldFirstRunMint(string relay)
    {
        // A hold from another relay is kept, not spent. The comparison ignores case, matching how
        // relays are compared in start fresh.
        if (_heldFirstRunMint is not var (held, _)
            || !string.Equals(held.ServerUrl, relay,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        _heldFirstRunMint = null;
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
            "adopting the held first-run anonymous account");
        return held;
    }

    /// <summary>
    /// Releases a held first-run mint after a sign-in: nothing to report when
    /// the sign-in is the same account or took over the held device;
    /// otherwise the held account is reported as orphaned.
    /// </summary>
    private void ReleaseHeldFirstRunMint(EmailVerifyOutcome signedIn)
    {
        if (_heldFirstRunMint is not var (held, heldDevice))
        {
            return;
        }
        // The hold is spent in every outcome below, so it is released at most once per hold.
        _heldFirstRunMint = null;
        if (string.Equals(held.UserId, signedIn.UserId, StringComparison.Ordinal))
        {
            return;
        }
        // When the sign-in took over the held device, the held account is treated as handed over,
        // so it is not reported as orphaned.
        if (string.Equals(signedIn.DeviceId, heldDevice, StringComparison.Ordinal))
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
                "held first-run anonymous account handed this device to the sign-in");
            return;
        }
        ReportOrphanedFirstRunMint("was not merged by the sign-in");
    }

    /// <summary>
    /// Reports a first-run anonymous account that exists on the relay but is
    /// not being adopted. Names no identity.
    /// </summary>
    private static void ReportOrphanedFirstRunMint(string why)
    {
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Notice("ONBOARD",
            "first-run anonymous account " + why
            + "; not adopted (orphaned on the relay)",
            new[] { "anon-first-run-mint-orphaned" });
    }

    /// <summary>
    /// Runs a store switch, polling every 100 ms while another store switch or a custody park is in
    /// flight. Returns null when abandoned, when the wait runs out, or when the switch itself
    /// yields nothing with no other switch in flight. While closing it returns the first result, so
    /// teardown is never held by the wait.
    /// </summary>
    private async Task<AccountStoreSwitchScope?> SwitchAccountLocalStoresQueuedAsync(
        string incomingUserId,
        string? linkedFromUserId = null,
        Func<bool>? abandon = null)
    {
        int waited = 0;
        while (true)
        {
            // Checked before each attempt, so a caller that no longer wants the switch stops at
            // the next 100 ms tick.
            if (abandon?.Invoke() == true)
            {
                return null;
            }
            // The outgoing account is read fresh on every pass, because a switch that finished
            // while this one waited may have changed it.
            string? outgoingUserId = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
            AccountStoreSwitchScope? scope = await SwitchAccountLocalStoresAsync(
                outgoingUserId, incomingUserId, linkedFromUserId);
            // Defer while another store switch or a custody park is in
            // flight, bounded by _storeSwitchMaxWaitTicks: a wait that runs
            // out drops the sign-in so the user can retry.
            if (scope is null
                && (_accountStoreSwitchInFlight || _custodyParkInFlight)
                && !_isClosing
                && waited >= _storeSwitchMaxWaitTicks)
            {
                _storeSwitchWaitTimedOut = true;
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Notice("ONBOARD",
                    "sign-in dropped: the account store switch did not finish within the wait; user must retry",
                    new[] { "sign-in-dropped-store-switch-timeout" });
                return null;
            }
            // A null scope with nothing in flight is final and is returned as null, because there
            // is nothing to wait for.
            if (scope is not null || ((!_accountStoreSwitchInFlight && !_custodyParkInFlight) || _isClosing))
            {
                return scope;
            }
            // Each tick adds one to waited, so the bound is about _storeSwitchMaxWaitTicks × 100
            // ms. For example, 50 ticks gives roughly 5 s plus the time the switch attempts take.
            await Task.Delay(100);
            waited++;
        }
    }

    private void ShowFirstRunOnboardingOverlay()
    {
        SyncSignInViewProps(OnboardingSignInView);
        // While the skip warn card is up, the first-run card waits behind it.
        if (((global::Avalonia.Visual)SkipEmailWarnOverlay).IsVisible)
        {
            // This flag makes returning from the warn card reopen the first-run card, instead of
            // showing two overlays at once.
            _skipEmailWarnReturnsToOnboarding = true;
            return;
        }
        ((global::Avalonia.Visual)OnboardingOverlay).IsVisible = true;
    }

    /// <summary>
    /// Stops a running first-run anonymous mint retry.
    /// </summary>
    private void CancelFirstRunMintRetry(string reason)
    {
        // When no retry is running, nothing is logged, so repeated cancels stay quiet.
        if (!_firstRunMintRetry.IsRunning)
        {
            return;
        }
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
            "cancelling first-run anonymous mint retry: " + reason);
        _firstRunMintRetry.Cancel();
    }

    private void OnboardingSkipEmailClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Hide the onboarding card first so its backdrop never sits between
        // the sign-in card and the skip warn card.
        ((global::Avalonia.Visual)OnboardingOverlay).IsVisible = false;
        _skipEmailWarnReturnsToOnboarding = true;
        ShowSkipEmailWarn();
    }

    private bool TryReturnFromSkipEmailWarnToOnboarding()
    {
        if (!_skipEmailWarnReturnsToOnboarding)
        {
            return false;
        }
        _skipEmailWarnReturnsToOnboarding = false;
        ((global::Avalonia.Visual)OnboardingOverlay).IsVisible = true;
        return true;
    }

    /// <summary>
    /// The fresh-account mint behind "start fresh": reuses the account the
    /// last press minted for the same relay while its access token is still
    /// valid for more than a minute, otherwise joins or starts an anonymous
    /// mint. The minted account is then checked against the relay; only an
    /// account the relay accepts is returned.
    /// </summary>
    private async Task<((EmailVerifyOutcome Outcome, bool IsNewIdentity)? Outcome, EmailAuthOutcome Reason)>
        MintVerifiedStartFreshAccountAsync(string rawServerUrl, string requestedRelay)
    {
        (EmailVerifyOutcome outcome, bool isNewIdentity) candidate;
        // Reuse needs a match on the same relay, ignoring case, and the access token must still be
        // valid for more than one minute. For example, a token expiring at 12:00:30 is not reused
        // at 11:59:45.
        if (_startFreshPendingMint is (var held, var heldWasNew, var heldRelay)
            && string.Equals(heldRelay, requestedRelay, StringComparison.OrdinalIgnoreCase)
            && held.AccessTokenExpiresAtUtc
                > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
                "start fresh: reusing the account the last press minted");
            candidate = (held, heldWasNew);
        }
        else
        {
            // The stale pending mint is dropped before minting, so a failed mint cannot leave an
            // older account to be reused.
            _startFreshPendingMint = null;
            // Reset so a mint that fails cannot be credited with an earlier
            // attempt's outcome.
            _lastAnonymousMintOutcome = EmailAuthOutcome.Error;
            _lastAnonymousMintNewIdentity = false;
            AnonymousMintFlight flight;
            var outcome = await JoinOrStartAnonymousMint(
                rawServerUrl, true, false, null, out flight);
            // Settle exactly the flight this press joined or owned.
            flight.Settled.TrySetResult();
            if (outcome is null)
            {
                // A null outcome never reports Ok. If the last recorded outcome is Ok, Error is
                // reported instead.
                return (null, _lastAnonymousMintOutcome is EmailAuthOutcome.Ok
                    ? EmailAuthOutcome.Error
                    : _lastAnonymousMintOutcome);
            }
            candidate = (outcome, _lastAnonymousMintNewIdentity);
            // The account is kept before the relay check, so a press after an unreachable check
            // reuses it instead of minting again.
            _startFreshPendingMint = (outcome, _lastAnonymousMintNewIdentity, requestedRelay);
        }
        var probe = await ProbeRelaySessionAsync(requestedRelay, candidate.outcome.AccessToken);
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD", $"start fresh: new account check result={probe}");
        if (probe == RelaySessionProbe.Ok)
        {
            return (candidate, EmailAuthOutcome.Ok);
        }
        if (probe == RelaySessionProbe.Refused)
        {
            // An account the relay will not accept is not kept for reuse.
            _startFreshPendingMint = null;
        }
        // Anything except Ok is reported as unreachable. Only a Refused probe also discards the
        // kept account.
        return (null, EmailAuthOutcome.ServerUnreachable);
    }

    /// <summary>
    /// Checks a restored session against the relay. A refused session is
    /// refreshed once and checked again; a session whose refresh token may
    /// still work counts as unreachable rather than refused; otherwise the
    /// refusal is noted.
    /// </summary>
    private async Task<RelaySessionProbe> ConfirmRestoredSessionWithRelayAsync(
        AgentAuthSessionFile restored, string relay)
    {
        RelaySessionProbe probe = await ProbeRelaySessionAsync(relay, restored.AccessToken);
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
            $"continue without email: restored session check result={probe}");
        if (probe != RelaySessionProbe.Refused)
        {
            return probe;
        }
        AgentAuthSessionFile? refreshed = await _auth.TryRefreshAccountSessionAsync(relay);
        // The refreshed session counts only when it has a new, non-blank access token. A refresh
        // that returns the same token would just repeat the refused probe.
        if (refreshed is not null
            && !string.IsNullOrWhiteSpace(refreshed.AccessToken)
            && !string.Equals(refreshed.AccessToken, restored.AccessToken, StringComparison.Ordinal))
        {
            probe = await ProbeRelaySessionAsync(relay, refreshed.AccessToken);
            // A refreshed token that fails its own probe is reported as Refreshed, not Refused,
            // because the session did change.
            return probe == RelaySessionProbe.Ok ? probe : RelaySessionProbe.Refreshed;
        }
        // A refresh token that has not expired and is not known to be rejected may still work
        // later, so the session counts as unreachable and the refusal is not noted.
        if (!string.IsNullOrWhiteSpace(restored.RefreshToken)
            && restored.RefreshTokenExpiresAtUtc > DateTimeOffset.UtcNow
            && !AuthTokenService.IsRefreshTokenKnownRejected(restored.RefreshToken))
        {
            return RelaySessionProbe.Unreachable;
        }
        AuthTokenService.NoteSessionRefusedByRelay(restored.AccessToken);
        return RelaySessionProbe.Refused;
    }

    /// <summary>
    /// Clears a restored session the relay did not confirm, unless its keys
    /// could be neither pinned nor recorded. Returns whether no live session
    /// is left.
    /// </summary>
    private bool RetireUnconfirmedRestoredSession()
    {
        if (!_auth.HasLiveAccountSession())
        {
            return true;
        }
        // The session is cleared only after its key owner is secured. If that fails, the session
        // is kept so its keys are not lost, and false is returned.
        if (!SecureOutgoingLegacyKeyOwner("continue-without-email"))
        {
            AppendUserLog(LegacyKeyOwnerUnsecuredText);
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
                "ContinueWithoutEmailAsync: unconfirmed session kept, its keys could be neither pinned nor recorded");
            return false;
        }
        _auth.ClearAccountSession();
        return true;
    }

    /// <summary>
    /// Adds the folders remembered by "start fresh" to the new account,
    /// keeping a folder paused when it was paused before. Returns false when
    /// the window closes or the account changes meanwhile.
    /// </summary>
    private async Task<bool> ReAddStartFreshFoldersAsync()
    {
        List<StartFreshFolder>? folders = _startFreshFolders;
        if (folders is null)
        {
            return true;
        }
        int leftOut = _startFreshContactFoldersLeftOut;
        // The remembered list and count are cleared before any await, so a second call finds
        // nothing and returns true.
        _startFreshFolders = null;
        _startFreshContactFoldersLeftOut = 0;
        long generation = _accountGeneration.Capture();
        int added = 0;
        foreach (StartFreshFolder folder in folders)
        {
            if (Directory.Exists(folder.LocalPath))
            {
                _startFreshAdding = folder;
                try
                {
                    await AddFolderCoreAsync(new AddFolderPick(folder.LocalPath, folder.DisplayName));
                }
                finally
                {
                    _startFreshAdding = null;
                }
            }
            // This is checked after each folder, including folders whose path is gone. A sign-out
            // or account change midway stops the re-add, and the toast is skipped.
            if (_isClosing || !_accountGeneration.IsCurrent(generation))
            {
                return false;
            }
            int index = _folders.FindIndex(entry =>
                StarterFolderPlacement.SamePath(entry.LocalPath, folder.LocalPath));
            // A folder that did not end up in the list is skipped. It is counted as missing in the
            // summary.
            if (index < 0)
            {
                continue;
            }
            added++;
            // The paused state is applied only when the folder was paused before and the new entry
            // is also paused.
            if (folder.Paused && _folders[index].Paused)
            {
                FolderViewModel? row = _folderViewModels.FirstOrDefault(
                    candidate => candidate.FolderId == _folders[index].FolderId);
                if (row is not null)
                {
                    ApplyFolderState(row, FolderSyncState.Paused);
                    row.DeviceSummary = VellaTor.Core.Localization.Loc.T("Dash_DeviceSummary_PausedHere");
                }
            }
        }
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("ONBOARD",
            $"start fresh: {added} of {folders.Count} folder(s) added to the new account, {leftOut} received folder(s) left out");
        if (added < folders.Count)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Start fresh could not add every folder of the ended account to the new account.",
                "onboarding",
                new[] { "start-fresh-folder-readd-incomplete" });
        }
        // With no folders and nothing left out, the summary stays empty and no toast is shown.
        string summary = folders.Count > 0
            ? VellaTor.Core.Localization.Loc.TF("Main_StartFreshFoldersReAdded", added, folders.Count)
            : string.Empty;
        if (leftOut > 0)
        {
            summary = (summary + " "
                + VellaTor.Core.Localization.Loc.TF("Main_StartFreshContactFoldersLeftOut", leftOut)).Trim();
        }
        if (summary.Length > 0)
        {
            ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Folders"), summary);
        }
        return true;
    }

    /// <summary>
    /// Brings the account's folders up after a sign-in: restores signed-out
    /// folder bindings, materializes enabled folders and their keys, ensures
    /// the default folder, then seeds the folders with the session. Each step
    /// re-checks that the sign-in is still current.
    /// </summary>
    /// <param name="updateUi">Repaint the folder list once the folders are seeded.</param>
    /// <param name="confirmsAccountReadBoundary">The stored account session must belong to the
    /// session's owner before any folder is restored; a resume from a bootstrap session skips it.</param>
    private async Task<bool> InitializeFoldersForSignedInSessionAsync(
        AgentAuthSessionFile session, bool boundKeyWait = false, bool updateUi = false,
        bool confirmsAccountReadBoundary = true)
    {
        // The generation is captured once. Every later check compares against it, so an account
        // change during any await ends the finish.
        long generation = _accountGeneration.Capture();
        if (!SignInFinishStillCurrent(session, generation))
        {
            return false;
        }
        if (confirmsAccountReadBoundary
            && !SameAccountId(_auth.ReadAccountSession()?.OwnerUserId, session.OwnerUserId))
        {
            return false;
        }
        // The session is re-read after each await, because a refresh may have replaced the tokens
        // the earlier step used.
        AgentAuthSessionFile? current = SignInFinishSession(session, generation);
        if (current is null)
        {
            return false;
        }
        Stopwatch clock = Stopwatch.StartNew();
        RestoreSignedOutFolderBindingsForCurrentAccount();
        await MaterializeEnabledFoldersAfterSignInAsync(current.AccessToken, current.ServerUrl, null, boundKeyWait);
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("AUTH",
            $"sign-in finish: account folders + folder keys took {clock.ElapsedMilliseconds} ms");
        if (!SignInFinishStillCurrent(session, generation))
        {
            return false;
        }
        current = SignInFinishSession(session, generation);
        if (current is null)
        {
            return false;
        }
        clock.Restart();
        await EnsureDefaultFolderAfterSignInAsync(current.AccessToken, current.ServerUrl);
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("AUTH",
            $"sign-in finish: default folder took {clock.ElapsedMilliseconds} ms");
        if (!SignInFinishStillCurrent(session, generation))
        {
            return false;
        }
        current = SignInFinishSession(session, generation);
        if (current is null)
        {
            return false;
        }
        SeedFoldersWithSession(current.AccessToken, current.AccessTokenExpiresAtUtc,
            current.RefreshToken, current.RefreshTokenExpiresAtUtc, _deviceId, current.ServerUrl);
        if (updateUi)
        {
            RefreshFolderViewModels();
        }
        return true;
    }

    /// <summary>
    /// Adds back the folder bindings this account had while signed out,
    /// skipping folders that are already present.
    /// </summary>
    private void RestoreSignedOutFolderBindingsForCurrentAccount()
    {
        IReadOnlyList<FolderEntry> restored = AccountFolderBindingStore.RestoreForAccount(
            _signedOutFolderBindings, _verifiedUserId);
        if (restored.Count == 0)
        {
            return;
        }
        HashSet<string> knownFolderIds = _folders
            .Select(folder => folder.FolderId)
            .Where(folderId => !string.IsNullOrWhiteSpace(folderId))
            .ToHashSet(StringComparer.Ordinal);
        int added = 0;
        foreach (FolderEntry entry in restored)
        {
            // Folder ids are compared ordinally, and blank ids are never treated as known. Add
            // returning false skips duplicates among the restored entries as well.
            if (knownFolderIds.Add(entry.FolderId))
            {
                _folders.Add(entry);
                added++;
            }
        }
        // This is called even when nothing was added.
        PreviousAccountFolderIds();
        if (added == 0)
        {
            return;
        }
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("AUTH",
            $"restored {added} folder binding(s) for account {_verifiedUserId}");
        AppendUserLog($"Restored {added} folder mapping(s) from this account so syncing can resume.");
        SaveSettings();
    }
}
