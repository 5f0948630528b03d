using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.VisualTree;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using QRCoder;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private bool? ResolveRelayIndicatorState(ServerHealthCheckResult healthCheck)
    {
        // [RELAY_HEALTH_ALARM] One failure is a network blip, never an outage alert.
        var observation = _relayHealthPolicy.Observe(healthCheck.IsHealthy, healthCheck.IsTransient);
        // A null observation means the probe gave no verdict; it is returned unchanged so the
        // indicator stays unknown.
        if (observation == null)
        {
            // Unknown means the probe itself did not run — that is OUR failure
            // (timeout/cancel/disposal), not evidence about the relay, so the
            // alarm MUST hold here rather than fake an outage.
            DiagLog.Warn("SERVER", $"relay probe unreachable (misses={_relayHealthPolicy.ConsecutiveMisses}, state={healthCheck.NetworkStatus}) — holding indicator at unknown: {healthCheck.Message}");
            var holdMessage = $"Relay probe did not come back ({healthCheck.NetworkStatus}) — holding the " +
                              $"health indicator at unknown: {healthCheck.Message}";
            // A notice is captured when the message is classed as a transient network failure, or
            // when the unknown-episode gate allows one report for this network status.
            if (Telemetry.IsTransientNetworkFailure(holdMessage) ||
                _relayProbeUnknownEpisode.ShouldReport(healthCheck.NetworkStatus.ToString()))
            {
                Telemetry.CaptureNotice(
                    holdMessage,
                    fingerprintPart: "relay-health",
                    extraFingerprint: ["relay-health-probe-unknown", healthCheck.NetworkStatus.ToString()]);
            }

            return observation;
        }

        // Observed -> the episode closes and the next unknown run may alert.
        _relayProbeUnknownEpisode.Clear();
        if (observation == true)
            Telemetry.RecordNetworkRecovery("relay-health-probe");
        switch (observation)
        {
            // Only the first offline verdict in an episode records a notice; the cause tells apart
            // a probe that never reached the relay from a relay that answered unhealthy.
            case false when !_relayOfflineNoticeSent:
                NoteRelayOfflineOnce(
                    healthCheck.Message,
                    healthCheck.IsTransient ? "relay-unreachable" : "relay-answered-unhealthy");
                break;
        }

        return observation;
    }

    /// <summary>
    /// Emit the relay-health-offline notice exactly once per episode.
    /// </summary>
    private void NoteRelayOfflineOnce(string message, string cause)
    {
        // The flag is set before logging, so a second call in the same episode returns early even
        // if capture throws.
        if (_relayOfflineNoticeSent)
        {
            return;
        }

        _relayOfflineNoticeSent = true;
        DiagLog.Warn("SERVER", $"relay-health {cause}: {message}");
        Telemetry.CaptureNotice(
            $"Relay health indicator went offline ({cause}): {message}",
            fingerprintPart: "relay-health",
            extraFingerprint: ["relay-health-offline", cause]);
    }

    /// <summary>
    /// Emit the one-per-episode notice for a probe-heartbeat stall.
    /// DispatcherTimer cannot catch up after the app thread blocks, so a silent
    /// multi-second gap means the periodic work ran WITHOUT its probe tick — the
    /// relay indicator's one remaining "technically true but wrong" window. This
    /// makes that window visible instead of silent.
    /// </summary>
    private void NoteRelayHeartbeatStarvationOnce(DateTimeOffset nowUtc)
    {
        if (_relayHeartbeatStarvedNoticeSent)
        {
            return;
        }

        // The tick count since the last probe is passed along with the timestamps so the
        // starvation check can use both elapsed time and missed heartbeats.
        if (!IsRelayHeartbeatStarved(
                nowUtc,
                _lastRelayProbeCompletedUtc,
                _nextRelayHealthProbeUtc,
                _relayHeartbeatTicks - _relayHeartbeatTicksAtLastProbe,
                RelayHealthHeartbeatInterval,
                RelayHeartbeatStarvationTolerance))
        {
            return;
        }

        _relayHeartbeatStarvedNoticeSent = true;
        // The starved span is measured from the last completed probe, not from the scheduled next
        // probe.
        var starvedSeconds = (nowUtc - _lastRelayProbeCompletedUtc).TotalSeconds;
        DiagLog.Warn(
            "SERVER",
            $"relay health heartbeat starved: {starvedSeconds:F0}s since the last probe " +
            $"(cadence {RelayHealthHeartbeatInterval.TotalSeconds:F0}s) — the dot was stale for that window");
        Telemetry.CaptureNotice(
            $"Relay health heartbeat starved — {starvedSeconds:F0}s between probes, so the reachability " +
            "indicator showed a stale verdict for that whole window",
            fingerprintPart: "relay-health",
            extraFingerprint: ["relay-health-heartbeat-starved"]);
    }

    private void FlushPendingLogs()
    {
        if (_isClosing || (_pendingLogEntries.IsEmpty && _pendingDiagnosticLogEntries.IsEmpty))
        {
            return;
        }

        // Each flush takes at most LogFlushSlice entries and a total character budget of
        // MaxEntryCharacters, so one tick cannot flood the UI thread.
        var consumed = 0;
        var consumedCharacters = 0;
        while (consumed < LogFlushSlice &&
               _pendingLogEntries.TryDequeue(LauncherLogBuffer.MaxEntryCharacters - consumedCharacters, out var entry, out var entryCharacters))
        {
            consumed++;
            consumedCharacters += entryCharacters;
            var logEntry = new LogEntryViewModel(entry.Timestamp, entry.Level, entry.Message, entry.Text);
            _logEntries.Add(logEntry);
        }

        var diagConsumed = 0;
        var diagConsumedCharacters = 0;
        // The diagnostic queue has its own fixed cap of 256 entries and its own character budget.
        while (diagConsumed < 256 && _pendingDiagnosticLogEntries.TryDequeue(LauncherLogBuffer.MaxEntryCharacters - diagConsumedCharacters, out var diagEntry, out var diagCharacters))
        {
            diagConsumed++;
            diagConsumedCharacters += diagCharacters;
            _diagnosticLogEntries.Add(new LogEntryViewModel(diagEntry.Timestamp, diagEntry.Level, diagEntry.Message, diagEntry.Text));
        }

        // Trimming drops the oldest lines from the front, keeping each collection at MaxLogLines
        // or fewer.
        while (_diagnosticLogEntries.Count > MaxLogLines)
        {
            _diagnosticLogEntries.RemoveAt(0);
        }

        while (_logEntries.Count > MaxLogLines)
        {
            _logEntries.RemoveAt(0);
        }

        // [LOG_REFRESH_LANE] See ShouldRefreshLogSurface.
        var refreshLog = ShouldRefreshLogSurface(LogBodyBorder.IsEffectivelyVisible, IsActive, LauncherRuntimeOptions.UiAutomationMode, _logRefreshRequestedByUser);
        if (refreshLog && !_rawLogView)
        {
            ApplyLogFilter();
        }

        UpdateLogCountText();
        // The raw text box is not rewritten while focused, so typing or selecting in it is not
        // lost.
        if (refreshLog && _rawLogView && !LogRawTextBox.IsFocused)
        {
            // Keep the user's reading position across a raw-text refresh: without
            // this guard a background log flush yanked the scroll back to the
            // bottom on every tick. Follow-the-tail is "pinned to the bottom AFTER
            // the refresh", not "forced to the bottom unconditionally".
            var rawScrollRatio = GetLogScrollRatio(rawView: true);
            LogRawTextBox.Text = BuildLogText();
            RestoreLogScrollRatio(rawView: true, rawScrollRatio);
        }

        // Auto-tail runs only when the user was already at the bottom, so reading older entries is
        // not interrupted.
        if (_visibleLogEntries.Count > 0
            && refreshLog
            && !_rawLogView
            && IsLogScrolledToBottom())
        {
            // Deferred, collapsible auto-tail. Never unconditional count-drives reveal.
            Dispatcher.UIThread.Post(ScrollLogToNewest, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// [LOG_REFRESH_LANE] The log body refreshes only while it is effectively
    /// visible, and then only when the window is active, the user asked for a
    /// refresh, or automation is running (so end-state fixtures are stable).
    /// </summary>
    internal static bool ShouldRefreshLogSurface(
        bool logBodyVisible,
        bool windowActive,
        bool uiAutomationMode,
        bool userRequested = false) =>
        logBodyVisible && (windowActive || uiAutomationMode || userRequested);

    private void RefreshVisibleLogSurface()
    {
        if (_isClosing || !LogBodyBorder.IsVisible)
        {
            return;
        }

        if (_rawLogView)
        {
            if (!LogRawTextBox.IsFocused)
            {
                LogRawTextBox.Text = BuildLogText();
            }
        }
        else
        {
            ApplyLogFilter();

            if (_visibleLogEntries.Count > 0
                && IsLogScrolledToBottom())
            {
                Dispatcher.UIThread.Post(ScrollLogToNewest, DispatcherPriority.Background);
            }
        }

        UpdateLogCountText();
    }

    private void EnsureLogScrollListener()
    {
        if (!_logBringIntoViewSuppressed)
        {
            // Bring-into-view requests from inside the log body are swallowed so item focus
            // changes do not scroll the list.
            LogBodyBorder.AddHandler(Control.RequestBringIntoViewEvent, (_, e) => e.Handled = true, RoutingStrategies.Bubble);
            _logBringIntoViewSuppressed = true;
        }

        if (_logScrollViewer != null)
        {
            return;
        }

        // The ScrollViewer exists only after the list template is applied; if not found yet, the
        // next call tries again.
        _logScrollViewer = LogsList.FindDescendantOfType<ScrollViewer>();
        if (_logScrollViewer != null)
        {
            _logScrollViewer.ScrollChanged += OnLogScrollChanged;
        }
    }

    private void OnLogScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Moves under half a pixel vertically are ignored so horizontal scrolling does not change
        // the stick-to-bottom state.
        if (Math.Abs(e.OffsetDelta.Y) < 0.5)
        {
            // X-only or no-movement change; vertical position unchanged.
            return;
        }

        // Scroll events caused by the app's own auto-tail are ignored, so they cannot clear the
        // stick-to-bottom flag.
        if (_logAutoScrollInFlight)
        {
            return;
        }

        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        // An 8 pixel slack counts being almost at the end as being at the bottom.
        var atBottom = viewer.Offset.Y >= viewer.Extent.Height - viewer.Viewport.Height - 8d;
        _logStickToBottom = atBottom;
    }

    private bool IsLogScrolledToBottom()
    {
        EnsureLogScrollListener();
        return _logStickToBottom;
    }

    private void ScrollLogToNewest()
    {
        if (_isClosing)
        {
            return;
        }

        var lastIndex = _visibleLogEntries.Count - 1;
        if (lastIndex < 0)
        {
            return;
        }

        _logAutoScrollInFlight = true;
        try
        {
            // Scroll failures are ignored; the in-flight flag is still reset in finally.
            LogsList.ScrollIntoView(lastIndex);
        }
        catch
        {
        }
        finally
        {
            // The flag is reset at Background priority, after the scroll events that
            // ScrollIntoView raised have been handled.
            Dispatcher.UIThread.Post(() => _logAutoScrollInFlight = false, DispatcherPriority.Background);
        }
    }

    private void UpdateLogCountText()
    {
        // The raw view counts diagnostic entries too; the list view counts only the main log and
        // caps shown at MaxRenderedLogLines.
        var total = _rawLogView ? _logEntries.Count + _diagnosticLogEntries.Count : _logEntries.Count;
        var shown = _rawLogView
            ? _logEntries.Count(ShouldShowLogEntry) + _diagnosticLogEntries.Count(ShouldShowLogEntry)
            : Math.Min(MaxRenderedLogLines, _logEntries.Count(ShouldShowLogEntry));
        if (shown == total)
        {
            LogCountText.Text = total == 1 ? Core.Localization.Loc.T("Dash_LogCount_One") : Core.Localization.Loc.TF("Dash_LogCount_Many", total);
            return;
        }

        var shownText = shown == 1 ? Core.Localization.Loc.T("Dash_LogCount_ShownOne") : Core.Localization.Loc.TF("Dash_LogCount_ShownMany", shown);
        var totalText = total == 1 ? Core.Localization.Loc.T("Dash_LogCount_TotalOne") : Core.Localization.Loc.TF("Dash_LogCount_TotalMany", total);
        LogCountText.Text = Core.Localization.Loc.TF("Dash_LogCount_Filtered", shownText, totalText);
    }

    private void SetLogFilter(LogFilter filter)
    {
        // The scroll ratio is read before the filter changes and restored after, so the view keeps
        // its relative position.
        var scrollRatio = GetLogScrollRatio(_rawLogView);
        _activeLogFilter = filter;
        ApplyLogFilter();
        UpdateLogFilterButtons();
        UpdateLogCountText();
        if (_rawLogView)
        {
            LogRawTextBox.Text = BuildLogText();
        }
        RestoreLogScrollRatio(_rawLogView, scrollRatio);
    }

    private void ApplyLogFilter()
    {
        // Filtering happens before TakeLast, so the rendered tail holds the newest matching
        // entries, not just the newest entries.
        var visible = _logEntries
            .Where(ShouldShowLogEntry)
            .TakeLast(MaxRenderedLogLines)
            .ToArray();

        LogDisplayTail.Apply(_visibleLogEntries, visible);
    }

    private bool ShouldShowLogEntry(LogEntryViewModel entry) =>
        _activeLogFilter switch
        {
            LogFilter.Important => IsImportantLogEntry(entry),
            LogFilter.Errors => entry.Level == "ERROR",
            _ => true,
        };

    private static bool IsImportantLogEntry(LogEntryViewModel entry)
    {
        if (entry.Level == "ERROR")
        {
            return true;
        }

        var message = entry.Message;
        // The "warn" check already matches "warning"; "HTTP 4" and "HTTP 5" are case-sensitive on
        // purpose to match status codes.
        return message.Contains("warning", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("warn", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("retry", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("conflict", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("locked", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("unsynced", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("attention", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("HTTP 4", StringComparison.Ordinal) ||
               message.Contains("HTTP 5", StringComparison.Ordinal);
    }

    private void UpdateLogFilterButtons()
    {
        AllLogsFilterButton.Classes.Set("logFilterActive", _activeLogFilter == LogFilter.All);
        ImportantLogsFilterButton.Classes.Set("logFilterActive", _activeLogFilter == LogFilter.Important);
        ErrorLogsFilterButton.Classes.Set("logFilterActive", _activeLogFilter == LogFilter.Errors);
    }

    // The banner reads differently for the two Transfers tabs: a received
    // transfer and a sent one each get their own title and wording.
    internal static (string Title, string Message) FileGoneToast(TransferDirection direction) =>
        direction == TransferDirection.Received
            ? (Core.Localization.Loc.T("Shell_NavTransfers"), Core.Localization.Loc.T("Transfers_ReceivedFileGone"))
            : (Core.Localization.Loc.T("Main_ToastTitle_Send"), Core.Localization.Loc.T("Main_FileNoLongerHere"));

    private void ShowToast(string title, string message)
    {
        ShowNotificationCard(VellaTor.Launcher.Cross.Controls.NotificationCategory.Info, title, message);
        AppendLog(message);
    }

    private void ShowFailureToast(string title, string message)
    {
        ShowNotificationCard(VellaTor.Launcher.Cross.Controls.NotificationCategory.Attention, title, message);
        AppendLog(message);
    }

    // [RX_COPY_CUE] A receive that produced clipboard CONTENT gets its own
    // notification category so the user knows what just landed.
    private void ShowClipboardArrivalToast(string title, string message)
    {
        ShowNotificationCard(VellaTor.Launcher.Cross.Controls.NotificationCategory.ClipboardReceived, title, message);
        AppendLog(message);
    }

    internal static (string ColorHex, string TextKey) DescribeFolderState(FolderSyncState state) => state switch
    {
        FolderSyncState.InSync => ("#55E49A", "Dash_State_InSync"),
        FolderSyncState.Checking => ("#9AA7B4", "Dash_State_Checking"),
        FolderSyncState.Connected => ("#9AA7B4", "Dash_State_Connected"),
        FolderSyncState.InitialSyncStalled => ("#FFB347", "Dash_State_InitialSyncStalled"),
        FolderSyncState.Syncing => ("#63D8F2", "Dash_State_Syncing"),
        FolderSyncState.Pending => ("#FFB347", "Dash_State_Pending"),
        FolderSyncState.NoDevices => ("#9AA7B4", "Dash_State_NoDevices"),
        FolderSyncState.NotSyncedHere => ("#9AA7B4", "Dash_State_NotSyncedHere"),
        FolderSyncState.NoLongerShared => ("#FFB347", "Dash_State_NoLongerShared"),
        FolderSyncState.AgentNotRunning => ("#FFB347", "Dash_State_AgentNotRunning"),
        FolderSyncState.Paused => ("#7C8696", "Dash_State_Paused"),
        FolderSyncState.Offline => ("#8A94A6", "Dash_State_Offline"),
        FolderSyncState.Error => ("#FF6B6B", "Dash_State_Error"),
        FolderSyncState.Idle => ("#9AA7B4", "Dash_State_Idle"),
        _ => ("#9AA7B4", "Dash_State_Idle"),
    };

    private void RelocalizeFolderStatusText(FolderViewModel vm)
    {
        // A stored diagnosis snapshot is projected again so its text follows the current language;
        // the plain state text is only the fallback.
        if (_lastDiagnosisSnapshotByFolder.TryGetValue(vm.FolderId, out var diagnosisSnapshot))
        {
            vm.ApplyStatusDiagnosis(FolderStatusDiagnosisProjector.Project(diagnosisSnapshot));
            return;
        }

        var (_, key) = DescribeFolderState(vm.SyncState);
        vm.StatusText = Core.Localization.Loc.T(key);
    }

    private void ApplyFolderState(FolderViewModel vm, FolderSyncState state)
    {
        // While a visual fixture is active, only the fixture painter may change folder state;
        // every live update is dropped.
        if (_qaVisualFixtureActive && !_qaVisualStatePainting)
        {
            return;
        }

        // Every painter lands here: overlay what the control plane knows about
        // this DEVICE — a folder this device stopped syncing stays a fact row
        // with a NotSyncedHere overlay, regardless of which state or painter
        // produced it. NoLongerShared is the confirmed agent truth (its
        // folder_blocked report), so it outranks the membership overlay.
        if (state != FolderSyncState.NoLongerShared
            && !vm.IsRootOverlapBlocked
            && IsFolderExcludedFromThisDevice(vm.FolderId))
        {
            state = FolderSyncState.NotSyncedHere;
        }

        // A pending root binding is a root-layer claim. It may own an assertive
        // local refusal, but it cannot override positive agent proof of sync or
        // an explicit device state already supported by fresh control-plane facts.
        var hasFreshRootBindingRefusal = HasRootBindingRefusal(vm.FolderId);
        // Paused, NoLongerShared, NotSyncedHere and Offline are device states that a root binding
        // refusal must not turn into Error.
        if (hasFreshRootBindingRefusal && state is not (
                FolderSyncState.Paused or
                FolderSyncState.NoLongerShared or
                FolderSyncState.NotSyncedHere or
                FolderSyncState.Offline)
            && RootBindingMayOwnDiagnosis(vm, _lastStatusByFolder.GetValueOrDefault(vm.FolderId), state))
        {
            state = FolderSyncState.Error;
        }

        FolderPresentationReducer.SetState(vm, state);
        // One timestamp serves as both the Checking start and the diagnosis clock, so the two
        // agree exactly for this application.
        var checkingSince = DateTimeOffset.UtcNow;
        if (state == FolderSyncState.Checking)
        {
            // TryAdd keeps the first Checking stamp, so repeated Checking paints do not push its
            // deadline further out.
            _folderCheckingSinceUtc.TryAdd(vm.FolderId, checkingSince);
        }
        else
        {
            // Any state other than Checking clears the stamp, so a later Checking starts a fresh
            // window.
            _folderCheckingSinceUtc.Remove(vm.FolderId);
        }

        if (state == FolderSyncState.NoLongerShared)
        {
            // The agent authoritatively reported its shared folder gone; stop
            // its stale access leases so the Files column stops advertising a
            // root that no longer exists on disk.
            DisableStaleFolderAccess(vm);
        }

        // A stale coordination-failure reason must not outlive the Error
        // state that justified it — the sequencer ranks the reason above
        // every friendly ownership verdict, so a leftover here would pin
        // the row to "Conflict" after it recovers.
        if (state != FolderSyncState.Error)
        {
            vm.AttentionReason = null;
            vm.AttentionIsSticky = false;
        }

        var (colorHex, textKey) = DescribeFolderState(state);
        vm.StatusColor = colorHex;
        // The time-ago suffix is shown only for InSync rows that have a recorded clean sync.
        vm.StatusText = state == FolderSyncState.InSync && vm.LastCleanSyncAt is not null
            ? Core.Localization.Loc.T(textKey) + " · " + LauncherHelpers.FormatTimeAgo(vm.LastCleanSyncAt)
            : Core.Localization.Loc.T(textKey);
        _lastStatusByFolder.TryGetValue(vm.FolderId, out var latestReport);
        // The row kind is stored before the diagnosis so later projections for this folder use the
        // same kind.
        var rowKind = RowKindForState(state, latestReport);
        _lastFolderRowKindByFolder[vm.FolderId] = rowKind;
        ApplyCanonicalFolderDiagnosis(vm, rowKind, latestReport, nowUtc: checkingSince);

        // A push to this folder while its detail panel is open means the
        // member set may have changed.
        if (_folderDetailOpenFolderId == vm.FolderId)
        {
            PopulateFolderDetail(vm.FolderId);
        }

        FolderStateRefresh.Request();
    }

    private FolderStatusDiagnosis ApplyCanonicalFolderDiagnosis(
        FolderViewModel vm,
        FolderRowKind rowKind,
        SyncStatusReport? report = null,
        string? refinementEvidence = null,
        FolderSyncState? diagnosisState = null,
        FolderStatusLocalCondition localCondition = FolderStatusLocalCondition.None,
        DateTimeOffset? nowUtc = null,
        DateTimeOffset? reportObservedUtc = null,
        SyncStatusReport? runStatus = null,
        string? fallbackMain = null,
        FolderSyncState? resting = null,
        FolderStatusLocalCondition local = FolderStatusLocalCondition.None,
        DateTimeOffset? observedUtc = null,
        DateTimeOffset? syncedUtc = null,
        DateTimeOffset? unverifiableSnapshotUtc = null,
        DateTimeOffset? coordinationStartedUtc = null)
    {
        // The later callers' names: runStatus is the report, resting the diagnosis state, local the
        // local condition, observedUtc the report's observation time; an unverifiable snapshot is
        // projected at the moment it became unverifiable; syncedUtc is when the report's state was
        // last verified; a held report's coordination start stands as its observation time, ahead of
        // the newest report's.
        report ??= runStatus;
        diagnosisState ??= resting;
        if (localCondition == FolderStatusLocalCondition.None) localCondition = local;
        reportObservedUtc ??= coordinationStartedUtc ?? observedUtc;
        nowUtc ??= unverifiableSnapshotUtc;
        if (report is not null && syncedUtc is not null && report.LastVerifiedUtc is null)
            report = report with { LastVerifiedUtc = syncedUtc };
        report ??= _lastStatusByFolder.GetValueOrDefault(vm.FolderId);
        _lastFolderRowKindByFolder[vm.FolderId] = rowKind;
        // A folder with no recorded report keeps default here, which the snapshot later turns into
        // null rather than a real timestamp.
        if (!_lastStatusReceivedUtcByFolder.TryGetValue(vm.FolderId, out var reportReceivedUtc))
        {
            reportReceivedUtc = default;
        }

        // An explicit observation time from the caller wins over the stored receive time for this
        // one projection.
        if (reportObservedUtc is { } explicitObservedUtc)
        {
            reportReceivedUtc = explicitObservedUtc;
        }

        _lastLegacyStatusByFolder.TryGetValue(vm.FolderId, out var legacyStatus);
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        _folderCheckingSinceUtc.TryGetValue(vm.FolderId, out var checkingSinceUtc);
        _folderUnprovenSince.TryGetValue(vm.FolderId, out var unprovenSince);
        _syncCheckProofByFolder.TryGetValue(vm.FolderId, out var syncCheckProof);
        // The authoritative role is read only for LocalChangesNotShared rows; other kinds leave it
        // null, and so CurrentRoleObservedUtc stays null too.
        var role = rowKind == FolderRowKind.LocalChangesNotShared
            ? ReadAuthoritativeFolderRole(vm.FolderId)
            : null;
        // Donor peers are resolved when either the row kind or the report's cause says the folder
        // is waiting for devices; otherwise they stay Unknown.
        var donorPeers = rowKind is FolderRowKind.WaitingForDevices ||
            (report is not null &&
             report.Cause == SyncCause.WaitingForDevices)
            ? ResolveDonorWaitPeers(vm.FolderId)
            : DonorWaitPeers.Unknown;
        // Canonical freshness rule: this report is Checking only while its own
        // observation is inside the shared freshness window (see
        // FolderPresentationReducer.StatusReportFreshnessWindow — a fresh
        // observation closes it early). The local check stamp above is a floor
        // for this very application: the agent's FIRST post-refresh report can
        // be byte-identical to the last one the launcher rendered (the state did
        // not change), which would otherwise leave the rule with no observation
        // strictly after the stamp and strand the row — and the Download button,
        // which mirrors Checking — while the agent is demonstrably alive. A
        // report from BEFORE the stamp can never narrow the window: this
        // application only ever follows a real check.
        var currentReportObservedAfterCheck = rowKind == FolderRowKind.Checking &&
            report is not null &&
            reportReceivedUtc != default &&
            reportReceivedUtc > checkingSinceUtc &&
            FolderPresentationReducer.ClassifyStatusRow(report, false, false) == FolderRowKind.Checking;
        // When the current report is itself a fresh Checking observation, its receive time
        // replaces the local check stamp as the start of the Checking window; otherwise the local
        // stamp stays the floor.
        var checkingBoundaryUtc = currentReportObservedAfterCheck
            ? reportReceivedUtc
            : checkingSinceUtc;
        var folderKeyEvidenceFresh = rowKind == FolderRowKind.FolderKeyUnavailable ||
            VellaTor.Core.Sync.SyncStatusIssueProjection.ReportsFolderKeyBlocked(report);
        // A root binding refusal becomes the local condition only when the caller passed none and
        // the binding may own the diagnosis for this report.
        if (localCondition == FolderStatusLocalCondition.None &&
            HasRootBindingRefusal(vm.FolderId) &&
            RootBindingMayOwnDiagnosis(vm, report))
        {
            localCondition = FolderStatusLocalCondition.RootBindingRefused;
        }
        // The "is A or B or C && ..." pattern binds the "or" list first, so the freshness checks
        // apply to all three signals; a legacy signal stamped in the future (now before
        // ObservedUtc) never counts as fresh.
        var freshLegacyApplyBlocker = legacyStatus.Signal is
                FolderStatusSignal.Error or
                FolderStatusSignal.FolderPathError or
                FolderStatusSignal.DiskFull &&
            now >= legacyStatus.ObservedUtc &&
            now - legacyStatus.ObservedUtc <= FolderPresentationReducer.StatusReportFreshnessWindow;
        // Incomplete agent observations replace the report with a local condition, but only when
        // no stronger local fact (device-fact resting state, exclusion, ended access, root overlap
        // or a fresh legacy apply blocker) already explains the row.
        if (localCondition == FolderStatusLocalCondition.None &&
            _agentUiRuns.IsIncomplete(vm.FolderId) &&
            !FolderPresentationReducer.IsDeviceFactRestingState(vm.SyncState) &&
            !IsFolderExcludedFromThisDevice(vm.FolderId) &&
            !vm.AccessEnded &&
            !vm.IsRootOverlapBlocked &&
            !freshLegacyApplyBlocker)
        {
            localCondition = FolderStatusLocalCondition.AgentObservationsIncomplete;
            // The report and its receive stamp are dropped together so the snapshot never pairs a
            // missing report with a stale observation time.
            report = null;
            reportReceivedUtc = default;
        }

        var snapshot = new FolderStatusDiagnosisSnapshot
        {
            State = diagnosisState ?? vm.SyncState,
            NotSyncedHere = vm.SyncState != FolderSyncState.NoLongerShared && IsFolderExcludedFromThisDevice(vm.FolderId),
            RowKind = rowKind,
            Report = report,
            ReportReceivedUtc = reportReceivedUtc == default ? null : reportReceivedUtc,
            LegacySignal = legacyStatus.Signal,
            LegacySignalObservedUtc = legacyStatus.ObservedUtc == default
                ? null
                : legacyStatus.ObservedUtc,
            CurrentRole = role,
            CurrentRoleObservedUtc = role is null ? null : now,
            NowUtc = now,
            AgentRunning = vm.SyncState != FolderSyncState.AgentNotRunning,
            RefinementEvidence = refinementEvidence,
            FolderKeyNeverOfferedLabel = folderKeyEvidenceFresh
                ? FolderKeyNeverOfferedLabel(vm)
                : null,
            FolderKeyNeverOfferedViewerIsOwner =
                vm.OwnershipKnown && vm.IsOwner,
            FolderKeyOfferDiagnostics = folderKeyEvidenceFresh
                ? FolderKeyOfferDiagnosticsLine(vm)
                : null,
            PeerDeviceNames = RelevantFolderDeviceNames(vm.FolderId),
            PeerDeviceNamesById = RelevantFolderDeviceNamesById(vm.FolderId),
            OnlinePeerDeviceIds = OnlineFolderPeerIds(vm.FolderId, now),
            DonorPeers = donorPeers,
            AppVersion = AppShell.GetDisplayVersion(),
            LocalCondition = localCondition,
            CheckingDeadlineUtc = checkingBoundaryUtc == default
                ? null
                : checkingBoundaryUtc + FolderPresentationReducer.StatusReportFreshnessWindow,
            InitialSyncDeadlineUtc = unprovenSince == default
                ? null
                : unprovenSince + InitialSyncWatchdog.DefaultStallWindow,
            SyncCheckDeadlineUtc = syncCheckProof?.ExpiresAtUtc
        };

        // The snapshot is kept per folder so a language change can re-project the same facts
        // without waiting for a new report.
        _lastDiagnosisSnapshotByFolder[vm.FolderId] = snapshot;
        var diagnosis = FolderStatusDiagnosisProjector.Project(snapshot);
        vm.ApplyStatusDiagnosis(diagnosis);
        // A caller's fallback line stands in only when the diagnosis gave the row no text.
        if (!string.IsNullOrWhiteSpace(fallbackMain) && string.IsNullOrWhiteSpace(diagnosis.RowText))
            vm.StatusText = fallbackMain;

        // The next wake-up is the earliest of the diagnosis's own deadline and the report's
        // timing, so the row is re-evaluated when one of them expires.
        var deadline = FolderStatusClock.NextDeadline(
            diagnosis.DecisionDeadlineUtc,
            report,
            reportReceivedUtc == default ? null : reportReceivedUtc,
            now);
        ScheduleFolderDiagnosisDeadline(vm.FolderId, deadline, now);
        return diagnosis;
    }

    private IReadOnlyList<string> RelevantFolderDeviceNames(string folderId)
    {
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var subscriptions))
        {
            return [];
        }

        return RelevantFolderDeviceNames(subscriptions, _deviceId);
    }

    private IReadOnlyDictionary<string, bool> BuildDevicePresenceMap()
    {
        // Device ids are compared without regard to case.
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var now = DateTimeOffset.UtcNow;
        foreach (var (deviceId, fact) in _presenceFacts.Facts)
        {
            var presence = DevicePresencePolicy.Resolve(fact.HeartbeatUtc, fact.LearnedUtc, now);
            // `None` = unknown: omit so the device-presence sources decide.
            if (presence != DevicePresence.None)
                map[deviceId] = presence == DevicePresence.Online;
        }

        return map;
    }
}
