/*
 * Routes the main window's button clicks, agent and clipboard callbacks, and periodic timer ticks
 * into the window's coordinators and refresh routines. Callbacks that may arrive off the UI thread
 * hand their work to Dispatcher.UIThread.Post or RunOnAgentUiThread before touching controls or
 * counters. Many handlers share the same guards: _isClosing, the sign-out flags and
 * _accountGeneration, so work queued for an earlier account or a closing window is dropped. Cancel
 * and Retry both branch on _manualSendOperation. The upload budget retry timer keeps probing until
 * sync resumes, the user has stopped sync, or no automatic probe interval remains.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The order of checks decides what gets cancelled: a live single-collection token wins
    /// outright, then a foreground batch id, then the manual operation kind. If none of them is
    /// set, the click does nothing.
    /// </summary>
    private void CancelClicked(object? s, EventArgs e)
    {
        // One button cancels whichever manual send is in progress.
        if (_singleCollectionCancellation is { } collectionCts)
        {
            collectionCts.Cancel();
            // Returning here keeps a single click from also cancelling a batch or coordinator
            // operation.
            return;
        }
        if (_foregroundBatchOperationId != null)
        {
            // A set batch id takes this branch even when _desktopBatchSend is null, in which case
            // nothing is cancelled and the kind-based branches are still skipped.
            _desktopBatchSend?.Cancel(_foregroundBatchOperationId);
        }
        else if (_manualSendOperation == ManualSendOperation.ShareLink)
        {
            _shareLinkCoordinator.CancelUpload();
        }
        else if (_manualSendOperation == ManualSendOperation.Clipboard)
        {
            CancelTargetedClipboardOperation();
        }
        else if (_manualSendOperation == ManualSendOperation.File)
        {
            _fileSendCoordinator.Cancel();
        }
    }

    /// <summary>
    /// Each branch replays the kind of send recorded in _manualSendOperation. A targeted clipboard
    /// retry needs both the pending payload and its event id; otherwise a pending contact clipboard
    /// send is tried. With neither pending, a Clipboard retry does nothing.
    /// </summary>
    private async void RetryClicked(object? s, EventArgs e)
    {
        if (_manualSendOperation == ManualSendOperation.ShareLink)
        {
            // Passes the stored retry request, where UploadShareLinksClicked passes null to start
            // a fresh upload.
            await StartInlineShareLinkUploadAsync(_inlineShareRetryRequest);
        }
        else if (_manualSendOperation == ManualSendOperation.Clipboard &&
                 _pendingTargetedClipboardSend is { } clipboard &&
                 _targetedClipboardClientEventId is { } clipboardEventId)
        {
            // The retry reuses the same client event id.
            long retryGeneration = BeginTargetedClipboardOperation();
            // Each retry takes a fresh generation from BeginTargetedClipboardOperation and hands
            // it to the send, the same way the contact branch does.
            await SendTargetedClipboardAsync(clipboard, clipboardEventId, retryGeneration);
        }
        else if (_manualSendOperation == ManualSendOperation.Clipboard &&
                 _pendingContactClipboardSend is { } contactClipboard)
        {
            long retryGeneration = BeginTargetedClipboardOperation();
            await SendContactClipboardAsync(contactClipboard, retryGeneration);
        }
        else if (_manualSendOperation == ManualSendOperation.File)
        {
            // A single-collection retry takes precedence; otherwise the classic send is replayed.
            if (await RetrySingleCollectionAsync()) return;
            // Reached only when RetrySingleCollectionAsync returned false.
            await RetryManualSendAsync();
        }
    }

    private async void UploadShareLinksClicked(object? s, EventArgs e)
    {
        await StartInlineShareLinkUploadAsync(null);
    }

    private async void InlineSessionRecoveryClicked(object? s, string code)
    {
        // A refusal that needs local key recovery recovers the account keys; otherwise this
        // device asks for key approval.
        if (ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code))
            await RecoverOwnAccountKeysAsync();
        else
            await RequestOwnDeviceKeyApprovalObservedAsync(true);
    }

    private async void InlineShareLinkRefreshAccessClicked(object? s, EventArgs e)
    {
        await RefreshShareLinksAsync(userInitiated: true);
    }

    private void InlineShareLinksChanged(object? s, string message)
    {
        // The incoming message is formatted into the Main_CouldntOpenFile text rather than shown
        // on its own.
        ShowToast(Loc.T("Send_Title"), Loc.TF("Main_CouldntOpenFile", message));
    }

    private void AddFolderClicked(object? s, EventArgs e)
    {
        // The call is not awaited, so the handler returns as soon as the folder flow starts.
        AddFolderAsync();
    }

    private void JoinFolderClicked(object? s, EventArgs e)
    {
        OpenJoinFolderOverlay();
    }

    private void InviteFolderClicked(object? s, string folderId)
    {
        OpenInviteOverlayForFolder(folderId);
    }

    private void RenameFolderClicked(object? s, string folderId)
    {
        OpenRenameFolderOverlay(folderId);
    }

    private void ScopeFolderClicked(object? s, string folderId)
    {
        // The returned task is discarded; this handler does not observe its outcome.
        _ = OpenScopeOverlayAsync(folderId);
    }

    private void RemoveFolderClicked(object? s, string folderId)
    {
        OpenRemoveFolderOverlay(folderId);
    }

    private void RowMenuEnableHereRequested(object? s, string folderId)
    {
        // The tag and the lambda go to RunRowMenuActionAsync; the scope overlay only opens when
        // that wrapper invokes the lambda.
        _ = RunRowMenuActionAsync("enable-here", () =>
            OpenScopeOverlayToEnableThisDeviceAsync(folderId));
    }

    private void RowMenuReselectFolderRequested(object? s, string folderId)
    {
        _ = RunRowMenuActionAsync("reselect-folder", () =>
            RebindFolderToExistingLocalCopyAsync(folderId));
    }

    private void RowMenuOpenFolderRequested(object? s, string folderId)
    {
        OpenFolderDetail(folderId);
    }

    private void FolderOpenFailed(object? s, string b)
    {
        // The string argument is ignored; LocalFoldersOpenFailed shows the same generic toast.
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Folders_OpenFolderFailed"));
    }

    private void LocalFoldersOpenFailed(object? s, string b)
    {
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Folders_OpenFolderFailed"));
    }

    private void LocalFoldersOnRefresh(object? s, EventArgs e)
    {
        // Ignore refresh events that arrive after closing has begun.
        if (_isClosing) return;
        RefreshSyncUiTruth();
    }

    /// <summary>
    /// True only when no deliberate sign-out happened, no sign-out is running, the window is not
    /// closing and the generation is still current. Each flag is read with Volatile.Read so every
    /// check sees the latest written value.
    /// </summary>
    private bool CanRebindManualFileSendAcrossProcess(long generation)
        => !Volatile.Read(ref _signedOutDeliberately)
            && !Volatile.Read(ref _signOutInProgress)
            && !Volatile.Read(ref _isClosing)
            && _accountGeneration.IsCurrent(generation);

    /// <summary>
    /// Device targets match case-insensitively and never match this device's own row; contact
    /// targets match case-sensitively. Any other kind is never current. Example: a Device target
    /// "ABC" matches a listed device "abc" as long as that device is not flagged IsThisDevice.
    /// </summary>
    private bool IsCurrentContactSendTarget(ManualSendTarget target)
        => target.Kind switch
        {
            ManualSendTargetKind.Device => _manualTransferTargets.Any(device =>
                !device.IsThisDevice &&
                string.Equals(device.DeviceId, target.Id, StringComparison.OrdinalIgnoreCase)),
            ManualSendTargetKind.Contact => _contactSendTargets.Any(contact =>
                string.Equals(contact.ContactUserId, target.Id, StringComparison.Ordinal)),
            _ => false,
        };

    /// <summary>
    /// The token is resolved against the candidate folders from BuildSessionCandidateFolders at
    /// each call.
    /// </summary>
    private Task<string?> ResolveSessionBearerAsync(string apiServerUrl) =>
        _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, BuildSessionCandidateFolders());

    /// <summary>
    /// Returns null when the window has no top level to take a clipboard from.
    /// </summary>
    private Avalonia.Input.Platform.IClipboard? DesktopClipboardProvider() =>
        TopLevel.GetTopLevel(this)?.Clipboard;

    private void ApplyServerEchoHealth(bool? healthy, string? detail)
    {
        // The health result may come from a background thread, so the status refresh is queued on
        // the UI thread.
        Dispatcher.UIThread.Post(() => RefreshRelayEchoStatus(healthy, detail));
    }

    private void ExpireSessionFromClipboard()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The wording depends on IsEmailBound: bound accounts are told to sign in by email,
            // others to reconnect.
            AppendLog(IsEmailBound
                ? "Session expired — sign in via email to restore sync."
                : "Session expired — reconnect to restore sync (continue without an email).");
            // Hiding the email reminder leaves the session-expired banner as the only banner
            // shown.
            EmailReminderBanner.IsVisible = false;
            SetSessionExpiredBannerVisible(true);
        });
    }

    private void ClipboardSyncOnLinkChanged(object? s, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _dashboard.SetClipboardRegistrationStopped(_clipboardSync.RegistrationStopped);
        });
    }

    private HttpClient ManualTransferClient(string token, TimeSpan timeout)
        => BuildManualTransferClient(token, timeout, _deviceId);

    /// <summary>
    /// Always asks for first-party-only providers for the given server.
    /// </summary>
    private (
        Func<Task<string>> SessionBearer,
        Func<CancellationToken, Task<string>> FirstPartyScopedBearer,
        Func<string, TimeSpan, HttpClient> CreateClient) CreateTransferBearers(string server)
        => CreateManualTransferBearerProviders(server, firstPartyOnly: true);

    private void HandleAgentEvent(VellaTor.Launcher.Cross.Services.AgentUiEvent item)
    {
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Stopping)
        {
            // Record stop before any session/folder mismatch drop.
            _agentUiAdmission.RecordStop(item);
            _agentUiBoundaryProbe.Observe(
                item,
                "admission",
                "stop-recorded",
                _accountGeneration.IsCurrent(item.AccountGeneration));
            // Stop events return here, so they never pass through Admit.
            return;
        }
        // Drop per-file audit lines that do not parse as a sync status report.
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Output
            && IsPerFileSyncAuditLine(item.Line)
            && !VellaTor.Core.Sync.SyncStatusReport.TryParse(item.Line, out _))
            return;
        // Admit is told whether the caller is already on the UI thread; its result labels the
        // probe entry as admitted or not-admitted.
        var canonical = _agentUiAdmission.Admit(item, Dispatcher.UIThread.CheckAccess());
        _agentUiBoundaryProbe.Observe(
            item,
            "admission",
            canonical ? "admitted" : "not-admitted",
            _accountGeneration.IsCurrent(item.AccountGeneration),
            admission: canonical);
    }

    /// <summary>
    /// The check runs later on the UI thread, so it re-validates everything there: not closing,
    /// same account generation, folder still listed (id compared case-insensitively), and its local
    /// path, with trailing backslashes trimmed, equal to folderPath. Example: LocalPath D:\Sync\
    /// trims to D:\Sync and matches folderPath D:\Sync, while a folderPath ending in a backslash
    /// can never match.
    /// </summary>
    private void StartExactFolderAgentIfSelected(string folderId, string folderPath, long accountGeneration)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration)) return;
            var current = _folders.FirstOrDefault(folder =>
                string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            if (current == null || !string.Equals(current.LocalPath?.TrimEnd('\\'), folderPath, StringComparison.Ordinal))
                return;
            StartDeferredFolderAgent(folderId);
        });
    }

    private void FolderTransferSnapshotUpdated(VellaTor.Launcher.Cross.Services.TransferSnapshot snap) =>
        RunOnAgentUiThread(() => SetFolderTransferReadout(snap));

    private void SyncCountersUpdated(int synced, int unsynced) =>
        RunOnAgentUiThread(() =>
        {
            // Both counters are stored before rendering, so RenderSyncCounters never sees one
            // updated and the other stale.
            _syncedFileCount = synced;
            _unsyncedFileCount = unsynced;
            RenderSyncCounters();
        });

    private void SyncStatusUpdated(string state, string details) =>
        RunOnAgentUiThread(() =>
        {
            // With structured folders present, the state and details passed in are ignored in
            // favour of the structured refresh.
            if (_structuredFolders.Count > 0)
            {
                RefreshStructuredSyncStatus();
                return;
            }
            UpdateSyncStatus(state, details, null);
        });

    private void ShowClipboardTransferAttention(bool visible, string cause)
    {
        RunOnAgentUiThread(() =>
        {
            // Only a visible=true call on a free plan with monetization on shows the banner; a
            // visible=false call changes nothing here.
            if (visible && FeatureFlags.Monetization && IsFreePlan())
            {
                // file_too_big and server_limit pick the too-big text; any other cause, including
                // an empty one, picks the buffer-full text.
                var body = string.Equals(cause, "file_too_big", StringComparison.Ordinal)
                           || string.Equals(cause, "server_limit", StringComparison.Ordinal)
                    ? "Moment_RelayFileTooBig"
                    : "Moment_RelayBufferFull";
                RelayUpgradeBanner?.ShowLocalized("relay_limit_hit", "relay_card", body);
            }
        });
    }

    private void ShowIncomingFilesNotification(int count, string fileName) =>
        RunOnAgentUiThread(() =>
        {
            var title = Loc.TP("Notify_FilesReceived", count);
            // Detail depends on count and name: count 1 shows the bare file name; count 3 with
            // "a.txt" shows the Latest text for "a.txt"; count 3 with no name shows nothing.
            var detail = count == 1
                ? fileName
                : string.IsNullOrEmpty(fileName)
                    ? string.Empty
                    : Loc.TF("Notify_FilesReceived_Latest", fileName);
            // Math.Max keeps the card's count at least 1, even when count is 0.
            ShowNotificationCard(NotificationCategory.SyncDownload, title, detail, Math.Max(1, count));
        });

    private void ShowAttentionNotification(string message) =>
        RunOnAgentUiThread(() =>
            ShowNotificationCard(NotificationCategory.Attention,
                Loc.T("Notify_SyncNeedsAttention"), message));

    private void ShowConflictCopyNotification() =>
        RunOnAgentUiThread(() =>
            ShowNotificationCard(NotificationCategory.Attention,
                Loc.T("Notify_ConflictCopySaved"), Loc.T("Notify_ConflictCopySaved_Body")));

    private void ShowOwnEditConflictNotification() =>
        RunOnAgentUiThread(() =>
            ShowNotificationCard(NotificationCategory.Attention,
                Loc.T("Notify_OwnEditCopySaved"), Loc.T("Notify_OwnEditCopySaved_Body")));

    private void ScheduleTransferAttentionRecount(int conflictCount, int ownEditConflictCount) =>
        RunOnAgentUiThread(() =>
        {
            // ShouldRecountOnAttention compares the reported conflict count with the current
            // _conflictFileCount and decides whether a recount is requested.
            if (ShouldRecountOnAttention(conflictCount, _conflictFileCount))
                RequestConflictCountRefresh();
        });

    private void UpdateLocalConnectionBadge() =>
        RunOnAgentUiThread(UpdateConnectionBadge);

    private void FolderTransferUpdated(string folderId, VellaTor.Launcher.Cross.Services.FolderTransferProgress progress)
        => RunOnAgentUiThread(() => OnFolderTransferUpdated(folderId, progress));

    private void LogTimerOnTick(object? s, EventArgs e)
    {
        // Drain queued log lines and the boundary probe's pending diagnostics.
        FlushPendingLogs();
        _agentUiBoundaryProbe.Drain(VellaTor.Launcher.Cross.Diagnostics.DiagLog.Write, 16);
    }

    private void LogRefreshClicked(object? s, EventArgs e)
    {
        RefreshVisibleLogSurface();
    }

    /// <summary>
    /// Clears the user-requested flag once any log refresh completes.
    /// </summary>
    private void LogRefreshCompleted(object? s, EventArgs e) => _logRefreshRequestedByUser = false;

    private void TransferTimerOnTick(object? s, EventArgs? e)
    {
        _telemetry.TickTransferUi();

        // Telemetry ticks every time, but the readout is redrawn only while manual uploads are
        // listed.
        if (_manualUploads.Count > 0)
            RenderTransferReadout();
    }

    private async void DeviceRefreshTimerOnTick(object? s, EventArgs e)
    {
        try
        {
            // Keep the client's own row honest about coherence on every tick. Also detect
            // wake-from-sleep (timer gap) and proactively refresh the session token before it can lapse.
            UpdateThisDeviceCoherence();
            // Re-negotiate pending folder sessions on every tick.
            RetryPendingFolderSessions();
            var now = DateTimeOffset.UtcNow;
            // A gap of more than 90 seconds since the last tick counts as a wake from sleep.
            // Example: last tick at 10:00:00, this tick at 10:02:00 gives 120 seconds, so
            // wokeFromSleep is true.
            var wokeFromSleep = now - _lastDeviceTimerTickUtc > TimeSpan.FromSeconds(90);
            // The timestamp is updated before any awaited work, so the next tick measures its gap
            // from this one even if this tick fails.
            _lastDeviceTimerTickUtc = now;
            MaybeRefreshSessionProactivelyAsync(wokeFromSleep);
            // The first delegate starts the live polls without awaiting them; the second runs the
            // membership cycle, with member checks told whether devices were refreshed.
            await RunDeviceRefreshTickAsync(
                () =>
                {
                    RecoverRehomedTransfersAndPollAsync();
                    // Contacts and their projection are polled only when the contacts flag and the
                    // current route call for it.
                    if (ShouldRefreshContactsOnLivePoll(FeatureFlags.Contacts, Shell.CurrentRoute))
                        RefreshContactsAsync((string?)null);
                    if (ShouldRefreshContactProjectionOnLivePoll(FeatureFlags.Contacts, Shell.CurrentRoute))
                        PollContactProjectionAsync();
                    RefreshPendingDeliveryReceiptAsync();
                    RefreshOutstandingDeliveryReceiptsAsync();
                    PollContactClipboardOffersAsync();
                    RefreshOpenRemoteTunnelStatesAsync();
                },
                () => RunLiveAuthoritativeMembershipCycleAsync(
                    devicesRefreshed => CheckFolderMembersAsync(devicesRefreshed),
                    RefreshDevicesAsync));
        }
        catch (Exception ex)
        {
            DiagLog.Warn("DEVICES", $"device refresh timer skipped after exception: {ex.GetType().Name}: {ex.Message}");
            // Transient network errors get a retry message; other errors show their message to the
            // user.
            AppendLog(IsTransientNetworkError(ex)
                ? "Device refresh timed out; retrying on the next poll."
                : $"Device refresh skipped: {ex.Message}");
        }
        finally
        {
            // Refresh structured sync status even after an exceptional skip.
            if (_structuredFolders.Count > 0) RefreshStructuredSyncStatus();
        }
    }

    private void OperatorTickOnTick(object? s, EventArgs e)
    {
        // Local-only (no network): poll the contact clipboard memory diagnostics.
        VellaTor.Launcher.Cross.Diagnostics.ContactClipboardMemoryDiagnostics.Poll();
        // The heartbeat counter advances each tick before the relay refreshes, which are started
        // without being awaited.
        _relayHeartbeatTicks++;
        RefreshRelayHealthIndicatorAsync();
        RefreshRelayUsageAsync();
    }

    private async void UploadBudgetRetryTimerOnTick(object? s, EventArgs e)
    {
        // The tick is async and can fire again while a previous probe is still awaiting; the flag
        // skips overlapping runs and is cleared in finally.
        if (_isClosing || _uploadBudgetRetryInProgress) return;
        _uploadBudgetRetryInProgress = true;
        try
        {
            if (!VellaTor.Launcher.Cross.Services.AgentProcessFactory.UploadBudgetReady)
            {
                // The interval is recalculated on every tick from the held kind, so the probe
                // cadence follows the current startup state.
                if (VellaTor.Launcher.Cross.Services.UploadLedgerStartup.AutomaticProbeInterval(
                        VellaTor.Launcher.Cross.Services.UploadLedgerStartup.HeldKind) is { } retryInterval)
                {
                    _uploadBudgetRetryTimer.Interval = retryInterval;
                }
                else
                {
                    // No automatic probe interval: stop retrying.
                    _uploadBudgetRetryTimer.Stop();
                    return;
                }
                // Captured before the probe so ShouldStartAgentsWhileHeld can compare blocking
                // before and after the check.
                var blockedBeforeCheck = VellaTor.Launcher.Cross.Services.UploadLedgerStartup.BlocksFolderAgents;
                // Run the probe off the UI dispatcher so slow file IO cannot freeze the UI.
                var ready = await Task.Run(() =>
                    Program.TryInitializeUploadBudget(out _, out _));
                // The window may have started closing during the awaited probe.
                if (_isClosing) return;
                if (!ready)
                {
                    // Even when the ledger is still not ready, agents may be resumed, but without
                    // growing the ledger on a block.
                    if (VellaTor.Launcher.Cross.Services.UploadLedgerStartup.ShouldStartAgentsWhileHeld(
                            blockedBeforeCheck,
                            VellaTor.Launcher.Cross.Services.UploadLedgerStartup.BlocksFolderAgents,
                            _syncStoppedByUser,
                            _folderRunner.IsRunning || _folderRunner.HasPendingStart,
                            OnboardingOverlay.IsVisible))
                    {
                        await ResumePersistedSyncOnLaunchAsync(growLedgerOnBlock: false);
                    }
                    return; // try again next tick
                }
                VellaTor.Launcher.Cross.Services.AgentProcessFactory.SetUploadBudgetReady(true);
                // Once the ledger is ready, later ticks only confirm it once a minute.
                _uploadBudgetRetryTimer.Interval = TimeSpan.FromMinutes(1); // relax to confirmation watch
                AppendUserLog("Local upload ledger is ready. Uploads resume.");
            }
            // A user-stopped sync stops the timer without resuming; otherwise the timer stops only
            // when the resume reports it should.
            var stopRetry = _syncStoppedByUser;
            if (!stopRetry)
                stopRetry = await ResumePersistedSyncOnLaunchAsync(growLedgerOnBlock: true);
            if (stopRetry)
                _uploadBudgetRetryTimer.Stop();
        }
        catch (Exception ex)
        {
            // Failures are logged and the timer keeps running, so the next tick tries again.
            DiagLog.Warn("STARTUP", $"upload budget retry failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _uploadBudgetRetryInProgress = false;
        }
    }

    private void ClipboardSyncOnNetworkAvailable(object? s, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _clipboardSync.NotifyConnectivityChanged();
            // Re-assess relay health right away after a network change instead of waiting out the backoff.
            _consecutiveRelayConnectivityFailures = 0;
            // Zeroing the failure count and moving the next probe time to DateTimeOffset.MinValue
            // puts the next probe in the past.
            _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
            RefreshRelayHealthIndicatorAsync();
        });
    }

    /// <summary>Activates the window and handles the deep link on the UI thread.</summary>
    private void HandleRemoteDeepLink(string url)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The window is activated before the link is handled so the result appears in a
            // foreground window.
            Activate();
            HandleDeepLinkUrl(url);
        });
    }

    private void OnSignedIn(object? s, VellaTor.Launcher.Cross.Services.EmailVerifyOutcome value) => HandleSignedIn(value);
    /// <summary>
    /// Same path as OnSignedIn, marked as a backup sign-in.
    /// </summary>
    private void OnBackupSignedIn(object? s, VellaTor.Launcher.Cross.Services.EmailVerifyOutcome value) => HandleSignedIn(value, isBackup: true);
    /// <summary>
    /// Both this and the capacity event open the device limit plans.
    /// </summary>
    private void OnRemoteGraphRepair(object? s, EventArgs e) => OpenDeviceLimitPlans();
    private void OnControlPlaneCapacityParticipation(object? s, EventArgs e) => OpenDeviceLimitPlans();

    private void OnInviteLinkPasted(object? sender, string link) => HandleInviteLinkPastedFromSignIn(link);

    /// <summary>
    /// Behaves the same as OnInviteLinkPasted.
    /// </summary>
    private void OnInviteLinkPastedFromGate(object? sender, string link)
    {
        HandleInviteLinkPastedFromSignIn(link);
    }

    /// <summary>
    /// True only while the window is open and the account generation has not moved on.
    /// </summary>
    private bool FinishCommitSessionIdentityOnUi(long accountGeneration)
        => !_isClosing && _accountGeneration.IsCurrent(accountGeneration);

    /// <summary>
    /// Null owner or device ids become empty strings before selection, and the account session is
    /// read fresh on every call.
    /// </summary>
    private AgentAuthSessionFile? ReadCurrentSessionForPostIdentityRepair(
        string? ownerUserId,
        string? deviceId,
        string serverUrl) =>
        SelectPostIdentityRepairSession(
            _auth.ReadAccountSession(),
            ownerUserId ?? string.Empty,
            deviceId ?? string.Empty,
            serverUrl);
}
