using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using QRCoder;
using System.Collections.Concurrent;
using System.Linq;
using System.IO.Pipes;
using System.Net.Http;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;
using VellaTor.Core;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Invites;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Re-arms one folder's agent after it exits. The first try waits 2 s and later tries wait 5 s
    /// each. The loop ends when the window is closing or when TryRearmExitedFolder returns false.
    /// </summary>
    private async Task RearmExitedFolderLoopAsync(string folderId)
    {
        try
        {
            var delay = TimeSpan.FromSeconds(2);
            while (!_isClosing)
            {
                await Task.Delay(delay);
                // A Stop or Clear can land between two Dispatcher hops below.
                // Re-check after each hop.
                if (_isClosing)
                {
                    return;
                }

                // TryRearmExitedFolder reads UI-owned collections and the folder view models, so
                // it runs on the UI thread. The loop itself stays off it.
                var eligible = await Dispatcher.UIThread.InvokeAsync(() => TryRearmExitedFolder(folderId));
                if (!eligible)
                {
                    return;
                }

                // Every attempt after the first waits 5 s, so a folder whose agent keeps exiting
                // is retried at most about every 5 s.
                delay = TimeSpan.FromSeconds(5);
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or ObjectDisposedException)
        {
            return;
        }
        finally
        {
            // While closing, the registry is left alone. Otherwise the entry is removed so a later
            // exit can start a new loop. Removal is marshalled to the UI thread because
            // _agentRearmLoops is also touched there.
            if (!_isClosing)
            {
                if (Dispatcher.UIThread.CheckAccess())
                {
                    _agentRearmLoops.Remove(folderId);
                }
                else
                {
                    Dispatcher.UIThread.Post(() => _agentRearmLoops.Remove(folderId));
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when the loop should keep watching the folder. False ends the loop,
    /// whether the folder is inert, blocked or already running.
    /// </summary>
    private bool TryRearmExitedFolder(string folderId)
    {
        if (_deviceIdentityBlocked || HasRootBindingRefusal(folderId))
        {
            return false;
        }
        var existingFolder = _folders.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var vm = _folderViewModels.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        _folderRestingStates.TryGetValue(folderId, out var lastKnownRestingState);
        if (!ShouldLocallySuperviseAgent(
                _isClosing,
                _syncStoppedByUser,
                existingFolder != null,
                existingFolder?.Paused == true,
                _folderRunner.IsPaused(folderId),
                _folderRunner.IsAccessParked(folderId),
                _folderRunner.IsSubscriptionDisabled(folderId),
                existingFolder?.RootMissingParked == true,
                vm?.IsRootOverlapBlocked == true,
                lastKnownRestingState))
        {
            // The folder is no longer ours to supervise, so the supervisor drops its attempt count
            // and missing-since time.
            _agentSupervisor.Forget(folderId);
            return false;
        }
        if (_folderRunner.IsRunningFor(folderId))
        {
            // The agent is back. Report it as running so the supervisor can reset its missing
            // timer, then end the loop.
            _agentSupervisor.Evaluate(folderId, isRunning: true, DateTimeOffset.UtcNow);
            return false;
        }

        // Drop every cached status of the exited agent first. Otherwise the row would keep
        // painting its last report as if an agent still owned the folder.
        _structuredFolders.Remove(folderId);
        _lastStatusByFolder.Remove(folderId);
        _agentUiStatusOrderingBeforeGap.Remove(folderId);
        _statusEnvelopeStateByFolder.Remove(folderId);
        _lastFolderRowKindByFolder.Remove(folderId);
        _lastLegacyStatusByFolder.Remove(folderId);
        _lastStatusReceivedUtcByFolder.Remove(folderId);
        RefreshStructuredSyncStatus();
        // The supervisor decides from the attempt count and missing duration whether to restart
        // now and whether to send a one-off notice.
        var decision = _agentSupervisor.Evaluate(folderId, isRunning: false, DateTimeOffset.UtcNow);
        if (decision.ShouldNotify)
        {
            Telemetry.CaptureNotice(
                $"Folder has had no agent process for {decision.MissingFor.TotalMinutes:0} min despite {decision.Attempt} local re-arm attempt(s).",
                "launcher-sync",
                new[] { "launcher-local-agent-not-running" });
        }
        if (decision.Action == AgentSupervisorAction.Restart)
        {
            DiagLog.Step("AGENT", $"folder {folderId} exited -> local re-arm attempt {decision.Attempt}");
            StartSingleFolderAgent(folderId);
        }

        // True even when this round did not restart, so the loop keeps checking until the folder
        // becomes ineligible or running.
        return true;
    }

    /// <summary>
    /// Starts a folder agent that a previous start attempt deferred, once the lock probe is clear.
    /// </summary>
    private void StartDeferredFolderAgent(string folderId)
    {
        // Same gates as the re-arm path. An identity block or root binding refusal always wins
        // before anything else is read.
        if (_deviceIdentityBlocked || HasRootBindingRefusal(folderId))
        {
            return;
        }
        if (_folderRunner.IsRunningFor(folderId))
        {
            return;
        }

        var existingFolder = _folders.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var vm = _folderViewModels.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        _folderRestingStates.TryGetValue(folderId, out var lastKnownRestingState);
        if (!ShouldLocallySuperviseAgent(
                _isClosing,
                _syncStoppedByUser,
                existingFolder != null,
                existingFolder?.Paused == true,
                _folderRunner.IsPaused(folderId),
                _folderRunner.IsAccessParked(folderId),
                _folderRunner.IsSubscriptionDisabled(folderId),
                existingFolder?.RootMissingParked == true,
                vm?.IsRootOverlapBlocked == true,
                lastKnownRestingState))
        {
            return;
        }

        DiagLog.Step("AGENT", "folder " + folderId + " lock probe clear -> starting deferred agent");
        StartSingleFolderAgent(folderId, label: "deferred start");
    }

    /// <summary>
    /// May this launcher (re)start the folder's agent? Not while closing, not after a
    /// user-initiated stop, and never for inert folders (gone, paused, server-parked,
    /// unsubscribed, root missing, root overlap).
    /// </summary>
    internal static bool ShouldLocallySuperviseAgent(
        bool isClosing,
        bool syncStoppedByUser,
        bool folderConfigured,
        bool entryPaused,
        bool runnerPaused,
        bool accessParked,
        bool subscriptionDisabled,
        bool rootMissingParked,
        bool rootOverlapBlocked,
        string? restingState)
    {
        // Any single inert condition blocks supervision. The resting state is checked only after
        // all flags pass.
        if (isClosing
            || syncStoppedByUser
            || !folderConfigured
            || entryPaused
            || runnerPaused
            || accessParked
            || subscriptionDisabled
            || rootMissingParked
            || rootOverlapBlocked)
        {
            return false;
        }

        // Folders no longer synced here or no longer shared are not revived.
        return restingState is not ("not-synced-here"
            or "no-longer-shared");
    }

    private void StartSingleFolderAgent(string folderId, string label = "local re-arm")
    {
        if (_deviceIdentityBlocked)
        {
            return;
        }
        // Folders whose access was removed are not revived.
        if (_folders.Any(folder =>
                string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase)
                && folder.AccessRemovalReason != VellaTor.Core.Folders.FolderAccessRemovalReason.None))
        {
            return;
        }

        // Trailing slashes are trimmed so the relay lookup and the token key see one form of the
        // URL.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return;
        }

        // Without an account token for this relay no agent can authenticate, so nothing is
        // started.
        var accessToken = _auth.GetAccountAccessTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds) || pollSeconds <= 0)
        {
            pollSeconds = 3;
        }

        // The folder id limits discovery-driven startup to this one folder.
        StartAgentsForDiscoveredFolders(accessToken, folderId);
    }

    internal static bool ShouldPollFolderNow(DateTimeOffset? parkedUntilUtc, DateTimeOffset nowUtc)
    {
        // A null park time means the folder was never parked. At the exact park instant the folder
        // is already eligible to poll again.
        return !parkedUntilUtc.HasValue || nowUtc >= parkedUntilUtc.Value;
    }

    /// <summary>
    /// Serialize the launcher's resting SyncState into the persisted rest-state token, or null
    /// for states that must not persist across launcher restarts.
    /// </summary>
    internal static string? RestingStateToken(FolderSyncState state) => state switch
    {
        FolderSyncState.NoDevices => "no-devices",
        FolderSyncState.NotSyncedHere => "not-synced-here",
        FolderSyncState.NoLongerShared => "no-longer-shared",
        _ => null,
    };

    /// <summary>
    /// The inverse of RestingStateToken. Unknown or null tokens read back as null, so a bad stored
    /// value is treated as "nothing known".
    /// </summary>
    internal static FolderSyncState? RestingStateFromToken(string? token) => token switch
    {
        "no-devices" => FolderSyncState.NoDevices,
        "not-synced-here" => FolderSyncState.NotSyncedHere,
        "no-longer-shared" => FolderSyncState.NoLongerShared,
        _ => null,
    };

    /// <summary>
    /// Copies the map into a list for the settings file. The order follows the dictionary's
    /// enumeration.
    /// </summary>
    internal static List<FolderRestingStateCacheEntry> SnapshotFolderRestingStates(
        IReadOnlyDictionary<string, string> states)
        => states.Select(kv => new FolderRestingStateCacheEntry(kv.Key, kv.Value)).ToList();

    /// <summary>
    /// When the poll reports "No other devices" but a sync peer is known, a running agent
    /// shows the row as Connected; without a running agent the row reports that the agent
    /// is not running. Every other state is returned unchanged.
    /// </summary>
    internal static FolderSyncState ResolveScopeReadbackState(
        FolderSyncState currentState,
        bool hasSyncPeer,
        bool agentRunning)
    {
        // Only "no devices" combined with a known sync peer is rewritten. For example, NoDevices
        // with a peer and no agent becomes AgentNotRunning, while Offline with a peer stays
        // Offline.
        var pollHasNoPeers = currentState == FolderSyncState.NoDevices && hasSyncPeer;
        if (!pollHasNoPeers)
        {
            return currentState;
        }

        return agentRunning ? FolderSyncState.Connected : FolderSyncState.AgentNotRunning;
    }

    /// <summary>
    /// Persist the folder's relationship to this device so the next launch starts from what
    /// we last knew. Only writes on an actual change, so the once-per-cycle answers of a
    /// working folder cost nothing.
    /// </summary>
    private void PersistFolderRestingStateIfChanged(string folderId, FolderSyncState state)
    {
        // A blank id would become a useless settings key, so it is ignored.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        var token = RestingStateToken(state);
        var hadValue = _folderRestingStates.TryGetValue(folderId, out var existing);
        // A null token means the state must not persist. Removing it is a change only if an entry
        // existed.
        if (token is null)
        {
            if (!hadValue)
            {
                return;
            }

            _folderRestingStates.Remove(folderId);
        }
        else
        {
            // Ordinal comparison is enough because tokens come only from RestingStateToken.
            if (hadValue && string.Equals(existing, token, StringComparison.Ordinal))
            {
                return;
            }

            _folderRestingStates[folderId] = token;
        }

        // Reached only when the map actually changed, so settings are written once per transition.
        SaveSettings();
    }

    internal static bool IsSignedOutPollOutcome(SubscriptionOutcome outcome)
    {
        return outcome == SubscriptionOutcome.Unauthorized;
    }

    private void ApplySignedOutFolderState(FolderViewModel vm)
    {
        // A visual fixture owns the rows, so signed-out painting would overwrite it.
        if (_qaVisualFixtureActive)
        {
            return;
        }

        // Overlap-blocked and paused rows keep their own presentation. Sign-out does not replace
        // it.
        if (vm.IsRootOverlapBlocked || vm.IsPaused) return;
        ApplyFolderState(vm, FolderSyncState.Error);
        // Sticky, so the sign-in attention stays until something clears it explicitly.
        vm.AttentionIsSticky = true;
        ApplyCanonicalFolderDiagnosis(vm, FolderRowKind.SignedOut);
    }

    private void ApplyMissingCredentialFolderState(FolderViewModel vm)
    {
        var localFolder = _folders.FirstOrDefault(f => string.Equals(f.FolderId, vm.FolderId, StringComparison.OrdinalIgnoreCase));
        // A parked missing root takes priority over credential state, since nothing can sync until
        // the root exists.
        if (localFolder != null && RootMaterializationPolicy.ShouldPaintRootMissingRow(localFolder.RootMissingParked, vm.IsPaused))
        {
            PaintRootMissing(vm);
            return;
        }

        if (!ShouldShowSignedOutForMissingCredential(_auth.HasLiveAccountSession()))
        {
            // A sign-out race can leave a folder-scoped request without a folder credential
            // while the account remains valid. Do not ask the user to sign in again until
            // the account itself is known to be unauthorized.
            ApplyFolderState(vm, FolderSyncState.Offline);
            return;
        }

        ApplySignedOutFolderState(vm);
    }

    internal static bool ShouldShowSignedOutForMissingCredential(bool hasLiveAccountSession)
    {
        return !hasLiveAccountSession;
    }

    private bool TryRetractPollOwnedFolderLatch(FolderViewModel vm, bool hasSyncPeer)
    {
        var hadCachedReport = _lastStatusByFolder.TryGetValue(vm.FolderId, out var cachedReport);
        if (!FolderPresentationReducer.ShouldRetractPollOwnedLatch(
            vm.SyncState,
            hadCachedReport,
            _folderRunner.IsRunningFor(vm.FolderId),
            hasSyncPeer))
        {
            return false;
        }

        var latchedState = vm.SyncState;
        // The latched state is reset to Checking and the cached agent report is replayed on top.
        // The row then shows what the agent last said rather than the latch. No transition is
        // logged for this internal replay.
        FolderPresentationReducer.SetState(vm, FolderSyncState.Checking);
        ApplyFolderStatusReport(cachedReport!, logTransition: false, allowCongestionFastPath: false);
        // The subscription poll has just proven the server is reachable, the folder shared and
        // this device enabled, so the latch retracts immediately. Surfaced once per folder per
        // process; this reducer runs on every successful poll.
        if (_folderStatusLatchCleared.Add(vm.FolderId))
        {
            Telemetry.CaptureNotice(
                "Retracted a stale folder status latch (" + latchedState
                + ") after a healthy subscription poll — server reachable, folder shared, this device enabled.",
                "launcher-sync",
                new[] { "launcher-folder-status-latch-cleared" });
        }
        return true;
    }

    /// <summary>
    /// Keep a persisted resting state honest when no agent owns the folder. A state that
    /// implies a sync partner (Connected, In sync, No devices) is reported as "agent not
    /// running" when the folder is not paused and no agent runs; any other resting state is
    /// returned unchanged.
    /// </summary>
    internal static FolderSyncState DowngradeRestingStateWhenNoAgentOwnsFolder(
        FolderSyncState resting,
        bool isPaused,
        bool agentRunning)
    {
        // For example, InSync with not paused and no agent becomes AgentNotRunning. InSync while
        // paused stays InSync.
        var claimsAPeer = resting is FolderSyncState.Connected or FolderSyncState.InSync or FolderSyncState.NoDevices;
        return claimsAPeer && !isPaused && !agentRunning ? FolderSyncState.AgentNotRunning : resting;
    }

    /// <summary>
    /// What the initial-sync watchdog should be told. When some other actor owns this folder's
    /// peer discovery the folder counts as progressing; otherwise the watchdog decides.
    /// </summary>
    internal static InitialSyncOutlook ResolveInitialSyncOutlook(
        bool externallyOwned,
        bool hasProofOfExchange,
        bool anyOtherDeviceOnline,
        TimeSpan connectedFor)
    {
        // The watchdog is skipped entirely when discovery is owned elsewhere.
        return externallyOwned
            ? InitialSyncOutlook.Progressing
            : InitialSyncWatchdog.Evaluate(hasProofOfExchange, anyOtherDeviceOnline, connectedFor);
    }

    private Task RefreshContactsAsync(string? folderId = null)
        => RefreshContactsAsync(folderId, null);

    private Task RefreshContactsForPendingJoinAsync(
        string folderId,
        PendingJoinPollingOwner.Lease pollingLease)
        => RefreshContactsAsync(folderId, pollingLease);

    private async Task RefreshContactsAsync(
        string? folderId,
        PendingJoinPollingOwner.Lease? pollingLease)
    {
        if (!FeatureFlags.Contacts)
        {
            return;
        }
        // Captured before waiting on the gate, so an account switch while queued is detected
        // afterwards.
        var generation = _accountGeneration.Capture();

        // Only a pending-join lease can cancel this refresh. Plain refreshes wait for the gate
        // without a deadline.
        var cancellationToken = pollingLease?.Token ?? CancellationToken.None;
        try
        {
            // The gate allows one contacts refresh at a time, so two refreshes never interleave
            // writes to the member lists.
            await _contactsRefreshGate.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Checked again after the wait. The account or the lease may have changed while this
            // call was queued.
            if (!_accountGeneration.IsCurrent(generation)
                || pollingLease is not null && !_pendingJoinPollingOwner.IsCurrent(pollingLease))
            {
                return;
            }

            await RefreshContactsCoreAsync(folderId, null, pollingLease);
        }
        finally
        {
            _contactsRefreshGate.Release();
        }
    }

    private void PublishAuthoritativeFolderRole(
        string folderId,
        IEnumerable<FolderMemberDto> members)
    {
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(_verifiedUserId))
        {
            return;
        }

        FolderRunnerService.TryPublishAuthoritativeRoleSnapshot(
            FolderRunnerService.GetFolderRoleHandoffPath(folderId),
            folderId,
            _verifiedUserId,
            members);
    }

    private Task RefreshContactsCoreAsync(string? folderId)
        => RefreshContactsCoreAsync(folderId, null, null);

    internal Task RefreshContactsCoreAsync(string? folderId, HttpClient? clientOverride)
        => RefreshContactsCoreAsync(folderId, clientOverride, null);

    private async Task RefreshContactsCoreAsync(
        string? folderId,
        HttpClient? clientOverride,
        PendingJoinPollingOwner.Lease? pollingLease)
    {
        var generation = _accountGeneration.Capture();
        var cancellationToken = pollingLease?.Token ?? CancellationToken.None;
        // Every await below is followed by Current(). Results from a previous account or a
        // superseded join lease are dropped, not painted.
        bool Current()
            => _accountGeneration.IsCurrent(generation)
            && (pollingLease is null || _pendingJoinPollingOwner.IsCurrent(pollingLease));
        if (!Current())
        {
            return;
        }
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var activeFolderId = ResolveContactsFolderContext(folderId, _contactsFolderId, GetActiveFolderId());
        // Pre-membership joiners legitimately have no registry row and so cannot be resolved via
        // GetActiveFolderId()/_folders. Honor a parked join grant explicitly so the pending
        // Cancel-join affordance renders instead of the generic "select a row first" placeholder.
        var parkedPending = false;
        if (string.IsNullOrWhiteSpace(folderId))
        {
            var parked = PendingFolderStagingStore.All();
            var firstValidParked = parked.FirstOrDefault(record => record is not null && FolderIds.IsValidFolderId(record.FolderId));
            if (parked.Count > 0 && firstValidParked is not null)
            {
                activeFolderId = firstValidParked.FolderId;
            }
        }

        _contactsFolderId = activeFolderId;
        _contactsView.SetFolderContext(string.IsNullOrWhiteSpace(activeFolderId)
            ? null
            : ResolveFolderDisplayLabel(activeFolderId, null));

        // Switching folders clears the lists so one folder's members never appear under another. A
        // null loaded id marks the lists as not yet loaded.
        if (!string.Equals(_contactsLoadedFolderId, activeFolderId, StringComparison.Ordinal))
        {
            _memberViewModels.Clear();
            _pendingMemberViewModels.Clear();
            _pendingInviteViewModels.Clear();
            _contactsLoadedFolderId = null;
        }

        // A pre-membership joiner has a parked first-success marker but no folder row yet.
        // Capture that before the early returns so the folder-panel membership touchpoints
        // still render. The second pass below recomputes once contacts/pending lists load.
        parkedPending = !string.IsNullOrWhiteSpace(activeFolderId)
            && PendingFolderStagingStore.Get(activeFolderId!) is not null;

        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _) || string.IsNullOrWhiteSpace(activeFolderId))
        {
            _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
            _contactsView.LoadPendingInvites(_pendingInviteViewModels);
            _contactsView.SetMembershipPending(parkedPending);
            UpdateContactsFolderActionControls(activeFolderId);
            return;
        }

        try
        {
            var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            var membersUrl = apiServerUrl + $"/folders/{Uri.EscapeDataString(activeFolderId!)}/members";
            // The client is disposed only when created here. A caller-supplied client is left to
            // its owner.
            using var ownedHttp = clientOverride is null ? _auth.BuildFolderScopedClient(apiServerUrl) : null;
            var http = clientOverride ?? ownedHttp!;
            // With neither header the request could only fail, so the panel shows what it already
            // has instead.
            if (!http.DefaultRequestHeaders.Contains("X-Api-Token")
                && http.DefaultRequestHeaders.Authorization is null)
            {
                LogContactsStatusOnce("no-token", "Contacts will load once this device finishes signing in.");
                _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
                _contactsView.LoadPendingInvites(_pendingInviteViewModels);
                _contactsView.SetMembershipPending(parkedPending);
                UpdateContactsFolderActionControls(activeFolderId);
                return;
            }
            var response = await http.GetAsync(membersUrl, cancellationToken);
            if (!Current()) return;
            // 401 → refresh the session and retry once before declaring the user unauthenticated.
            // A transient token-expiry window must not paint a network error into the panel.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var refreshed = await _auth.TryRefreshSessionAsync(apiServerUrl, _auth.ActiveFolderPath);
                if (!Current()) return;
                if (refreshed is not null && !string.IsNullOrWhiteSpace(refreshed.AccessToken))
                {
                    // The first response is disposed before being replaced by the retry response.
                    response.Dispose();
                    using var retryHttp = _auth.BuildFolderScopedClient(apiServerUrl);
                    response = await retryHttp.GetAsync(membersUrl, cancellationToken);
                    if (!Current()) return;
                }
            }
            if (!response.IsSuccessStatusCode)
            {
                // 401/auth-rejected is a transient state, not a load failure. Log it once per
                // outage so the diagnostics buffer is not flooded.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LogContactsStatusOnce("auth-rejected", "Contacts will load once this device finishes signing in.");
                }
                else
                {
                    LogContactsStatusOnce($"http-{(int)response.StatusCode}", GetContactsFailureMessage(response.StatusCode, activeFolderId!));
                }
                _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
                _contactsView.LoadPendingInvites(_pendingInviteViewModels);
                _contactsView.SetMembershipPending(parkedPending);
                UpdateContactsFolderActionControls(activeFolderId);
                return;
            }
            // A success ends the outage, so the next failure is logged again.
            _contactsStatusLog.Reset();

            var payload = await response.Content.ReadFromJsonAsync<FolderMembersResponse>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken);
            if (!Current()) return;
            var nowUtc = DateTimeOffset.UtcNow;
            var members = payload?.Members ?? new List<FolderMemberDto>();
            // Read the "Include pending invites" state before mapping so pending rows get
            // the right roster behavior.
            var includePending = members.Any(static member => member.Pending == true);
            var activeList = new List<MemberViewModel>();
            var pendingList = new List<MemberViewModel>();
            foreach (var dto in members)
            {
                var vm = MemberViewModel.FromDto(dto, nowUtc, includePending);
                if (vm.IsPending)
                {
                    // Pending users are only listed to someone who can act on them: the
                    // authorised viewer, or the pending user seeing their own row.
                    if (includePending || string.Equals(dto.UserId, _verifiedUserId, StringComparison.OrdinalIgnoreCase))
                    {
                        pendingList.Add(vm);
                    }
                }
                else
                {
                    activeList.Add(vm);
                }
            }

            // The collections are replaced in one step after the whole payload is mapped, so a
            // partial roster is never shown.
            ReplaceAll(_memberViewModels, activeList);
            ReplaceAll(_pendingMemberViewModels, pendingList);
            _contactsLoadedFolderId = activeFolderId;

            // Outstanding invitations. Fetch in the same refresh so the panel never paints
            // empty-then-filled.
            if (includePending)
            {
                var token = await _auth.ResolveFreshAccountAccessTokenAsync(
                    apiServerUrl,
                    BuildSessionCandidateFolders());
                if (!Current())
                {
                    return;
                }
                if (!string.IsNullOrWhiteSpace(token))
                {
                    var inviteService = new InviteService(apiServerUrl, string.Empty, line => AppendLog(line));
                    // Begin hands out a ticket before the request. Complete uses it, so an older
                    // listing that finishes late cannot overwrite a newer one.
                    var listingTicket = _outgoingInvitations.Begin(activeFolderId!);
                    // Read before the request, so the failure notice below fires only when the
                    // data goes from fresh to stale.
                    var listingWasStale = _outgoingInvitations.Read(activeFolderId!).Stale;
                    var listResult = await inviteService.ListPendingInvitesAsync(activeFolderId!, token, cancellationToken);
                    if (!Current())
                    {
                        return;
                    }
                    if (listResult.IsSuccess && listResult.Value is not null)
                    {
                        // Complete reports whether the stored list changed. Dependent surfaces
                        // re-render only then.
                        var changed = _outgoingInvitations.Complete(activeFolderId!, listingTicket, listResult.Value.Invites.Select(PendingInviteViewModel.FromDto).ToArray());
                        ReplaceAll(_pendingInviteViewModels, _outgoingInvitations.Read(activeFolderId!).Items);
                        if (changed)
                        {
                            RenderPendingInvitationSurfaces();
                        }
                    }
                    else if (_outgoingInvitations.Complete(activeFolderId!, listingTicket, null))
                    {
                        if (!listingWasStale)
                        {
                            Telemetry.CaptureNotice(
                                "Outstanding invitations could not be refreshed; last-known data retained",
                                "folder-access",
                                new[] { "folder-access-invites-list-failed" });
                        }
                        RenderPendingInvitationSurfaces();
                    }
                }
            }
            else
            {
                // Invitations are shown only when the roster carries pending rows. Without any,
                // the invitation list is emptied.
                _pendingInviteViewModels.Clear();
            }

            // A successful fetch proves the network is back.
            Telemetry.RecordNetworkRecovery("contacts-refresh");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!Current()) return;
            // Transient things (server briefly unreachable, DNS race while wifi is reconnecting,
            // TLS hiccup) are not user-actionable, so they are logged once per outage instead of
            // as a user-visible error.
            if (Telemetry.IsTransientNetworkFailure(ContactsLoadFailedTelemetryMessage, ex))
            {
                LogContactsStatusOnce("network", ContactsLoadFailureLogLine(ex));
                Telemetry.CaptureError(ContactsLoadFailedTelemetryMessage, ex);
            }
            else
            {
                AppendUserLog(ContactsLoadFailureLogLine(ex));
            }
        }

        // Checked again because the catch paths can be reached after an account switch.
        if (!Current()) return;
        _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
        _contactsView.LoadPendingInvites(_pendingInviteViewModels);
        var meForActions = _verifiedUserId;
        UpdateContactsFolderActionControls(activeFolderId);
        // Pending covers both a parked join grant and the user's own row in the pending list.
        var contactsMembershipPending = parkedPending || (
            !string.IsNullOrWhiteSpace(meForActions) &&
            _pendingMemberViewModels.Any(m => string.Equals(m.UserId, meForActions, StringComparison.OrdinalIgnoreCase)));
        _contactsView.SetMembershipPending(contactsMembershipPending);

        // Only the stub contact book is synced from here. Other implementations are left alone.
        if (ServiceLocator.GetOptional<IContactBook>() is ContactBookStub stub)
        {
            // Keep both active and pending members in the contact book.
            stub.Sync(_memberViewModels.Concat(_pendingMemberViewModels));
        }

        RefreshOwnProfileName();
    }

    internal static string ContactsLoadFailureLogLine(Exception ex)
    {
        // When the failure is a network/connectivity issue the user can't act on it — say
        // "temporarily unreachable" rather than surfacing the raw exception message.
        // Other failures keep the exception message so they're actionable in the diagnostics page.
        return Telemetry.IsTransientNetworkFailure(ContactsLoadFailedTelemetryMessage, ex)
            ? "Contacts are temporarily unreachable; showing the last known list."
            : "Could not load contacts: " + ex.Message;
    }

    internal static string GetContactsFailureMessage(HttpStatusCode statusCode, string folderId)
    {
        return statusCode == HttpStatusCode.Forbidden
            ? "Folder contacts are unavailable because your access changed."
            : $"Could not load contacts for folder '{folderId}': HTTP {(int)statusCode}";
    }

    private long BeginTransfersRefresh()
    {
        return _transfersRefreshGeneration.Begin();
    }

    private bool IsCurrentTransfersRefresh(long generation)
    {
        return _transfersRefreshGeneration.IsCurrent(generation);
    }

    private TransferOperationContext CaptureTransferContext()
    {
        // Read on the UI thread because it touches the server text box and window fields.
        return UiThreadMarshal.Run(() => new TransferOperationContext(
            RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')),
            ResolveTransferOwnerAccountId(),
            _deviceId ?? string.Empty,
            _accountGeneration.Capture())
        {
            DeviceName = _deviceName,
            GatewayClient = TransportGateway.Client,
            SessionStateVersion = TransportGateway.StateVersion,
        });
    }

    /// <summary>
    /// Fallback order: the verified user, then the session's owner, then the stored owner anchor.
    /// Null if none is known.
    /// </summary>
    private string? ResolveTransferOwnerAccountId()
    {
        if (!string.IsNullOrWhiteSpace(_verifiedUserId))
        {
            return _verifiedUserId.Trim();
        }

        var sessionOwner = _auth.ReadAccountSession()?.OwnerUserId;
        if (!string.IsNullOrWhiteSpace(sessionOwner))
        {
            return sessionOwner.Trim();
        }

        var ownerAnchor = _auth.ReadAccountOwnerAnchor();
        if (!string.IsNullOrWhiteSpace(ownerAnchor))
        {
            return ownerAnchor.Trim();
        }

        return null;
    }

    private bool IsCurrentTransferContext(TransferOperationContext captured)
    {
        // A context matches only if the relay URL, owner, device and account generation are all
        // unchanged. A change in any one of them makes the transfer result stale.
        return captured.Matches(CaptureTransferContext());
    }

    private static TransferSourceRefreshState ClassifyTransferResponse(HttpStatusCode statusCode)
    {
        // 401 and 403 both mean the session cannot list transfers. Every other status counts as a
        // plain failure.
        return statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? TransferSourceRefreshState.Unauthenticated
            : TransferSourceRefreshState.Failed;
    }
}
