/*
 * Checks the preconditions for starting sync in order and returns the first refusal reason, or
 * starts the folder agents and switches the window to its running state. The relay URL is read
 * once, and each await is followed by a re-check of IsDiagnosticStartAuthValid against the
 * request's epoch, account and relay. If that check fails, the method stops with
 * SyncStartRefusal.None. The order is device identity, internal-folder removal, folder and URL
 * checks, bootstrap session, stale-folder cleanup, token, poll interval, stopping old runs, and
 * agent dispatch. UI updates come only after dispatch is accepted.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;
using QrCoder = QRCoder.QRCodeGenerator;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// None is returned both on success and when the request has gone stale, so callers cannot tell
    /// those two cases apart from the result alone.
    /// </summary>
    internal async Task<SyncStartRefusal> DiagnosticsStartSyncRefusalAsync(long requestEpoch, long requestAccount)
    {
        var requestedRelay = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay))
        {
            return SyncStartRefusal.None;
        }
        try
        {
            // The flag is cleared before any check, so it stays cleared even when the start is
            // refused.
            _syncStoppedByUser = false;
            // The same validity check is passed in as a callback, so the helper can consult it
            // while it works.
            var deviceReady = await EnsureDeviceIdentityForUserActionAsync(() =>
                IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay));
            // A stale request returns None here without reporting DeviceIdentityBlocked.
            if (!IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay))
            {
                return SyncStartRefusal.None;
            }
            if (!deviceReady)
            {
                return SyncStartRefusal.DeviceIdentityBlocked;
            }
            var serverUrl = requestedRelay;
            // The token may be empty at this point. It can be filled later from the bootstrap
            // session.
            var accessToken = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
            // Internal .vellator paths are dropped and persisted before the empty-list check, so a
            // list holding only such paths reports NoFolders.
            var removedInternal = _folders.RemoveAll(f => IsInternalVellatorPath(f.LocalPath));
            if (removedInternal > 0)
            {
                AppendUserLog($"Skipped {removedInternal} internal .vellator folder(s) — they can't be synced.");
                RefreshFolderViewModels();
                SaveSettings();
            }
            if (_folders.Count == 0)
            {
                return SyncStartRefusal.NoFolders;
            }
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return SyncStartRefusal.ServerUrlMissing;
            }
            // Only absolute URIs pass, so a bare host name with no scheme yields ServerUrlInvalid.
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                return SyncStartRefusal.ServerUrlInvalid;
            }
            /* bootstrap before stale-folder cleanup */
            var authSession = await EnsureBootstrapSessionAsync(serverUrl, false, () =>
                IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay));
            if (!IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay))
            {
                return SyncStartRefusal.None;
            }
            /* skip only when session is truly anonymous */
            if (authSession is not null && !string.IsNullOrWhiteSpace(authSession.AccessToken))
            {
                var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
                var removedStale = await RemoveStaleConfiguredFoldersAsync(
                    apiBase, authSession.AccessToken, () =>
                    IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay));
                if (!IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay))
                {
                    return SyncStartRefusal.None;
                }
                // NoLiveFolders is returned only when the cleanup actually removed folders and
                // none are left. A list that was already empty was caught above.
                if (removedStale && _folders.Count == 0)
                {
                    return SyncStartRefusal.NoLiveFolders;
                }
                ReconcileRootFlags();
                // The stored relay token is preferred. The session token, trimmed, is used only
                // when no stored token exists.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    accessToken = authSession.AccessToken.Trim();
                }
            }
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return SyncStartRefusal.NoSession;
            }
            // The value must parse as a positive integer: "30" passes, while "0", "-5" or "abc"
            // give PollIntervalInvalid.
            if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds) || pollSeconds <= 0)
            {
                return SyncStartRefusal.PollIntervalInvalid;
            }
            var excludePatterns = _settingsView.CommittedExcludePatterns.Trim();
            if (!IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay))
            {
                return SyncStartRefusal.None;
            }
            /* clear run cards / stale row chips before start */
            _agentUiRuns.StopAll(DateTimeOffset.UtcNow);
            _folderRunner.StopProcesses(forceHard: false);
            DiagLog.Step("AGENT", $"start {_folders.Count} folder(s) server={serverUrl}");
            var dispatch = await SeedFoldersThenStartAgents(
                serverUrl, accessToken, pollSeconds, excludePatterns, authSession, false, null, "manual-start", null, null);
            if (!IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay))
            {
                return SyncStartRefusal.None;
            }
            // If dispatch is accepted with zero started and zero deferred, the method still goes
            // on to success.
            if (!dispatch.Accepted)
            {
                return SyncStartRefusal.NoAgentSpawned;
            }
            /* agent-managed UI uses run dispatch results */
            if (dispatch.Started > 0)
            {
                DiagLog.Ok("AGENT", $"spawned {dispatch.Started} agent process(es) — handshake continues in agent log");
            }
            if (dispatch.Deferred > 0)
            {
                DiagLog.Step("AGENT", $"start accepted; {dispatch.Deferred} folder lock probe(s) pending");
            }
            _syncStopping = false;
            foreach (var folderVm in _folderViewModels)
            {
                // Paused folders, those in certain states and those not startable here keep their
                // state instead of being shown as Checking.
                if (ShouldMarkFolderCheckingOnStart(folderVm.SyncState, folderVm.IsPaused) && !IsFolderNotStartableHere(folderVm))
                {
                    ApplyFolderState(folderVm, FolderSyncState.Checking);
                }
            }
            StopButton.IsEnabled = true;
            SetRunningVisual(true);
            UpdateSyncStatus("pending", "starting");
            // The refresh calls below are not awaited, so the method returns None while they are
            // still running.
            _telemetry.Reset();
            ApplyResetTransferUi();
            SaveSettings();
            _deviceRefreshTimer.Start();
            RefreshDevicesAsync();
            RefreshRelayUsageAsync();
            return SyncStartRefusal.None;
        }
        catch (OperationCanceledException) when (!IsDiagnosticStartAuthValid(requestEpoch, requestAccount, requestedRelay))
        {
            return SyncStartRefusal.None;
        }
    }
}
