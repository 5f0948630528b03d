/*
 * Handles incoming auth and invite links, window closing, agent stop, settings load and the
 * clipboard-sync toggle for the main window. Auth links are honoured only when this device
 * requested them; otherwise a warning is shown and nothing signs in. Closing passes through
 * several gates that can cancel it (clipboard persistence, pending Mac custody work, an unsettled
 * immediate setting) before a one-way teardown runs. Folder end-to-end work shares one swappable
 * cancellation source that is advanced, captured and cancelled across these methods. LoadSettings
 * sets _loadingSettings so the clipboard checkbox handler ignores the changes it makes while
 * restoring state.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.VisualTree;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.IO.Pipes;
using VellaTor.Core;
using Avalonia.Controls.Primitives;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Finishes a sign-in from an auth deep link; the unsolicited branch always returns without
    /// calling CompleteWithLinkAsync, so a link this device did not request never signs it in.
    /// </summary>
    private async Task CompleteAuthLinkSignInAsync(string authId, string secret, string clientIntent, string rawUrl)
    {
        if (!SolicitedAuthLinkTracker.Default.IsSolicited(authId, clientIntent))
        {
            DiagLog.Fail("AUTH", "auth-link", "ignored unsolicited authId=" + authId, null);
            Telemetry.CaptureNotice(
                "Auth link ignored: not solicited on this device (possible session-fixation via deep link or single-instance pipe).",
                "auth-link-unsolicited",
                new[] { "auth-link-unsolicited" });

            // While onboarding is up and nobody is signed in, a stashed invite takes priority: the
            // sign-in view is left untouched and only a toast appears. Without an invite, the view
            // may prefill Join from the raw URL instead.
            if (OnboardingOverlay.IsVisible && !IsSignedIn)
            {
                bool hasPendingInvite = !string.IsNullOrWhiteSpace(_pendingInviteUrl);
                bool prefilledJoin = false;
                if (!hasPendingInvite)
                {
                    SyncSignInViewProps(OnboardingSignInView);
                    prefilledJoin = OnboardingSignInView.ShowUnsolicitedLink(rawUrl);
                }
                if (prefilledJoin)
                {
                    OnboardingSignInTitleText.Text = Loc.T("Main_JoinThisDevice");
                    OnboardingSignInHintText.Text = Loc.T("SignIn_LinkFirstHint");
                }
                if (hasPendingInvite)
                    ShowToast(Loc.T("Main_ToastTitle_SignIn"), Loc.T("SignIn_Status_LinkFromOutside"));
                AppendUserLog(Loc.T("SignIn_Status_LinkFromOutside"));
                DiagLog.Step("AUTH", prefilledJoin
                    ? "unsolicited auth link while signed out: prefilled Join with a device link, not signed in"
                    : "unsolicited auth link while signed out: warning shown, form left as is");
                return;
            }

            // In every other unsolicited case the sign-in dialog opens with the status flagged as
            // an error.
            string notRequested = Loc.T("SignIn_Status_LinkNotRequestedHere");
            AppendUserLog(notRequested);
            OpenSignInDialog(false);
            SignInDialogView.SetStatus(notRequested, true);
            return;
        }

        AppendUserLog("Auth link received — signing this device in…");
        DiagLog.Step("AUTH", "auth-link deep link authId=" + authId);

        // A solicited link during onboarding is completed by the onboarding view, and the dialog
        // is not touched.
        if (OnboardingOverlay.IsVisible)
        {
            SyncSignInViewProps(OnboardingSignInView);
            await OnboardingSignInView.CompleteWithLinkAsync(authId, secret, "link");
            return;
        }

        SyncSignInViewProps(SignInDialogView);
        SignInDialogView.Reset(false);
        // The dialog is put into add-email mode only when the title key it would show is
        // "Main_AddEmail" for the current session and email binding.
        SignInDialogView.AddsEmailToSignedInAccount =
            EmailAuthDialogTitleKey(HasRecoverableAccountSession(), IsEmailBound) == "Main_AddEmail";
        // Three outcomes: null returns silently, false reopens the dialog with the skip option
        // recomputed, and true reports the device as connected.
        bool? linked = await SignInDialogView.CompleteWithLinkAsync(authId, secret, "link");
        if (linked is null)
            return;
        if (linked == false)
        {
            ShowSignInDialogSkip(ShouldOfferContinueWithoutEmail(HasRecoverableAccountSession(), IsEmailBound));
            SignInDialogOverlay.IsVisible = true;
            return;
        }
        ShowToast(Loc.T("Main_ToastTitle_SignIn"), Loc.T("Main_DeviceConnected"));
    }

    /// <summary>
    /// Links that do not parse as invites are ignored. During onboarding with no token the URL is
    /// stashed with auto-submit and owner cleared; otherwise onboarding is hidden and the join
    /// overlay opens.
    /// </summary>
    private void ShowInviteFromUrl(string url)
    {
        if (!InviteService.TryParseInviteLink(url, out var invite) || invite is null)
            return;

        if (OnboardingOverlay.IsVisible && string.IsNullOrWhiteSpace(_settingsView.CurrentToken))
        {
            _pendingInviteUrl = url;
            _pendingInviteAutoSubmit = false;
            _pendingInviteOwnerUserId = null;
            AppendUserLog("Invite link received — will open after you sign in.");
            DiagLog.Step("INVITE", "stashed pending invite (onboarding in progress)");
            return;
        }

        OnboardingOverlay.IsVisible = false;
        AppendUserLog("Opened invite link from deep link.");
        OpenJoinFolderOverlay(url, false);
    }

    /// <summary>
    /// Starts each timer only if it is not already running, then flushes queued log lines so they
    /// appear without waiting for the next tick; deactivating stops both.
    /// </summary>
    private void SetUiTimersActive(bool active)
    {
        if (active)
        {
            if (!_logFlushTimer.IsEnabled)
                _logFlushTimer.Start();
            if (!_transferUiTimer.IsEnabled)
                _transferUiTimer.Start();
            FlushPendingLogs();
            return;
        }
        _logFlushTimer.Stop();
        _transferUiTimer.Stop();
    }

    /// <summary>
    /// Reads the current lifecycle source with Volatile.Read so a swap made by
    /// AdvanceFolderE2eLifecycle on another thread is seen; the returned token is cancelled by the
    /// next advance or cancel.
    /// </summary>
    private CancellationToken CaptureFolderE2eLifecycleToken()
        => Volatile.Read(ref _folderE2eLifecycleCts).Token;

    /// <summary>
    /// Fences batch sending and forgets the foreground batch id, then atomically installs a fresh
    /// source and cancels the old one. Tokens captured earlier are cancelled, and later captures
    /// get the new, live source.
    /// </summary>
    private void AdvanceFolderE2eLifecycle()
    {
        _desktopBatchSend?.Fence();
        _foregroundBatchOperationId = null;
        var next = new CancellationTokenSource();
        Interlocked.Exchange(ref _folderE2eLifecycleCts, next).Cancel();
    }

    /// <summary>
    /// Cancels the current source without replacing it, so any token captured afterwards is already
    /// cancelled.
    /// </summary>
    private void CancelFolderE2eLifecycle()
        => Volatile.Read(ref _folderE2eLifecycleCts).Cancel();

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // While clipboard persistence for a close is running, further close attempts are refused
        // outright.
        if (_clipboardClosePersistence.InProgress)
        {
            e.Cancel = true;
            return;
        }

        bool macCustodyPending = _macCustodyPendingGeneration is not null
            || _macCustodyPendingRestart is not null
            || _macCustodyRestartInFlight
            || _macCustodyRestartUnresolved;
        // Outstanding Mac custody work blocks closing unless exit was approved. Cancel is set
        // again after base.OnClosing so the close stays cancelled whatever that call did to the
        // flag.
        if (macCustodyPending && !_macCustodyExitApproved)
        {
            e.Cancel = true;
            base.OnClosing(e);
            e.Cancel = true;
            return;
        }

        // A close that arrives after teardown has started only cancels join polling and lets the
        // window close.
        if (_isClosing)
        {
            _pendingJoinPollingOwner.Cancel();
            base.OnClosing(e);
            return;
        }

        Task pendingImmediate = _settingsView.PendingImmediateSettingChange;
        // An immediate setting change still running defers the close. The flag makes sure a single
        // waiter is started however many times the user tries to close.
        if (!pendingImmediate.IsCompleted)
        {
            e.Cancel = true;
            base.OnClosing(e);
            e.Cancel = true;
            if (!_closeDeferredForImmediateSettings)
            {
                _closeDeferredForImmediateSettings = true;
                _ = CloseAfterImmediateSettingsSettleAsync(pendingImmediate);
            }
            return;
        }

        // The close is admitted only if clipboard persistence accepts it; a refusal keeps the
        // window open and asks the user to try again.
        if (!_clipboardClosePersistence.TryAdmitClose(() => _persistClipboardForClose(this)))
        {
            e.Cancel = true;
            ShowToast(Loc.T("Settings_Quit"), Loc.T("Main_ClipboardQuitRetry"));
            return;
        }

        // From here teardown is one-way; _isClosing is set first so re-entrant closes take the
        // short path above.
        _isClosing = true;
        FolderKeyStore.UiDeferredClearCompleted -= OnUiDeferredKeyClearCompleted;
        CancelFirstRunMintRetry("window closing");
        // A held first-run mint is saved only when no one is signed in and no verification is in
        // flight.
        if (_heldFirstRunMint is { } heldMint && !IsSignedIn && !VerifyInFlight())
            PersistVerifiedProfileSession(_auth, heldMint.Item1, heldMint.Item2);

        _accountSessionUiProbe.Close();
        CloseAgentUiAdmission();
        CancelContactOfferActionsForContextChange();
        _contactOfferActionGate.Dispose();
        _backupNudgeDataProbe.Close();
        _auth.SessionFanOutPending -= SchedulePendingFolderSessions;
        DisposeBatchSend();
        DisposeContactBatchReceive();
        _pendingFolderSessionRecovery?.Dispose();
        _batchTransferPolling?.Dispose();
        _folderKeyMaintenanceCts.Cancel();
        CancelFolderE2eLifecycle();
        _deviceE2ePublication.Close();
        _pendingJoinPollingOwner.Cancel();
        // Atomically bumps the received-folder lifecycle generation, so a value captured before
        // closing no longer matches the current one.
        Interlocked.Increment(ref _receivedFolderLifecycleGeneration);
        _receivedFolderSaveCoordinator?.AdvanceLifecycle();
        // Blocks the UI thread until pending settings writes finish, after the save coordinator
        // has been advanced.
        DrainSettingsWritesForLifecycle();
        _fileSendCoordinator.Close();
        ResetManualUploadProgress();
        ResetShareUploadUi();
        _shareLinkCoordinator.Close();
        CancelTargetedClipboardOperation();
        _targetedClipboardSendCts?.Dispose();
        _logFlushTimer.Stop();
        _transferUiTimer.Stop();
        _deviceRefreshTimer.Stop();
        _relayHealthTimer.Stop();
        _uploadBudgetRetryTimer.Stop();
        // Static event subscriptions are removed; a static event would otherwise keep a reference
        // to this window.
        NetworkChange.NetworkAddressChanged -= _networkAddressChangedHandler;
        _syncCheck?.StopParticipation();
        _syncCheck?.StopAutomaticRounds();
        App.InviteUrlReceived -= _inviteUrlHandler;
        _clipboardSync.Dispose();
        _contactClipboardLifecycleCts.Cancel();
        _deviceIdentityLease?.Dispose();
        _updateChecker?.Dispose();
        StopAgent();
        _folderRunner.Close();
        _remoteAccess?.StopAllTunnels();
        _remoteAccess?.Stop();
        DisposeManagedRemoteDesktop();
        base.OnClosing(e);
    }

    /// <summary>
    /// Waits for the pending setting, logs a failure instead of throwing, and always clears the
    /// deferral flag. It then calls Close again unless teardown already began; that call re-enters
    /// OnClosing and finds the task completed, whether it succeeded or faulted.
    /// </summary>
    private async Task CloseAfterImmediateSettingsSettleAsync(Task pendingImmediateSettingChange)
    {
        try
        {
            await pendingImmediateSettingChange;
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SETTINGS", "close-after-immediate-setting", "setting change did not settle cleanly", ex);
        }
        finally
        {
            _closeDeferredForImmediateSettings = false;
            if (!_isClosing)
                Close();
        }
    }

    private void DrainSettingsWritesForLifecycle()
    {
        // Runs only when the settings service exposes a write barrier, and waits on it
        // synchronously.
        if (_settingsService is ISettingsWriteBarrier barrier)
            barrier.DrainWritesAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The epoch bump and the user-stop flags are applied even when nothing is running, which
    /// invalidates any start request still in progress. The process stop and folder state changes
    /// happen only when the runner is running or has a start pending.
    /// </summary>
    private void StopAgent()
    {
        Interlocked.Increment(ref _agentStartRequestEpoch);
        _startClickInFlight = false;
        _syncStoppedByUser = true;
        ClearSyncCheckProofs();
        if (!_folderRunner.IsRunning && !_folderRunner.HasPendingStart)
            return;

        _syncStopping = true;
        _agentUiRuns.StopAll(DateTimeOffset.UtcNow);
        foreach (var folder in _folderViewModels)
        {
            // Folders not synced here or paused keep their state; every other folder shows
            // AgentNotRunning.
            if (folder.SyncState is FolderSyncState.NotSyncedHere or FolderSyncState.Paused)
                continue;
            ApplyFolderState(folder, FolderSyncState.AgentNotRunning);
        }
        _folderRunner.StopProcesses(true);
        AppendUserLog("Stopping agent...");
        UpdateSyncStatus("pending", "stopping", null);
        _telemetry.Reset();
        ApplyResetTransferUi();
    }

    /// <summary>
    /// Returns the pending-off owner only when there is no signed-in user id. Example: pending " u1
    /// " with UserId "" gives "u1"; with UserId "u2" it gives null.
    /// </summary>
    internal static string? PendingClipboardOffOwnerFromSettings(LauncherSettings? settings)
    {
        if (settings is not null
            && !string.IsNullOrWhiteSpace(settings.ClipboardPendingOffUserId)
            && string.IsNullOrWhiteSpace(settings.UserId))
            return settings.ClipboardPendingOffUserId.Trim();
        return null;
    }

    /// <summary>
    /// Example: saved off at 1000 and server on at 2000 gives true. A saved stamp of 0 or less, a
    /// server that is off, or a server stamp of 1000 or earlier gives false.
    /// </summary>
    internal static bool SavedOffSupersededByNewerOn(long savedOffStampMs, bool serverOn, long serverStampMs)
        => savedOffStampMs > 0 && serverOn && serverStampMs > savedOffStampMs;

    private void LoadSettings()
    {
        try
        {
            // Suppresses change handlers while controls are filled in; the finally block clears it
            // even on failure.
            _loadingSettings = true;
            // Loads synchronously only when nothing is cached. A missing file leaves Raw null and
            // applies first-run defaults, and any exception below also falls back to defaults.
            if (_settingsService.Raw is null)
                _settingsService.LoadAsync().GetAwaiter().GetResult();

            LauncherSettings? settings = _settingsService.Raw;
            if (settings is null)
            {
                DiagLog.Step("SETTINGS", "no settings file -> applying defaults (first run)");
                ApplyDefaults();
                return;
            }

            DiagLog.Ok("SETTINGS", "loaded launcher-settings.json");
            MigrateFolders(settings);
            ReportPreExistingRootOverlaps();
            ServerUrlTextBox.Text = UseDefaultServerUrl(settings?.ServerUrl);
            _settingsView.SetToken(UseDefaultToken(settings?.Token));
            // A missing, zero or negative poll interval shows "3".
            PollSecondsTextBox.Text = settings?.PollSeconds > 0 ? settings.PollSeconds.ToString() : "3";
            ExcludePatternsTextBox.Text = string.IsNullOrWhiteSpace(settings?.ExcludePatterns)
                ? DefaultExcludePatterns
                : settings.ExcludePatterns;

            _clipboardSelfDisablePending = settings?.ClipboardSelfDisablePending ?? false;
            _clipboardPendingOffUserId = PendingClipboardOffOwnerFromSettings(settings);
            // The stamp is kept only if a pending-off flag or owner exists, and is clamped to zero
            // or more (-5 becomes 0).
            _clipboardPendingOffStampMs = _clipboardSelfDisablePending || _clipboardPendingOffUserId != null
                ? Math.Max(0L, settings?.ClipboardPendingOffStampMs ?? 0L)
                : 0L;
            // The checkbox is ticked only if sync was enabled and no self-disable is pending.
            ClipboardSyncCheckBox.IsChecked = settings?.EnableClipboardSync == true && !_clipboardSelfDisablePending;
            bool clipboardOn = ClipboardSyncCheckBox.IsChecked == true;
            if (clipboardOn)
                _clipboardSync.Enable();
            else
                _clipboardSync.Disable();
            _dashboard.SetClipboardMasterVisual(ClipboardSyncCheckBox.IsChecked == true);
            SeedClipboardDevicesFromCache(settings);

            string savedDeviceId = settings.DeviceId;
            _deviceId = ResolveStartupDeviceId(_auth.ReadAccountSession(), savedDeviceId, DateTimeOffset.UtcNow);
            // With no resolvable id a new 32-hex-digit GUID is used. An id that differs from the
            // saved one is written back through the save coordinator, waited on synchronously, and
            // checked by comparing the cached settings with the saved copy.
            if (string.IsNullOrWhiteSpace(_deviceId))
            {
                _deviceId = Guid.NewGuid().ToString("N");
            }
            else if (!string.Equals(_deviceId, savedDeviceId, StringComparison.Ordinal))
            {
                DiagLog.Warn("AUTH", $"reconciled launcher device identity from account session ({savedDeviceId} -> {_deviceId})");
                var reconciledSettings = settings with { DeviceId = _deviceId };
                _receivedFolderSaveCoordinator.EnqueueVerifiedSave(async () =>
                {
                    await _settingsService.SaveRawAsync(reconciledSettings);
                    return Equals(_settingsService.Raw, reconciledSettings);
                }).GetAwaiter().GetResult();
                settings = reconciledSettings;
            }

            _deviceName = settings?.DeviceName ?? string.Empty;
            _verifiedUserId = settings?.UserId;
            AdoptAccountLocalStoreOwnerAtStartup(_verifiedUserId, _auth.ReadAccountSession()?.OwnerUserId);
            if (MacKeyAccessRecoveryProcess.IsSupported)
            {
                string retryDevice = _deviceId;
                string retryReturned = ReturnedAccountForMacRetry();
                // Locals are captured so the background retry does not read fields that may change
                // later.
                _ = Task.Run(() => RetryOwedMacPartitionRetirements(retryDevice, retryReturned));
            }

            _accountEmail = string.IsNullOrWhiteSpace(settings?.AccountEmail) ? null : settings.AccountEmail.Trim();
            _signedOutDeliberately = settings?.SignedOutDeliberately ?? false;
            ThisDeviceNameTextBlock.Text = DisplayDeviceName;
            _browseRoots = settings?.BrowseRoots ?? string.Empty;

            var savedBindings = settings?.ServerBindings;
            _serverBindings = savedBindings != null && savedBindings.Count > 0
                ? new List<ServerFolderBinding>(savedBindings)
                : new List<ServerFolderBinding>();
            _signedOutFolderBindings = AccountFolderBindingStore.Normalize(settings?.SignedOutFolderBindings);
            // Stopped bindings are kept only if they have a folder with both a folder id and a
            // local path.
            _stoppedFolderBindings = settings?.StoppedFolderBindings?
                .Where(binding => binding != null
                    && binding.Folder != null
                    && !string.IsNullOrWhiteSpace(binding.Folder.FolderId)
                    && !string.IsNullOrWhiteSpace(binding.Folder.LocalPath))
                .ToList()
                ?? new List<StoppedFolderBinding>();
            PreviousAccountFolderIds();

            // Subscriptions disabled by a previous load are re-enabled before the map is cleared,
            // so only the states loaded now keep one disabled.
            foreach (string folderId in _folderRestingStates.Keys)
                _folderRunner.SetSubscriptionDisabled(folderId, false);
            _folderRestingStates.Clear();
            var restingStates = settings?.FolderRestingStates;
            if (restingStates != null && restingStates.Count > 0)
            {
                foreach (var entry in restingStates)
                {
                    // Entries with a blank id or an unrecognised state token are dropped. Only
                    // "not-synced-here" disables the folder's subscription.
                    if (string.IsNullOrWhiteSpace(entry.FolderId))
                        continue;
                    if (!RestingStateFromToken(entry.State).HasValue)
                        continue;
                    _folderRestingStates[entry.FolderId] = entry.State;
                    _folderRunner.SetSubscriptionDisabled(entry.FolderId,
                        string.Equals(entry.State, "not-synced-here", StringComparison.Ordinal));
                }
            }

            _remoteAccessEnabled = settings?.RemoteAccessEnabled ?? false;
            _remoteDesktopPreferences.Clear();
            var remotePreferences = settings?.RemoteDesktopPreferences;
            if (remotePreferences != null && remotePreferences.Count > 0)
            {
                foreach (var preference in remotePreferences)
                {
                    string peerDeviceId = (preference.DeviceId ?? string.Empty).Trim();
                    if (peerDeviceId.Length == 0)
                        continue;
                    // A preference survives only with a port from 1 to 65535 and enum names that
                    // parse case-insensitively (port 0 is dropped). It is stored under the trimmed
                    // device id.
                    if (preference.RemotePort >= 1 && preference.RemotePort <= 65535
                        && Enum.TryParse<RemoteDesktopServiceProfile>(preference.ServiceProfile, true, out _)
                        && Enum.TryParse<RemoteDesktopViewerKind>(preference.ViewerKind, true, out _))
                        _remoteDesktopPreferences[peerDeviceId] = preference with { DeviceId = peerDeviceId };
                }
            }

            // Error reporting and start-at-login default to on when unset.
            _errorReportingEnabled = settings?.ErrorReportingEnabled ?? true;
            _startAtLoginEnabled = settings?.StartAtLoginEnabled ?? true;
            // Applies the start-at-login registration now and passes its result to the supervisor
            // give-up banner.
            ShowSupervisorGiveUpBannerIfNeeded(StartupRegistration.Apply(_startAtLoginEnabled));
            Telemetry.SetEnabled(_errorReportingEnabled);
            ProductAnalytics.SetEnabled(_errorReportingEnabled);
            ProductAnalytics.Configure(_deviceId, _verifiedUserId, _planState?.Plan);
            _receivedFolder = ResolveReceivedFolder(settings?.ReceivedFolder);
            _settingsView.LoadValues(
                ServerUrlTextBox.Text ?? "",
                _settingsView.CurrentToken,
                PollSecondsTextBox.Text ?? "",
                ExcludePatternsTextBox.Text ?? "",
                DisplayDeviceName,
                _browseRoots,
                _receivedFolder,
                _remoteAccessEnabled,
                _errorReportingEnabled,
                ResolveOwnProfileName(),
                _startAtLoginEnabled);
            RefreshDevicesView();
            RefreshAccountStatus();
            // The saved folders' rows (home and folders screens) are built from what was loaded.
            RefreshFolderViewModels();
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SETTINGS", "load", "read/parse failed -> applying defaults", ex);
            ApplyDefaults();
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    private void ClipboardSyncCheckBoxChanged(object sender, RoutedEventArgs e)
    {
        // Changes made by LoadSettings are ignored here.
        if (_loadingSettings)
            return;

        bool enabled = ClipboardSyncCheckBox.IsChecked == true;
        // Only user-driven changes reset the pending-off bookkeeping. Unticking marks a
        // self-disable pending, and ticking also clears the pending-off owner.
        if (!_clipboardReconciling)
        {
            _clipboardSelfDisablePending = !enabled;
            _clipboardSelfDisableFailureNoticed = false;
            _clipboardPendingOffStampMs = 0;
            if (enabled)
                _clipboardPendingOffUserId = null;
        }

        if (enabled)
            _clipboardSync.Enable();
        else
            _clipboardSync.Disable();

        SaveSettings();
        // The new flag is pushed to the server only for user changes, so a change made while
        // reconciling is not sent back.
        if (!_clipboardReconciling)
            _ = PushSelfClipboardFlagAsync(enabled);
    }
}
}
