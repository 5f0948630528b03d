using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Localization;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Text.Json;
using Sentry;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Sign-in finishes currently mid-delivery.
    private int _signInFinishesInFlight;
    /// <summary>
    /// An email-less live session gets "add email"; any live session or bound email gets "sign in";
    /// only a fresh install with neither gets "continue with email".
    /// </summary>
    internal static string EmailAuthDialogTitleKey(bool hasLiveAccountSession, bool isEmailBound) =>
        hasLiveAccountSession && !isEmailBound
            ? "Main_AddEmail"
            : hasLiveAccountSession || isEmailBound ? "Main_SignIn" : "Main_ContinueWithEmail";

    /// <summary>
    /// Offered only when neither a live session nor a bound email exists, the same case that yields
    /// the "continue with email" title.
    /// </summary>
    internal static bool ShouldOfferContinueWithoutEmail(bool hasLiveAccountSession, bool isEmailBound) =>
        !hasLiveAccountSession && !isEmailBound;

    private void SignInDialogSkipClicked(object? sender, RoutedEventArgs e)
    {
        // Skipping drops the queued post-sign-in action, so a launch that asked for sign-in does
        // not run later on an unrelated sign-in.
        _pendingAfterSignIn = null;
        SignInDialogOverlay.IsVisible = false;
        ShowSkipEmailWarn();
    }

    private void CloseSkipEmailWarnOverlayClicked(object? sender, RoutedEventArgs e)
    {
        SkipEmailWarnOverlay.IsVisible = false;
        // When the warning was opened from onboarding, closing it goes back there instead of
        // reopening the dialog.
        if (TryReturnFromSkipEmailWarnToOnboarding())
        {
            return;
        }

        OpenSignInDialog(returnToOnboarding: false);
    }

    private void SkipEmailWarnAddEmailClicked(object? sender, RoutedEventArgs e)
    {
        SkipEmailWarnOverlay.IsVisible = false;
        // Clears the return-to-onboarding route so a later close of the warning does not jump back
        // into onboarding after the user chose to add an email.
        _skipEmailWarnReturnsToOnboarding = false;
        OpenSignInDialog(returnToOnboarding: false);
    }

    private async void SkipEmailWarnConfirmClicked(object? sender, RoutedEventArgs e)
    {
        // Reentry guard: the handler is async void, so a second click during the await would
        // otherwise run a second mint.
        if (_continueWithoutEmailInFlight)
        {
            DiagLog.Step("ONBOARD", "continue without email: a press is already running; this click is ignored");
            return;
        }

        _continueWithoutEmailInFlight = true;
        SkipEmailWarnOverlay.IsVisible = false;
        _skipEmailWarnReturnsToOnboarding = false;
        // The result records whether the dialog was hidden here, so the finally block restores
        // only what this press hid.
        var dialogHiddenForMint = HideSignInDialogForSkipMint();
        try
        {
            await ContinueWithoutEmailAsync();
        }
        finally
        {
            _continueWithoutEmailInFlight = false;
            // With a live session the hidden dialog is closed for good; without one it is shown
            // again so the user is not left with no sign-in surface.
            if (dialogHiddenForMint)
            {
                if (_auth.HasLiveAccountSession())
                {
                    CloseHiddenSignInDialogAfterSkipMint();
                }
                else
                {
                    SignInDialogOverlay.IsVisible = true;
                }
            }
        }

        // Checked again after the finally, since the mint may have signed in through a route that
        // left the dialog open.
        if (_auth.HasLiveAccountSession())
        {
            CloseSignInDialogAfterOtherRouteSignIn();
        }

        if (!string.IsNullOrWhiteSpace(_pendingInviteUrl))
        {
            // The pending invite is cleared before the overlay opens, so a reentrant sign-in
            // finish cannot open the same invite twice.
            var urlToOpen = _pendingInviteUrl;
            _pendingInviteUrl = null;
            OpenJoinFolderOverlay(urlToOpen, updateBrowserStatus: false);
        }
    }

    private void CloseSignInDialogClicked(object? sender, RoutedEventArgs e)
    {
        _pendingAfterSignIn = null;
        SignInDialogView.Reset();
        SignInDialogOverlay.IsVisible = false;
        var restoreFocus = _signInDialogReturnFocus;
        _signInDialogReturnFocus = null;
        // The generation bump cancels focus restores queued by earlier closes; only the latest
        // close may move focus.
        var focusGeneration = ++_signInDialogFocusGeneration;
        // Posted at Input priority so it runs after the overlay hide has been laid out and another
        // overlay opened in between is visible to the check.
        Dispatcher.UIThread.Post(() =>
        {
            var topmostOverlay = TopmostVisibleLayer();
            // Focus goes back only if the dialog stayed closed, the target is still visible,
            // enabled and attached, and it does not sit under whatever overlay is now topmost.
            if (
                focusGeneration == _signInDialogFocusGeneration
                && !SignInDialogOverlay.IsVisible
                && restoreFocus is
                {
                    IsEffectivelyVisible: true,
                    IsEnabled: true,
                }
                && restoreFocus.IsAttachedToVisualTree()
                && (
                    !topmostOverlay.HasValue
                    || !restoreFocus.GetVisualAncestors().Any(visual => visual == topmostOverlay.Value.Host)
                )
            )
            {
                restoreFocus.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            }
        }, DispatcherPriority.Input);
    }

    private void SessionExpiredLaterClicked(object? sender, RoutedEventArgs e)
    {
        SetSessionExpiredBannerVisible(false);
    }

    private async void HandleSignedIn(
        EmailVerifyOutcome value,
        bool fromRecovery = false,
        bool firstRunMint = false,
        bool isBackup = false,
        bool showWelcome = true,
        bool isFirstRunAnonymousAdoption = false)
    {
        // The sign-in dialog is the backup (recovery) receiver; a first-run anonymous adoption
        // is a first-run mint.
        fromRecovery |= isBackup;
        firstRunMint |= isFirstRunAnonymousAdoption;
        // Lets an overlapping finish defer its overlay settle while THIS finish is still running,
        // so the two cannot close the onboarding from opposite directions. The first finish of a
        // batch forgets the account an earlier batch committed.
        if (_signInFinishesInFlight++ == 0)
        {
            _signInCommittedUserId = null;
        }

        try
        {
            await HandleSignedInCoreAsync(value, fromRecovery, firstRunMint, showWelcome);
        }
        finally
        {
            // Decremented before the settle runs, so the last finish to end sees zero in flight
            // and is the one allowed to close or release a surface.
            _signInFinishesInFlight--;
            if (firstRunMint)
            {
                // Cleared in the finally so a first-run mint that returns early, throws or is
                // blocked never leaves first-run setup marked active.
                SetFirstRunSetupActive(false);
            }

            // Recompute the settle whether this delivery won, was superseded, or was BLOCKED.
            SettleOnboardingAfterSignInFinish();
        }
    }

    /// <summary>
    /// Records the account whose account-keyed stores were just switched, forgets any server-ended
    /// marker for it, restores its clipboard decision state and drops any held start-fresh mint.
    /// </summary>
    /// <param name="userId">The account whose verified token this session is driving.</param>
    /// <param name="deviceId">Identifies the session the server-ended marker is keyed under.</param>
    private void NoteSignInCommitted(string userId, string deviceId)
    {
        _signInCommittedUserId = userId;
        AuthTokenService.ForgetAccountEndedByServerAction(userId, deviceId);
        RestoreClipboardStateForReturningAccount(userId);
        // A committed account is never adopted by a later START FRESH: the app did not hold this
        // one. Drop any held, not-yet-adopted mint and any adoption handle so a later bare press
        // mints fresh instead of REPLACING the account just committed.
        ForgetStartFreshMint();
    }

    /// <summary>
    /// Holds a mint that START FRESH did not adopt, so the next press can reuse that identity
    /// instead of minting another one. Nothing to hold -> nothing happens. Always returns null.
    /// </summary>
    private AgentAuthSessionFile? HoldUnadoptedStartFreshMint(
        EmailVerifyOutcome? preMinted,
        string relay,
        string cause)
    {
        if (preMinted is null)
        {
            return null;
        }

        // Keep the holder anchored to the FIRST press that needed this mint: a later press for the same
        // save carries a new pre-mint row but the same intent and must not disarm the window held for
        // the press that actually asked to start fresh.
        if (_startFreshPendingMint is null)
        {
            _startFreshPendingMint = (preMinted, _lastAnonymousMintNewIdentity, relay);
        }

        DiagLog.Notice(
            "AUTH",
            "start fresh: the new account was not adopted (" + cause + "); held for the next press",
            ["start-fresh-mint-held-unadopted", cause]);
        return null;
    }

    /// <summary>
    /// Drops any held UNADOPTED mint and the adoption handle, WITHOUT deleting the row it names.
    /// </summary>
    private void ForgetStartFreshMint()
    {
        _startFreshPendingMint = null;
        _startFreshAdoptMint = null;
    }

    /// <summary>
    /// Account-id equality for the sign-in-finish settle guards. Trim-and-ordinal-case-fold, so
    /// whitespace- or case-only variants of the same account id agree while distinct ids never do;
    /// an empty or missing id always disagrees, so a reset or signed-out settle tracker can never
    /// be mistaken for a finished account.
    /// </summary>
    internal static bool SameAccountId(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What the finish settle must do with a sign-in surface:
    /// <list type="bullet">
    /// <item><c>Close</c> — no finish is running, the surface still awaits one, and the live session
    /// is the account that finished, so close the surface.</item>
    /// <item><c>Release</c> — no finish is running and the surface still awaits one, but there is no
    /// matching live session, so release the verification latch.</item>
    /// <item><c>None</c> — the surface is hidden, is not awaiting a finish, or a finish is still in
    /// flight.</item>
    /// </list>
    /// </summary>
    internal enum OnboardingFinishAction
    {
        None,
        Close,
        Release,
    }

    /// <summary>
    /// In-flight count greater than zero always means None, so only the last finish to end settles
    /// a surface; liveSessionIsFinishedAccount defaults to true for callers that do not track it.
    /// </summary>
    internal static OnboardingFinishAction ResolveOnboardingAfterSignInFinish(
        bool overlayVisible,
        bool viewAwaitingFinish,
        int finishesInFlight,
        bool signedIn,
        bool identityBlocked,
        bool liveSessionIsFinishedAccount = true)
    {
        if (!overlayVisible || !viewAwaitingFinish || finishesInFlight > 0)
        {
            return OnboardingFinishAction.None;
        }

        // A blocked device identity or a live session for some other account releases the latch
        // rather than closing, so the user can retry.
        return signedIn && !identityBlocked && liveSessionIsFinishedAccount
            ? OnboardingFinishAction.Close
            : OnboardingFinishAction.Release;
    }

    /// <summary>
    /// Reconciles a still-open sign-in receiver with the singleton sign-in latch. A finish that
    /// completed successfully but had its own closure skipped must not leave a surface stuck in
    /// "check your email" once no finish is running.
    /// </summary>
    private void SettleOnboardingAfterSignInFinish()
    {
        // No settle while the window is closing, since the overlays are being torn down.
        if (_isClosing)
        {
            return;
        }

        // Each surface settles independently: a fault on one must never strand the other, or
        // strand the overlay-setting and view-releasing steps within a surface.
        try
        {
            SettleSignInSurface(OnboardingOverlay, OnboardingSignInView, "onboarding");
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("sign-in settle guard threw (onboarding)", ex);
        }

        try
        {
            SettleSignInSurface(SignInDialogOverlay, SignInDialogView, "sign-in-dialog");
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("sign-in settle guard threw (sign-in-dialog)", ex);
        }
    }

    private void SettleSignInSurface(Control overlay, EmailSignInView view, string surface)
    {
        var overlayVisible = overlay.IsVisible;
        var viewAwaitingFinish = view.IsAwaitingSignInFinish;
        var finishesInFlight = _signInFinishesInFlight;
        // The verified id is preferred; the saved session owner is read only when no verification
        // has been recorded in this run.
        var liveUserId = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
        var action = ResolveOnboardingAfterSignInFinish(
            overlayVisible,
            viewAwaitingFinish,
            finishesInFlight,
            IsSignedIn,
            _deviceIdentityBlocked,
            SameAccountId(liveUserId, _signInCommittedUserId));

        switch (action)
        {
            case OnboardingFinishAction.Close:
                DiagLog.Warn("AUTH", "sign-in finished without closing " + surface + "; closing it now");
                // The notice must NOT claim the SIGN-IN won (and so must not use the normal
                // sign-in-complete wording): it fires for the superseded case too, where a LATER finish
                // won the sign-in and is still settling. Say only that the surface was left open and
                // the guard closed it. `surface` plus a per-surface event id keep the issue key stable
                // across reports AND distinct between the onboarding and sign-in-dialog surfaces.
                Telemetry.CaptureNotice(
                    "The " + surface + " surface stayed open after a successful sign-in (superseded finish); closed by the settle guard.",
                    "auth",
                    ["signin-surface-left-open-after-signin", surface]);
                overlay.IsVisible = false;
                view.Reset();
                // Only the sign-in dialog owns a pending post-sign-in action; Interlocked.Exchange
                // makes sure it runs at most once even if the core finish also reaches it.
                if (ReferenceEquals(view, SignInDialogView)
                    && Interlocked.Exchange(ref _pendingAfterSignIn, null) is { } afterSignInAction)
                {
                    // Sign-in recovery completed the account session but left the overlay open.
                    // Complete the originating launch now instead of leaving Launch enabled
                    // without a launcher PID.
                    afterSignInAction();
                }

                break;
            case OnboardingFinishAction.Release:
                DiagLog.Warn("AUTH", "sign-in finish ended without a live session; re-arming " + surface);
                view.ReleaseVerificationLatch();
                break;
        }
    }

    private async Task HandleSignedInCoreAsync(
        EmailVerifyOutcome value,
        bool fromRecovery,
        bool firstRunMint,
        bool showWelcome = true)
    {
        CancelFirstRunMintRetry("signed in");
        var signInClock = Stopwatch.StartNew();
        // A wake after another sign-in already became current must not redo the store switch; it
        // only reports its first-run mint as orphaned.
        if (IsCurrentSignIn())
        {
            ReportOrphanedFirstRunMint("woke after another sign-in took the store switch");
            return;
        }

        // Pin the legacy account-unkeyed clipboard keys to their OUTGOING owner BEFORE the
        // account-keyed stores switch: a different account signing in must never be able to read
        // the outgoing account's last clipboard item out of the legacy fallback.
        if (!PinLegacyClipboardKeysToOutgoingOwner(value.UserId))
        {
            // Yields so the latch release happens after the current delivery has unwound, not
            // inside it.
            await Task.Yield();
            var surface = fromRecovery ? SignInDialogView : OnboardingSignInView;
            surface.ReleaseSuccessLatchForRetry();
            return;
        }

        // The account-keyed stores must settle against the outgoing account BEFORE this account
        // becomes current. One queued bracket performs the whole switch and is disposed when this
        // finish ends.
        using var storeSwitch = await SwitchAccountLocalStoresQueuedAsync(
            value.UserId,
            value.LinkedFromUserId,
            IsCurrentSignIn);
        TraceSettleStep("account store switch");
        // Null with the sign-in current means a later attempt took the bracket; null without it
        // means the switch failed or timed out and this attempt may retry.
        if (storeSwitch is null && IsCurrentSignIn())
        {
            // Another sign-in completed the current store switch while this attempt was parked behind
            // the bracket. Its owner advances the account generation; do not re-arm this older latch.
            ReportOrphanedFirstRunMint("woke after another sign-in took the store switch");
            return;
        }

        if (storeSwitch is null)
        {
            await Task.Yield();
            var surface = fromRecovery ? SignInDialogView : OnboardingSignInView;
            surface.ReleaseSuccessLatchForRetry();
            if (_storeSwitchWaitTimedOut)
            {
                // The timeout flag is consumed once so the timeout status is shown by one attempt
                // only.
                _storeSwitchWaitTimedOut = false;
                surface.SetLocalizedStatus("SignIn_Status_StoreSwitchTimeout", isFailure: true);
            }

            return;
        }

        // Success is about to COMMIT this held mint to its prepared account, so it must not be
        // discarded or moved by a concurrent first-run setup for the same mint.
        ReleaseHeldFirstRunMint(value);

        // Empty -> unavailable, the settle then keeps the account's own saved name untouched.
        var firstMintIntent = firstRunMint || string.IsNullOrWhiteSpace(value.Email)
            ? null
            : ResolveOwnProfileName();
        // NEW ACCOUNT: the account-keyed stores above have just switched, so every per-generation
        // write this account contributes to them must carry a generation of its own rather than
        // inherit whatever generation the previous account's sign-in last used.
        AdvanceAccountGeneration();
        var signInGeneration = _accountGeneration.Capture();
        _displayNameChangeNotice = ShouldNoticeDisplayNameChange(firstMintIntent)
            ? (signInGeneration, firstMintIntent!, EmailLocalPart(value.Email))
            : null;
        _verifiedUserId = value.UserId;
        // Prefer the server-confirmed DeviceId — the one the token authenticates against — over the
        // local one. The placeholder alias is a sentinel, not a real DeviceId.
        NoteSignInCommitted(value.UserId, AuthTokenService.IsPlaceholderDeviceId(value.DeviceId) ? _deviceId : value.DeviceId);
        if (!firstRunMint)
        {
            // A successful interactive sign-in supersedes any solicited recover/merge link request left
            // unconsumed by a discarded (e.g. superseded) earlier email entry.
            Core.Auth.SolicitedAuthLinkTracker.Default.Clear();
        }

        // The return value is discarded; the call is kept for its effects.
        PreviousAccountFolderIds();

        _signedOutDeliberately = false;
        if (!string.IsNullOrWhiteSpace(value.Email))
        {
            _accountEmail = value.Email.Trim();
        }

        RefreshAccountStatus();
        _settingsView.SetToken(value.AccessToken);
        // Adopt the server-confirmed DeviceId whenever the response carries one, so the launcher
        // keeps presenting the Device-Id the relay knows this device by.
        if (!AuthTokenService.IsPlaceholderDeviceId(value.DeviceId))
        {
            _deviceId = value.DeviceId;
        }

        PriorDeviceIdHistory.Remember(PriorDeviceIdHistory.DefaultPath, _deviceId);
        // Establish key custody for a freshly minted account, or for a fresh email account when
        // that grant applies.
        if (!GrantFreshAccountKeyCustodyIfMinted(value.UserId)
            && !string.IsNullOrWhiteSpace(value.Email)
            && FreshEmailGrantApplies!())
        {
            GrantFreshEmailAccountKeyCustodyAsync(value);
        }

        // Re-tag analytics with the newly signed-in account and its plan.
        ProductAnalytics.Configure(
            _deviceId,
            _verifiedUserId,
            _planState?.Plan);
        AgentAuthSessionFile? effectiveSession = null;

        // Persist the verified session for this account.
        _auth.WriteAgentAuthSession(
            value.AccessToken,
            value.AccessTokenExpiresAtUtc,
            value.RefreshToken,
            value.RefreshTokenExpiresAtUtc,
            null,
            _deviceId,
            value.UserId,
            true,
            true,
            value.ServerUrl);
        SaveSettings();
        MarkAccountSessionRecovered();

        // A successful sign-in supersedes any prior skip warning: the user is now explicitly
        // connecting an email, so hide that warning.
        SkipEmailWarnOverlay.IsVisible = false;
        _skipEmailWarnReturnsToOnboarding = false;

        // IDENTITY CHECK: confirm the local device identity for the verified account before folders
        // are restored on the switched store.
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
        var identityReady = await _deviceIdentityReadyTask;
        TraceSettleStep("device identity check");
        if (!identityReady)
        {
            // A stale generation or closing window returns silently; only a current sign-in
            // reports the block and releases both latches.
            if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
            {
                return;
            }

            ReportDeviceIdentityBlocked();
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();
            return;
        }

        // Identity-scan cleanup can await filesystem work. A changeEmail or relink during that
        // window advances the generation; never reinitialize folders from the session observed
        // before the scan once the user's account state changed underneath us.
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        // Only the session this sign-in wrote counts; any vanished or different row is a hard close.
        effectiveSession = SelectPostIdentityRepairSession(
            _auth.ReadAccountSession(),
            value.UserId,
            _deviceId,
            value.ServerUrl);
        if (effectiveSession is null || !_auth.SessionAllowsRelay(effectiveSession, _auth.ServerUrl))
        {
            DiagLog.Fail("AUTH", "post-identity-session", "verified account session unavailable after identity repair");
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("verified account session unavailable after identity repair");
            ReportDeviceIdentityBlocked();
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();
            return;
        }

        // Rebind folders the server reports as retired for this account before folders initialize.
        await RebindRetiredFoldersAsync(
            value.RetiredFolders,
            () => IsCurrentSignIn() && _accountGeneration.IsCurrent(signInGeneration));
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        var (onboardingHiddenForProfileOffer, signInDialogHiddenForProfileOffer) = value.FolderProfileSelectionRequired
            ? await OfferDeviceFolderProfileRestoreAsync(
                effectiveSession,
                () => IsCurrentSignIn() && _accountGeneration.IsCurrent(signInGeneration))
            : (false, false);

        // Overlays hidden for the picker come back only when this sign-in is being abandoned; the
        // second check then returns.
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            RestoreOverlaysHiddenForProfileOffer(
                onboardingHiddenForProfileOffer,
                signInDialogHiddenForProfileOffer);
        }

        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        var foldersReady = await InitializeFoldersForSignedInSessionAsync(
            effectiveSession,
            updateUi: true
        );
        TraceSettleStep("folder restore");
        if (!foldersReady)
        {
            // Folder restore failed: surface the same identity blocker as a scan failure, since
            // folder work cannot safely start while the account session is unavailable, and release
            // the latches (ReleaseVerificationLatch is idempotent).
            if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
            {
                return;
            }

            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("verified account session unavailable while restoring folders");
            ReportDeviceIdentityBlocked();
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();

            if (onboardingHiddenForProfileOffer)
            {
                OnboardingOverlay.IsVisible = true;
            }

            if (signInDialogHiddenForProfileOffer)
            {
                SignInDialogOverlay.IsVisible = true;
            }

            return;
        }

        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        // Completing the store switch makes the prepared sign-in copies current. Runs AFTER folder
        // restore.
        if (!storeSwitch.Complete())
        {
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();
            if (onboardingHiddenForProfileOffer)
            {
                OnboardingOverlay.IsVisible = true;
            }

            if (signInDialogHiddenForProfileOffer)
            {
                SignInDialogOverlay.IsVisible = true;
            }

            return;
        }

        // Drop the settings identity bound to a prior local account.
        RefreshSettingsIdentityForNewAccount();

        // The account has changed and the final folder identities are known. Re-evaluate Contacts
        // for whichever surface is active so stale/blank local rows are never left visible after
        // sign-in.
        if (ShouldRefreshContactsAfterSignIn(FeatureFlags.Contacts, Shell.CurrentRoute))
        {
            await RefreshContactsAsync(null);
            TraceSettleStep("contacts refresh");
        }

        // REMOTE ACCESS was left ON: open the listener again for the new account.
        if (_remoteAccessEnabled)
        {
            StartRemoteAccessListener(clearPromptMemo: true);
        }

        if (showWelcome)
            AppendUserLog(Loc.T("Log_SignedInThisDevice"));
        SetSessionExpiredBannerVisible(false);
        MarkAccountSessionRecovered();

        // The account-keyed clipboard database switched with the rest of stores above: resync now so
        // a sync pass catches up to the now-current account even if no further clipboard change
        // arrives.
        _clipboardSync.NotifySessionRepaired();
        if (ClipboardSyncCheckBox.IsChecked == true && !_clipboardSelfDisablePending)
        {
            // OPT-IN gate: a previously-enabled setting still opens the mirror every launch.
            _clipboardSync.Enable();
        }

        NoticeClipboardOffForNewAccount();

        // Agents start only when the runner is idle with nothing pending; StartClicked is called
        // with a null sender.
        if (ShouldAutoStartAgentsAfterSignIn(
                _folderRunner.IsRunning,
                _folderRunner.HasPendingStart,
                _folders))
        {
            StartClicked(null!, new RoutedEventArgs());
        }

        UpdateEmailReminderBanner();

        if (fromRecovery)
        {
            SignInDialogOverlay.IsVisible = false;
            if (Interlocked.Exchange(ref _pendingAfterSignIn, null) is { } afterSignInAction)
            {
                afterSignInAction();
            }
        }
        else
        {
            OnboardingOverlay.IsVisible = false;
            // Close the OTHER sign-in receiver too: the onboarding overlay and sign-in dialog share
            // one latch, so a sign-in delivered through the onboarding receiver must not leave the
            // dialog — and its QR — open when the user is already signed in. Also return an
            // onboarding receiver still awaiting its finish to the real primary action instead of a
            // stuck "Signing in…". No-op otherwise.
            CloseSignInDialogAfterOtherRouteSignIn();
            // Reset only a receiver still awaiting its finish, so a surface already moved on is
            // left as is.
            if (OnboardingSignInView.IsAwaitingSignInFinish)
            {
                OnboardingSignInView.Reset();
            }
        }

        StartDeviceListAutoRefresh();
        TraceSettleStep("done");

        if (!string.IsNullOrWhiteSpace(_pendingInviteUrl))
        {
            var urlToOpen = _pendingInviteUrl;
            // Auto-submit ONLY when the restored account is the one the parked invite was parked for.
            // A mid-join sign-in back to a DIFFERENT installed account must land on the join screen to
            // choose a folder on THAT account — silently joining it would put the User on the wrong
            // account.
            var autoSubmit = _pendingInviteAutoSubmit
                && ShouldAutoSubmitRecoveredInvite(_pendingInviteOwnerUserId, _auth.ReadAccountOwnerAnchor());
            var interruptedInLaunchRequest = _pendingInviteAutoSubmit;
            _pendingInviteUrl = null;
            _pendingInviteAutoSubmit = false;
            _pendingInviteOwnerUserId = null;
            OnboardingOverlay.IsVisible = false;
            OpenJoinFolderOverlay(urlToOpen, updateBrowserStatus: false);
            if (autoSubmit)
            {
                // Same guarded confirm path as a manual post-sign-in Confirm: a waiting
                // standby owner is NEVER consumed silently — it must end in prompt/consent/deny.
                StartGuardedJoinConfirmRun();
            }
            else if (interruptedInLaunchRequest)
            {
                DiagLog.Warn(
                    "JOIN",
                    "parked invite not auto-submitted: the restored account is not the one it was parked for");
            }
        }
    }

    /// <summary>
    /// Identity selection for the POST-identity-check session reload. Only a session laid down by
    /// THIS sign-in counts as still usable: it must carry a token and match the expected relay,
    /// device and owner account; anything else yields null.
    /// </summary>
    internal static AgentAuthSessionFile? SelectPostIdentityRepairSession(
        AgentAuthSessionFile? current,
        string expectedOwnerUserId,
        string deviceId,
        string expectedRelay)
    {
        // A blank relay or token always yields null, whatever the match result would be.
        if (string.IsNullOrWhiteSpace(expectedRelay)
            || string.IsNullOrWhiteSpace(current?.AccessToken)
            || !AuthTokenService.PriorOwnerSessionMatches(current, expectedRelay, deviceId, expectedOwnerUserId))
        {
            return null;
        }

        return current;
    }

    private async Task<(bool OnboardingHidden, bool SignInDialogHidden)> OfferDeviceFolderProfileRestoreAsync(
        AgentAuthSessionFile session,
        Func<bool> isCurrent)
    {
        // A missing or non-absolute relay skips the offer without any network call.
        var relay = (session.ServerUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(relay)
            || !Uri.TryCreate(relay, UriKind.Absolute, out _))
        {
            return (false, false);
        }

        var client = new DeviceFolderProfileClient(relay);
        DeviceFolderProfileListResponse listing;
        try
        {
            listing = await client.ListAsync(session.AccessToken, TimeSpan.FromSeconds(15)).ConfigureAwait(true);
            // Each await is followed by a currency check so a superseded sign-in neither shows the
            // picker nor logs failures as its own.
            if (!isCurrent())
            {
                return (false, false);
            }
        }
        catch (Exception exception)
        {
            if (!isCurrent())
            {
                return (false, false);
            }

            DiagLog.Fail(
                "FOLDER-PROFILE",
                "list",
                "transport failure: " + exception.GetType().Name);
            ReportFolderProfileTransportFailure(
                "list",
                "Could not reach /me/device-folder-profiles; the folder-selection offer was skipped.",
                exception);
            AppendLog("Folder selection templates could not be loaded; the existing defaults were kept.");
            return (false, false);
        }

        if (!listing.Succeeded)
        {
            DiagLog.Fail(
                "FOLDER-PROFILE",
                "list",
                $"relay refused status={listing.FailureStatusCode}");
            Telemetry.CaptureNotice(
                $"The relay refused /me/device-folder-profiles (HTTP {listing.FailureStatusCode}); "
                + "the folder-selection offer was skipped and the existing defaults were kept.",
                "folder-profile",
                [$"folder-profile-list-refused-{listing.FailureStatusCode}"]);
            AppendLog("Folder selection templates could not be loaded; the existing defaults were kept.");
            return (false, false);
        }

        var profiles = listing.Profiles;
        // No profiles means nothing to copy, so no overlay is hidden.
        if (profiles.Count == 0)
        {
            return (false, false);
        }

        // Hide the sign-in overlays while the picker is open; the caller restores them if the
        // sign-in does not go on.
        var onboardingHidden = OnboardingOverlay.IsVisible;
        var signInDialogHidden = SignInDialogOverlay.IsVisible;
        if (onboardingHidden)
        {
            OnboardingOverlay.IsVisible = false;
        }

        if (signInDialogHidden)
        {
            SignInDialogOverlay.IsVisible = false;
        }

        var dialog = new DeviceFolderProfileDialog(
            profiles,
            sourceDeviceId => ApplyFolderProfileAsync(client, session, sourceDeviceId, isCurrent));
        try
        {
            await dialog.ShowDialog<bool>(this).ConfigureAwait(true);
        }
        catch
        {
            // On a dialog fault the overlays are restored here, since the caller never receives
            // the hidden flags.
            RestoreOverlaysHiddenForProfileOffer(onboardingHidden, signInDialogHidden);
            throw;
        }

        return (onboardingHidden, signInDialogHidden);
    }

    internal static bool ShouldRestoreOverlaysHiddenForProfileOffer(bool isClosing, bool hasLiveSession)
        => !isClosing && !hasLiveSession;

    private void RestoreOverlaysHiddenForProfileOffer(bool onboarding, bool signInDialog)
    {
        // Restoring is skipped when closing or once a live session exists, because then the
        // sign-in has gone on and the overlays should stay closed.
        if (!ShouldRestoreOverlaysHiddenForProfileOffer(_isClosing, _auth.HasLiveAccountSession()))
        {
            return;
        }

        if (onboarding)
        {
            OnboardingOverlay.IsVisible = true;
        }

        if (signInDialog)
        {
            SignInDialogOverlay.IsVisible = true;
        }
    }

    private async Task<string?> ResolveFolderProfileApplyTokenAsync(
        AgentAuthSessionFile opened,
        bool refresh)
    {
        var relay = (opened.ServerUrl ?? string.Empty).Trim();
        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(relay);
        var fresh = refresh
            ? await _auth.TryRefreshAccountSessionAsync(apiBaseUrl).ConfigureAwait(true)
            : await _auth
                .ResolveFreshAccountSessionAsync(
                    apiBaseUrl,
                    _folders.Select(folder => folder.LocalPath))
                .ConfigureAwait(true);

        // A refreshed token is used only when it belongs to the same owner as the opened session;
        // otherwise the original token is kept.
        return fresh is not null
            && !string.IsNullOrWhiteSpace(fresh.AccessToken)
            && string.Equals(fresh.OwnerUserId, opened.OwnerUserId, StringComparison.Ordinal)
                ? fresh.AccessToken
                : opened.AccessToken;
    }

    private async Task<FolderProfileApplyDialogOutcome> ApplyFolderProfileAsync(
        DeviceFolderProfileClient client,
        AgentAuthSessionFile opened,
        string sourceDeviceId,
        Func<bool> isCurrent)
    {
        DeviceFolderProfileApplyResponse applied;
        try
        {
            var accessToken = await ResolveFolderProfileApplyTokenAsync(opened, refresh: false)
                .ConfigureAwait(true);
            if (!isCurrent())
            {
                return FolderProfileApplyDialogOutcome.Abandoned;
            }

            applied = await client.ApplyAsync(accessToken, sourceDeviceId, TimeSpan.FromSeconds(20)).ConfigureAwait(true);
            if (!isCurrent())
            {
                return FolderProfileApplyDialogOutcome.Abandoned;
            }

            // A 401 gets one forced refresh and retry; the retry is skipped when the refresh
            // returned the same token, which would fail again.
            if (applied.FailureStatusCode == 401)
            {
                var refreshedToken = await ResolveFolderProfileApplyTokenAsync(opened, refresh: true)
                    .ConfigureAwait(true);
                if (!isCurrent())
                {
                    return FolderProfileApplyDialogOutcome.Abandoned;
                }

                if (!string.Equals(refreshedToken, accessToken, StringComparison.Ordinal))
                {
                    applied = await client.ApplyAsync(refreshedToken, sourceDeviceId, TimeSpan.FromSeconds(20)).ConfigureAwait(true);
                    if (!isCurrent())
                    {
                        return FolderProfileApplyDialogOutcome.Abandoned;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            if (!isCurrent())
            {
                return FolderProfileApplyDialogOutcome.Abandoned;
            }

            DiagLog.Fail(
                "FOLDER-PROFILE",
                "apply",
                "transport failure: " + exception.GetType().Name);
            ReportFolderProfileTransportFailure(
                "apply",
                "Could not reach /me/device-folder-profiles/apply; the folder selection was not copied.",
                exception);
            return FolderProfileApplyDialogOutcome.Refused(Loc.T("RestoreFolders_Unreachable"));
        }

        if (!applied.Succeeded)
        {
            DiagLog.Fail(
                "FOLDER-PROFILE",
                "apply",
                "relay refused " + applied.Describe());
            Telemetry.CaptureNotice(
                "The relay refused the folder-selection copy (" + applied.Describe()
                + "); nothing was changed.",
                "folder-profile",
                ["folder-profile-apply-refused-"
                + (applied.FailureCode ?? applied.FailureStatusCode?.ToString() ?? "unknown")]);
            return FolderProfileApplyDialogOutcome.Refused(
                Loc.T(DeviceFolderProfileDialog.RefusalKey(applied)));
        }

        AppendUserLog(Loc.TPF("RestoreFolders_Applied", applied.Result.EnabledFolderCount));
        return FolderProfileApplyDialogOutcome.Done;
    }
}
