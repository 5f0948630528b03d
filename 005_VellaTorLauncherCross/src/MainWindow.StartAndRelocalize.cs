using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
#nullable enable
// The launcher's main window.
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Avalonia.Controls.Window
{
    private async void TestClicked(object? sender, RoutedEventArgs e)
    {
        // Second click while checking cancels.
        var pending = _serverCheckCancel;
        // A non-null source means a check is still in flight; this click is then a cancel request,
        // not a new check.
        if (pending != null)
        {
            // A click inside the double-click window is ignored; a later
            // one cancels the running check.
            if (Environment.TickCount64 - _serverCheckStartedAtMs < (long)ServerCheckDoubleClickWindow.TotalMilliseconds)
            {
                return;
            }
            pending.TrySetResult();
            return;
        }
        var url = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            DiagLog.Fail("SERVER", "health-check", "invalid server url");
            AppendUserLog("Server URL is invalid.");
            return;
        }

        DiagLog.Step("SERVER", "health-check " + url);
        // RunContinuationsAsynchronously stops TrySetResult in a later click handler from running
        // this method's continuation inline inside that handler.
        var cancel = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _serverCheckCancel = cancel;
        _serverCheckStartedAtMs = Environment.TickCount64;
        SetTestingVisual(true);
        try
        {
            var check = HealthCheckAsync(url, TimeSpan.FromSeconds(8));
            // The health check itself is not cancelled; it is only abandoned and left to finish
            // within its 8-second limit while the UI returns at once.
            if (await Task.WhenAny(check, cancel.Task) != check)
            {
                // Keep the abandoned check's fault (rare — the contract is
                // not-healthy rather than faults) away from the unobserved
                // task sink.
                _ = check.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                DiagLog.Step("SERVER", "health-check cancelled by the user");
                AppendUserLog(Loc.T("Main_ServerCheckCancelled"));
                return;
            }
            var result = await check;
            if (result.IsHealthy)
            {
                Shell.SetRelayHealthStatus(true);
                DiagLog.Ok("SERVER", "health-check (" + result.Path + ")");
                AppendUserLog("Server health check: OK (" + result.Path + ")");
                ShowServerCheckResult(ServerCheckOutcome.Reachable);
            }
            else if (result.IsTransient)
            {
                // Server unreachable surfaces as a muted statement, never the
                // failure chip: an offline machine isn't a broken relay.
                Shell.SetRelayHealthStatus(null);
                // A transient result sets the relay status to null, not false, so the failure
                // state is not shown.
                DiagLog.Warn("SERVER", "health-check could not reach the server: " + result.Message);
                AppendUserLog("Could not reach the server: " + result.Message);
                ShowServerCheckResult(ServerCheckOutcome.Unreachable);
            }
            else
            {
                Shell.SetRelayHealthStatus(false);
                DiagLog.Fail("SERVER", "health-check", result.Message);
                AppendUserLog("Server health check failed: " + result.Message);
                ShowServerCheckResult(ServerCheckOutcome.Unhealthy);
            }
        }
        finally
        {
            // Only the check that installed this source clears the field, so a newer check started
            // meanwhile keeps its own cancel handle.
            if (ReferenceEquals(_serverCheckCancel, cancel))
            {
                _serverCheckCancel = null;
            }
            SetTestingVisual(false);
        }
    }

    /// <summary>The server check's outcomes: reachable shows a plain toast;
    /// the other two show a failure toast.</summary>
    internal enum ServerCheckOutcome
    {
        Reachable,
        Unreachable,
        Unhealthy,
    }

    /// <summary>Pure mapping from a check outcome to its toast title and body.</summary>
    internal static (string Title, string Body) ServerCheckResultText(ServerCheckOutcome outcome) => outcome switch
    {
        ServerCheckOutcome.Reachable => (Loc.T("ServerCheck_Ok_Title"), Loc.T("ServerCheck_Ok_Body")),
        ServerCheckOutcome.Unreachable => (Loc.T("ServerCheck_Unreachable_Title"), Loc.T("ServerCheck_Unreachable_Body")),
        _ => (Loc.T("ServerCheck_Unhealthy_Title"), Loc.T("ServerCheck_Unhealthy_Body")),
    };

    private void ShowServerCheckResult(ServerCheckOutcome outcome)
    {
        var text = ServerCheckResultText(outcome);
        // Only Reachable gets the plain toast. Unreachable and Unhealthy both use the failure
        // toast, each with its own text.
        if (outcome == ServerCheckOutcome.Reachable)
        {
            ShowToast(text.Title, text.Body);
        }
        else
        {
            ShowFailureToast(text.Title, text.Body);
        }
    }

    private void SetRunningVisual(bool running)
    {
        _syncRunningVisual = running;
        if (running)
        {
            StartButton.Classes.Add("running");
        }
        else
        {
            StartButton.Classes.Remove("running");
        }

        StartButtonText.Text = ResolveStartButtonText(running, IsDeviceIdentityBlocked);
    }

    /// <summary>
    /// Running wins over a blocked identity: a running engine always shows Stop, and Retry shows
    /// only while stopped and blocked.
    /// </summary>
    internal static string ResolveStartButtonText(bool running, bool identityBlocked)
        => Loc.T(running ? "Dash_Stop" : identityBlocked ? "Main_Retry" : "Dash_Start");

    private void SetTestingVisual(bool testing)
    {
        _testingVisual = testing;
        if (testing)
        {
            TestButton.Classes.Add("testing");
        }
        else
        {
            TestButton.Classes.Remove("testing");
        }

        TestButtonText.Text = testing ? Loc.T("Dash_TestCancel") : Loc.T("Dash_Test");
    }

    private void RelocalizeSettingsPanels()
    {
        // Relabelling is posted to the UI thread, so it can be requested from any thread and runs
        // after the current dispatch.
        Dispatcher.UIThread.Post(() =>
        {
            RefreshAccountStatus();
            if (_planState != null)
            {
                RenderSettingsPlanCard(_planState);
            }
        });
    }

    internal static string FormatFolderScopeTitle(string? folderLabel)
        => string.IsNullOrWhiteSpace(folderLabel) ? Loc.T("Main_FolderScopeTitle") : Loc.TF("Main_FolderScopeTitleNamed", folderLabel);

    private string ResolveFolderDisplayLabel(string? folderId, string? fallbackDisplayName = null)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return fallbackDisplayName ?? string.Empty;
        }

        // Presentation is applied before the lookup so DisplayLabel holds current text, such as
        // after a language change.
        FolderRowIdentityPresentation.Apply(_folderViewModels);
        var vm = _folderViewModels.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (vm != null && !string.IsNullOrWhiteSpace(vm.DisplayLabel))
        {
            return vm.DisplayLabel;
        }

        if (vm != null && !string.IsNullOrWhiteSpace(vm.DisplayName))
        {
            return vm.DisplayName;
        }

        var entry = _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (entry != null && !string.IsNullOrWhiteSpace(entry.DisplayName))
        {
            return entry.DisplayName;
        }

        // Fallback order: view-model label, then view-model name, then the configured entry's
        // name, then the caller's fallback, and finally the raw id.
        return !string.IsNullOrWhiteSpace(fallbackDisplayName) ? fallbackDisplayName : folderId;
    }

    private void RenderFolderScopeTitle()
    {
        if (!string.IsNullOrWhiteSpace(_scopeFolderId))
        {
            // The previous title is passed as the fallback, so a folder no longer listed keeps its
            // last shown name instead of its id.
            _folderScopeTitleName = ResolveFolderDisplayLabel(_scopeFolderId, _folderScopeTitleName);
        }

        FolderScopeTitleText.Text = FormatFolderScopeTitle(_folderScopeTitleName);
    }

    private void RelocalizeFolderScopeTitle()
    {
        Dispatcher.UIThread.Post(RenderFolderScopeTitle);
    }

    // State chips that the report replay does not redraw are relabelled in
    // place.
    internal static bool FolderStateChipNeedsRelocalize(FolderSyncState state, bool reportReplayed)
        => !reportReplayed
            && state is FolderSyncState.Idle or FolderSyncState.Connected or FolderSyncState.InitialSyncStalled
                or FolderSyncState.InSync or FolderSyncState.NoDevices or FolderSyncState.NotSyncedHere
                or FolderSyncState.NoLongerShared or FolderSyncState.AgentNotRunning
                or FolderSyncState.Paused or FolderSyncState.Offline;

    // A painted Error chip is relabelled in place only while its snapshot
    // still claims a local condition and no root binding refusal owns the row;
    // a revoked snapshot counts only while access is still ended.
    internal static bool PaintedErrorChipNeedsRelocalize(FolderSyncState state, FolderStatusDiagnosisSnapshot? snapshot, bool rootBindingRefused = false, bool accessStillEnded = true)
        => state == FolderSyncState.Error
            && snapshot != null
            && !rootBindingRefused
            && (snapshot.LocalCondition == FolderStatusLocalCondition.AccessRevoked
                    ? accessStillEnded
                    : snapshot.LocalCondition == FolderStatusLocalCondition.AgentObservationsIncomplete
                      || snapshot.RowKind is FolderRowKind.NoLongerInSync or FolderRowKind.NotSyncedHere);

    private void RelocalizePaintedErrorRow(FolderViewModel vm)
    {
        // A folder with no stored snapshot yields null here and takes the plain relabel path.
        if (_lastDiagnosisSnapshotByFolder.GetValueOrDefault(vm.FolderId)?.LocalCondition == FolderStatusLocalCondition.AccessRevoked)
        {
            // The revoked pane is repainted whole.
            PaintAccessRevoked(vm);
            return;
        }

        RelocalizeFolderStatusText(vm);
    }

    private void RelocalizeFolderStatusRows()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // The loop walks a copy, so apply calls that change the snapshot dictionaries
                // cannot break the enumeration.
                foreach (var (folderId, subscriptions) in _folderSubscriptionSnapshots.ToList())
                {
                    ApplyFolderSubscriptionSnapshotToCard(folderId, subscriptions);
                }

                foreach (var report in _lastStatusByFolder.Values.ToList())
                {
                    ApplyFolderStatusReport(report, replayed: true, recordTelemetry: false);
                }

                // Binding-refusal rows are painted outside the report path;
                // replay them in the new language too.
                RelocalizeRootBindingRefusals();

                // Re-derive the device summary and excluded note per row.
                foreach (var vm in _folderViewModels.ToList())
                {
                    if (vm.ShowAddDevices)
                    {
                        // The local device is excluded, so only other devices count toward the
                        // summary.
                        var shared = _folderSubscriptionSnapshots.TryGetValue(vm.FolderId, out var snapshot)
                            ? snapshot.Devices.Where(device => device.DeviceId != _deviceId).ToList()
                            : new List<FolderSubDevice>();
                        // The phones-only text needs at least one other device and none that
                        // support full folder sync. With no other devices, the plain text is
                        // shown.
                        vm.DeviceSummary = shared.Count > 0 && shared.All(device => !device.SupportsFullFolderSync)
                            ? Loc.T("Dash_DeviceSummary_OnlyThisPhonesOnly")
                            : Loc.T("Dash_DeviceSummary_OnlyThis");
                    }

                    if (_lastStatusByFolder.TryGetValue(vm.FolderId, out var report))
                    {
                        vm.ExcludedNote = DescribeExcludedNote(report);
                        vm.ExcludedNoteTooltip = report.UnreadableLocalFiles > 0
                            ? FolderStatusDiagnosisProjector.DescribeLocalUnreadable(report)
                            : Loc.T("Dash_Excluded_Tip");
                    }

                    // This mirrors the replay parameters above, so the guard and renderer stay in agreement about whether the report was replayed.
                    var reportReplayed = _lastStatusByFolder.ContainsKey(vm.FolderId) && !_agentUiRuns.IsIncomplete(vm.FolderId);
                    // A row whose report was replayed above is already redrawn, so relabelling it
                    // again is skipped.
                    if (FolderStateChipNeedsRelocalize(vm.SyncState, reportReplayed))
                    {
                        RelocalizeFolderStatusText(vm);
                    }
                    else if (PaintedErrorChipNeedsRelocalize(vm.SyncState, _lastDiagnosisSnapshotByFolder.GetValueOrDefault(vm.FolderId), HasRootBindingRefusal(vm.FolderId), vm.AccessEnded))
                    {
                        RelocalizePaintedErrorRow(vm);
                    }
                }

                // Re-render the translated sync-status line after the per-row replay.
                if (_structuredFolders.Count > 0)
                {
                    RefreshStructuredSyncStatus();
                }
                else
                {
                    RenderSyncStatusLine();
                }

                // The log count and the log view toggle hold translated text.
                UpdateLogCountText();
                RawLogsButton.Content = Loc.T(_rawLogView ? "Dash_LogPretty" : "Dash_LogRaw");
                if (_lastRelayQuota != null)
                {
                    RenderRelayUsage(_lastRelayQuota);
                }

                // Rows hold derived translated text; redraw it in the new
                // language.
                foreach (var vm in _folderViewModels)
                {
                    vm.RelocalizeDerivedText();
                }

                FolderRowIdentityPresentation.Apply(_folderViewModels);

                if (!string.IsNullOrWhiteSpace(_scopeFolderId))
                {
                    RenderFolderScopeTitle();
                }

                // The access drawer's title and warning hold translated text.
                if (FolderAccessDrawerHost?.FolderId is { } drawerFolderId)
                {
                    FolderAccessDrawerHost.UpdateFolderDisplayName(ResolveFolderDisplayLabel(drawerFolderId));
                    FolderAccessDrawerHost.RelocalizePendingInvitationsWarning();
                }

                // Painted progress rows hold translated text; the per-row
                // status replay above redraws status rows but not active
                // transfer rows.
                foreach (var vm in _folderViewModels)
                {
                    // A null result leaves the painted progress text as it is.
                    var refreshed = RelocalizedFolderProgressText(vm.ProgressText, _lastPaintedTransferByFolder.TryGetValue(vm.FolderId, out var transfer) ? transfer : null);
                    if (refreshed != null)
                    {
                        vm.ProgressText = refreshed;
                    }
                }

                // The detail overlay now shows status cards repainted in the
                // previous language above; re-populate it while it is open.
                var detailFolderId = _folderDetailOpenFolderId;
                // The id is read once into a local, so the check and the repopulate use the same
                // folder.
                if (detailFolderId != null && FolderDetailOverlay.IsVisible)
                {
                    PopulateFolderDetail(detailFolderId);
                }
            }
            catch (Exception ex)
            {
                Telemetry.CaptureNotice("Could not re-localize folder status rows after a language change: " + ex.GetType().Name, "localization", "folder-status-relabel-failed");
            }
        });
    }

    // The sync counters, transfer readout, share upload, contact book and
    // drawer hold translated text; a language switch redraws them in the new
    // language.
    private void RelocalizeSyncCounters()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Posted work can run after the window began closing; redrawing is skipped then.
            if (_isClosing)
            {
                return;
            }

            RenderSyncCounters();
            _telemetry.RelocalizeTransferReadout();
            RenderTransferReadout();
            RelocalizeShareUpload();
            _contactBookView?.RelocalizeSentInvitations();
            if (FolderAccessDrawerHost?.FolderId is { } drawerFolderId)
            {
                FolderAccessDrawerHost.UpdateFolderDisplayName(ResolveFolderDisplayLabel(drawerFolderId));
            }
            FolderAccessDrawerHost?.RelocalizePendingInvitationsWarning();
            MembershipPickerHost?.RelocalizeExistingMemberNotices();
        });
    }

    // The dashboard bottom-bar buttons hold translated text; redraw both (and
    // the status badge) in the new language.
    private void ReapplyDashboardButtonText()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                StartButtonText.Text = ResolveStartButtonText(_syncRunningVisual, IsDeviceIdentityBlocked);
                if (_testingVisual)
                {
                    TestButtonText.Text = Loc.T("Dash_TestCancel");
                }

                if (ConnectionBadge != null)
                {
                    UpdateConnectionBadge();
                }
            }
            catch (Exception ex)
            {
                Telemetry.CaptureNotice("Could not re-apply dashboard button labels after a language change: " + ex.GetType().Name, "localization", "dash-button-relabel-failed");
            }
        });
    }

    private async void StartClicked(object? sender, RoutedEventArgs e)
    {
        // Clicking while the runner is running or has a pending start means stop. A start still in
        // flight also means stop, unless the user already stopped sync.
        if (_folderRunner.IsRunning || _folderRunner.HasPendingStart || (_startClickInFlight && !_syncStoppedByUser))
        {
            StopAgent();
            return;
        }
        if (_startClickInFlight)
        {
            return;
        }
        // The epoch is captured before any await. If it changes while the start runs, this click
        // no longer owns the in-flight flag or the outcome.
        var clickEpoch = Volatile.Read(ref _agentStartRequestEpoch);

        _startClickInFlight = true;
        var clickAccount = _accountGeneration.Capture();
        // Faulted is the default so an exception thrown by TryStartSyncAsync is still reported as
        // a refusal, with the exception text as detail.
        var refusal = SyncStartRefusal.Faulted;
        string? detail = null;
        try
        {
            refusal = await TryStartSyncAsync(clickEpoch, clickAccount);
        }
        catch (Exception ex)
        {
            detail = ex.GetType().Name + ": " + ex.Message;
            DiagLog.Fail("AGENT", "start", detail, ex);
            Telemetry.CaptureError("\"Start syncing\" threw before the sync engine could start.", ex);
        }
        finally
        {
            // This clears the flag only while the epoch is unchanged, so a newer request's
            // in-flight flag is never reset by an older click.
            if (clickEpoch == Volatile.Read(ref _agentStartRequestEpoch))
            {
                _startClickInFlight = false;
            }
        }

        // A click overtaken by a newer request or by an account change reports nothing, so a
        // refusal never reaches the wrong account.
        if (clickEpoch != Volatile.Read(ref _agentStartRequestEpoch) || !_accountGeneration.IsCurrent(clickAccount))
        {
            return;
        }

        if (refusal != SyncStartRefusal.None)
        {
            // An explicit Start outcome is greppable in the session log and reported as a fingerprinted notice: otherwise the click looks like it did nothing.
            ReportSyncStartRefused(refusal, detail);
        }
    }

    // A paused folder, and one blocked on folder access or on the network,
    // keep their own card instead of being marked as Checking on start.
    internal static bool ShouldMarkFolderCheckingOnStart(FolderSyncState currentState, bool isPaused)
        => !isPaused && currentState is not (
            FolderSyncState.BlockedOnFolderAccess or FolderSyncState.BlockedOnNetwork);

    // A fresh explicit command must reassert the proven same-device identity
    // immediately, without merely piggybacking on the launch-time probe. The
    // shared in-flight result is intentionally taken first; the subsequent
    // validation is a new dedicated probe for this user gesture.
    private async Task<bool> EnsureDeviceIdentityForUserActionAsync(Func<bool>? admissionCurrent = null)
    {
        // Admission is checked before and after the await, because the awaited probe can outlast
        // the action that asked for it.
        if (admissionCurrent?.Invoke() is false) return false;
        var gate = _deviceIdentityReadyTask;
        // When no identity check has been started, there is nothing to wait on and the action is
        // let through.
        if (gate is null) return true;
        var identityReady = await gate;
        if (admissionCurrent?.Invoke() is false) return false;
        if (!SyncStartGate.ShouldRevalidateIdentity(identityReady))
        {
            return true;
        }

        DiagLog.Step("AUTH", "re-running the device identity check for an explicit user action");
        // The field is replaced with the new probe, so later callers await this fresh result
        // instead of the earlier one.
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
        return await _deviceIdentityReadyTask;
    }

    // A refused start is logged, shown to the user and reported as a notice.
    private void ReportSyncStartRefused(SyncStartRefusal refusal, string? detail)
    {
        DiagLog.Fail("AGENT", "start", detail ?? refusal.ToString());
        if (refusal == SyncStartRefusal.DeviceIdentityBlocked)
        {
            ReportDeviceIdentityBlocked();
        }
        else
        {
            var refusalMessage = Loc.T(SyncStartGate.MessageKey(refusal));
            AppendUserLog(refusalMessage);
            ShowToast(Loc.T("Main_ToastTitle_Sync"), refusalMessage);
        }
        Telemetry.CaptureNotice(
            $"\"Start syncing\" did not start the sync engine ({refusal})." + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail),
            "launcher-sync", SyncStartGate.Fingerprint(refusal));
    }

    // Drops configured folders that the server listing no longer contains; an empty listing removes nothing.
    private async Task<bool> RemoveStaleConfiguredFoldersAsync(string apiServerUrl, string accessToken, Func<bool>? admissionCurrent = null)
    {
        if (admissionCurrent?.Invoke() is false) return false;
        var serverFolders = await LoadServerFoldersAsync(apiServerUrl, accessToken);
        if (admissionCurrent?.Invoke() is false) return false;
        var liveFolderIds = serverFolders
            .Select(f => (f.FolderId ?? string.Empty).Trim())
            .Where(id => id.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // An empty set would mark every configured folder stale. Returning here keeps all folders
        // when the listing holds no usable id.
        if (liveFolderIds.Count == 0) return false;

        var (healthy, stale) = SplitConfiguredFoldersByLiveServerIds(_folders, liveFolderIds);
        if (stale.Count == 0) return false;

        foreach (var entry in stale)
        {
            AppendUserLog($"Skipped stale synced folder '{entry.DisplayName}' ({entry.LocalPath}) — it no longer exists on this account. Add it again to create a fresh relay folder.");
        }

        // Persist the removal intent before the rows disappear from the
        // list, so an interrupted save cannot bring a removed folder back.
        foreach (var entry in stale)
        {
            // Every stale id must be marked before the list changes. The first failed mark returns
            // before _folders is replaced, so no row disappears.
            if (!_folderRemovalPersistence.MarkPending(entry.FolderId))
            {
                ReportFolderRemovalIntentPersistenceFailure(entry.FolderId);
                return false;
            }
        }
        // The list is replaced only after every mark succeeded, and only then are the view models
        // and the pending removals refreshed and saved.
        _folders = healthy;
        RefreshFolderViewModels();
        await PersistPendingFolderRemovalsOnUiThreadAsync();
        return true;
    }

    // Unknown or malformed identities stay stale; only a non-empty id exactly present in the server snapshot is live.
    internal static (List<FolderEntry> Healthy, List<FolderEntry> Stale) SplitConfiguredFoldersByLiveServerIds(
        IEnumerable<FolderEntry>? folders,
        IReadOnlySet<string> liveFolderIds)
    {
        var healthy = new List<FolderEntry>();
        var stale = new List<FolderEntry>();
        if (folders is null) return (healthy, stale);
        // An empty live set keeps every folder healthy, matching the caller's guard, so this
        // method alone can never mark everything stale.
        if (liveFolderIds.Count == 0)
        {
            healthy.AddRange(folders);
            return (healthy, stale);
        }

        foreach (var entry in folders)
        {
            // Ids are trimmed and compared ordinally, so case matters here. "ab " matches "ab",
            // but "AB" does not, even though display lookups ignore case.
            var id = (entry.FolderId ?? string.Empty).Trim();
            if (id.Length > 0 && liveFolderIds.Contains(id))
            {
                healthy.Add(entry);
            }
            else
            {
                stale.Add(entry);
            }
        }
        return (healthy, stale);
    }

    /// <summary>Seeds the folders from a stored session.</summary>
    private bool SeedFoldersWithSession(AgentAuthSessionFile session)
        => SeedFoldersWithSession(
            session.AccessToken, session.AccessTokenExpiresAtUtc, session.RefreshToken, session.RefreshTokenExpiresAtUtc,
            session.DeviceId, session.ServerUrl);

    /// <summary>
    /// This forwards to the full overload, passing false and null for the three extra parameters.
    /// </summary>
    private bool SeedFoldersWithSession(
        string accessToken, DateTimeOffset accessTokenExpiresAtUtc, string refreshToken, DateTimeOffset refreshTokenExpiresAtUtc, string deviceId, string? serverUrl = null)
        => SeedFoldersWithSession(accessToken, accessTokenExpiresAtUtc, refreshToken, refreshTokenExpiresAtUtc, deviceId, false, null, serverUrl, null);
}
