/*
 * Decides when and how this window starts sync agents for folders, and guards each start against
 * going stale. Discovered-folder starts pass through one drain task that keeps only the latest
 * pending request. Seed-and-start requests pass through a coalescing dispatcher that merges
 * compatible requests. Each dispatch re-checks account generation, start epoch, settings revision
 * and the closing, sign-out and user-stop flags before and after every await, so a request that
 * went stale launches no process. The file also re-validates device identity after a join, runs
 * the approval overlay, reads the device's own E2E public key, does window-open startup and routes
 * deep links.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the device's E2E public key as base64, creating the key pair on first use, or null
    /// when it cannot be loaded. The key pair object is disposed as soon as the public key is
    /// exported.
    /// </summary>
    private string? TryGetOwnE2ePublicKey()
    {
        try
        {
            // The key store is created once and reused by later calls.
            _folderKeyStore ??= FolderKeyStore.Create();
            using var own = RunOwnKeyOperation(
                "device-e2e-keypair",
                () => _folderKeyStore.GetOrCreateDeviceKeyPair());
            return own.ExportPublicKeyBase64();
        }
        catch (SecureStoreException)
        {
            // A secure-store failure returns null with no log or telemetry; only other exceptions
            // are reported below.
            return null;
        }
        catch (Exception ex)
        {
            // Only the exception type and message are logged; the key material is never written.
            DiagLog.Warn("JOIN", $"own E2E public key unavailable: {ex.GetType().Name}: {ex.Message}");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Pairing verification code unavailable: device E2E key pair could not be loaded (" + ex.GetType().Name + ").",
                "pairing-fingerprint", "pairing-own-e2e-key-unavailable");
            return null;
        }
    }

    private void HideWaitingForApprovalOverlay()
    {
        // The join-code confirmation is reset before hiding, so the next time the overlay opens it
        // starts without the old confirmation state.
        ResetJoiningCodeConfirmation();
        WaitingForApprovalOverlay.IsVisible = false;
    }

    /// <summary>
    /// A terminal status relabels the cancel button to Close. A non-terminal status only changes
    /// the text and leaves the button label as it is, including a Close label set earlier.
    /// </summary>
    private void SetWaitingForApprovalStatus(string message, bool terminal)
    {
        WaitingForApprovalStatusText.Text = message;
        if (terminal)
        {
            WaitingForApprovalCancelButton.Content = Loc.T("Main_Close");
        }
    }

    /// <summary>
    /// Event handlers must return void, so this awaits the cancel path and lets its exceptions
    /// surface on the UI context.
    /// </summary>
    private async void CancelWaitingForApprovalClicked(object? sender, RoutedEventArgs e)
    {
        await CancelWaitingForApprovalAsync();
    }

    /// <summary>
    /// Test seam: when set, its task replaces EnsureUniqueLocalDeviceIdentityAsync as the validator
    /// used during join re-validation.
    /// </summary>
    internal Func<Task<bool>>? DeviceIdentityRevalidatorForTesting { get; set; }
    internal Func<string, AgentAuthSessionFile?, Task>? AgentStartAfterJoinForTesting { get; set; }

    /// <summary>
    /// Returns true only when device identity is unblocked for the current account generation. It
    /// first waits for any validation already in flight. If that leaves identity blocked, it runs a
    /// fresh validation, unless one already ran for this same generation and access token. A call
    /// that passes through that shortcut clears the marker, so the next call validates again.
    /// </summary>
    private async Task<bool> RevalidateDeviceIdentityForJoinAsync()
    {
        // The generation is captured before any await, so a sign-out or account switch during
        // validation makes the call return false.
        long generation = _accountGeneration.Capture();
        var inFlight = _deviceIdentityReadyTask;
        if (inFlight is not null && !inFlight.IsCompleted)
        {
            DiagLog.Step("AUTH", "waiting for the device identity validation in flight before starting agents after join");
            try
            {
                await inFlight;
            }
            catch (Exception ex)
            {
                // A failed in-flight validation is only logged. Its outcome is then read from
                // _deviceIdentityBlocked below.
                DiagLog.Warn("AUTH", $"in-flight device identity validation ended with {ex.GetType().Name}");
            }

            if (_isClosing || !_accountGeneration.IsCurrent(generation))
            {
                return false;
            }

            // If the in-flight run finished but identity is still blocked, control falls through
            // to the fresh validation path.
            if (!_deviceIdentityBlocked)
            {
                return true;
            }
        }

        var previous = _deviceIdentityBlockedReason ?? "identity validation did not complete";
        // The shortcut fires only when the recorded validation matches this generation and its
        // token equals the current account access token under ordinal comparison. If either
        // differs, a new validation runs.
        if (_joinIdentityValidatedOn is { } validated && validated.Generation == generation && validated.Token is not null
            && string.Equals(validated.Token, _auth.ReadAccountSession()?.AccessToken, StringComparison.Ordinal))
        {
            _joinIdentityValidatedOn = null;
            ReportJoinStartIdentityBlocked(previous);
            return false;
        }

        DiagLog.Step("AUTH", $"re-validating device identity on the joined session (blocked: {previous})");
        // Storing the task in _deviceIdentityReadyTask publishes it, so a concurrent caller waits
        // on this run instead of starting its own.
        _deviceIdentityReadyTask = DeviceIdentityRevalidatorForTesting?.Invoke() ?? EnsureUniqueLocalDeviceIdentityAsync();
        var verified = await _deviceIdentityReadyTask;
        if (_isClosing || !_accountGeneration.IsCurrent(generation))
        {
            return false;
        }

        if (verified && !_deviceIdentityBlocked)
        {
            DiagLog.Ok("AUTH", "device identity re-validated on the joined session");
            return true;
        }

        // The newest block reason is reported when one exists; otherwise the reason captured
        // before re-validation is used.
        ReportJoinStartIdentityBlocked(_deviceIdentityBlockedReason ?? previous);
        ReportDeviceIdentityBlocked();
        return false;
    }

    private static void ReportJoinStartIdentityBlocked(string reason)
    {
        DiagLog.Fail("AGENT", "start-after-join", $"device identity blocked: {reason}");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"Sync agents were not started after a join because the device identity is still blocked on the joined session: {reason}",
            "account-link", "join-start-identity-blocked");
    }

    /// <summary>
    /// A user stop refuses only cold starts. Example: coldStart=false with a user stop returns
    /// false.
    /// </summary>
    internal static bool ColdStartRefusedByUserStop(bool coldStart, bool syncStoppedByUser)
        => coldStart && syncStoppedByUser;

    /// <summary>
    /// Starts a drain when none is running. While a drain runs, the request is parked as the single
    /// pending value, and a newer park overwrites an older one. The parked copy has OnlyFolderId
    /// cleared, so any follow-up pass covers every discovered folder rather than one folder.
    /// </summary>
    private void StartAgentsForDiscoveredFolders(string token, string? onlyFolderId = null)
    {
        var request = new DiscoveredStartRequest(
            token,
            onlyFolderId,
            _accountGeneration.Capture(),
            Volatile.Read(ref _agentStartRequestEpoch));
        var running = _discoveredFolderStartTask;
        if (running is not null && !running.IsCompleted)
        {
            // Example: a drain is running and targeted requests for folders A and B arrive. Only
            // B's request stays pending, widened to all folders, so A is still covered.
            _discoveredFolderStartPending = request with { OnlyFolderId = null };
            return;
        }

        _discoveredFolderStartTask = DrainDiscoveredFolderStartsAsync(request);
    }

    /// <summary>
    /// A discovered start stays valid only while its epoch and generation are current and nothing
    /// is closing, signing out or stopped by the user.
    /// </summary>
    private bool IsDiscoveredStartCurrent(DiscoveredStartRequest request)
        => request.Epoch == Volatile.Read(ref _agentStartRequestEpoch)
            && _accountGeneration.IsCurrent(request.Generation)
            && !_isClosing
            && !_signOutInProgress
            && !_syncStoppedByUser;

    /// <summary>
    /// Runs passes until no request is pending. Each pass waits for any running agent-start
    /// dispatch, then for startup folder preparation, then starts agents, and re-checks that the
    /// request is current before each of the last two steps. A stale request is skipped, but the
    /// loop still picks up a pending request.
    /// </summary>
    private async Task DrainDiscoveredFolderStartsAsync(DiscoveredStartRequest request)
    {
        do
        {
            // Pending is cleared before the awaits, so a request that arrives during this pass is
            // seen when the pass ends.
            _discoveredFolderStartPending = null;
            var dispatch = _agentStartDispatch?.Running;
            if (dispatch is not null && !dispatch.IsCompleted)
            {
                await dispatch;
            }
            // The staleness check comes before waiting on preparation, so a stale request does not
            // wait for it.
            if (IsDiscoveredStartCurrent(request) && _startupFolderPreparation is { IsCompleted: false })
            {
                await _startupFolderPreparation;
            }
            if (IsDiscoveredStartCurrent(request))
            {
                await StartAgentsForDiscoveredFoldersAsync(request);
            }

            // A later full/targeted cycle merges while this returns. Once no pending
            // value is published, the drain returns and the next caller may create a
            // fresh drain.
            var pending = _discoveredFolderStartPending;
            if (pending is null)
            {
                return;
            }
            request = pending;
        }
        while (!_isClosing && !_signOutInProgress);
    }

    /// <summary>
    /// A null unseeded list counts as "not unseeded". Folder ids are matched ordinally.
    /// </summary>
    internal static bool WasUnseededInDispatch(AgentStartDispatchOutcome outcome, string folderId)
    {
        var unseeded = outcome.UnseededFolderIds;
        if (unseeded is null) return false;
        return unseeded.Contains(folderId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds an agent-start request and hands it to the coalescing dispatcher. It returns an
    /// already-completed default outcome when signing out, closing, or when the upload ledger
    /// blocks folder agents.
    /// </summary>
    private Task<AgentStartDispatchOutcome> SeedFoldersThenStartAgents(
        string serverUrl,
        string token,
        int pollSeconds,
        string excludes,
        AgentAuthSessionFile? preferredSession,
        bool allowAccountLinkRehome,
        IReadOnlySet<string>? accountLinkRehomeFolderIds,
        string phase,
        IReadOnlyList<FolderEntry>? candidates = null,
        StartupFolderSessionPreparation.Result? prepared = null)
    {
        if (_signOutInProgress || _isClosing || UploadLedgerStartup.BlocksFolderAgents)
        {
            return Task.FromResult(default(AgentStartDispatchOutcome));
        }

        // The dispatcher is created on first use and reused, so later requests can merge with
        // queued ones.
        _agentStartDispatch ??= new CoalescedStartupDispatch<AgentStartRequest, AgentStartDispatchOutcome>(
            DispatchAgentStartAsync,
            MergeAgentStartRequests);
        // Copying to an array fixes the candidate set, so later changes to _folders do not alter
        // this request.
        var seedCandidates = (candidates ?? _folders).ToArray();
        // Rehome ids are limited to candidates that are both listed and allowed. Example:
        // allow=true, ids {a,x}, candidates a and b gives {a}. With allow=false the set is empty.
        var rehomeIds = new HashSet<string>(
            seedCandidates
                .Where(folder => allowAccountLinkRehome && (accountLinkRehomeFolderIds?.Contains(folder.FolderId) ?? false))
                .Select(folder => folder.FolderId),
            StringComparer.Ordinal);
        // Generation, epoch and settings revision are captured here, so the dispatch can detect
        // that the request went stale while queued.
        var request = new AgentStartRequest(
            serverUrl,
            token,
            pollSeconds,
            excludes,
            preferredSession,
            allowAccountLinkRehome,
            rehomeIds,
            phase,
            seedCandidates,
            prepared,
            _accountGeneration.Capture(),
            Volatile.Read(ref _agentStartRequestEpoch),
            _settingsSaveRevision);
        return _agentStartDispatch.Enqueue(request);
    }

    /// <summary>
    /// Merges two queued requests. If generation, epoch, server URL or settings revision differ,
    /// the newer request replaces the older one outright. Otherwise the two are combined: rehome
    /// permission is ORed, and rehome ids are unioned only from requests that allowed rehome.
    /// </summary>
    internal static AgentStartRequest MergeAgentStartRequests(
        AgentStartRequest previous, AgentStartRequest next)
    {
        if (previous.Generation != next.Generation || previous.Epoch != next.Epoch
            || previous.ServerUrl != next.ServerUrl || previous.SettingsRevision != next.SettingsRevision)
        {
            return next;
        }

        // The preferred session comes from a request that allows rehome, preferring next. If
        // neither allows rehome, next's session is used.
        var rehome = next.AllowAccountLinkRehome ? next : previous;
        // A null candidate list means all folders, so a null on either side makes the merged list
        // null. Example: previous [A] and next null gives null. Otherwise entries are deduplicated
        // on (FolderId, LocalPath).
        IReadOnlyList<FolderEntry>? candidates = previous.Candidates is null || next.Candidates is null
            ? null
            : previous.Candidates.Concat(next.Candidates)
                .DistinctBy(folder => (folder.FolderId, folder.LocalPath))
                .ToArray();
        var rehomeIds = new HashSet<string>(
            (previous.AllowAccountLinkRehome ? previous.RehomeIds ?? new HashSet<string>() : new HashSet<string>())
                .Concat(next.AllowAccountLinkRehome ? next.RehomeIds ?? new HashSet<string>() : new HashSet<string>()),
            StringComparer.Ordinal);
        return next with
        {
            Candidates = candidates,
            // Cached pointer-only selections must never replace a newer filesystem truth.
            Prepared = null,
            AllowAccountLinkRehome = previous.AllowAccountLinkRehome || next.AllowAccountLinkRehome,
            PreferredSession = rehome.AllowAccountLinkRehome ? rehome.PreferredSession : next.PreferredSession,
            RehomeIds = rehomeIds
        };
    }

    /// <summary>
    /// A request stays current only while settings revision, epoch and generation are unchanged and
    /// no close, sign-out or account teardown has begun.
    /// </summary>
    internal bool IsAgentStartRequestCurrent(AgentStartRequest request)
        => request.SettingsRevision == _settingsSaveRevision
            && request.Epoch == Volatile.Read(ref _agentStartRequestEpoch)
            && _accountGeneration.IsCurrent(request.Generation)
            && !_isClosing
            && !_signOutInProgress
            && !_accountTeardownInProgress;

    /// <summary>
    /// Runs one merged start. It waits for startup preparation and picks a session. SeedThenStart
    /// then seeds folders, filters the eligible ones and admits each folder whose own session is
    /// ready. Key handoffs are prepared next, and every guard is re-checked before launching only
    /// the still-eligible admitted folders. An exception, or any guard that goes stale, returns a
    /// default outcome without launching.
    /// </summary>
    private async Task<AgentStartDispatchOutcome> DispatchAgentStartAsync(AgentStartRequest request)
    {
        var (
            serverUrl,
            token,
            pollSeconds,
            excludes,
            preferredSession,
            allowAccountLinkRehome,
            accountLinkRehomeFolderIds,
            phase,
            candidates,
            prepared,
            _,
            requestEpoch,
            _
        ) = request;
        // This is the first staleness check. The same request is checked again after each await
        // below.
        if (!IsAgentStartRequestCurrent(request))
        {
            return default;
        }
        if (_isClosing || UploadLedgerStartup.BlocksFolderAgents)
        {
            DiagLog.Warn("AGENT", $"{phase}: bundled Agent cannot run ({UploadLedgerStartup.HeldKind}); folder Agents stay stopped");
            return default;
        }
        if (_signOutInProgress)
        {
            DiagLog.Step("AGENT", $"{phase}: signing out; folder Agents stay stopped");
            return default;
        }
        // Without a prepared result, the dispatch waits for the running preparation, then
        // re-checks currency and the user stop.
        if (prepared is null && _startupFolderPreparation is { IsCompleted: false } running)
        {
            await running;
            if (!IsAgentStartRequestCurrent(request) || _syncStoppedByUser)
            {
                return default;
            }
        }

        FolderProcessStartOutcome startOutcome;
        try
        {
            // Candidates are re-matched against the current folder list by both id and path.
            // Example: a candidate (f1, /a) is dropped once f1 has been rebound to /b.
            if (candidates is not null)
            {
                candidates = _folders.Where(folder => candidates.Any(selected =>
                    selected.FolderId == folder.FolderId
                    && selected.LocalPath == folder.LocalPath)).ToArray();
            }
            // A fresh generation and lifecycle token are captured here and compared again just
            // before the launch.
            var generationForStart = _accountGeneration.Capture();
            var preparedLifecycle = CaptureFolderE2eLifecycleToken();
            var intendedSession = prepared is null
                ? ResolveSeedSessionForAgentStart(preferredSession, serverUrl)
                : prepared.Session;
            // Without a session for this relay nothing is seeded or started, and no unseeded
            // folders are reported.
            if (intendedSession is null)
            {
                DiagLog.Warn("AUTH", $"{phase}: no session is verified for the requested relay");
                return default;
            }
            var launchDeviceId = ResolveAgentLaunchDeviceId();
            var launchOwnerUserId = GetConfiguredUserId();
            startOutcome = default;
            IReadOnlyList<FolderEntry> readyToStart = Array.Empty<FolderEntry>();
            var admittedSessions = new Dictionary<(string FolderId, string LocalPath), AgentAuthSessionFile>();
            // This only builds the handoff delegate; it runs later on the admitted folders.
            var prepareHandoffs = PrepareStartupFolderKeyHandoffs(
                generationForStart,
                launchOwnerUserId,
                launchDeviceId,
                serverUrl,
                requestEpoch);
            // The MAC key binding is captured so a settings change before launch can be detected
            // by comparison.
            var launchBinding = MacOwnKeyBinding.FromSettings(
                _settingsService.Raw,
                launchOwnerUserId,
                launchDeviceId);
            // SeedThenStart receives these callbacks in order: a key function that turns a null
            // folder id into an empty string, the seeding action, an eligibility filter, a
            // readiness check and a start callback. The start callback only copies the snapshot
            // and returns 0, so no process starts inside this call.
            var result = AgentStartSessionSeeding.SeedThenStart(
                candidates ?? _folders,
                folder => new UnseededFolder(folder.FolderId ?? string.Empty, folder.LocalPath),
                _ =>
                {
                    // A prepared result already holds vetted sessions, so nothing is seeded.
                    if (prepared is not null)
                    {
                        return;
                    }
                    if (intendedSession is null)
                    {
                        DiagLog.Warn("AUTH", $"{phase}: no device session available to seed {_folders.Count} folder(s)");
                        return;
                    }

                    SeedFoldersWithSession(
                        intendedSession.AccessToken,
                        intendedSession.AccessTokenExpiresAtUtc,
                        intendedSession.RefreshToken,
                        intendedSession.RefreshTokenExpiresAtUtc,
                        intendedSession.DeviceId,
                        allowAccountLinkRehome,
                        accountLinkRehomeFolderIds,
                        intendedSession.ServerUrl,
                        // Preparation may be deferred until an expired brand-folder
                        // session is repaired. Seed the exact snapshot selected for
                        // this start instead of reading replaceable shared state.
                        candidates);
                },
                folder =>
                    !folder.Paused
                    && !folder.RootMissingParked
                    && !HasRootBindingRefusal(folder.FolderId)
                    && !_pendingFolderRebinds.Contains(folder.FolderId)
                    && folder.AccessRemovalReason == FolderAccessRemovalReason.None
                    && !IsInternalVellatorPath(folder.LocalPath)
                    && !_folderRunner.IsPaused(folder.FolderId)
                    && !_folderRunner.IsAccessParked(folder.FolderId)
                    && !_folderRunner.IsSubscriptionDisabled(folder.FolderId),
                folder =>
                {
                    // The session comes from the preparation snapshot when there is one, and
                    // otherwise is read from the folder on disk.
                    var folderSession = prepared is null
                        ? _auth.ReadAgentAuthSession(folder.LocalPath)
                        : prepared.Ready.GetValueOrDefault((folder.FolderId, folder.LocalPath));
                    // Keep the complete vetted token tuple from the preparation
                    // snapshot. A later shared single-flight refresh must never make
                    // one queued folder start with a matching AccessToken/
                    // device-binding but a RefreshToken from a newer owner.
                    if (!AgentSessionStartReadiness.IsReady(
                        folderSession,
                        intendedSession,
                        launchDeviceId,
                        launchOwnerUserId,
                        DateTimeOffset.UtcNow))
                    {
                        return false;
                    }
                    // The admitted session is kept in memory, and the launch filter below checks
                    // readiness against it instead of reading the folder again.
                    admittedSessions[(folder.FolderId, folder.LocalPath)] = folderSession!;
                    return true;
                },
                snapshot =>
                {
                    // Only the snapshot is captured here; the launch waits until handoffs and
                    // re-checks finish.
                    readyToStart = snapshot.ToArray();
                    return 0;
                });

            if (readyToStart.Count > 0)
            {
                // Handoffs are skipped when preparation already did them. LongRunning asks the
                // default scheduler for a dedicated thread, so blocking key work does not occupy a
                // pool thread.
                if (prepared?.KeyHandoffsPrepared != true)
                {
                    await Task.Factory.StartNew(
                        () => prepareHandoffs(readyToStart),
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                        TaskScheduler.Default);
                }
                // Immutable admitted snapshot, not a second ledger read: the
                // current-truth validation immediately before the process launch
                // proves which folders are being started, while every selected
                // session was already retained in-memory from its vetted read.
                if (!IsAgentStartRequestCurrent(request)
                    || preparedLifecycle.IsCancellationRequested
                    || _isClosing
                    || _signOutInProgress
                    || _syncStoppedByUser
                    || _deviceIdentityBlocked
                    || !_accountGeneration.IsCurrent(generationForStart)
                    || GetConfiguredUserId() != launchOwnerUserId
                    || ResolveAgentLaunchDeviceId() != launchDeviceId
                    || MacOwnKeyBinding.FromSettings(_settingsService.Raw, launchOwnerUserId, launchDeviceId) != launchBinding
                    // Native settings may still be mid-commit when this native
                    // snapshot is captured. Do not spawn a process whose MAC
                    // context belongs to the pre-commit relay.
                    || (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/') != serverUrl)
                {
                    // Any change during the handoff (request, lifecycle, user, device, key binding
                    // or relay URL in the text box) abandons the whole start.
                    return default;
                }
                // Folders are filtered again from the live list, so ones paused or removed during
                // the await drop out. Readiness is re-evaluated at the current time, so a session
                // that expired during the handoff is refused.
                var launchableFolders = _folders.Where(folder =>
                    readyToStart.Any(selected =>
                        selected.FolderId == folder.FolderId
                        && selected.LocalPath == folder.LocalPath)
                    && !folder.Paused
                    && !folder.RootMissingParked
                    && !HasRootBindingRefusal(folder.FolderId)
                    && !_pendingFolderRebinds.Contains(folder.FolderId)
                    && folder.AccessRemovalReason == FolderAccessRemovalReason.None
                    && !_folderRunner.IsPaused(folder.FolderId)
                    && !_folderRunner.IsAccessParked(folder.FolderId)
                    && !_folderRunner.IsSubscriptionDisabled(folder.FolderId)
                    && AgentSessionStartReadiness.IsReady(
                        admittedSessions.GetValueOrDefault((folder.FolderId, folder.LocalPath)),
                        intendedSession,
                        launchDeviceId,
                        launchOwnerUserId,
                        DateTimeOffset.UtcNow)).ToArray();
                startOutcome = _folderRunner.StartProcessesWithOutcome(
                    launchableFolders,
                    serverUrl,
                    intendedSession.AccessToken,
                    pollSeconds,
                    excludes,
                    launchDeviceId,
                    _deviceName,
                    launchOwnerUserId,
                    string.Empty,
                    AppendUserLog,
                    generationForStart);
            }
            // Each unseeded folder has its pending start cancelled and is logged. The phase is
            // appended to the telemetry tag, so notices are grouped per phase.
            foreach (var missing in result.Unseeded)
            {
                _folderRunner.CancelPendingStart(missing.FolderId);
                DiagLog.Warn(
                    "AUTH",
                    $"{phase}: not starting agent for {missing.LocalPath}; current folder session is unavailable (folder={missing.FolderId}); will retry");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Agent was not started because its current folder session was unavailable (" + phase + "); the launcher will retry.",
                    "launcher-auth", "agent-start-blocked-missing-current-session-" + phase);
            }
            // Start counts come from the runner. The unseeded count and ids come from the seeding
            // result and stay filled even when no process was launched.
            return new AgentStartDispatchOutcome(
                startOutcome.Started,
                startOutcome.Deferred,
                startOutcome.ExternallyOwned,
                result.Unseeded.Count,
                result.Unseeded.Select(missing => missing.FolderId).ToArray());
        }
        catch (Exception ex)
        {
            // Any failure yields a default outcome, and only the exception type is logged.
            DiagLog.Warn("AGENT", $"start preparation deferred: {ex.GetType().Name}");
            return default;
        }
    }

    // Resolves the session to seed folders with for an agent start, falling back to the
    // account session and, as a last resort, any candidate folder whose OWN agent session can
    // be read.
    private AgentAuthSessionFile? ResolveSeedSessionForAgentStart(AgentAuthSessionFile? preferred, string serverUrl)
    {
        // One timestamp is used for every candidate, so all are judged against the same instant.
        // Folder sessions are tried in _folders order and the first passing one wins; blank and
        // internal paths are skipped.
        var now = DateTimeOffset.UtcNow;
        var deviceId = ResolveAgentLaunchDeviceId();
        var userId = GetConfiguredUserId();
        if (AgentSessionStartReadiness.IsIntendedCandidate(preferred, deviceId, userId, now)
            && _auth.SessionAllowsRelay(preferred!, serverUrl))
        {
            return preferred;
        }
        var account = _auth.ReadAccountSession();
        if (AgentSessionStartReadiness.IsIntendedCandidate(account, deviceId, userId, now)
            && _auth.SessionAllowsRelay(account!, serverUrl))
        {
            return account;
        }
        foreach (var folder in _folders)
        {
            if (string.IsNullOrWhiteSpace(folder.LocalPath) || IsInternalVellatorPath(folder.LocalPath))
            {
                continue;
            }
            var s = _auth.ReadAgentAuthSession(folder.LocalPath);
            if (AgentSessionStartReadiness.IsIntendedCandidate(s, deviceId, userId, now)
                && _auth.SessionAllowsRelay(s!, serverUrl)
                && _auth.IsFolderSessionUsableForAccount(s!))
            {
                return s;
            }
        }
        return null;
    }

    /// <summary>
    /// Logs the version and starts remote desktop services. It then pauses UI timers while the
    /// window is minimized and hands any invite URL received at launch to deep-link routing.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        var version = VellaTor.Launcher.Cross.Controls.AppShell.GetDisplayVersion();
        DiagLog.Ok("STARTUP", $"launcher app version={version}");
        AppendLog($"VellaTor launcher v{version} started.");
        EnsureManagedRemoteDesktopServices();

        // Only WindowState changes toggle the timers; other property changes are ignored.
        PropertyChanged += (_, args) =>
        {
            if (args.Property == WindowStateProperty)
            {
                SetUiTimersActive(WindowState != WindowState.Minimized);
            }
        };

        if (!string.IsNullOrWhiteSpace(App.PendingInviteUrl))
        {
            var pendingInvite = App.PendingInviteUrl;
            // The pending URL is cleared before it is handled, so it is processed only once.
            App.PendingInviteUrl = null;
            // Routed through HandleDeepLinkUrl so a tether-auth:// startup URI
            // (GNOME/flatpak custom-URI-scheme launch) is handled like the
            // welcome-link handoff instead of being mistaken for an invite.
            HandleDeepLinkUrl(pendingInvite);
        }
    }

    /// <summary>
    /// An auth link starts sign-in without being awaited, and the return keeps it from also being
    /// shown as an invite. Any other URL goes to the invite flow.
    /// </summary>
    internal void HandleDeepLinkUrl(string url)
    {
        if (VellaTor.Launcher.Cross.Services.AuthLinkParser.TryParse(url, out var authId, out var secret, out var server))
        {
            CompleteAuthLinkSignInAsync(authId, secret, server, url);
            return;
        }
        ShowInviteFromUrl(url);
    }

    /// <summary>
    /// Uses the parser's two-output form, so callers get no server value.
    /// </summary>
    internal static bool TryParseAuthLink(string raw, out string authId, out string secret)
    {
        return VellaTor.Launcher.Cross.Services.AuthLinkParser.TryParse(raw, out authId, out secret);
    }

    /// <summary>
    /// An invite pasted into the sign-in box is ignored while a join runs. Otherwise both overlays
    /// are hidden and the rehome-attempt flag is cleared, so the new join does not inherit it. The
    /// join overlay then opens and the guarded confirm run starts.
    /// </summary>
    private void HandleInviteLinkPastedFromSignIn(string rawLink)
    {
        if (_joinInFlight)
        {
            // A join is already running; don't open a second one on top of it.
            DiagLog.Step("JOIN", "ignored an invite pasted into the sign-in box while a join was still in flight");
            return;
        }

        DiagLog.Step("JOIN", "account-link invite pasted into sign-in box — routing to consume+approval");
        SignInDialogOverlay.IsVisible = false;
        OnboardingOverlay.IsVisible = false;
        _joinRehomeAttempted = false;
        OpenJoinFolderOverlay(rawLink, true);
        StartGuardedJoinConfirmRun();
    }
}
