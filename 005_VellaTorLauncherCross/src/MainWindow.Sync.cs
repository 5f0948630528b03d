using Avalonia.Controls;
using VellaTor.Launcher.Cross.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QRCoder;
using System.Net.Http;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Process = System.Diagnostics.Process;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// A null isCurrent means the caller cannot go stale, so only an explicit false aborts here.
    /// </summary>
    private async Task ReconcileSelfNameAsync(string serverName, Func<bool>? isCurrent = null)
    {
        if (isCurrent?.Invoke() == false) return;

        switch (LauncherHelpers.ResolveSelfNameAction(serverName, _deviceName, _pendingSelfRename))
        {
            case LauncherHelpers.SelfNameAction.ClearPending:
                // The queued change already reached the server's record.
                // Nothing left to upload.
                DiagLog.Ok("AUTH", $"server confirmed self-rename '{_pendingSelfRename}'");
                // Cleared only after logging, so the confirmation line still names the rename that
                // was queued.
                _pendingSelfRename = null;
                break;
            case LauncherHelpers.SelfNameAction.Adopt:
                AdoptServerSelfName(serverName);
                break;
            case LauncherHelpers.SelfNameAction.RetryRename:
                await RetrySelfRenameAsync(isCurrent);
                break;
        }
    }

    // PATCH the queued local device name until the server confirms it. A
    // definitive rejection, or an HTTP 4xx other than 401, clears the queue and
    // keeps the server's name. Every other failure leaves the queue intact for
    // the next reconcile cycle.
    private async Task RetrySelfRenameAsync(Func<bool>? isCurrent = null)
    {
        TransferOperationContext? owner = CaptureTransferContext();
        // The queued name is read once, so the value sent, logged and cleared is the one queued
        // when this attempt began, even if the field changes during the request.
        var pending = _pendingSelfRename;
        if (!IsTransferContextCurrent(owner, isCurrent)) return;
        if (string.IsNullOrWhiteSpace(pending)) return;

        // Without an absolute server URL there is nothing to PATCH. The queue is left as it is for
        // a later cycle.
        var server = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(server)
            || !Uri.TryCreate(server, UriKind.Absolute, out _)) return;

        var nameClient = BuildAccountNameClient(server,
            _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(server)),
            () => IsTransferContextCurrent(owner, isCurrent));

        var result = await nameClient.RenameDeviceAsync(server, _deviceId, pending);
        // The account or transfer context may have changed during the request. A stale answer must
        // not clear or log against the new context's queue.
        if (!IsTransferContextCurrent(owner, isCurrent)) return;

        if (result.IsSuccess)
        {
            _pendingSelfRename = null;
            DiagLog.Ok("AUTH", $"pending self-rename '{pending}' reached the server");
            return;
        }
        // 401 is left out on purpose. An expired or missing token is treated as retryable, so the
        // rename is tried again after re-authentication instead of being dropped.
        if (result.Outcome is NameChangeOutcome.InvalidName or NameChangeOutcome.DefinitiveRejection
            || (result.Outcome == NameChangeOutcome.HttpFailure
                && result.StatusCode is >= 400 and < 500 and not 401))
        {
            _pendingSelfRename = null;
            AppendUserLog($"The server rejected the device name \"{pending}\" (HTTP {result.StatusCode}); keeping the server's name.");
        }
        // Every other failure leaves the queue intact for the next
        // reconcile/file-event cycle.
    }
    private void NotifyNewAccountDevices(IReadOnlyList<AccountDeviceInfo> accountDevices)
    {
        // The stored session owner is preferred. The verified user id is the fallback. With
        // neither, nothing can be attributed to an account, so no device notices are raised.
        var ownerUserId = _auth.ReadAccountSession()?.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerUserId))
            ownerUserId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(ownerUserId))
            return;

        // Revoked devices and rows without an id never count as new. Lookups ignore case.
        var activeDevices = accountDevices
            .Where(device => !device.IsRevoked && !string.IsNullOrWhiteSpace(device.DeviceId))
            .ToDictionary(device => device.DeviceId!, StringComparer.OrdinalIgnoreCase);

        // Observe receives this device's own id, and gets the owner id so the state it tracks is
        // per account.
        foreach (var addedDeviceId in _accountDeviceNotifications.Observe(
                     ownerUserId,
                     activeDevices.Keys,
                     _deviceId))
        {
            // Observe can yield an id that is not in this snapshot's active set. Such an id gets
            // no card, because there is no device row to name.
            if (!activeDevices.TryGetValue(addedDeviceId, out var addedDevice))
                continue;

            // A blank device name falls back to the raw device id, so the notice never shows an
            // empty name.
            var name = string.IsNullOrWhiteSpace(addedDevice.DeviceName)
                ? addedDeviceId
                : addedDevice.DeviceName!;
            DiagLog.Step("AUTH", $"device_added noticed device={addedDeviceId}");
            var (title, body) = BuildDeviceAddedNotificationCopy(name);
            var (logLine, logLocal) = BuildDeviceAddedActivityLog(title, body);
            // The activity log gets a tagged line for the log file and an untagged one for local
            // display.
            AppendLogCore(logLine, true, logLocal);
            ShowNotificationCard(NotificationCategory.Attention, title, body, priority: 1);
        }
    }

    private static (string Title, string Body) BuildDeviceAddedNotificationCopy(string deviceName)
        => (Loc.T("Main_DeviceAdded_Title"), Loc.TF("Main_DeviceAdded_Body", deviceName));

    private static (string Line, string Local) BuildDeviceAddedActivityLog(string title, string body)
        => ($"(user) [device_added] {title}: {body}", $"(user) {title}: {body}");

    private Task CheckFolderMembersAsync(Task? devicesRefreshed = null)
    {
        // One logical refresh at a time.
        return _folderMembersRefreshGate.RunAsync(() => CheckFolderMembersCoreAsync(devicesRefreshed));
    }

    /// <summary>
    /// Every await below is followed by an account-generation check. If the account switches
    /// mid-refresh, the refresh is abandoned rather than writing the old account's rosters onto the
    /// new one.
    /// </summary>
    private async Task CheckFolderMembersCoreAsync(Task? devicesRefreshed)
    {
        // Removals queued before this pass are saved first, and again at the end for any queued
        // during it.
        await PersistPendingFolderRemovalsOnUiThreadAsync();
        var generation = _accountGeneration.Capture();
        var server = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(server)
            || !Uri.TryCreate(server, UriKind.Absolute, out _)) return;

        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(server);

        // Root flags are reconciled on the UI thread before polling, so folders whose root
        // vanished are parked or flagged before the filter below reads them.
        await Dispatcher.UIThread.InvokeAsync(ReconcileRootFlags);
        if (!_accountGeneration.IsCurrent(generation)) return;

        var nowUtc = DateTimeOffset.UtcNow;
        // ToList snapshots the view-model collection, so UI-thread changes during the awaits
        // cannot break the enumeration.
        var foldersToPoll = _folderViewModels.ToList()
            .Where(f =>
            {
                // A folder kept here while this device is off is still read, so a tick on another
                // device resumes it.
                if (IsFolderExcludedFromThisDevice(f.FolderId) && !IsFolderConfigured(f.FolderId)) return false;
                if (!f.IsOwner && !f.HasLocalBinding) return false; // discovered shares the user never joined: nothing to check
                if (_folderScrubMutates.Contains(f.FolderId)) return false;
                // A gone-parked folder is skipped until its deadline. Once the deadline has
                // passed, it is pushed a full interval forward before polling, so a still-gone
                // folder is probed at most once per interval. For example, with a 10-minute
                // interval and a deadline of 12:00, a pass at 12:03 polls the folder and sets the
                // next deadline to 12:13.
                if (_folderGoneParkedUntilUtc.TryGetValue(f.FolderId, out var parkedUntil))
                {
                    if (nowUtc < parkedUntil) return false;
                    _folderGoneParkedUntilUtc[f.FolderId] = nowUtc + FolderGoneRecheckInterval;
                }
                return true;
            })
            .ToList();

        var folderTokens = await ResolveAvailableFolderCredentialsAsync(
            foldersToPoll.Select(folder => folder.FolderId),
            folderId => BuildFolderApiTokenAsync(folderId, apiBase),
            (folderId, ex) => DiagLog.Warn("FOLDER-AUTH", $"credential resolution failed folder={folderId}: {ex.GetType().Name}"));
        if (!_accountGeneration.IsCurrent(generation)) return;
        // Each entry starts from the folder's current IsShared. Folders with no token, a failed
        // call or a non-success response keep their last known sharedness.
        var activeCollaboratorByFolder = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in foldersToPoll)
            activeCollaboratorByFolder[folder.FolderId] = folder.IsShared;

        foreach (var vm in foldersToPoll)
        {
            try
            {
                // A missing token can mean a failed resolution or no credential at all. Either
                // way, the folder is shown with an estimate instead of being dropped.
                if (!folderTokens.TryGetValue(vm.FolderId, out var tok))
                {
                    // Without a credential we cannot ask the server for members.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (IsFolderMembershipOptionalViewOnly(vm))
                        {
                            vm.MemberCount = null;
                            vm.MemberCountIsMeasured = false;
                            return;
                        }
                        // Optional view-only folders show no count. Every other folder keeps its
                        // last count, with a floor of 1 when there is none.
                        if (vm.MemberCount is <= 0 or null)
                            vm.MemberCount = 1;
                    });
                    if (!_accountGeneration.IsCurrent(generation)) return;
                    continue;
                }

                using var http = _auth.BuildBearerClient(tok, TimeSpan.FromSeconds(10));
                var response = await http.GetAsync($"{apiBase}/folders/{vm.FolderId}/members");
                if (!_accountGeneration.IsCurrent(generation)) return;

                // A non-success status changes nothing, so the previous roster and sharedness stay
                // in place.
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadFromJsonAsync<FolderMembersResponse>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (!_accountGeneration.IsCurrent(generation)) return;

                    var members = data?.Members ?? new List<FolderMemberDto>();
                    // "Shared" counts every non-pending member.
                    var hasActiveCollaborator = FolderSharedness.FromActiveMemberRoster(
                        members.Count(member => !string.Equals(member.Status, "pending", StringComparison.OrdinalIgnoreCase)));

                    activeCollaboratorByFolder[vm.FolderId] = hasActiveCollaborator;

                    await Dispatcher.UIThread.InvokeAsync(() => SetFolderSharedness(vm, hasActiveCollaborator));
                    if (!_accountGeneration.IsCurrent(generation)) return;

                    // Runs after the sharedness repaint and the generation check, so a stale
                    // roster never publishes a role.
                    PublishAuthoritativeFolderRole(vm.FolderId, members);
                }
            }
            catch (Exception ex)
            {
                // Keep the last known roster on a transient refresh failure.
                DiagLog.Warn("FOLDER-MEMBERS", $"members refresh failed folder={vm.FolderId}: {ex.GetType().Name}; keeping last known roster");
            }
        }

        // devices snapshot must be in hand before reconstructing pairings — the caller
        // supplies an already-started fetch, so the two refreshes overlap rather than serialize.
        if (devicesRefreshed is not null)
        {
            await devicesRefreshed;
            if (!_accountGeneration.IsCurrent(generation)) return;
        }

        // Online state from _devices is written after the catalog's, so it wins when both hold the
        // same id.
        var onlineById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var devVm in _deviceCatalog.Devices.ToList())
            if (!string.IsNullOrWhiteSpace(devVm.DeviceId))
                onlineById[devVm.DeviceId] = devVm.IsOnline;
        foreach (var devVm in _devices.ToList())
            if (!string.IsNullOrWhiteSpace(devVm.DeviceId))
                onlineById[devVm.DeviceId] = devVm.IsOnline;

        // One /subscriptions GET per shown folder, tolerating per-request failures.
        foreach (var vm in foldersToPoll)
        {
            if (!folderTokens.TryGetValue(vm.FolderId, out var tok))
            {
                // A folder without a credential is marked unmeasured instead of keeping an old
                // subscription list.
                await Dispatcher.UIThread.InvokeAsync(() => SetUnmeasuredDeviceListLocal(vm, "signed out"));
                if (!_accountGeneration.IsCurrent(generation)) return;
                continue;
            }

            // This call has a 15-second timeout, where the member call above has 10.
            var (outcome, subs, errorCode) = await new FolderSubscriptionClient(apiBase)
                .GetSubscriptionsWithErrorAsync(tok, vm.FolderId, TimeSpan.FromSeconds(15));
            if (!_accountGeneration.IsCurrent(generation)) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // NotFound/Gone proves the folder is gone from the relay (IsStaleFolderAccessOutcome),
                // Denied that this account's access to it is gone (left on another of its devices, or
                // removed by the owner): it is parked (skipped by this refresh until its recheck, its
                // agent stopped) and painted no longer shared.
                if (errorCode is "403" or "404" or "410")
                {
                    ParkAccessRevokedFolder(vm.FolderId);
                    return;
                }
                // The reason string goes into the published state, so an empty listing can be told
                // apart from one that could not be fetched.
                var reason = outcome switch
                {
                    SubscriptionOutcome.Measured => "ok",
                    SubscriptionOutcome.TransportFailed => "fetch failed",
                    SubscriptionOutcome.HttpFailed => $"no listing; HTTP {(string.IsNullOrWhiteSpace(errorCode) ? "failure" : errorCode)}",
                    _ => "not measured",
                };
                var wasOff = IsFolderExcludedFromThisDevice(vm.FolderId);
                PublishMeasuredSubscriptionState(vm, subs, reason);
                // This device turned off or on again on another device: the folder pauses here,
                // its entry and path kept, or resumes in place. The stored NotSyncedHere resting
                // state tells "was off" on the first poll after a restart.
                var self = subs?.Devices.FirstOrDefault(device => string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase));
                if (self is not null && self.Enabled == wasOff)
                {
                    PersistFolderRestingStateIfChanged(vm.FolderId, self.Enabled ? FolderSyncState.Synced : FolderSyncState.NotSyncedHere);
                    _folderRunner.SetSubscriptionDisabled(vm.FolderId, !self.Enabled);
                    SetFolderPaused(vm.FolderId, !self.Enabled);
                }
                // Kept paused while off, it reads as not synced here, also after a restart.
                if (vm.SyncState != FolderSyncState.NotSyncedHere)
                    TryPaintExcludedFolder(vm);
                // Suppressed folders have any orphan banner removed instead of being re-evaluated.
                if (_orphanedFolderBannerSuppressed.Contains(vm.FolderId))
                    ClearBannerFromCard(vm.FolderId);
                else
                    PublishOrphanBannerForFolder(vm.FolderId);
            });
            if (!_accountGeneration.IsCurrent(generation)) return;
        }

        await PersistPendingFolderRemovalsOnUiThreadAsync();
    }

    /// <summary>
    /// Blank ids and case-insensitive duplicates are resolved only once. A resolver that throws is
    /// reported and left out, as is one that returns a blank token, so the caller sees only usable
    /// credentials and one bad folder cannot stop the rest.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, string>> ResolveAvailableFolderCredentialsAsync(
        IEnumerable<string> folderIds,
        Func<string, Task<string?>> resolve,
        Action<string, Exception>? resolutionFailed = null)
    {
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folderId in folderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var token = await resolve(folderId);
                if (!string.IsNullOrWhiteSpace(token))
                    resolved[folderId] = token;
            }
            catch (Exception ex)
            {
                resolutionFailed?.Invoke(folderId, ex);
            }
        }
        return resolved;
    }

    private void ParkConfirmedGoneFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        // The poll deadline and the runner's park flag are set before the stop request, so a poll
        // or re-arm in between sees the folder as parked.
        _folderGoneParkedUntilUtc[folderId] = DateTimeOffset.UtcNow + FolderGoneRecheckInterval;
        _folderRunner.SetAccessParked(folderId, true);
        // The runner is copied to a local, so the background stop uses the runner in place at park
        // time. Stop failures are swallowed, because the park itself has already been recorded.
        var runner = _folderRunner;
        _ = Task.Run(() => { try { runner.StopProcessForFolder(folderId); } catch { } });
    }

    private void ParkRootMissingFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId) || IsFolderExcludedFromThisDevice(folderId)) return;
        var index = _folders.FindIndex(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // The parked flag is saved, logged and reported only on the first transition. Later calls
        // only stop the process and repaint.
        if (index >= 0 && !_folders[index].RootMissingParked)
        {
            _folders[index] = _folders[index] with { RootMissingParked = true };
            SaveSettings();
            DiagLog.Warn("FOLDER", $"local root for folder {folderId} was deleted outside the app; parked \u2014 it will not be recreated or re-downloaded until the user re-adds it");
            Telemetry.CaptureNotice("A synced folder's local root was deleted outside the app; the folder was parked instead of being silently recreated and re-downloaded.", "launcher-sync", "launcher-root-missing-parked");
        }
        // The missing root always stops its owning process, whichever OS or
        // provider deleted the tree.
        var runner = _folderRunner;
        _ = Task.Run(() => { try { runner.StopProcessForFolder(folderId); } catch { } });
        // The row is repainted only when the policy allows it.
        var vm = _folderViewModels.FirstOrDefault(v => string.Equals(v.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (vm is not null && RootMaterializationPolicy.ShouldPaintRootMissingRow(
                hasActiveAccess: true, // not excluded: the guard above returned otherwise
                folderPaused: vm.IsPaused))
            PaintRootMissing(vm);
    }

    private void ParkAccessRevokedFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;

        // An explicit voluntary departure is not the same fact as an owner
        // revoking access. If a stale runner reports completion after the user
        // already left, keep the LeftByCurrentUser vocabulary and never tell the
        // user that access was taken away by someone else.
        if (_folders.Any(folder =>
                string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase)
                && folder.AccessRemovalReason == FolderAccessRemovalReason.LeftByCurrentUser))
        {
            ParkFolderLeftByCurrentUser(folderId);
            return;
        }

        // Computed before ParkConfirmedGoneFolder adds the key. Otherwise every call would look
        // like a repeat.
        var firstTransition = !_folderGoneParkedUntilUtc.ContainsKey(folderId);
        ParkConfirmedGoneFolder(folderId);

        // Park the ROW on the folder's own identity only — its path, account
        // binding, and the owner-taken warning state all stay exactly as they were,
        // so a later fix, re-link, or an answer that does confirm access can take
        // over normally. The local path is never re-pointed at the current
        // account's own folder.
        var vm = _folderViewModels.FirstOrDefault(v => string.Equals(v.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (vm is not null)
            PaintAccessRevoked(vm);

        if (!firstTransition) return; // 403s recur every poll; log only the transition

        DiagLog.Warn("DEVICES", $"access to shared folder '{folderId}' was revoked by its owner; parked — its local path is NOT re-pointed at any folder of this account");
        AppendUserLog(Loc.T("Main_LogShareAccessRevoked"));
        Telemetry.CaptureNotice("A shared folder's access was revoked by its owner; the folder was parked with its original binding instead of being re-pointed at this account's own folder.", "launcher-sync", "launcher-share-access-revoked");
    }

    private void ParkFolderLeftByCurrentUser(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        var index = _folders.FindIndex(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var alreadyLeft = index >= 0 && _folders[index].AccessRemovalReason == FolderAccessRemovalReason.LeftByCurrentUser;
        // The stored resting state is removed even when the folder is not in _folders. Settings
        // are saved if either change happened.
        var resumePauseErased = _folderRestingStates.Remove(folderId);
        if (index >= 0 && !alreadyLeft)
            _folders[index] = _folders[index] with { AccessRemovalReason = FolderAccessRemovalReason.LeftByCurrentUser, Paused = false };
        if ((index >= 0 && !alreadyLeft) || resumePauseErased) SaveSettings();
        var firstTransition = !_folderGoneParkedUntilUtc.ContainsKey(folderId);
        ParkConfirmedGoneFolder(folderId);
        var vm = _folderViewModels.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (vm is not null) PaintAccessLeft(vm);
        // The notice is skipped only when the folder was already marked as left and already
        // parked. A new leave, or the first park of an old one, still reports.
        if (alreadyLeft && !firstTransition) return;
        AppendUserLog(Loc.T("Main_LogFolderLeft"));
        Telemetry.CaptureNotice("The current member left a shared folder; syncing stopped and local files were retained.", "launcher-sync", "launcher-share-left-by-current-user");
    }

    private void ClearFolderAccessRemovalReason(string folderId)
    {
        var index = _folders.FindIndex(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // A no-op when there is no recorded reason, so no extra unpark or save happens.
        if (index < 0 || _folders[index].AccessRemovalReason == FolderAccessRemovalReason.None) return;
        _folders[index] = _folders[index] with { AccessRemovalReason = FolderAccessRemovalReason.None };
        // The runner's park flag is lifted together with the reason. The poll deadline in
        // _folderGoneParkedUntilUtc is left unchanged here.
        _folderRunner.SetAccessParked(folderId, false);
        SaveSettings();
    }

    private void PaintAccessRevoked(FolderViewModel vm)
    {
        // Deliberately leaves LocalPath, HasLocalBinding, and the owner-taken
        // warning state untouched (see ParkAccessRevokedFolder) — this paints a
        // resting verdict, it does not desync the account binding or clear the
        // identity-change warning.
        vm.IsOwner = false;
        // Preserve the share's identity: this folder is still a share, it's
        // just access-revoked right now.
        vm.IsShared = true;
        DisableStaleFolderAccess(vm);
        FolderPresentationReducer.SetState(vm, FolderSyncState.Error);
        // Orange marks a warning, not an error.
        vm.StatusColor = "#FFB347"; // Theme.Warning - valid but not Healthy
        // Sticky: a revoked-access warning stays until access returns.
        vm.AttentionIsSticky = true;
        ApplyCanonicalFolderDiagnosis(
            vm,
            FolderRowKind.RestingUnchanged,
            runStatus: null,
            fallbackMain: Loc.T("Dash_Attention_AccessRevoked"),
            resting: FolderSyncState.NoLongerShared,
            local: FolderStatusLocalCondition.AccessRevoked);
    }

    // Paint for an explicit voluntary departure; the warning stays sticky.
    private void PaintAccessLeft(FolderViewModel vm)
    {
        vm.IsOwner = false;
        vm.IsShared = true; // indefinite: share identity persists across every resting verdict
        DisableStaleFolderAccess(vm);
        FolderPresentationReducer.SetState(vm, FolderSyncState.NoLongerShared);
        vm.StatusColor = "#FFB347";
        vm.AttentionIsSticky = true;
        ApplyCanonicalFolderDiagnosis(
            vm,
            FolderRowKind.RestingUnchanged,
            runStatus: null,
            fallbackMain: null,
            resting: null,
            local: FolderStatusLocalCondition.VoluntaryLeave);
    }

    // A synced folder whose local root vanished gets a sticky root-missing
    // warning row. Hidden on excluded devices, where the folder is intentionally
    // inactive.
    private void PaintRootMissing(FolderViewModel vm)
    {
        // Excluded folders get the excluded paint instead of a root-missing warning.
        if (TryPaintExcludedFolder(vm)) return;
        FolderPresentationReducer.SetState(vm, FolderSyncState.Error);
        vm.StatusColor = "#FFB347";
        vm.AttentionIsSticky = true;
        ApplyCanonicalFolderDiagnosis(
            vm,
            FolderRowKind.RootMissing,
            runStatus: null,
            fallbackMain: null,
            resting: null,
            local: FolderStatusLocalCondition.None);
    }

    private bool IsFolderExcludedFromThisDevice(string folderId)
    {
        // When the server snapshot lists this device, its Enabled flag decides. The runner's
        // disabled flag and the stored NotSyncedHere resting state apply only when the device is
        // not listed.
        var snapshot = _folderSubscriptionSnapshots.GetValueOrDefault(folderId);
        var server = snapshot?.Devices.FirstOrDefault(device => string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase));
        if (server is not null) return !server.Enabled;
        return _folderRunner.IsSubscriptionDisabled(folderId)
            || (_folderRestingStates.TryGetValue(folderId, out var token)
                && RestingStateFromToken(token) == FolderSyncState.NotSyncedHere);
    }

    // Fast, bounded review of every configured path after a delete, unplug,
    // reconnect, or cold restart. A vanished root is parked and the folder stays
    // parked until the user re-adds it or the root returns.
    private void ReconcileRootFlags() => ReconcileRootFlags(observedRoots: null);

    private void ReconcileRootFlags(IReadOnlyDictionary<string, bool>? observedRoots)
    {
        var changed = false;
        var nowUtc = DateTimeOffset.UtcNow;
        List<string>? toPark = null;
        for (var i = 0; i < _folders.Count; i++)
        {
            var folder = _folders[i];
            // Folders with no path, and internal paths, never count as established or missing.
            if (string.IsNullOrWhiteSpace(folder.LocalPath) || IsInternalVellatorPath(folder.LocalPath)) continue;
            // A cached path that was never sampled in this observation is
            // unknown, not missing: skip it without touching either flag.
            if (observedRoots is not null && !observedRoots.ContainsKey(folder.LocalPath)) continue;
            // A supplied observation is used as given. Only a null map probes the disk, and that
            // probe blocks.
            var exists = observedRoots is not null ? observedRoots[folder.LocalPath] : Directory.Exists(folder.LocalPath);

            // A recovered occurrence clears its private grace timer whether the
            // folder is merely unestablished or already parked for disappearance.
            if (exists) _rootMissingSinceUtc.Remove(folder.FolderId);

            // The grace window separates a first-run default from a known root
            // that disappeared during the app's lifetime.
            if (folder.RootEstablished && !folder.RootMissingParked)
            {
                if (!exists)
                {
                    // The first miss only starts the grace timer. Parking can happen on a later
                    // pass, once the policy judges the elapsed time enough. A root that is gone
                    // just once is never parked.
                    if (!_rootMissingSinceUtc.TryGetValue(folder.FolderId, out var missingSinceUtc))
                        _rootMissingSinceUtc[folder.FolderId] = nowUtc;
                    else if (RootMaterializationPolicy.ShouldParkMissingRoot(
                        RootMaterializationPolicy.Decide(
                            exists,
                            folder.RootEstablished,
                            folder.RootMissingParked),
                        skewTolerantElapsed: nowUtc - missingSinceUtc,
                        folder.AccessRemovalReason != FolderAccessRemovalReason.None,
                        excludedFromThisDevice: IsFolderExcludedFromThisDevice(folder.FolderId)))
                    {
                        (toPark ?? (toPark = new List<string>())).Add(folder.FolderId);
                    }
                }
            }
            // RootEstablished is never cleared once set.
            else if (exists)
            {
                if (folder.RootMissingParked) DiagLog.Ok("FOLDER", $"local root for folder {folder.FolderId} is back on disk; resuming normal supervision");
                // A root seen on disk is marked established and unparked together. A first-run
                // default therefore becomes supervised once it exists.
                _folders[i] = folder with { RootEstablished = true, RootMissingParked = false };
                changed = true;
            }
        }
        if (changed) SaveSettings();

        // Park each folder whose grace window ran out, on the UI thread.
        if (toPark is null) return;
        foreach (var folderId in toPark)
        {
            // The timer is cleared so a later disappearance starts a new grace window.
            _rootMissingSinceUtc.Remove(folderId);
            // Parking touches UI-bound rows and settings. Off the UI thread it is posted, and
            // skipped if the window is closing by then.
            if (Dispatcher.UIThread.CheckAccess()) ParkRootMissingFolder(folderId);
            else Dispatcher.UIThread.Post(() => { if (!_isClosing) ParkRootMissingFolder(folderId); });
        }
    }

    // Clears poll suppression immediately so the folder takes effect
    // this cycle rather than after the recheck interval.
    private void UnparkRecoveredFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        // Only a folder that was actually gone-parked is unparked. That way the notice gate is
        // re-armed just once per recovery.
        if (!_folderGoneParkedUntilUtc.TryRemove(folderId, out _)) return;
        _folderGoneNoticeGate.Rearm(folderId);
        _folderRunner.SetAccessParked(folderId, false);
        DiagLog.Ok("FOLDER", $"folder {folderId} is reachable again; resuming its agent and normal polling");
    }

    private void SuperviseFolderAgent(FolderViewModel vm)
    {
        // While the device identity is blocked, no agent is restarted.
        if (_deviceIdentityBlocked) return;

        // A running agent resets the supervisor's escalation and needs no status refresh.
        if (_folderRunner.IsRunningFor(vm.FolderId))
        {
            // Running again: clear the "not running" escalation for this folder so
            // it can restart cleanly the next time an agent genuinely exits.
            _agentSupervisor.Evaluate(vm.FolderId, isRunning: true, DateTimeOffset.UtcNow);
            return;
        }

        // The status is invalidated before the startup wait below, so a missing agent shows even
        // while restart is deferred.
        InvalidateStructuredFolderStatus(vm.FolderId);
        RefreshStructuredSyncStatus();

        // Wait for any pending startup or discovered-folder start to finish.
        if (_discoveredFolderStartTask is { IsCompleted: false }
            || _startupFolderPreparation is { IsCompleted: false })
        {
            return;
        }

        var decision = _agentSupervisor.Evaluate(vm.FolderId, isRunning: false, DateTimeOffset.UtcNow);

        // Telemetry escalates only when the user has not stopped sync. A user stop explains the
        // missing agent.
        if (decision.ShouldNotify && !_syncStoppedByUser)
        {
            Telemetry.CaptureNotice(
                $"Folder has had no agent process for {decision.MissingFor.TotalMinutes:0} min despite {decision.Attempt} re-arm attempt(s), while the server reports it shared and this device enabled.",
                "launcher-sync", "launcher-agent-not-running");
        }

        if (decision.Action != AgentSupervisorAction.Restart) return;

        // The user deliberately stopped sync: do not re-arm.
        if (ColdStartRefusedByUserStop(!_folderRunner.IsRunning, _syncStoppedByUser))
        {
            DiagLog.Step("AGENT", $"folder {vm.FolderId} has no owning agent; not re-arming — sync is stopped");
            return;
        }

        DiagLog.Step("AGENT", $"folder {vm.FolderId} has no owning agent -> re-arm attempt {decision.Attempt}");
        // A re-arm needs the account access token, not a folder token.
        var token = _auth.ReadAccountSession()?.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            DiagLog.Warn("AGENT", $"cannot re-arm folder {vm.FolderId}: this device has no account session");
            return;
        }
        StartAgentsForDiscoveredFolders(token, vm.FolderId);
    }

    private void QueueFolderAgentRearm(string folderId)
    {
        // Add returns false when a loop for this folder already exists, so each folder has at most
        // one re-arm loop.
        if (_isClosing || string.IsNullOrWhiteSpace(folderId) || !_agentRearmLoops.Add(folderId)) return;
        _ = RearmExitedFolderLoopAsync(folderId);
    }
}
