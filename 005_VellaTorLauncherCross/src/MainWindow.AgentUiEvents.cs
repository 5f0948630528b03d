/*
 * Routes agent UI events and launcher log lines into the main window's run tracking, folder
 * status, activity log and telemetry, and keeps the relay health indicator current.
 * ConsumeAgentUiEvent drops events from a retired account generation or a closing window, and
 * admits run starts, exits, rejections and status reports only for the current folder run.
 * AppendLogCore sorts each log line into the user-visible or diagnostic queue and reacts to
 * connectivity and revocation lines. ApplyRevokedDeviceSessionState advances the account
 * generation first, so work captured under the old generation is discarded. Relay probes share a
 * failure counter and a next-probe time, which give them their backoff.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private void ConsumeAgentUiEvent(AgentUiEvent item)
    {
        // Every event carries the account generation it was produced under; stale or shutdown-time
        // events are recorded by the boundary probe with their reason and then dropped.
        if (_isClosing || !_accountGeneration.IsCurrent(item.AccountGeneration))
        {
            _agentUiBoundaryProbe.Observe(item, "consume", _isClosing ? "closing" : "account-retired", _accountGeneration.IsCurrent(item.AccountGeneration));
            return;
        }

        // An all-stopped event is handled before any folder checks because it applies to every
        // folder, not just one run.
        if (item.Kind == AgentUiEventKind.AllStopped)
        {
            HandleAgentUiAllStopped(item.Manual);
            return;
        }

        // Both flags gate every later branch: an event must come from the currently configured
        // folder and must not come from a source the admission layer has marked as stopped.
        var currentFolder = IsCurrentAgentFolder(item);
        var retiredStop = _agentUiAdmission?.IsStoppedSource(item) ?? false;
        if (item.Kind == AgentUiEventKind.Started)
        {
            // Short-circuit order means the run tracker only records the start when the folder is
            // current and the source is not stopped; a false Start result is also treated as a
            // rejection.
            var started = currentFolder && !retiredStop && _agentUiRuns.Start(item);
            ObserveAgentUiConsume(item, started ? "started" : "start-rejected", currentFolder, retiredStop);
            if (started)
            {
                _folderScans.RunStarted(item.FolderId, item.RunId);
                _agentUiAdmission?.ReleaseStopAfterNewRun(item);
                // A new run clears the stopping state unless the user stopped sync themselves, so
                // a user stop survives an agent restart.
                if (!_syncStoppedByUser) _syncStopping = false;
                _telemetry.NoteFolderIdle(item.FolderId);
            }
            return;
        }

        if (item.Kind == AgentUiEventKind.Exited)
        {
            // An exit counts only if the tracker accepts it for the current run; otherwise, when
            // the folder is no longer configured at all, its run record is dropped so it does not
            // linger.
            if (currentFolder && _agentUiRuns.Exit(item))
            {
                _folderScans.RunExited(item.FolderId, item.RunId);
                HandleFolderProcessExited(item.FolderId, _folderRunner.IsRunningFor(item.FolderId));
            }
            else if (!IsFolderConfigured(item.FolderId))
            {
                _agentUiRuns.Forget(item.FolderId);
            }
            return;
        }

        if (item.Kind == AgentUiEventKind.Rejected)
        {
            if (item.Revoked) AppendAgentLog("[sync][AUTH] Device was revoked");
            if (!_accountGeneration.IsCurrent(item.AccountGeneration))
            {
                return;
            }

            // A truncated binding is reported as an observation overflow, except from a stopped
            // source, whose output no longer matters.
            if (item.BindingTruncated && !retiredStop)
            {
                OnAgentUiObservationOverflow(long.MaxValue);
            }
            if (currentFolder && !retiredStop && _agentUiRuns.IsLive(item))
            {
                // The second argument is true only when the binding was not truncated.
                _agentUiRuns.MarkIncomplete(item, !item.BindingTruncated);
                ObserveAgentUiConsume(item, "rejected-marked-incomplete", currentFolder, retiredStop);
                PaintAgentObservationIncomplete(item.FolderId);
                if (item.Critical != FolderStatusSignal.None)
                {
                    // RootMissing and DiskFull get their own categories; any other non-None signal
                    // falls through to the cloud-placeholder category.
                    var category = item.Critical switch
                    {
                        FolderStatusSignal.RootMissing => "[sync][REMOVED]",
                        FolderStatusSignal.DiskFull => "[sync][DISKFULL]",
                        _ => "[sync][CLOUD-PLACEHOLDER]"
                    };
                    UpdateFolderVmStatusAt(category, item.FolderId, item.ObservedUtc);
                }
            }
            // The rejection line is logged in every case, whether or not the run was marked.
            AppendAgentLog(item.Line);
            return;
        }

        // Structured status lines stop here whether accepted or not, so they never reach the plain
        // log or the heuristic status path below.
        if (SyncStatusReport.TryParse(item.Line, out var lost))
        {
            // The report's own folder id must match the event's folder, compared
            // case-insensitively, so a report cannot paint another folder's row.
            var reportFolderMatches = string.Equals(lost.FolderId, item.FolderId, StringComparison.OrdinalIgnoreCase);
            var status = currentFolder && !retiredStop && reportFolderMatches &&
                _agentUiRuns.CanAcceptStatus(item, lost);
            ObserveAgentUiConsume(item, status ? "status-accepted" : "status-rejected", currentFolder, retiredStop, reportFolderMatches);
            if (status)
            {
                ApplyFolderStatusReportCoreAt(lost, false, true, item.ObservedUtc, item);
            }
            else if (currentFolder && !retiredStop && reportFolderMatches)
            {
                NoteAgentStatusRejected(item);
            }
            return;
        }
        ObserveAgentUiConsume(item, "non-status", currentFolder, retiredStop);
        // Per-file audit lines are observed but never logged or used for status, because they can
        // be very frequent.
        if (IsPerFileSyncAuditLine(item.Line))
        {
            return;
        }

        // Error lines get an "ERR: " prefix; only Output lines are offered to the humanizer for
        // friendly text, using the folder's display name.
        var text = item.Kind == AgentUiEventKind.Error ? $"ERR: {item.Line}" : item.Line;
        AppendAgentLog(text, item.Kind == AgentUiEventKind.Output
            ? SyncActivityFormatter.TryHumanize(item.Line, FolderDisplayNameForLog(item.FolderId)) : null);
        // The refused root-binding line is applied only for the known current run, and not again
        // for a run already recorded as having had its refusal retired.
        if (_accountGeneration.IsCurrent(item.AccountGeneration) && currentFolder && !retiredStop &&
            item.Kind == AgentUiEventKind.Output && _agentUiRuns.IsKnownCurrentRun(item) &&
            _rootBindingRetiredRefusalRuns.GetValueOrDefault(item.FolderId) != item.RunId &&
            string.Equals(item.Line, RootBindingRefusedLine, StringComparison.Ordinal))
        {
            // Respect structured status already shown for this same run. The line can arrive
            // as a late update after that snapshot and must not erase or requeue it.
            if (!_agentUiRuns.HasCurrentRunStatus(item.FolderId))
            {
                InvalidateStructuredFolderStatus(item.FolderId);
            }
            ApplyRootBindingLine(item.FolderId, item.Line);
            return;
        }
        // Telemetry and status painting below need a complete run observation; events from
        // incomplete runs stop after logging.
        if (!_accountGeneration.IsCurrent(item.AccountGeneration) || !currentFolder || retiredStop ||
            !_agentUiRuns.IsComplete(item)) return;
        if (item.Kind == AgentUiEventKind.Output)
        {
            // The last argument is false when the run tracker flags this run as
            // arithmetic-suspect.
            _telemetry.ProcessAgentLogLineAt(
                item.Line,
                item.FolderId,
                item.ObservedUtc,
                !_agentUiRuns.IsArithmeticSuspect(item));
            ObserveFolderScan(item);
        }
        // The exact "safe" line clears a root binding only while the run is live; for structured
        // folders no other line reaches the heuristic status update.
        if (item.Kind == AgentUiEventKind.Output && _agentUiRuns.IsLive(item) &&
            string.Equals(item.Line, "[sync][ROOT-BINDING] result=safe", StringComparison.Ordinal))
        {
            ApplyRootBindingLine(item.FolderId, item.Line);
        }
        else if (!_structuredFolders.Contains(item.FolderId))
        {
            // Structured folders are painted from the ordered pipe event above; ignore any
            // competing stdout heuristic line for that folder.
            UpdateFolderVmStatusAt(item.Line, item.FolderId, item.ObservedUtc);
        }
    }

    private void NoteAgentStatusRejected(AgentUiEvent item)
    {
        // Only the call whose returned count is exactly 5 raises the warning and notice; every
        // other count returns here, so one streak reports once at that point.
        if (_agentUiRuns.NoteStatusRejected(item) != 5) return;
        var needsNewRun = _agentUiRuns.NeedsNewRun(item.FolderId);
        DiagLog.Warn("AGENT-UI", $"live agent STATUS rejected 5 times in a row; needs-new-run={needsNewRun}");
        Telemetry.CaptureNotice(
            "The launcher refused 5 consecutive STATUS reports from a live agent; " +
                $"the folder shows no confirmed status while it syncs (needs-new-run={needsNewRun}).",
            "agent-ui", needsNewRun ? "launcher-agent-status-rejected-lifecycle" : "launcher-agent-status-rejected");
    }

    /// <summary>
    /// Records a consume-stage decision together with the tracker's current run id, liveness and
    /// incomplete state for that folder; reportFolderMatches is passed only for status reports.
    /// </summary>
    private void ObserveAgentUiConsume(
        AgentUiEvent item,
        string result,
        bool currentFolder,
        bool stoppedSource,
        bool? reportFolderMatches = null)
    {
        _agentUiBoundaryProbe.Observe(item, "consume", result, true, null, currentFolder, stoppedSource, _agentUiRuns.CurrentRunId(item.FolderId), _agentUiRuns.IsLive(item), _agentUiRuns.IsIncomplete(item.FolderId), reportFolderMatches);
    }

    private void ObserveAgentUiRender(AgentUiEvent? item, string result, bool cached = false)
    {
        // A null event has nothing to attribute the render to, so it is not recorded.
        if (item is null) return;
        _agentUiBoundaryProbe.Observe(item, "render", result, true, null, null, null,
            _agentUiRuns.CurrentRunId(item.FolderId), _agentUiRuns.IsLive(item),
            _agentUiRuns.IsIncomplete(item.FolderId), null, cached);
    }

    private void HandleAgentUiAllStopped(bool wasManual)
    {
        if (wasManual) AppendUserLog(Loc.T("Main_AgentManuallyStopped"));
        else AppendLog("Agent stopped.");
        // If a run is still active or a start is pending, this stop belongs to an earlier run, so
        // only the log line is kept and no UI or cached status is reset.
        if (_folderRunner.IsRunning || _folderRunner.HasPendingStart) return;
        _syncStopping = false;
        StartButton.IsEnabled = true;
        StopButton.IsEnabled = false;
        SetRunningVisual(false);
        UpdateSyncStatus("stopped", "stopped");
        // Clears every per-folder status cache so the next run starts painting from empty state
        // rather than from last run's snapshots.
        _telemetry.Reset();
        _structuredFolders.Clear();
        _lastStatusByFolder.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
        _folderKeyOfferWatch.Reset();
        _statusEnvelopeStateByFolder.Clear();
        _lastFolderRowKindByFolder.Clear();
        _lastLegacyStatusByFolder.Clear();
        ClearSyncCheckProofs();
        _lastStatusReceivedUtcByFolder.Clear();
        _folderStatusLatchCleared.Clear();
        ApplyResetTransferUi();
    }

    private void AppendLogCore(string text, bool reportTelemetry = false, string? friendly = null, bool userVisible = true)
    {
        if (_isClosing) return;
        if (reportTelemetry) QaLogMirror.Write(text);
        // A recovery line resets the failure streak and clears the probe backoff, so the immediate
        // refresh below runs without waiting.
        if (ConnectivityLogClassifier.IsRecovery(text))
        {
            _connectivityNoticeGate.NoteHealthy();
            _consecutiveRelayConnectivityFailures = 0;
            _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
            RefreshRelayHealthIndicatorAsync();
        }
        // User-facing connectivity notices go to the activity log only when the gate allows an
        // immediate generic notice; otherwise they stay in the diagnostic queue.
        if (ConnectivityLogClassifier.IsUserFacingNotice(text)
            && !_connectivityNoticeGate.TryPublishImmediateGeneric())
        {
            _pendingDiagnosticLogEntries.Enqueue((DateTime.Now, text, friendly));
            return;
        }
        if (IsPerFileSyncAuditLine(text))
        {
            return;
        }
        // Revocation is handled on the agent UI thread under the generation captured now, so a
        // later account switch cancels it; the line itself still continues down to the log queues.
        if (IsDeviceRevokedLine(text))
        {
            var accountGeneration = _accountGeneration.Capture();
            RunOnAgentUiThread(() =>
            {
                if (!_accountGeneration.IsCurrent(accountGeneration)) return;
                // The toast, warning and notice appear only the first time this key is logged; the
                // session state is still applied on every matching line, and that method guards
                // itself.
                if (LogDeviceStatusOnce("agent-device-revoked", Loc.T("Main_InviteDeviceRevoked")))
                {
                    DiagLog.Warn("AUTH", "agent reported this device was revoked — stopping the local session");
                    Telemetry.CaptureNotice("device revoked server-side — sync stopped", "auth", "device-revoked-remotely");
                    ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.T("Main_InviteDeviceRevoked"));
                }
                ApplyRevokedDeviceSessionState();
            });
        }

        var offline = ConnectivityLogClassifier.IsFailure(text);
        var dependent = ConnectivityLogClassifier.IsDependentSyncFailure(text);
        // Dependent sync failures are treated as connectivity noise only while a connectivity
        // episode is active; such lines and outright failures go only to the diagnostic queue.
        if (offline || (_connectivityNoticeGate.IsActive && dependent))
        {
            if (offline)
            {
                var decision = _connectivityNoticeGate.Observe(ConnectivityNoticeKind.Generic);
                // The gate's episode number is handed to the delayed publisher so it can decline
                // if the episode has moved on.
                if (decision.ScheduleGeneric) _ = PublishDelayedGenericConnectivityNoticeAsync(decision.Episode);
            }
            // Telemetry ingestion happens before the early return, so these lines are reported
            // once, the same as lines that reach the end.
            if (reportTelemetry) Telemetry.IngestAgentLine(text);
            _pendingDiagnosticLogEntries.Enqueue((DateTime.Now, text, friendly));
            return;
        }
        if (userVisible)
        {
            _pendingLogEntries.Enqueue((DateTime.Now, text, friendly));
        }
        else
        {
            // A diagnostic-only line: the raw text goes to the diagnostic log and the activity log
            // shows only its friendly text, when it has one.
            _pendingDiagnosticLogEntries.Enqueue((DateTime.Now, text, null));
            if (!string.IsNullOrWhiteSpace(friendly))
                _pendingLogEntries.Enqueue((DateTime.Now, friendly, null));
        }
        if (reportTelemetry) Telemetry.IngestAgentLine(text);
    }

    private static bool IsPerFileSyncAuditLine(string text)
    {
        return text.Contains("[sync][AUDIT]", StringComparison.Ordinal);
    }

    internal static bool IsDeviceRevokedLine(string text)
    {
        // The tag match is case-sensitive while the phrase match ignores case; the line appended
        // for revoked rejections in ConsumeAgentUiEvent satisfies both.
        return text.Contains("[sync][AUTH]", StringComparison.Ordinal)
            && text.Contains("Device was revoked", StringComparison.OrdinalIgnoreCase);
    }

    private void RaiseNewAccountNotice()
    {
        var title = Loc.T("Main_ToastTitle_NewAccount");
        var message = Loc.T("Main_NewAnonymousAccountNotice");
        // With no notices deferred behind modals the notice shows at once; otherwise it joins that
        // queue under the verified user id, so it keeps its place behind them.
        if (_noticeDeferredPastModals.IsEmpty)
        {
            ShowToast(title, message);
            AppendUserLog(message);
            return;
        }

        DeferNotice(title, message, true, userId: _verifiedUserId);
        UpdateTransientOverlayVisibility();

    }

    private void RestoreClipboardStateForReturningAccount(string? userId)
    {
        // When the returning account is the one that left with clipboard switched off, the off
        // state is applied again; the reconciling flag is raised only around the checkbox change
        // and cleared even if it throws.
        if (SameAccountId(userId, _clipboardPendingOffUserId))
        {
            _clipboardSelfDisablePending = true;
            _clipboardReconciling = true;
            try { ClipboardSyncCheckBox.IsChecked = false; _dashboard.SetClipboardMasterVisual(false); }
            finally { _clipboardReconciling = false; }
            _clipboardSync.Disable();
        }
        else _clipboardPendingOffStampMs = 0L;
        _clipboardPendingOffUserId = null;
        // Returning to the account whose clipboard baseline was forgotten restores that baseline.
        if (SameAccountId(userId, _clipboardForgottenUserId))
        {
            _clipboardBaselineForgotten = false;
            _clipboardForgottenUserId = null;
        }
    }

    private void ForgetClipboardSwitchForAccountChange(bool keepPendingOffForLeavingAccount = false, bool disableSync = false)
    {
        // disableSync: the caller leaves the account, so the clipboard service stops as well.
        if (disableSync)
            _clipboardSync.Disable();
        // The pending-off user is kept only when the caller asks for it and a self-disable is
        // actually pending; the stamp follows it, or resets to 0 when none is kept.
        _clipboardPendingOffUserId = keepPendingOffForLeavingAccount && _clipboardSelfDisablePending
            ? _verifiedUserId?.Trim() : null;
        _clipboardPendingOffStampMs = _clipboardPendingOffUserId is null ? 0L : _clipboardSelfServerStampMs;
        _clipboardForgottenUserId = _verifiedUserId?.Trim();
        // A checked box means clipboard sync was on, so the next account gets a one-time notice
        // that it is now off.
        if (ClipboardSyncCheckBox.IsChecked == true)
        {
            _clipboardOffForNextAccountNotice = true;
            _clipboardOffNoticeLeavingUserId = _verifiedUserId;
        }
        _clipboardReconciling = true;
        try { ClipboardSyncCheckBox.IsChecked = false; _dashboard.SetClipboardMasterVisual(false); }
        finally { _clipboardReconciling = false; }
        _clipboardSync.Disable();
        _clipboardFlagWrites.Reset();
        _clipboardSelfServerStampMs = 0L;
        _clipboardSelfDeviceId = string.Empty;
        _clipboardSelfDisablePending = false;
        _clipboardSelfDisableFailureNoticed = false;
        _clipboardResetNoticed = false;
        _clipboardBaselineForgotten = true;
    }

    private void NoticeClipboardOffForNewAccount()
    {
        // The flag is consumed before any check, so the notice is considered at most once per
        // account change.
        if (!_clipboardOffForNextAccountNotice) return;
        _clipboardOffForNextAccountNotice = false;
        var leavingUserId = _clipboardOffNoticeLeavingUserId;
        _clipboardOffNoticeLeavingUserId = null;
        // No notice is needed if the user switched clipboard back on or the same account returned.
        if (ClipboardSyncCheckBox.IsChecked == true || SameAccountId(leavingUserId, _verifiedUserId))
        {
            return;
        }
        var message = Loc.T("Main_ClipboardOffForNewAccount");
        // The notice is deferred for the current user when new-account notices are being held or
        // in-app cards are suppressed.
        if (_holdClipboardNoticeForNewAccount || ShouldSuppressInAppNotificationCard())
        {
            DeferNotice(Loc.T("Clipboard_HelpTitle"), message, true, userId: _verifiedUserId);
            return;
        }
        AppendUserLog(message);
        ShowNotificationCard(NotificationCategory.Info, Loc.T("Clipboard_HelpTitle"), message);
    }

    private void ApplyRevokedDeviceSessionState()
    {
        // The guard makes revocation cleanup run once even if several revoked lines arrive.
        if (_revokedDeviceSessionHandled) return;
        _revokedDeviceSessionHandled = true;
        // Advancing the generation first makes pending agent events, probe results and queued
        // revocation callbacks from the old session fail their generation checks.
        AdvanceAccountGeneration();
        DisposeManagedRemoteDesktop();
        _deviceRefreshTimer.Stop();
        if (_folderSetMutationInProgress) _folderSetMutationNotice = null;
        if (_folderOperationInProgress && _folderOperationOldRemotes.Count != 0)
        {
            // Remote ids from an in-flight folder operation are added to the removal set under the
            // same lock other users of that set take.
            lock (_folderOperationRemoveLock)
            {
                foreach (var old in _folderOperationOldRemotes) _ = _folderOperationRemoveIds.Add(old);
            }
        }
        _folderResyncInProgress = false;
        _folderResyncStartedUtc = DateTimeOffset.MinValue;
        _folderResyncGeneration++;
        _revocationResyncInProgress = false;
        _pendingRefusalAnnouncements.Clear();
        _foldersAwaitingCurrentCatalog.Clear();
        _folderAddAuthority.BeginSignedOutSession();
        _interactionRegistrationsBlocked = false;
        foreach (var folder in _folders)
        {
            // Identity mismatch is stronger than any saved credential: never fall back to
            // email in cleanup, and deliberately let device-key persistence remain fail-closed.
            _auth.ClearFolderAuthSessions(folder.LocalPath);
        }
        // The account session is cleared only when the outgoing legacy key owner could be secured;
        // otherwise the session is kept and the user is told why.
        if (SecureOutgoingLegacyKeyOwner(LegacyKeyCredentialEvidence.Revoked))
        {
            _auth.ClearAccountSession();
        }
        else
        {
            AppendUserLog(LegacyKeyOwnerUnsecuredText);
        }
        _settingsView.ClearToken();
        _folderSubscriptionSnapshots.Clear();
        _lastStatusByFolder.Clear();
        _heldLocalChangesByFolder.Clear();
        _rootBindingRefusals.Clear();
        _rootBindingRetiredRefusalRuns.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
        _folderKeyOfferWatch.Reset();
        _statusEnvelopeStateByFolder.Clear();
        _lastFolderRowKindByFolder.Clear();
        _lastLegacyStatusByFolder.Clear();
        ClearSyncCheckProofs();
        _lastStatusReceivedUtcByFolder.Clear();
        _idleAutoConfirmPackage.ExpireNow(_verifiedUserId);
        SetShareDevicesPrompt(false);
        _structuredFolders.Clear();
        foreach (var vm in _folderViewModels)
        {
            vm.DeviceChips.Clear();
            vm.OverflowCount = 0;
            vm.ShowAddDevices = false;
            vm.DeviceSummary = string.Empty;
            ApplySignedOutFolderState(vm);
        }
        // The or-assignment keeps a notice already pending and adds one if clipboard sync is on
        // now.
        _clipboardOffForNextAccountNotice |= ClipboardSyncCheckBox.IsChecked == true;
        _clipboardReconciling = true;
        try
        {
            ClipboardSyncCheckBox.IsChecked = false;
            _dashboard.SetClipboardMasterVisual(false);
        }
        finally { _clipboardReconciling = false; }
        _clipboardSync.Disable();
        _remoteAccess?.StopAllTunnels();
        _remoteAccess?.Stop();
        var remoteDeviceId = _remoteAccessCommandDeviceId;
        if (remoteDeviceId is not null)
        {
            InvalidateRemoteAccessCommandSurface(
                remoteDeviceId,
                RemoteAccessTunnelValidationStatus.TunnelClosed);
        }
        _remoteAccessEnabled = false;
        ClearDeviceRoster();
        _syncStoppedByUser = false;
        var runner = _folderRunner;
        var wasRunning = runner.IsRunning;
        // Stopping is flagged only if agents were running; they are stopped on a background task,
        // and failures are logged by exception type only.
        _syncStopping = wasRunning;
        StartButton.IsEnabled = true;
        StopButton.IsEnabled = false;
        SetRunningVisual(false);
        if (wasRunning)
        {
            _ = Task.Run(() =>
            {
                try { runner.StopProcesses(removeGeneratedTokens: false); }
                catch (Exception ex) { DiagLog.Warn("AUTH", $"could not stop revoked-session agents: {ex.GetType().Name}"); }
            });
        }
        EmailReminderBanner.IsVisible = false;
        SetSessionExpiredBannerVisible(true);
        _devicesView.SetScreenState(DevicesScreenState.Revoked);
        // Saving last persists the cleared token and signed-out state.
        SaveSettings();
    }

    private void AppendUserLog(string text)
    {
        AppendLog("(user) " + text);
    }

    private async Task PublishDelayedGenericConnectivityNoticeAsync(long episode)
    {
        // Waits the diagnosis grace period, then publishes only if the gate still accepts this
        // episode and the window is not closing.
        await Task.Delay(ConnectivityDiagnosisGrace);
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isClosing && _connectivityNoticeGate.TryPublishDelayedGeneric(episode))
                _pendingLogEntries.Enqueue((DateTime.Now, "(user) " + Loc.T("Main_CannotReachServer"), null));
        });
    }

    internal static Task<ServerHealthCheckResult> CheckServerHealthAsync(string serverUrl, TimeSpan timeout)
        => ServerHealthChecker.CheckAsync(serverUrl, timeout);

    internal static bool IsRelayHeartbeatStarved(
        DateTimeOffset nowUtc,
        DateTimeOffset lastProbeCompletedUtc,
        DateTimeOffset nextProbeDueUtc,
        long heartbeatTicksSinceLastProbe,
        TimeSpan interval,
        TimeSpan tolerance)
    {
        // No completed probe yet, or a non-positive interval, means starvation cannot be judged,
        // so the answer is false.
        if (lastProbeCompletedUtc == DateTimeOffset.MinValue || interval <= TimeSpan.Zero) return false;
        var dueUtc = lastProbeCompletedUtc + interval;
        // The due time is the later of last completion plus interval and any scheduled backoff, so
        // a deliberate backoff is not reported as starvation.
        if (nextProbeDueUtc > dueUtc) dueUtc = nextProbeDueUtc;
        if (nowUtc - dueUtc <= tolerance) return false;
        // For example, interval 60s, last probe 300s ago, tolerance 30s: due 240s ago, expected 5
        // beats, so 3 or more heartbeat ticks (3*2 >= 5) report starvation.
        var expected = (nowUtc - lastProbeCompletedUtc).Ticks / interval.Ticks;
        return heartbeatTicksSinceLastProbe * 2 >= expected;
    }

    private async Task RefreshRelayHealthIndicatorAsync()
    {
        // Off the UI thread the refresh is marshalled onto it; both paths go through the same gate
        // as the direct call.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => _relayHealthRefreshGate.RunAsync(RefreshRelayHealthIndicatorCoreAsync));
            return;
        }
        await _relayHealthRefreshGate.RunAsync(RefreshRelayHealthIndicatorCoreAsync);
    }

    private async Task RefreshRelayHealthIndicatorCoreAsync()
    {
        var probeStartedUtc = DateTimeOffset.UtcNow;
        // Probes inside a connectivity backoff window are skipped entirely.
        if (probeStartedUtc < _nextRelayHealthProbeUtc) return;
        NoteRelayHeartbeatStarvationOnce(probeStartedUtc);
        var generation = _accountGeneration.Capture();
        var rawServerUrl = _settingsView.CommittedServerUrl.Trim().TrimEnd('/');
        // A server URL that does not parse as absolute clears the indicator and latency, but still
        // records a completed probe so starvation checks stay in step.
        if (!Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            Shell.SetRelayHealthStatus(null);
            _lastRelayLatencyMs = null;
            SetPublicIp(null);
            _lastRelayProbeCompletedUtc = DateTimeOffset.UtcNow;
            _relayHeartbeatTicksAtLastProbe = _relayHeartbeatTicks;
            RenderSyncStatusLine();
            return;
        }
        var healthCheck = await HealthCheckAsync(
            rawServerUrl,
            RelayHealthProbeTimeout);
        // Completion time and the heartbeat baseline are recorded even when the result is then
        // discarded below.
        _lastRelayProbeCompletedUtc = DateTimeOffset.UtcNow;
        _relayHeartbeatTicksAtLastProbe = _relayHeartbeatTicks;
        // The result is dropped if the account changed or the committed server URL differs from
        // the one probed, since it would describe the wrong server.
        if (!_accountGeneration.IsCurrent(generation)
            || !string.Equals(rawServerUrl, _settingsView.CommittedServerUrl.Trim().TrimEnd('/'), StringComparison.Ordinal))
        {
            return;
        }
        if (healthCheck.IsHealthy)
        {
            _relayOfflineNoticeSent = false;
            _consecutiveRelayConnectivityFailures = 0;
            _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
        }
        else if (healthCheck.NetworkStatus is NetworkPathStatus.NoInternet or NetworkPathStatus.VellaTorUnreachable)
        {
            _consecutiveRelayConnectivityFailures++;
            _nextRelayHealthProbeUtc = DateTimeOffset.UtcNow + ResolveConnectivityRetryDelay(
                healthCheck.NetworkStatus, _consecutiveRelayConnectivityFailures);
        }
        var state = ResolveRelayIndicatorState(healthCheck);
        _lastRelayPathStatus = healthCheck.NetworkStatus;
        var presentation = ResolveRelayPresentationWithRoster(
            healthCheck, probeStartedUtc, _lastPresenceReadUtc, DateTimeOffset.UtcNow);
        var detailKey = presentation.DetailKey;
        // The presentation state, when it has one, overrides the plain indicator state; the detail
        // text is looked up on each render, so it follows language changes.
        Shell.SetRelayHealthStatus(presentation.State ?? state, () => Loc.T(detailKey));
        if (healthCheck.IsHealthy)
        {
            _connectivityNoticeGate.NoteHealthy();
        }
        else if (healthCheck.NetworkStatus is NetworkPathStatus.NoInternet or NetworkPathStatus.VellaTorUnreachable)
        {
            var kind = healthCheck.NetworkStatus == NetworkPathStatus.NoInternet
                ? ConnectivityNoticeKind.NoInternet
                : ConnectivityNoticeKind.VellaTorUnreachable;
            // The gate decides whether this failure kind publishes a retrying message now, so
            // repeated probes do not flood the log.
            if (_connectivityNoticeGate.Observe(kind).PublishNow)
            {
                var key = healthCheck.NetworkStatus == NetworkPathStatus.NoInternet
                    ? "Main_NoInternetRetrying"
                    : "Main_VellaTorUnreachableRetrying";
                AppendUserLog(Loc.T(key));
            }
        }
        _lastRelayLatencyMs = healthCheck.IsHealthy ? healthCheck.LatencyMs : null;
        SetPublicIp(healthCheck.IsHealthy ? healthCheck.PublicIp : null, healthCheck.IsHealthy ? healthCheck.PublicIpCountry : null);
        RenderSyncStatusLine();
    }

    internal static TimeSpan ResolveConnectivityRetryDelay(NetworkPathStatus status, int consecutiveFailures)
    {
        // Statuses other than no-internet or unreachable need no backoff, so the delay is zero.
        if (status is not (NetworkPathStatus.NoInternet or NetworkPathStatus.VellaTorUnreachable))
        {
            return TimeSpan.Zero;
        }
        // The delay doubles from 30 seconds per consecutive failure: 1 gives 30s, 2 gives 60s, 3
        // gives 120s, and 5 or more all give 480s before the cap; unreachable caps at 120s, while
        // no-internet uses a different cap.
        var step = Math.Clamp(consecutiveFailures - 1, 0, 4);
        var seconds = 30 * (1 << step);
        var capSeconds = status == NetworkPathStatus.NoInternet ? MaxRenderedLogLines : 120;
        return TimeSpan.FromSeconds(Math.Min(seconds, capSeconds));
    }

    internal static (bool? State, string DetailKey) ResolveRelayHealthPresentation(ServerHealthCheckResult healthCheck)
    {
        // Explicit network statuses decide first; a null state shows the indicator as unknown
        // rather than healthy or failed.
        switch (healthCheck.NetworkStatus)
        {
            case NetworkPathStatus.Healthy:
                return (true, "Shell_RelayHealthy");
            case NetworkPathStatus.NoInternet:
                return (null, "Shell_NoInternet");
            case NetworkPathStatus.VellaTorUnreachable:
                return (null, "Shell_VellaTorUnreachable");
            case NetworkPathStatus.RelayUnhealthy:
                return (false, "Shell_RelayUnhealthy");
        }
        if (healthCheck.IsHealthy)
        {
            return (true, "Shell_RelayHealthy");
        }
        // Otherwise an unhealthy result counts as unknown when the failure is transient and as
        // unhealthy when it is not.
        return healthCheck.IsTransient
            ? (null, "Shell_RelayUnknown")
            : (false, "Shell_RelayUnhealthy");
    }
}
