/*
 * Handles three flows of the main window: the delete-for-everyone button of the remove-folder
 * overlay, resolving the own-device key context and a fresh account session, and restarting sync
 * agents after a settings change. The delete flow checks the folder action policy, then either
 * builds a deletion impact from the local contact store (QA visual fixture) or fetches one from
 * the server, and shows the confirmation only if the overlay still targets the same folder. The
 * key-context and session lookups capture `_accountGeneration` first and return null if it changes
 * across an await. The restart flow snapshots the generation, start epoch and save revision, and
 * drops its result when any of them moves.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async void OnRemoveFolderDeleteEveryoneClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Re-entrancy guard: a second click while an impact request is in flight does nothing.
        if (_folderDeleteImpactLoading)
            return;

        var folderId = _pendingRemoveFolderId;
        // With no pending folder there is nothing to delete, so the overlay is just closed.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            RemoveFolderOverlay.IsVisible = false;
            AbandonRemoveFolderKeyboardFocus();
            return;
        }

        var policy = ResolveCurrentFolderActionPolicy(folderId, allowRefresh: true);
        // Non-owners are stopped before any network call, and the pending id is cleared as the
        // overlay closes.
        if (!policy.CanDeleteEveryone)
        {
            RemoveFolderOverlay.IsVisible = false;
            AbandonRemoveFolderKeyboardFocus();
            _pendingRemoveFolderId = null;
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_FolderDeleteNotOwner"));
            return;
        }

        var folder = _folders.FirstOrDefault(f =>
            string.Equals(f.Id, folderId, StringComparison.Ordinal));
        var folderName = ResolveFolderUserFacingName(folderId);

        // In the QA fixture the impact comes from local contact data: `First` throws if the folder
        // is absent from the contact store, each granted person counts as one, and the device
        // count is at least 1 (0 enabled devices gives 1).
        if (_qaVisualFixtureActive)
        {
            var qaFolder = _contactStore.Current.Folders
                .First(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
            var qaPeople = qaFolder.GrantedPeople
                .Select(person => new FolderDeletionPerson(
                    person.ContactUserId,
                    string.IsNullOrWhiteSpace(person.DisplayName)
                        ? person.ContactUserId
                        : person.DisplayName,
                    person.Role.ToString(),
                    1))
                .ToList();
            ShowFolderDeleteConfirmation(folderId, folderName, new FolderDeletionImpact(
                folderId,
                folderName,
                "qa-impact-revision",
                Math.Max(1, qaFolder.EnabledOwnDeviceCount),
                qaPeople.Count,
                qaPeople.Count,
                0,
                0,
                0,
                qaPeople,
                qaPeople.Count > 0,
                true,
                false));
            return;
        }

        // The text box value is trimmed and loses trailing slashes before API resolution; a blank
        // or non-absolute result aborts with a toast.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        if (string.IsNullOrWhiteSpace(serverUrl)
            || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        // The loading flag and disabled button are reset in the `finally` block, so every early
        // return or exception below re-enables the button.
        _folderDeleteImpactLoading = true;
        RemoveFolderDeleteEveryoneButton.IsEnabled = false;
        try
        {
            // A blank folder-management token is treated the same as an expired session.
            var managementBearer = await ResolveFolderManagementAccessTokenAsync(serverUrl, folderId);
            if (string.IsNullOrWhiteSpace(managementBearer))
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("Main_FolderActionSessionExpired"));
                return;
            }

            var client = new FolderSubscriptionClient(serverUrl);
            // The server has 30 seconds to answer; Denied maps to the not-owner toast,
            // Unauthorized to the session-expired toast.
            var (outcome, preview) = await client.GetDeletionImpactAsync(
                managementBearer,
                folderId,
                TimeSpan.FromSeconds(30));
            if (outcome == SubscriptionOutcome.Denied)
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("Main_FolderDeleteNotOwner"));
                return;
            }
            if (outcome == SubscriptionOutcome.Unauthorized)
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("Main_FolderActionSessionExpired"));
                return;
            }
            // Any other outcome, or Success without a preview, counts as a failed impact load.
            if (outcome != SubscriptionOutcome.Success || preview is null)
            {
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("Main_RemoveFolder_ImpactLoadFailed"));
                return;
            }
            // During the awaits the user may have closed the overlay or opened it for another
            // folder; the stale preview is then dropped without a toast.
            if (!RemoveFolderOverlay.IsVisible
                || !string.Equals(_pendingRemoveFolderId, folderId, StringComparison.Ordinal))
            {
                return;
            }

            ShowFolderDeleteConfirmation(folderId, folderName, preview);
        }
        finally
        {
            _folderDeleteImpactLoading = false;
            RemoveFolderDeleteEveryoneButton.IsEnabled = true;
        }
    }

    private async Task<OwnDeviceKeyContext?> ResolveOwnDeviceKeyContextAsync()
    {
        // All inputs are read before the first await; the generation captured here lets later
        // checks detect an account switch.
        var generation = _accountGeneration.Capture();
        var deviceId = _deviceId;
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var ownerUserId = (_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)?.Trim();
        var ownE2EPublicKey = TryGetOwnE2ePublicKey();
        var custodyFingerprint = PairingFingerprint.TryFromPublicKeyBase64(ownE2EPublicKey);
        var contactSecurityRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
        var accountBearer = await ResolveAccountBearerAsync(apiServerUrl);
        // Every prerequisite is checked together after the bearer await; any missing value, a
        // closing window, lost custody or a changed generation yields null.
        if (!MacOwnKeyCustody.IsCurrentProcessCustody()
            || _isClosing
            || !_accountGeneration.IsCurrent(generation)
            || string.IsNullOrWhiteSpace(ownerUserId)
            || string.IsNullOrWhiteSpace(accountBearer)
            || string.IsNullOrWhiteSpace(ownE2EPublicKey)
            || custodyFingerprint is null
            || contactSecurityRoot is null)
            return null;

        var participantId = await ResolveOwnParticipantAsync(
            apiServerUrl,
            accountBearer,
            ownerUserId,
            CancellationToken.None);
        // Checked again because the participant lookup is another await during which the account
        // or custody state may change.
        if (!MacOwnKeyCustody.IsCurrentProcessCustody()
            || _isClosing
            || !_accountGeneration.IsCurrent(generation))
            return null;

        var preparedParticipantBearer = ReadPreparedParticipantBearer(
            apiServerUrl,
            ownerUserId,
            deviceId,
            generation,
            participantId);
        return new OwnDeviceKeyContext(
            generation,
            apiServerUrl,
            ownerUserId,
            deviceId,
            participantId,
            preparedParticipantBearer,
            ownE2EPublicKey,
            custodyFingerprint,
            contactSecurityRoot);
    }

    private async Task<ShareLinkAccountSession?> ResolveCandidateAccountSessionAsync(
        string apiServerUrl)
    {
        var generation = _accountGeneration.Capture();
        // The owner chosen in the UI (verified id, else the stored session owner) is captured
        // before the session refresh.
        var selectedOwnerUserId = (_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)?.Trim();
        var session = await _auth.ResolveFreshAccountSessionAsync(
            apiServerUrl,
            BuildSessionCandidateFolders());
        // A session that arrives after an account change is discarded.
        if (!_accountGeneration.IsCurrent(generation))
            return null;
        var sessionOwnerUserId = session?.OwnerUserId?.Trim();
        var sessionAccessToken = session?.AccessToken?.Trim();
        if (string.IsNullOrWhiteSpace(sessionOwnerUserId) || string.IsNullOrWhiteSpace(sessionAccessToken))
            return null;
        // When an owner was selected, the fresh session must belong to exactly that owner (ordinal
        // match); with no selection, any owner is accepted.
        if (!string.IsNullOrWhiteSpace(selectedOwnerUserId)
            && !string.Equals(sessionOwnerUserId, selectedOwnerUserId, StringComparison.Ordinal))
            return null;
        return new ShareLinkAccountSession(sessionOwnerUserId, sessionAccessToken);
    }

    private async Task ApplySettingsRestartIfRunningAsync(
        string reason,
        string? unavailableNotice = null,
        string phase = "apply-sync-settings")
    {
        // A restart only happens if the user has not stopped sync, an agent is running, pending or
        // preparing, and at least one folder exists.
        if (_syncStoppedByUser
            || (!_folderRunner.IsRunning && !_folderRunner.HasPendingStart && !HasPreparingAgentStart)
            || _folders.Count == 0)
            return;

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
            return;

        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var bearer = _auth.GetAccountAccessTokenForRelay(apiServerUrl);
        // Without a token the agents are left untouched; the warning is logged and sent as
        // telemetry, and the caller's notice is toasted only if one was given.
        if (string.IsNullOrWhiteSpace(bearer))
        {
            var msg = $"Settings changed ({reason}) but the running sync agents could not be restarted: no active token. " +
                      "They keep the settings they were started with until sync restarts.";
            DiagLog.Warn("AGENT", msg);
            Telemetry.CaptureNotice(msg, "settings", "settings-agent-restart-no-token");
            if (!string.IsNullOrWhiteSpace(unavailableNotice))
                ShowToast(Loc.T("Main_ToastTitle_Settings"), unavailableNotice);
            return;
        }

        // A non-numeric or non-positive committed poll value falls back to 3 seconds: "abc" or "0"
        // gives 3, while " 10 " gives 10.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var poll) || poll <= 0)
            poll = 3;
        var exclude = _settingsView.CommittedExcludePatterns.Trim();

        // Generation, start epoch and save revision are snapshotted before stopping, so a newer
        // sign-in, start request or settings save during the await can be detected.
        var generation = _accountGeneration.Capture();
        var startRequestEpoch = System.Threading.Volatile.Read(in _agentStartRequestEpoch);
        var saveRevision = _settingsSaveRevision;
        // The running processes are stopped first so the agents seeded next pick up the new poll
        // interval and exclude patterns.
        _folderRunner.StopProcesses();
        var startOutcome = await SeedFoldersThenStartAgents(
            serverUrl,
            bearer,
            poll,
            exclude,
            null,
            false,
            null,
            phase);
        // If anything changed meanwhile, or the window is closing, signing out or tearing down the
        // account, the UI is left to whichever newer flow owns it.
        if (!_accountGeneration.IsCurrent(generation)
            || startRequestEpoch != System.Threading.Volatile.Read(in _agentStartRequestEpoch)
            || saveRevision != _settingsSaveRevision
            || _isClosing
            || _signOutInProgress
            || _accountTeardownInProgress)
            return;

        // Acceptance can mean zero started agents when only deferred folder lock probes are
        // pending; the running visuals are set either way.
        if (startOutcome.Accepted)
        {
            StopButton.IsEnabled = true;
            SetRunningVisual(true);
            UpdateSyncStatus("pending", "starting");
            if (startOutcome.Started > 0)
            {
                DiagLog.Ok("AGENT", $"restarted {startOutcome.Started} agent process(es) after {reason}");
            }
            if (startOutcome.Deferred > 0)
            {
                DiagLog.Step("AGENT", $"settings restart accepted; {startOutcome.Deferred} folder lock probe(s) pending");
            }
        }
        else
        {
            // A rejected start is logged under the caller's phase, and the optional notice tells
            // the user the new settings are not in effect.
            DiagLog.Fail("AGENT", phase, "no agent process spawned", null);
            if (!string.IsNullOrWhiteSpace(unavailableNotice))
                ShowToast(Loc.T("Main_ToastTitle_Settings"), unavailableNotice);
        }
    }
}
