/*
 * Handles the folder and device chores behind a signed-in session. SeedFoldersWithSession filters
 * folders, decides whether a missing root may be recreated, checks which account owns each folder,
 * and writes the new session into each one it accepts. The device list is filled first from the
 * settings cache, then refreshed by RefreshDevicesAsync. Each refresh swaps its own
 * CancellationTokenSource into _deviceRefreshCts and cancels the previous one. A result is applied
 * only while that token source is still the current one and the account generation captured at the
 * start is still current. Proactive session refresh, folder-key handoff, full-scan requests and
 * transfer polling after a join are also started from here.
 */
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Walks the given folders, or all folders when scope is null. Returns whether every attempted
    /// WriteAgentAuthSession call returned true. Skipped folders and folders refused for belonging
    /// to another account do not make the result false.
    /// </summary>
    private bool SeedFoldersWithSession(string accessToken, DateTimeOffset accessTokenExpiresAtUtc, string refreshToken, DateTimeOffset refreshTokenExpiresAtUtc, string deviceId, bool allowAccountLinkRehome, IReadOnlySet<string>? accountLinkRehomeFolderIds = null, string? serverUrl = null, IReadOnlyList<FolderEntry>? scope = null)
    {
        var refusedPaths = new List<string>();
        var allWritesSucceeded = true;
        foreach (var folder in scope ?? _folders)
        {
            // These folders get no session at all: those with no id or path, internal paths,
            // paused folders, folders whose access was removed, folders with a root-binding
            // refusal, and folders waiting for a rebind.
            if (string.IsNullOrWhiteSpace(folder.FolderId)
                || string.IsNullOrWhiteSpace(folder.LocalPath)
                || IsInternalVellatorPath(folder.LocalPath)
                || folder.Paused
                || folder.AccessRemovalReason != FolderAccessRemovalReason.None
                || HasRootBindingRefusal(folder.FolderId)
                || _pendingFolderRebinds.Contains(folder.FolderId))
            {
                continue;
            }

            // The decision uses whether the directory exists now plus the folder's RootEstablished
            // and RootMissingParked flags. Both skip outcomes leave the folder without a new
            // session.
            var rootDecision = RootMaterializationPolicy.Decide(Directory.Exists(folder.LocalPath), folder.RootEstablished, folder.RootMissingParked);
            if (rootDecision is RootSpawnDecision.SkipConfirmedMissing or RootSpawnDecision.SkipMissingParked)
            {
                // A skip that leaves the agent unseeded is warned about and sent to telemetry
                // every time. The quieter parked case is stepped into the log only when the
                // (account generation, folder id) pair is newly added, so repeated seeds in the
                // same generation stay silent.
                if (RootMaterializationPolicy.SkipLeavesAgentUnseeded(rootDecision))
                {
                    DiagLog.Warn("AUTH", "not seeding session into " + folder.LocalPath + ": its local root is gone and must not be recreated here");
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Skipped the auth-session seed for a folder whose local root is missing; its agent starts without a session.", "launcher-auth", new[] { "seed-skipped-root-missing" });
                }
                else if (_parkedSeedLogEpisodes.Add((_accountGeneration.Capture(), folder.FolderId)))
                {
                    DiagLog.Step("AUTH", "skipping session seed for root-missing-parked folder " + folder.LocalPath);
                }

                continue;
            }

            // The root is created before the session is written. If creation fails, only this
            // folder is skipped, and the return value is not affected.
            if (rootDecision == RootSpawnDecision.Materialize)
            {
                try
                {
                    Directory.CreateDirectory(folder.LocalPath);
                }
                catch (Exception err)
                {
                    DiagLog.Fail("AUTH", "materialize-root", "could not create sync root " + folder.LocalPath, err);
                    VellaTor.Core.Diagnostics.Telemetry.CaptureError("Could not create a folder's local sync root before seeding its auth session; its agent starts without one.", err);
                    continue;
                }
            }

            try
            {
                // Reading the previous owner is best effort. Any read failure leaves the hint
                // null, and the ownership decision proceeds from there.
                string? previousOwnerHint = null;
                try
                {
                    previousOwnerHint = _auth.ReadAgentAuthSession(folder.LocalPath)?.OwnerUserId;
                }
                catch
                {
                    // an unreadable existing file is handled by the write step
                }

                // Membership counts as live when the server already lists the folder id. It also
                // counts when account-link rehoming is allowed and the id is in the given set.
                // With allowAccountLinkRehome false, the set is ignored.
                var folderId = (folder.FolderId ?? string.Empty).Trim();
                var folderHasLiveMembership = folderId.Length > 0
                    && (_knownLiveServerFolderIds.Contains(folderId)
                        || (allowAccountLinkRehome && (accountLinkRehomeFolderIds?.Contains(folderId) ?? false)));
                // On RejoinRequired, the folder is parked and recorded for the summary below, and
                // its session file is not touched. Every other outcome unparks the folder and goes
                // on to write the session.
                var ownershipAction = FolderSessionOwnership.Decide(previousOwnerHint, _verifiedUserId, folderHasLiveMembership);
                if (ownershipAction == FolderSessionAction.RejoinRequired)
                {
                    refusedPaths.Add(folder.LocalPath);
                    ParkConfirmedGoneFolder(folderId);
                    DiagLog.Warn("AUTH", $"not seeding session into {folder.LocalPath}: it belongs to a different account (owner '{Redact(previousOwnerHint)}', current '{Redact(_verifiedUserId)}'); rejoin required");
                    continue;
                }

                UnparkRecoveredFolder(folderId);
                if (ownershipAction == FolderSessionAction.ClaimLegacy)
                {
                    DiagLog.Step("AUTH", "recording account ownership for pre-ownership folder " + folder.LocalPath);
                }
                else if (ownershipAction == FolderSessionAction.RehomeVerifiedMembership)
                {
                    DiagLog.Warn("AUTH", $"server-confirmed membership rehoming live folder {folderId} from owner '{Redact(previousOwnerHint)}' to '{Redact(_verifiedUserId)}'");
                }

                // Write the full tuple under this login's verified identity.
                if (!_auth.WriteAgentAuthSession(accessToken, accessTokenExpiresAtUtc, refreshToken, refreshTokenExpiresAtUtc, folder.LocalPath, deviceId, _verifiedUserId, true, true, serverUrl))
                {
                    // A false return from the write marks the whole seed as incomplete and tells
                    // the user the session write was deferred.
                    allWritesSucceeded = false;
                    AppendLogCore(Loc.T("Auth_SessionWriteDeferred"), false, null);
                }
            }
            catch (Exception err)
            {
                AppendLogCore(Loc.T("Auth_SessionWriteDeferred"), false, null);
                DiagLog.Fail("AUTH", "write-agent-session", "unexpected session write exception", err);
            }
        }

        // Refusals are reported once, as a count, instead of once per folder.
        if (refusedPaths.Count > 0)
        {
            AppendUserLog($"{refusedPaths.Count} folder(s) belong to a different account and need to be rejoined; they were left untouched.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Refused to seed a new session into {refusedPaths.Count} folder(s) owned by a different account; rejoin required.", "account-transition", new[] { "folder-session-owner-mismatch" });
        }

        return allWritesSucceeded;
    }

    /// <summary>
    /// When Mac key-access recovery is supported, the key is written only through the custody
    /// binding built from the settings user id and this device id. A missing or invalid binding, or
    /// a failed custody write, throws instead of falling back to the plain handoff file.
    /// </summary>
    private void WriteGlobalFolderKeyHandoff(string folderId, FolderKey key)
    {
        if (MacKeyAccessRecoveryProcess.IsSupported)
        {
            var owner = _settingsService.Raw?.UserId;
            var binding = string.IsNullOrWhiteSpace(owner) ? null : MacOwnKeyBinding.FromSettings(_settingsService.Raw, owner, _deviceId);
            if (binding is null
                || !binding.IsValid
                || !MacOwnKeyCustody.TryWriteFolderHandoff(LauncherRuntimeOptions.GetVellaTorPath(Array.Empty<string>()), binding, folderId, key))
            {
                throw new InvalidOperationException("The verified folder-key handoff is paused by local key custody.");
            }

            return;
        }

        FolderKeyHandoff.WriteToPath(FolderRunnerService.GetFolderKeyHandoffPath(folderId), key);
    }

    private static string Redact(string? userId)
    {
        if (!string.IsNullOrWhiteSpace(userId))
        {
            return userId.Trim().Substring(0, Math.Min(8, userId.Trim().Length)) + "…";
        }

        return "<none>";
    }

    private void StopClicked(object? sender, RoutedEventArgs e)
    {
        StopAgent();
    }

    /// <summary>
    /// Requests a scan by dropping a fullscan.request file, holding the current UTC time in
    /// round-trip "O" format, into the active folder's .vellator directory. The directory is
    /// created first if needed, and any IO error is shown to the user.
    /// </summary>
    private void FullScanClicked(object? sender, RoutedEventArgs e)
    {
        var path = GetActiveFolderPath().Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            AppendUserLog("Sync folder is required.");
            return;
        }

        try
        {
            var dir = Path.Combine(path, ".vellator");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "fullscan.request"), $"{DateTimeOffset.UtcNow:O}");
            AppendUserLog("Full scan requested.");
        }
        catch (Exception err)
        {
            AppendUserLog("Full scan request failed: " + err.Message);
        }
    }

    /// <summary>
    /// Posting to the UI thread makes the retry run after the current UI work finishes, rather than
    /// inside the caller.
    /// </summary>
    private void SchedulePendingFolderSessions()
    {
        Dispatcher.UIThread.Post(RetryPendingFolderSessions, default(DispatcherPriority));
    }

    /// <summary>
    /// Uses a filter close to the seeding skip rules, with RootMissingParked standing in for the
    /// root decision. The recovery is updated under the current account generation.
    /// </summary>
    private void UpdatePendingFolderSessionEligibility()
    {
        _pendingFolderSessionRecovery?.UpdateEligibility(
            _accountGeneration.Capture(),
            _folders
                .Where(folder => !folder.Paused
                    && !folder.RootMissingParked
                    && folder.AccessRemovalReason == FolderAccessRemovalReason.None
                    && !HasRootBindingRefusal(folder.FolderId)
                    && !_pendingFolderRebinds.Contains(folder.FolderId))
                .Select(folder => folder.LocalPath.Trim()));
    }

    /// <summary>
    /// Eligibility is refreshed before the request, so the retry sees the folder set as it is now,
    /// tagged with the same generation.
    /// </summary>
    private void RetryPendingFolderSessions()
    {
        UpdatePendingFolderSessionEligibility();
        _pendingFolderSessionRecovery?.Request(_accountGeneration.Capture());
    }

    /// <summary>
    /// The timer is started only if it is not already running. The cache seed runs first so the
    /// page can show devices before the network refresh, which is started without being awaited.
    /// </summary>
    private void StartDeviceListAutoRefresh()
    {
        if (!_deviceRefreshTimer.IsEnabled)
        {
            _deviceRefreshTimer.Start();
        }

        SeedDeviceRosterFromCache();
        RefreshDevicesAsync();
    }

    private void ResumeAccountBackgroundServicesAfterJoin()
    {
        StartDeviceListAutoRefresh();
        RecoverRehomedTransfersAndPollAsync();
    }

    /// <summary>
    /// The snapshot time is taken before any polling. Retirement then only removes attention
    /// entries for items missing from data gathered after that moment. The sources are polled one
    /// after another before the result is checked on the UI thread.
    /// </summary>
    private async Task RecoverRehomedTransfersAndPollAsync()
    {
        var snapshotStartedUtc = DateTimeOffset.UtcNow;
        var tickContext = CaptureTransferContext();
        await RecoverRehomedTransfersAsync();
        var incomingComplete = await PollIncomingTransfersAsync();
        await RefreshContactSendCapabilityAsync(RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')), false);
        await PollContactOffersAsync();
        await PollContactClipboardOffersAsync();
        await PollContactClipboardSentAsync();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Completion only authorizes absence-based retirement when every
            // contributing source returned the complete current login fact.
            if (!IsCurrentTransferContext(tickContext) || !CanRetireTransferAttention(
                incomingComplete,
                new TransferSourceRefreshState[] { ContactOfferSourceStateFor(tickContext), ContactClipboardSourceStates.Item2 }))
            {
                return;
            }

            // The present-id set combines outgoing transfers, incoming transfers, contact offers
            // plus clipboard offer keys, and received records belonging to this transfer context.
            RetireVanishedTransferAttention(
                TransfersPresentIds(
                    _transferViewModels.Select(transfer => transfer.Id),
                    _incomingTransfers.Select(transfer => transfer.Id),
                    _contactOffers.Select(offer => offer.Id).Concat(_contactClipboardOffers.Keys),
                    _receivedStore.ForOwner(tickContext).Select(record => record.Id)),
                snapshotStartedUtc);
        });
    }

    /// <summary>
    /// Runs at most once, because the flag is set before any other check. An empty cache or a
    /// failure is therefore not retried. A list that already holds live devices is left alone.
    /// </summary>
    private void SeedDeviceRosterFromCache()
    {
        if (_deviceRosterSeeded)
        {
            return;
        }

        _deviceRosterSeeded = true;
        if (_devices.Count > 0)
        {
            return;
        }

        try
        {
            // Cache entries become device infos. A LastSeenUtcMs of zero or less becomes
            // DateTimeOffset.MinValue, and the fifth argument is always false.
            var cachedTargets = (_settingsService.Raw?.ClipboardDevices ?? new List<ClipboardDeviceCacheEntry>())
                .Select(device => new AccountDeviceInfo(
                    device.DeviceId, device.DeviceName, device.Platform,
                    device.LastSeenUtcMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(device.LastSeenUtcMs) : DateTimeOffset.MinValue,
                    false, device.Enabled))
                .ToList();
            var roster = ManualTransferTargetPolicy.ForDevicesPage(cachedTargets, _deviceCatalog.LocalDeviceId, DateTimeOffset.UtcNow);
            if (roster.Count == 0)
            {
                return;
            }

            foreach (var item in roster)
            {
                _devices.Add(item);
            }

            _manualSendView.LoadDevices(_manualTransferTargets);
            RefreshDevicesView();
            _devicesView.SetScreenState(DevicesScreenState.Populated);
        }
        catch (Exception err)
        {
            DiagLog.Warn("DEVICES", "device-roster cache seed skipped: " + err.GetType().Name + ": " + err.Message);
        }
    }

    /// <summary>
    /// Refreshes only when a refresh token exists and is unexpired. Unless forced, it also waits
    /// until the access token has ten minutes or less left. For example, 15 minutes left returns
    /// early, while 5 minutes left refreshes. The in-flight flag stops overlapping calls and is
    /// cleared in finally.
    /// </summary>
    private async Task MaybeRefreshSessionProactivelyAsync(bool force = false)
    {
        if (_proactiveRefreshInFlight)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var session = _auth.ReadAccountSession();
        if (session is null || string.IsNullOrWhiteSpace(session.RefreshToken) || session.RefreshTokenExpiresAtUtc <= now)
        {
            return; // no/expired refresh token — nothing to refresh
        }

        if (!force && session.AccessTokenExpiresAtUtc > now.AddMinutes(10))
        {
            return; // access token still comfortably live
        }

        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return;
        }

        _proactiveRefreshInFlight = true;
        try
        {
            if (await _auth.TryRefreshAccountSessionAsync(serverUrl) is not null)
            {
                DiagLog.Ok("AUTH", "proactive session refresh + fan-out to all folders");
                return;
            }

            // If the account refresh fails, a folder session with an unexpired access token may be
            // promoted to become the account session instead.
            var folderSession = await GetOrRefreshAnyFolderAuthSessionAsync(serverUrl);
            if (folderSession is not null
                && !string.IsNullOrWhiteSpace(folderSession.AccessToken)
                && folderSession.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
                && _auth.TryPromoteFolderSessionToAccount(folderSession))
            {
                DiagLog.Ok("AUTH", "proactive session refresh recovered from a folder session");
            }
        }
        finally
        {
            _proactiveRefreshInFlight = false;
        }
    }

    /// <summary>
    /// True only when the window is not closing, no sign-out is running, and the account generation
    /// is unchanged.
    /// </summary>
    internal static bool ResumeMayProceed(bool isClosing, bool signOutInProgress, bool sameAccountGeneration)
    {
        return (!isClosing && !signOutInProgress) & sameAccountGeneration;
    }

    /// <summary>
    /// Returns whether the message was actually written, so callers can tell a repeated state from
    /// a new one.
    /// </summary>
    private bool LogDeviceStatusOnce(string stateKey, string message)
    {
        if (!_deviceStatusLog.ShouldLog(stateKey))
        {
            return false;
        }

        AppendUserLog(message);
        return true;
    }

    /// <summary>Sibling of LogDeviceStatusOnce for the Contacts panel — repeated
    /// ticks must not re-state the same status.</summary>
    private bool LogContactsStatusOnce(string stateKey, string message)
    {
        if (!_contactsStatusLog.ShouldLog(stateKey))
        {
            return false;
        }

        AppendUserLog(message);
        return true;
    }

    /// <summary>
    /// Returns true when the delay finishes before the work. The work itself is neither cancelled
    /// nor awaited here.
    /// </summary>
    internal static async Task<bool> DidWatchdogFireAsync(Task work, TimeSpan timeout)
    {
        var watchdog = Task.Delay(timeout);
        return await Task.WhenAny(work, watchdog) == watchdog;
    }

    /// <summary>
    /// With a terminalState task, reaching that state also satisfies the watchdog, even if work
    /// keeps running. When the watchdog fires, the token is cancelled and true is returned.
    /// </summary>
    internal static async Task<bool> CancelOnWatchdogAsync(Task work, CancellationTokenSource cancellation, TimeSpan timeout, Task? terminalState = null)
    {
        var fired = await DidWatchdogFireAsync(
            terminalState is null ? work : Task.WhenAny(work, terminalState),
            timeout);
        if (fired)
        {
            cancellation.Cancel();
        }

        return fired;
    }

    /// <summary>
    /// Exchange makes this call the owner of _deviceRefreshCts, and the superseded refresh is then
    /// cancelled, so the newest refresh wins.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        var generation = _accountGeneration.Capture();
        var refreshCts = new CancellationTokenSource();
        var previousRefresh = Interlocked.Exchange(ref _deviceRefreshCts, refreshCts);
        var completionDetached = false;
        try
        {
            CancelSupersededDeviceRefresh(previousRefresh);

            // The core completes this source through its callback when it reaches a terminal
            // screen state. Continuations run asynchronously, so they do not run inline inside
            // that callback.
            var terminalState = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var core = RefreshDevicesCoreAsync(
                generation,
                refreshCts.Token,
                () => terminalState.TrySetResult(null));
            // When the watchdog fires, only a refresh that still owns the result forces the Error
            // screen. The still-running core is handed to an observer that disposes the token
            // source later. completionDetached keeps finally from disposing it early.
            if (await CancelOnWatchdogAsync(core, refreshCts, DeviceRefreshWatchdogTimeout, terminalState.Task))
            {
                if (OwnsDeviceRefreshResult(generation, refreshCts))
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        $"device-list refresh did not reach a terminal screen state within {DeviceRefreshWatchdogTimeout.TotalSeconds:0}s (M09-F03 watchdog)",
                        "launcher",
                        new[] { "device-roster-refresh-watchdog-timeout" });
                    DiagLog.Warn("DEVICES", "device-list refresh watchdog fired — forcing Error state");
                    try
                    {
                        _devicesView.SetScreenState(DevicesScreenState.Error);
                    }
                    catch
                    {
                        // safety net must never crash the app
                    }
                }

                _ = ObserveTimedOutDeviceRefreshAsync(core, refreshCts);
                completionDetached = true;
                return;
            }

            await core;
        }
        catch (OperationCanceledException) when (refreshCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception err)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureError("device-list refresh faulted unexpectedly", err);
            DiagLog.Warn("DEVICES", "device-list refresh faulted: " + err.GetType().Name + ": " + err.Message);
            if (OwnsDeviceRefreshResult(generation, refreshCts))
            {
                try
                {
                    _devicesView.SetScreenState(DevicesScreenState.Error);
                    return;
                }
                catch
                {
                    // safety net must never crash
                }
            }

            return;
        }
        finally
        {
            // After a watchdog cancel, wasCancelled is true, so the peer presence repaint is
            // skipped. The field is cleared only if it still points at this token source, so a
            // newer refresh is not unset.
            var wasCancelled = refreshCts.IsCancellationRequested;
            try
            {
                if (!wasCancelled && OwnsDeviceRefreshResult(generation, refreshCts))
                {
                    RefreshPeerPresenceHonesty();
                }
            }
            catch (Exception err)
            {
                DiagLog.Warn("DEVICES", "peer presence repaint skipped: " + err.GetType().Name + ": " + err.Message);
            }

            if (!completionDetached)
            {
                Interlocked.CompareExchange(ref _deviceRefreshCts, null, refreshCts);
                refreshCts.Dispose();
            }
        }
    }

    /// <summary>
    /// Owns the result only while the captured account generation is current and this token source
    /// is still the one stored in the field.
    /// </summary>
    private bool OwnsDeviceRefreshResult(long generation, CancellationTokenSource refreshCts)
    {
        return ShouldApplyDeviceRefreshResult(
            _accountGeneration.IsCurrent(generation),
            refreshCts,
            Volatile.Read(ref _deviceRefreshCts));
    }

    /// <summary>
    /// For example, a current account with the same token-source instance applies the result. A
    /// newer refresh's source, or a null owner, does not.
    /// </summary>
    internal static bool ShouldApplyDeviceRefreshResult(bool accountIsCurrent, CancellationTokenSource? refreshOwner, CancellationTokenSource? currentOwner)
    {
        return accountIsCurrent && refreshOwner is not null && ReferenceEquals(refreshOwner, currentOwner);
    }

    /// <summary>
    /// The previous source may already have been disposed by its own finally, so
    /// ObjectDisposedException is ignored.
    /// </summary>
    internal static void CancelSupersededDeviceRefresh(CancellationTokenSource? previousRefresh)
    {
        try
        {
            previousRefresh?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Awaits the detached core so a late fault is still reported. Disposal happens only after the
    /// core really finishes.
    /// </summary>
    private async Task ObserveTimedOutDeviceRefreshAsync(Task core, CancellationTokenSource refreshCts)
    {
        try
        {
            await core.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (refreshCts.IsCancellationRequested)
        {
        }
        catch (Exception err)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureError("device-list refresh faulted after the watchdog deadline", err);
        }
        finally
        {
            Interlocked.CompareExchange(ref _deviceRefreshCts, null, refreshCts);
            refreshCts.Dispose();
        }
    }

    /// <summary>
    /// An account-level AuthRejected always wins. Otherwise, a folder roster's result is kept
    /// unless it was AuthRejected. For example, hasFolderRoster true with folderResult AuthRejected
    /// and failure null gives Unreachable.
    /// </summary>
    internal static DeviceCatalogRefreshResult ClassifyAccountRosterRetry(DeviceCatalogRefreshResult folderResult, bool hasFolderRoster, InviteFailureReason? failure)
    {
        if (failure == InviteFailureReason.AuthRejected)
        {
            // An account-read 401 is still account-level rejection even when a
            // folder roster is present as well.
            return DeviceCatalogRefreshResult.AuthRejected;
        }

        if (hasFolderRoster && folderResult != DeviceCatalogRefreshResult.AuthRejected)
        {
            return folderResult;
        }

        return DeviceCatalogRefreshResult.Unreachable;
    }
}
