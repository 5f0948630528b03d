/*
 * Resumes folder sync agents and the remote-access listener on launch, retries approval of a
 * pending join with shared-key storage retry, and revokes a device from the confirmation overlay.
 * StartAllAgentsAsync captures the account generation and the start-request epoch up front and
 * re-checks them after every await, so a sign-out or a newer start request quietly abandons an
 * older one. Before it seeds folders and starts agents, it requires device identity, a relay
 * bearer token, server-confirmed folder membership and no preparation already in flight. The
 * revoke handler likewise captures a transfer context and drops results once the window is closing
 * or that context has changed.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.DesktopUpdate;
using Avalonia.Platform.Storage;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the folder start was accepted and, if remote access is enabled, its
    /// listener is running; every early exit returns false except the no-folder-work path.
    /// </summary>
    private async Task<bool> StartAllAgentsAsync(bool forceSessionRefresh = false)
    {
        // Any later change to either the generation or the epoch marks this start as superseded.
        var generation = _accountGeneration.Capture();
        var startEpoch = Volatile.Read(ref _agentStartRequestEpoch);

        bool IsStartCurrent() =>
            _accountGeneration.Capture() == generation &&
            Volatile.Read(ref _agentStartRequestEpoch) == startEpoch;

        // Preparation also stops once the user has stopped sync; plain start currency does not
        // check that flag.
        bool IsPreparationCurrent() => IsStartCurrent() && !_syncStoppedByUser;

        // Given to the preparation step so each folder path is rechecked against staleness and
        // internal app-data locations.
        bool IsFolderPathEligible(string localPath) => IsStartCurrent() && !IsInternalVellatorPath(localPath);

        if (!IsStartCurrent() || UploadLedgerStartup.BlocksFolderAgents)
        {
            return false;
        }
        // A device-identity task that finishes with false aborts the start.
        if (_deviceIdentityReadyTask != null && !await _deviceIdentityReadyTask)
        {
            return false;
        }
        if (!IsStartCurrent())
        {
            return false;
        }

        await MaybeRefreshSessionProactivelyAsync(forceSessionRefresh);
        if (!IsStartCurrent())
        {
            return false;
        }

        // The remote-access listener is started independently of folders, and its running state is
        // folded into the final result.
        if (_remoteAccessEnabled)
        {
            StartRemoteAccessListener(true, false);
        }
        var remoteAccessReady = !_remoteAccessEnabled || _remoteAccess.IsRunning;
        // If agents are already running, a start is pending, or there are no folders, there is
        // nothing more to start, so only remote-access readiness decides the result.
        if (_folderRunner.IsRunning || _folderRunner.HasPendingStart || _folders.Count == 0)
        {
            return remoteAccessReady;
        }

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return false;
        }
        var bearerToken = _auth.GetAccountAccessTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            return false;
        }

        // Null means membership could not be confirmed, which is different from an empty list;
        // only null keeps agents stopped.
        var authoritativeFolderIds = await LoadAuthoritativeBearerFolderIdsAsync(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl), bearerToken);
        if (!IsStartCurrent())
        {
            return false;
        }
        if (authoritativeFolderIds is null)
        {
            DiagLog.Warn("AUTH", "startup folder membership could not be confirmed; keeping agents stopped until the next refresh");
            return false;
        }

        // Non-numeric, zero or negative poll values fall back to 3 seconds, so "0" or "abc" both
        // give 3.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds) || pollSeconds <= 0)
        {
            pollSeconds = 3;
        }
        var excludePatterns = _settingsView.CommittedExcludePatterns.Trim();

        // Another startup preparation or discovered-folder start is still in flight.
        var pendingPreparation = _startupFolderPreparation;
        // Refuses to overlap an unfinished preparation or discovered-folder start, so concurrent
        // calls cannot prepare the same folders twice.
        if (pendingPreparation != null && !pendingPreparation.IsCompleted)
        {
            return false;
        }
        var discoveredFolderStart = _discoveredFolderStartTask;
        if (discoveredFolderStart != null && !discoveredFolderStart.IsCompleted)
        {
            return false;
        }

        UpdatePendingFolderSessionEligibility();
        // Never run an agent over an internal app-data path.
        var eligibleFolders = _folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderId) &&
                !string.IsNullOrWhiteSpace(folder.LocalPath) &&
                !IsInternalVellatorPath(folder.LocalPath))
            .ToArray();

        var userId = GetConfiguredUserId();
        var deviceId = ResolveAgentLaunchDeviceId();
        // Ordinal comparison, so folder IDs match case-sensitively.
        var authoritativeIds = new HashSet<string>(authoritativeFolderIds, StringComparer.Ordinal);
        // The task is stored in the field before it is awaited, so a concurrent call sees it as in
        // flight at the check above.
        _startupFolderPreparation = StartupFolderSessionPreparation.PrepareAsync(
            eligibleFolders,
            authoritativeIds,
            userId,
            deviceId,
            serverUrl,
            IsPreparationCurrent,
            IsFolderPathEligible,
            _auth.PrepareStartupFolderSession,
            PrepareStartupFolderKeyHandoffs(generation, userId, deviceId, serverUrl, startEpoch, null));
        var preparation = await _startupFolderPreparation;
        // Staleness is checked again after the await; a null session means nothing could be
        // prepared.
        if (!IsStartCurrent() || _syncStoppedByUser || preparation.Session is null)
        {
            return false;
        }

        // Folders whose path is in Rejoin are parked as access-revoked, and folders ready under
        // their (id, path) pair are unparked; all other folders are left as they are.
        foreach (var folder in eligibleFolders)
        {
            if (preparation.Rejoin.Contains(folder.LocalPath))
            {
                ParkAccessRevokedFolder(folder.FolderId);
            }
            else if (preparation.Ready.ContainsKey((folder.FolderId, folder.LocalPath)))
            {
                UnparkRecoveredFolder(folder.FolderId);
            }
        }
        // Rejoin folders are reported to the user and to telemetry but are never seeded.
        if (preparation.Rejoin.Count > 0)
        {
            AppendUserLog($"{preparation.Rejoin.Count} folder(s) belong to a different account and need to be rejoined; they were left untouched.");
            Telemetry.CaptureNotice(
                $"Refused to seed a new session into {preparation.Rejoin.Count} folder(s) owned by a different account; rejoin required.",
                "account-transition",
                new[] { "folder-session-owner-mismatch" });
        }

        var outcome = await SeedFoldersThenStartAgents(serverUrl, bearerToken, pollSeconds, excludePatterns, preparation.Session, false, null, "startup-resume", null, preparation);
        if (outcome.Accepted)
        {
            if (outcome.Started > 0)
            {
                DiagLog.Ok("AGENT", $"resumed {outcome.Started} agent process(es) on launch (persisted session)");
            }
            if (outcome.Deferred > 0)
            {
                DiagLog.Step("AGENT", $"startup accepted; {outcome.Deferred} folder lock probe(s) pending");
            }
            StopButton.IsEnabled = true;
            SetRunningVisual(true);
            UpdateSyncStatus("pending", "starting");
            // Compares the reported start count with live processes; for example, 3 started but 2
            // alive logs one folder with no owning agent.
            var liveProcessCount = _folderRunner.LiveProcessCount;
            if (liveProcessCount < outcome.Started)
            {
                DiagLog.Warn("AGENT", $"resumed {outcome.Started} agent process(es) but only {liveProcessCount} are alive; {outcome.Started - liveProcessCount} folder(s) have no owning agent");
                Telemetry.CaptureNotice(
                    $"Agent resume mismatch on launch: reported {outcome.Started} resumed, {liveProcessCount} live. {outcome.Started - liveProcessCount} folder(s) have no owning agent process.",
                    "agent-lifecycle",
                    new[] { "agent-resume-count-mismatch" });
            }
        }
        // Both conditions must hold; the non-short-circuit & gives the same result as && here
        // because both operands are plain bools.
        return outcome.Accepted & remoteAccessReady;
    }

    private async Task ApproveJoinRetryStorageAsync()
    {
        // Acts only when the retry request still matches the pending join; otherwise the stale
        // retry button is hidden.
        var requestId = _joinGrantStorageRetryRequestId;
        if (string.IsNullOrEmpty(requestId) || !string.Equals(requestId, _pendingJoinRequestId, StringComparison.Ordinal))
        {
            ApproveJoinRetryStorageButton.IsVisible = false;
            return;
        }
        // Disabled before the await to block repeated clicks during the decision.
        ApproveJoinRetryStorageButton.IsEnabled = false;
        await DecidePendingJoinAsync(approved: true, allowSharedKeyStorageRetry: true);
    }

    private async void RevokeDeviceConfirmClicked(object? sender, RoutedEventArgs e)
    {
        string? revokedId = null;
        var deviceId = _pendingRevokeDeviceId;
        // Without a pending device ID, the overlay is simply closed.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            CloseRevokeDeviceOverlayClicked(sender, e);
            return;
        }

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var apiToken = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        // Captured so that results arriving after the awaits below can be discarded if the
        // transfer context changed.
        var transferContext = CaptureTransferContext();
        RevokeDeviceConfirmButton.IsEnabled = false;
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        // The relay token is cleared when the stored session does not allow this relay, leaving
        // only the account bearer as a credential.
        if (!_auth.StoredSessionAllowsRelay(apiBase))
        {
            apiToken = string.Empty;
        }

        string? accountBearer = null;
        // A failure to resolve the account bearer is only logged; revoke can still go ahead with
        // the relay token.
        try
        {
            accountBearer = await ResolveAccountBearerAsync(apiBase);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("DEVICES", "could not resolve account session before revoke: " + ex.Message);
        }
        if (_isClosing || !IsCurrentTransferContext(transferContext))
        {
            return;
        }
        // At least one credential is required, otherwise the button is re-enabled and the user is
        // asked to sign in.
        if (string.IsNullOrWhiteSpace(apiToken) && string.IsNullOrWhiteSpace(accountBearer))
        {
            RevokeDeviceConfirmButton.IsEnabled = true;
            ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.T("Main_SignInToRevoke"));
            return;
        }

        DiagLog.Step("DEVICES", "revoke deviceId=" + deviceId);
        var inviteService = new InviteService(serverUrl, apiToken, AppendLog);
        InviteResult<RevokeDeviceResponse> result;
        try
        {
            result = await inviteService.RevokeDeviceAsync(deviceId, "revoked from launcher", string.IsNullOrWhiteSpace(accountBearer) ? null : accountBearer);
            // On AuthRejected with a bearer, the account session is refreshed once and the revoke
            // retried with the new access token; the relay token stays unchanged.
            if (!result.IsSuccess && result.FailureReason == InviteFailureReason.AuthRejected && !string.IsNullOrWhiteSpace(accountBearer))
            {
                var refreshed = await _auth.TryRefreshAccountSessionAsync(apiBase);
                if (refreshed != null && !string.IsNullOrWhiteSpace(refreshed.AccessToken))
                {
                    DiagLog.Step("DEVICES", "revoke deviceId=" + deviceId + " retry-after-token-refresh");
                    accountBearer = refreshed.AccessToken;
                    result = await inviteService.RevokeDeviceAsync(deviceId, "revoked from launcher", accountBearer);
                }
            }
        }
        catch (Exception ex)
        {
            // The button is re-enabled so the user can retry after an exception.
            RevokeDeviceConfirmButton.IsEnabled = true;
            DiagLog.Fail("DEVICES", "revoke deviceId=" + deviceId, "threw", ex);
            ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.TF("Main_FailedToRevokeDevice", ex.Message));
            return;
        }
        if (_isClosing || !IsCurrentTransferContext(transferContext))
        {
            return;
        }

        if (!result.IsSuccess)
        {
            RevokeDeviceConfirmButton.IsEnabled = true;
            // Uses the server message when present, otherwise the failure reason name.
            var reason = result.ErrorMessage ?? result.FailureReason.ToString();
            DiagLog.Fail("DEVICES", "revoke deviceId=" + deviceId, result.FailureReason.ToString());
            ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.TF("Main_FailedToRevokeDevice", reason));
            return;
        }

        // Falls back to the device ID when no display name was recorded.
        var deviceName = _pendingRevokeDeviceName ?? deviceId;
        revokedId = deviceId;
        CloseRevokeDeviceOverlayClicked(sender, e);
        _devicesView.SetKeyRecoveryStatus(Loc.T("Main_KeysCheckAfterRevoke"));
        ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.TF("Main_DeviceRevoked", deviceName));
        await RefreshDevicesAsync();
        // If the refreshed catalog still lists the device (case-insensitive ID match), the revoke
        // is reported as an anomaly despite the success response.
        if (_deviceCatalog.Devices.Any(d => string.Equals(d.Id, revokedId, StringComparison.OrdinalIgnoreCase)))
        {
            DiagLog.Fail("DEVICES", "revoke deviceId=" + revokedId, "anomaly-still-present-after-success");
            ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.T("Main_DeviceStillPresentAfterRevoke"));
        }
    }
}
