/*
 * Handles the "Skip for now" choice by getting the device an anonymous account session. First, a
 * live session that the relay already ended is cleared, once its legacy key owner is secured. When
 * folders are configured and no session is live, one of three things happens: a folder session is
 * reused after the relay confirms it, the user is refused and sent to sign-in, or Start fresh
 * runs. Start fresh mints a new account, signs the old one out and parks the owned folders for
 * re-adding. The method then bootstraps the session, restores folders and starts sync services,
 * checking after the awaits that the window, account and transfer context have not changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// "Skip for now": sign in anonymously so the device gets a real account.
    /// </summary>
    private async Task ContinueWithoutEmailAsync()
    {
        DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: enter");
        try
        {
        // A session counts as dead when the revoked-device path already ran or the relay ended it;
        // such a session cannot serve the skip, so it is cleared before a new one is sought.
        if (_auth.HasLiveAccountSession() && (_revokedDeviceSessionHandled || _auth.AccountSessionEndedByRelay()))
        {
            // Clearing is allowed only after the outgoing keys are pinned or recorded; if neither
            // works, the dead session is kept and the method stops.
            if (!SecureOutgoingLegacyKeyOwner("continue-without-email"))
            {
                AppendUserLog(LegacyKeyOwnerUnsecuredText);
                DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: refused session kept, its keys could be neither pinned nor recorded");
                return;
            }
            DiagLog.Notice("ONBOARD", "continue without email found a session the server refused; clearing it", new[] { "skip-for-now-refused-session-cleared" });
            _auth.ClearAccountSession();
        }
        // These stay null or default unless the folder branch runs; startFreshMint is set only
        // once Start fresh has finished its sign-out, and the bootstrap below reads it.
        string? continueRelay = null;
        string? continueApi = null;
        TransferOperationContext continueContext = default;
        TransferOperationContext resolvedContinueContext = default;
        (EmailVerifyOutcome, bool)? startFreshMint = null;
        // Only a device with configured folders and no live session goes through this check,
        // because its folders still need an account to be reused or replaced.
        if (!_auth.HasLiveAccountSession() && _folders.Count > 0)
        {
            // Start fresh is allowed only when the account is not email-bound and no folder
            // session can be reused.
            var folderMintNeedsClear = !IsEmailBound && NoReusableFolderSession();
            // Trailing '/' characters are trimmed, so a URL typed with a trailing slash resolves
            // to the same API base as one without it.
            continueRelay = ServerUrlTextBox.Text?.Trim().TrimEnd('/') ?? string.Empty;
            continueApi = Services.RelayEndpointResolver.ResolveApiBaseUrl(continueRelay);
            // The context is captured before the awaited refresh so the later checks can tell
            // whether the account or transfer state changed while waiting.
            continueContext = CaptureTransferContext();
            var folderBearer = await GetOrRefreshAnyFolderAuthSessionAsync(continueRelay).ConfigureAwait(true);
            resolvedContinueContext = continueContext;
            // If the captured context names no owner account but the bearer carries an owner id
            // that this relay accepts, that id becomes AccountId, so the staleness checks compare
            // against the account the folder session belongs to.
            if (continueContext.OwnerAccountId is null
                && folderBearer is not null
                && !string.IsNullOrWhiteSpace(folderBearer.OwnerUserId)
                && _auth.SessionAllowsRelay(folderBearer, continueApi))
            {
                var resolved = continueContext with { AccountId = folderBearer.OwnerUserId.Trim() };
                resolvedContinueContext = resolved;
            }
            // Sign-out, teardown or closing may run during the await; if any did, or the context
            // moved, the method stops without changing anything.
            if (_isClosing || _signOutInProgress || Volatile.Read(ref _accountTeardownInProgress) || !IsCurrentTransferContext(resolvedContinueContext))
            {
                DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: abandoned, the account or window changed");
                return;
            }

            // Start fresh path: there is no usable folder bearer for this relay, and the folders
            // may be moved to a new account.
            if ((folderBearer is null || string.IsNullOrWhiteSpace(folderBearer.AccessToken) || !_auth.SessionAllowsRelay(folderBearer, continueApi)) && folderMintNeedsClear)
            {
                // Folders are deduplicated by exact (ordinal) LocalPath, keeping the first entry
                // and skipping blank paths; two entries for the same path count once.
                var configuredFolders = _folders
                    .Where(folder => !string.IsNullOrWhiteSpace(folder.LocalPath))
                    .GroupBy(folder => folder.LocalPath, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToList();
                // Received folders stay out of the move and only their count is kept for the log,
                // while owned folders are parked by path, display name and paused state.
                var receivedFolderCount = configuredFolders.Count(folder => folder.Received);
                var ownedFolders = configuredFolders
                    .Where(folder => !folder.Received)
                    .ToList();
                var parkedFolders = ownedFolders.Select(folder => new StartFreshFolder(folder.LocalPath, folder.DisplayName, folder.Paused)).ToList();
                // Mint the fresh account BEFORE the old account is signed out and emptied.
                var (verifiedMint, mintOutcome) = await MintVerifiedStartFreshAccountAsync(continueRelay, continueApi).ConfigureAwait(true);

                // A close during the mint ends the method quietly; nothing has been signed out
                // yet.
                if (_isClosing)
                {
                    return;
                }

                // A failed mint stops Start fresh before sign-out, so the old account and its
                // folders stay untouched. TooManyAttempts gets its own message, and any other
                // outcome is reported as the relay being unreachable.
                if (!verifiedMint.HasValue)
                {
                    var key = mintOutcome == EmailAuthOutcome.TooManyAttempts ? "Main_TooManyAttempts" : "Main_StartFreshRelayUnreachable";
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Start fresh stopped before any change: the new account could not be minted and confirmed with the relay ({mintOutcome}).", "auth", new[] { "start-fresh-relay-unreachable" });
                    var line = Loc.T(key);
                    AppendUserLog(line);
                    OpenSignInDialog(initialSendEmail: false);
                    SignInDialogView.SetLocalizedStatus(key, true);
                    ShowToast(Loc.T("Main_SignIn"), line);
                    return;
                }

                // The same staleness check runs again after the mint await; the minted account is
                // not used if the account or context moved.
                if (_signOutInProgress || Volatile.Read(ref _accountTeardownInProgress) || !IsCurrentTransferContext(resolvedContinueContext))
                {
                    DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: abandoned after the start-fresh mint, the account or window changed");
                    return;
                }

                DiagLog.Notice("ONBOARD", $"start fresh: the ended anonymous account's {parkedFolders.Count} folder(s) move to a new account, {receivedFolderCount} received folder(s) stay out", new[] { "start-fresh-folders-moved" });
                // Sign-out empties the old account; the parked folders and the verified mint are
                // stored only after it leaves no session and no folders behind.
                await PerformSignOutAsync().ConfigureAwait(true);
                if (_isClosing)
                {
                    return;
                }
                // Any session or folder that sign-out left behind stops Start fresh here, before
                // the parked folders or the mint are stored.
                if (_auth.HasLiveAccountSession() || _folders.Count > 0)
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Start fresh stopped: sign-out left a session or folders behind.", "auth", new[] { "start-fresh-teardown-incomplete" });
                    var incompleteKey = "Main_StartFreshStopped";
                    var incomplete = Loc.T(incompleteKey);
                    AppendUserLog(incomplete);
                    OpenSignInDialog(initialSendEmail: false);
                    SignInDialogView.SetLocalizedStatus(incompleteKey, true);
                    ShowFailureToast(Loc.T("Main_SignIn"), incomplete);
                    return;
                }
                _startFreshFolders = parkedFolders;
                _startFreshContactFoldersLeftOut = receivedFolderCount;
                startFreshMint = verifiedMint;
            }
            else if (folderBearer is null
                     || string.IsNullOrWhiteSpace(folderBearer.AccessToken)
                     || !_auth.SessionAllowsRelay(folderBearer, continueApi))
            {
                // The bearer is unusable but Start fresh is not allowed. When the account is not
                // email-bound and a reusable folder session exists, the message says the server is
                // unreachable; otherwise it says the folders block an anonymous account.
                var folderReceiptFresh = !IsEmailBound && !NoReusableFolderSession();
                var refusalKey = folderReceiptFresh
                    ? "Main_StartFreshServerUnreachable"
                    : "Main_AnonymousAccountBlockedByFolders";
                var refusal = Loc.T(refusalKey);
                DiagLog.Notice("AUTH", "anonymous account creation refused: configured folders require account recovery", new[] { "anonymous-account-recovery-required", "configured-folders" });
                AppendUserLog(refusal);
                if (!folderReceiptFresh)
                {
                    // The refusal flag and the session-expired banner are set only in the
                    // folder-blocked case, not in the unreachable one.
                    _continueWithoutEmailRefusedByFolders = true;
                    SetSessionExpiredBannerVisible(true);
                }
                OpenSignInDialog(initialSendEmail: false);
                SignInDialogView.SetLocalizedStatus(refusalKey, true);
                ShowToast(Loc.T("Main_SignIn"), refusal);
                return;
            }
            else
            {
                // Before the restored folder session is used, prove it still names a live
                // account on this relay.
                var restoredProbe = await ConfirmRestoredSessionWithRelayAsync(folderBearer, continueApi).ConfigureAwait(true);
                if (_isClosing)
                {
                    return;
                }

                // When the relay refuses the probe, the restored session is retired. If retiring
                // fails, the method stops silently; otherwise the user is told the folder session
                // was not restored and sign-in opens.
                if (restoredProbe == RelaySessionProbe.Refused)
                {
                    if (!RetireUnconfirmedRestoredSession())
                    {
                        return;
                    }
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Continue without email: the relay refused the folder session the account was restored from; Start fresh is offered.", "auth", new[] { "folder-session-refused-by-relay" });
                    var notYetKey = "Main_FolderSessionNotRestored";
                    var notYet = Loc.T(notYetKey);
                    AppendUserLog(notYet);
                    _continueWithoutEmailRefusedByFolders = true;
                    SetSessionExpiredBannerVisible(true);
                    OpenSignInDialog(initialSendEmail: false);
                    SignInDialogView.SetLocalizedStatus(notYetKey, true);
                    ShowToast(Loc.T("Main_SignIn"), notYet);
                    return;
                }

                // Unreachable and Unknown both stop with the unreachable message, but only
                // Unreachable retires the restored session; Unknown leaves it in place. Any other
                // probe result falls through, and the restored session is used.
                if (restoredProbe is RelaySessionProbe.Unreachable or RelaySessionProbe.Unknown)
                {
                    if (restoredProbe == RelaySessionProbe.Unreachable && !RetireUnconfirmedRestoredSession())
                    {
                        return;
                    }
                    DiagLog.Notice("AUTH", "continue without email: the relay did not answer the restored session check; nothing changed", new[] { "restore-session-check-unreachable" });
                    var unverifiedKey = "Main_StartFreshServerUnreachable";
                    var unverified = Loc.T(unverifiedKey);
                    AppendUserLog(unverified);
                    OpenSignInDialog(initialSendEmail: false);
                    SignInDialogView.SetLocalizedStatus(unverifiedKey, true);
                    ShowToast(Loc.T("Main_SignIn"), unverified);
                    return;
                }
            }
        }

        // Every path that has not returned reaches this point. The skip is saved and counted
        // before any account is set up, so it stays recorded even if the bootstrap below fails.
        SaveSettingsWithEmailSkipped(true);
        Funnel.Event("email_skipped");
        UpdateEmailReminderBanner();
        var mintDelivered = false;
        // A restored or kept live session needs no bootstrap; only a missing session is minted or
        // adopted here.
        if (!_auth.HasLiveAccountSession())
        {
            var normalizedServerUrlForBootstrap = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            // The outcome and new-identity flag are reset to Error and false before the bootstrap,
            // so the branches below read these defaults unless the call updates them.
            _lastAnonymousMintOutcome = EmailAuthOutcome.Error;
            _lastAnonymousMintNewIdentity = false;
            // The hold lasts while the account is created; it is released after the bootstrap and
            // again in finally if anything throws.
            _holdClipboardNoticeForNewAccount = true;
            // After Start fresh the mint has already succeeded, so the outcome is Ok, Item2 gives
            // the new-identity flag and the pending mint field is cleared.
            if (startFreshMint is { } startFreshPending)
            {
                _startFreshPendingMint = null;
                _lastAnonymousMintOutcome = EmailAuthOutcome.Ok;
                _lastAnonymousMintNewIdentity = startFreshPending.Item2;
            }
            // The fresh start-fresh mint outcome, or null on the plain first-run path.
            _startFreshAdoptMint = startFreshMint?.Item1;
            AgentAuthSessionFile? bootstrap = await EnsureBootstrapSessionAsync(
                normalizedServerUrlForBootstrap,
                forceRefresh: true).ConfigureAwait(true);
            _holdClipboardNoticeForNewAccount = false;

            if (bootstrap is not null)
            {
                // The new-account notice is raised only for a newly created identity; otherwise
                // only the overlay visibility is refreshed.
                ShowSignedInAfterSkip();
                if (_lastAnonymousMintNewIdentity)
                {
                    RaiseNewAccountNotice();
                }
                else
                {
                    UpdateTransientOverlayVisibility();
                }
                DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: session ready, initializing folders");

                // The generation is captured before the folder awaits so a failure can be told
                // apart from an account change made meanwhile.
                var resumeGeneration = _accountGeneration.Capture();
                if (!await ReAddStartFreshFoldersAsync().ConfigureAwait(true))
                {
                    return;
                }
                if (!await InitializeFoldersForSignedInSessionAsync(
                        bootstrap,
                        confirmsAccountReadBoundary: false).ConfigureAwait(true))
                {
                    // A failed initialization blocks the device identity only while the window is
                    // open and the account is unchanged; otherwise the failure belongs to a
                    // replaced account and is ignored.
                    if (_isClosing || !_accountGeneration.IsCurrent(resumeGeneration))
                    {
                        return;
                    }
                    _deviceIdentityBlocked = true;
                    SetDeviceIdentityBlockedReason(
                        "verified account session unavailable while restoring folders",
                        reportToThread: false);
                    ReportDeviceIdentityBlocked();
                    return;
                }
                DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: folders initialized, scheduling identity refresh");
                RefreshSettingsIdentityForNewAccount();
                StartDeviceListAutoRefresh();

                // Clipboard sync is enabled only when the box is checked and no self-disable is
                // pending.
                if (((ToggleButton)ClipboardSyncCheckBox).IsChecked == true && !_clipboardSelfDisablePending)
                {
                    _clipboardSync.Enable();
                }
                NoticeClipboardOffForNewAccount();

                // Agents start through the Start button's handler, and only when
                // ShouldAutoStartAgentsAfterSignIn approves the runner state and folders.
                if (ShouldAutoStartAgentsAfterSignIn(_folderRunner.IsRunning, _folderRunner.HasPendingStart, _folders))
                {
                    StartClicked(null, new RoutedEventArgs());
                }
                DiagLog.Ok("ONBOARD", "ContinueWithoutEmailAsync: identity refresh scheduled");
            }
            else if (_lastAnonymousMintOutcome == EmailAuthOutcome.ExistingDevice)
            {
                // An ExistingDevice outcome opens sign-in showing the existing-device recovery
                // status.
                OpenSignInDialog(initialSendEmail: false);
                SignInDialogView.SetLocalizedStatus("SignIn_Status_ExistingDeviceRecovery", true);
            }
            else if (_lastAnonymousMintOutcome == EmailAuthOutcome.TooManyAttempts)
            {
                // mintDelivered records that the user already got a specific message, which keeps
                // the no-session telemetry below from firing in this case.
                mintDelivered = true;
                var tooMany = Loc.T("Main_TooManyAttempts");
                AppendUserLog(tooMany);
                ShowToast(Loc.T("Main_SignIn"), tooMany);
            }
            else
            {
                AppendUserLog("Skipped email, but couldn't reach the server to set up this device — retry from Start once you're online.");
            }
        }

        // The banner is refreshed again because the session state may have changed since the first
        // refresh.
        UpdateEmailReminderBanner();
        // This notice fires whenever the method ends without a live session, except after
        // TooManyAttempts; that includes the ExistingDevice and offline outcomes.
        if (!mintDelivered && !_auth.HasLiveAccountSession())
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Skip-for-now (ContinueWithoutEmailAsync) completed with no live account session — the device has no identity and is effectively unusable until the user finds Start over.", "auth", new[] { "skip-for-now-no-live-session-after-completion" });
        }
        }
        catch (Exception ex)
        {
            // An exception ends the skip where it happened; whatever changed before it stays
            // changed, and the user is asked to retry from Start.
            DiagLog.Fail("ONBOARD", "ContinueWithoutEmailAsync", ex.Message, ex);
            VellaTor.Core.Diagnostics.Telemetry.CaptureError("ContinueWithoutEmailAsync threw — \"Skip for now\" aborted, leaving the device in whatever session state existed before this call", ex);
            AppendUserLog("Skipped email, but setting up this device failed unexpectedly — retry from Start.");
        }
        finally
        {
            // The hold is also released here, so a throw during the bootstrap does not leave
            // new-account clipboard notices held.
            _holdClipboardNoticeForNewAccount = false;
            DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: exit");
        }
    }
}
