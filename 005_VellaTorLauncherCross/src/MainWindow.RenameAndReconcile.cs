/*
 * Handles the shared rename dialog, the account-folder reconcile flow and agent UI logging
 * plumbing for the main window. A Save in the dialog either sets a contact nickname, or renames
 * this device or another device. Every name push goes through BuildAccountNameClient, whose
 * delegates read the stored tokens at call time. Once the server denies access to the active
 * folder, TryReconcileActiveFolderAsync re-reads the folder list. It may park the folder, drop a
 * stale mapping or rebind the local entry, and then RestartAgentAfterFolderReconcileAsync swaps
 * the running agent. Each step after an await is checked again against a captured account
 * generation and transfer context, so results from a superseded account are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs on every edit, so the Save button and the inline message follow the text as it is
    /// typed.
    /// </summary>
    private void RenameDeviceTextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateRenameInput();
    }

    // Validates the rename/nickname text as the user types with a two-character minimum.
    // Disables Save while the value is invalid (empty/short/too long) and flags it inline instead of
    // letting the save attempt fail silently on click. Returns true when the input is saveable.
    //
    // A contact-nickname save has its own rule: an empty name is a legitimate way to CLEAR the
    // nickname, so only the maximum length applies there.
    private bool ValidateRenameInput()
    {
        // Measured after trimming, so "  a  " has length 1 and fails the two-character device-name
        // minimum.
        var current = (RenameDeviceTextBox.Text ?? string.Empty).Trim();
        // A pending contact id puts the dialog in nickname mode, where a blank box is valid and
        // enables Save.
        if (!string.IsNullOrWhiteSpace(_pendingNicknameContactUserId))
        {
            var tooLong = current.Length > MaxNameLength;
            RenameDeviceValidationText.Text = tooLong ? Loc.TF("Main_NameTooLong", MaxNameLength) : string.Empty;
            RenameDeviceValidationText.IsVisible = tooLong;
            RenameDeviceSaveButton.IsEnabled = !tooLong;
            return !tooLong;
        }

        // The checks run in order and the first failure wins: whitespace only asks for a name, one
        // character is too short, and only then is the maximum tested.
        string? problem = null;
        if (string.IsNullOrWhiteSpace(current))
            problem = Loc.T("Main_EnterDeviceName");
        else if (current.Length < 2)
            problem = Loc.TF("Main_DeviceNameTooShort", 2);
        else if (current.Length > MaxNameLength)
            problem = Loc.TF("Main_DeviceNameTooLong", MaxNameLength);

        // Message text, its visibility and the Save state all come from the same problem value, so
        // they cannot disagree.
        RenameDeviceValidationText.Text = problem ?? string.Empty;
        RenameDeviceValidationText.IsVisible = !string.IsNullOrWhiteSpace(problem);
        RenameDeviceSaveButton.IsEnabled = string.IsNullOrWhiteSpace(problem);
        return string.IsNullOrWhiteSpace(problem);
    }

    private async void RenameDeviceSaveClicked(object sender, RoutedEventArgs e)
    {
        // Read before validation, which re-reads the same text box, so both see the same trimmed
        // value.
        string newName = (RenameDeviceTextBox.Text ?? string.Empty).Trim();

        // This handler is also the Save target for the per-contact "Name" dialog
        // (a contact nickname, not a device rename).
        if (!ValidateRenameInput()) return;

        // Contact nickname path.
        if (!string.IsNullOrWhiteSpace(_pendingNicknameContactUserId))
        {
            await SaveContactNicknameAsync(_pendingNicknameContactUserId, newName);
            return;
        }

        var inputUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // The legacy token is looked up for the resolved API base URL, while the rename request
        // itself gets inputUrl.
        var apiToken = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(inputUrl));
        // A null or empty pending id means the dialog was opened for this device.
        var targetDeviceId = _pendingRenameDeviceId;

        // Empty deviceId or self-rename → update this device's own name locally, then push it to the server.
        if (string.IsNullOrWhiteSpace(targetDeviceId)
            || string.Equals(targetDeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            // The local name is published and saved before any network call, so the new name holds
            // even when the push fails; _pendingSelfRename keeps the unsynced value until a push
            // succeeds.
            PublishLocalDeviceName(newName);
            _pendingSelfRename = newName;
            RefreshDevicesView();
            SaveSettings();
            if (!string.IsNullOrWhiteSpace(inputUrl) && Uri.TryCreate(inputUrl, UriKind.Absolute, out _))
            {
                // Sends _deviceName, the field the confirmation toast below also reads, rather
                // than newName.
                var result = await BuildAccountNameClient(inputUrl, apiToken)
                    .RenameDeviceAsync(inputUrl, _deviceId, _deviceName);
                // On failure a lost account session asks the user to sign in again, and any other
                // failure says the name is saved locally and still syncing; either way the code
                // then falls through, closes the dialog and shows the renamed toast too.
                if (result.IsSuccess)
                    _pendingSelfRename = null;
                else if (result.Outcome == NameChangeOutcome.AccountSessionUnavailable)
                    ShowNameChangeFailureToast(result);
                else
                    ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_SavedLocallySyncing"));
            }
            // The dialog closes whatever the server answered, because the local rename already
            // stands.
            RenameDeviceOverlay.IsVisible = false;
            _pendingRenameDeviceId = null;
            _pendingRenameDeviceName = null;
            ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.TF("Main_DeviceRenamedTo", _deviceName));
            return;
        }

        // Renaming another device exists only on the server, so a valid absolute URL is required;
        // on this error the dialog stays open.
        if (string.IsNullOrWhiteSpace(inputUrl) || !Uri.TryCreate(inputUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        var renameResult = await BuildAccountNameClient(inputUrl, apiToken).RenameDeviceAsync(
            inputUrl, targetDeviceId, newName);
        // On failure the dialog and pending ids are left as they are, so the user can press Save
        // again.
        if (!renameResult.IsSuccess)
        {
            ShowNameChangeFailureToast(renameResult);
            return;
        }

        RenameDeviceOverlay.IsVisible = false;
        _pendingRenameDeviceId = null;
        _pendingRenameDeviceName = null;

        ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.TF("Main_DeviceRenamed", newName));
        // Reloads the device list so it shows the name the server now holds.
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Sets a contact nickname, or clears it when the trimmed nickname is empty, then closes the
    /// dialog and reloads contacts on success.
    /// </summary>
    private async Task SaveContactNicknameAsync(string contactUserId, string nickname)
    {
        var inputUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(inputUrl) || !Uri.TryCreate(inputUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        // With an empty legacy token the legacy factory never builds a client: a blank stored
        // token returns null, and a non-blank one never equals "" under ordinal comparison. This
        // save therefore relies on the account bearer alone.
        var result = await BuildAccountNameClient(inputUrl, string.Empty)
            .SetContactNicknameAsync(inputUrl, contactUserId, nickname);
        if (!result.IsSuccess)
        {
            ShowNameChangeFailureToast(result);
            return;
        }

        RenameDeviceOverlay.IsVisible = false;
        // Clearing the pending contact id puts the shared dialog back into device-rename mode the
        // next time it opens.
        _pendingNicknameContactUserId = null;

        // The nickname arrives trimmed, so length 0 is the cleared case.
        ShowToast(Loc.T("Main_ToastTitle_Rename"),
            nickname.Length > 0
                ? Loc.TF("Main_ContactNicknamedTo", nickname)
                : Loc.T("Main_ContactNicknameCleared"));
        await RefreshContactsAsync();
    }

    // Builds the name client: the account bearer is resolved fresh on each call, the legacy
    // X-Api-Token client is only offered while the stored relay token still matches the one
    // captured by the caller, and a refreshed account session supplies a new bearer on demand.
    private AccountNameClient BuildAccountNameClient(string apiServerUrl, string legacyToken = "", Func<bool>? isCurrent = null)
    {
        // Passes five things: a bearer-token resolver, a bearer-client factory, a legacy-client
        // factory, the log sink and a session-refresh callback.
        return new AccountNameClient(
            // Resolve the current stored account token, not a captured rename-time value.
            new Func<Task<string?>>(async () =>
            {
                // isCurrent is checked both before and after the await, so an account change
                // during resolution yields null instead of the old context's token. With isCurrent
                // null, "null == false" is false and every check passes.
                if (isCurrent?.Invoke() == false) return null;
                var token = await _auth.ResolveFreshAccountAccessTokenAsync(
                    apiServerUrl,
                    BuildSessionCandidateFolders());
                return isCurrent?.Invoke() == false ? null : token;
            }),
            (token, timeout) => _auth.BuildBearerClient(token, timeout),
            new Func<HttpClient?>(() =>
            {
                if (isCurrent?.Invoke() == false) return null;
                // Reads the stored token again at call time; when it is blank or differs from the
                // captured legacyToken (for example captured "abc", stored "xyz"), there is no
                // legacy client.
                var currentLegacyToken = _auth.GetApiTokenForRelay(apiServerUrl);
                if (string.IsNullOrWhiteSpace(currentLegacyToken)
                    || !string.Equals(legacyToken, currentLegacyToken, StringComparison.Ordinal))
                    return null;
                // Builds a new client on each call, with an 8-second timeout and the token in the
                // X-Api-Token header.
                var client = ClientVersionInfo.CreateGuardedClient();
                client.Timeout = TimeSpan.FromSeconds(8);
                client.DefaultRequestHeaders.Add("X-Api-Token", currentLegacyToken);
                return client;
            }),
            AppendLog,
            async () =>
            {
                // Same guard for refresh, which returns only the refreshed session's access token,
                // or null.
                if (isCurrent?.Invoke() == false) return null;
                var refreshed = await _auth.TryRefreshAccountSessionAsync(apiServerUrl);
                return isCurrent?.Invoke() == false ? null : refreshed?.AccessToken;
            });
    }

    // Pushes a device name changed from Settings to the server. The local name is already saved;
    // a failed push leaves it pending and tells the user it will sync later.
    private async Task PushSelfRenameFromSettingsAsync(string newName)
    {
        // The whole push sits in a try, so any exception goes to telemetry instead of reaching the
        // Settings caller.
        try
        {
            var inputUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            // Without a valid absolute URL it returns before _pendingSelfRename is touched.
            if (string.IsNullOrWhiteSpace(inputUrl) || !Uri.TryCreate(inputUrl, UriKind.Absolute, out _))
                return;
            // Marked pending before the request and cleared only when the server reports success.
            _pendingSelfRename = newName;
            var result = await BuildAccountNameClient(inputUrl,
                    _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(inputUrl)))
                .RenameDeviceAsync(inputUrl, _deviceId, newName);
            if (result.IsSuccess)
                _pendingSelfRename = null;
            else if (result.Outcome == NameChangeOutcome.AccountSessionUnavailable)
                ShowNameChangeFailureToast(result);
            else
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_SavedLocallySyncing"));
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("settings device rename could not be pushed to the server", ex);
        }
    }

    // Toasts a failed name save so a user-initiated rename never fails silently.
    private void ShowNameChangeFailureToast(NameChangeResult result)
    {
        // Maps each known outcome to a localized message; any other outcome uses the failure
        // reason, or an empty string when there is none.
        string detail;
        switch (result.Outcome)
        {
            case NameChangeOutcome.NameRequired:
                detail = Loc.T("Main_EnterDeviceName");
                break;
            case NameChangeOutcome.NameTooLong:
                detail = Loc.TF("Main_NameTooLong", MaxNameLength);
                break;
            case NameChangeOutcome.InvalidServerUrl:
                detail = Loc.T("Main_ServerUrlInvalid");
                break;
            case NameChangeOutcome.TargetMissing:
                detail = Loc.T("Main_DeviceIdMissing");
                break;
            case NameChangeOutcome.AccountSessionUnavailable:
                detail = Loc.T("Main_SignInAgainToRename");
                break;
            case NameChangeOutcome.HttpFailure:
                // An HTTP failure puts the status code in the message.
                detail = Loc.TF("Main_FailedSaveNameHttp", result.StatusCode);
                break;
            default:
                detail = Loc.TF("Main_FailedToSaveName", result.FailureReason ?? string.Empty);
                break;
        }
        ShowToast(Loc.T("Main_ToastTitle_Rename"), detail);
    }

    /// <summary>
    /// Picks the local path for an account folder under the default folder, given the parked folder
    /// ids; when Resolve reports a relocation, the previous folder is reported as left unsynced
    /// under the "FOLDERS" category.
    /// </summary>
    private string FallbackLocalPathForAccountFolder(string folderId)
    {
        var relocation = StarterFolderPlacement.Resolve(
            LauncherHelpers.GetDefaultFolder(),
            ParkedFolderIds(),
            folderId);
        if (relocation.Relocated)
        {
            ReportPreviousAccountFolderLeftUnsynced(
                "FOLDERS",
                relocation.LeftBehindPath,
                relocation.LeftBehindFolderId,
                relocation.FolderPath);
        }
        return relocation.FolderPath;
    }

    // While only the local default-folder placeholder is active, look up the account's first
    // folder for the configured user so the device list reads a real folder.
    private async Task<string> ResolveFolderIdForDeviceListAsync(string serverUrl)
    {
        // Any active id other than the "default-folder" placeholder is returned at once, with no
        // request.
        var current = GetActiveFolderId();
        if (!string.Equals(current, "default-folder", StringComparison.Ordinal)) return current;
        // The token is used only when the stored session allows this relay; otherwise it is empty,
        // and the check below returns the placeholder.
        var token = _auth.StoredSessionAllowsRelay(serverUrl) ? _auth.ApiToken : string.Empty;
        var userId = GetConfiguredUserId().Trim();
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(userId)) return current;
        try
        {
            using var http = _auth.BuildBootstrapApiClient(TimeSpan.FromSeconds(8), serverUrl);
            // The user id is escaped, so spaces or '&' cannot break the query string.
            var res = await http.GetAsync(serverUrl + "/folders?userId=" + Uri.EscapeDataString(userId));
            if (!res.IsSuccessStatusCode) return current;
            var list = await res.Content.ReadFromJsonAsync<List<FolderListItem>>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            // The first id in server order that is not pending removal wins; null ids become ""
            // and fail the whitespace check below.
            var selected = ExcludePendingFolderRemovalIds(list.Select(f => f.FolderId ?? string.Empty), PendingFolderRemovalIds()).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(selected)) return selected;
        }
        catch (Exception ex) { AppendLog(IsTransientNetworkError(ex) ? "Folder list lookup timed out; retrying on the next poll." : "FolderId resolve failed: " + ex.Message); }
        return current;
    }

    // An access denial for the active folder is revalidated against the server's folder list
    // before acting: the folder is parked when no access remains, or switched to the live folder.
    private async Task<string?> TryReconcileActiveFolderAsync(string apiServerUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        // Returns null, meaning no change, when the active folder has no local entry, is the
        // placeholder, or the token is blank.
        var current = GetActiveFolderId();
        var currentEntry = _folders.FirstOrDefault(f => string.Equals(f.FolderId, current, StringComparison.Ordinal));
        if (currentEntry == null || current == "default-folder"
            || string.IsNullOrWhiteSpace(accessToken)) return null;
        // Generation and transfer context are captured here; AccessCommandStillCurrent compares
        // against them after each await, so results from a changed account are thrown away.
        var attempt = _accountGeneration.Capture();
        var attemptContext = CaptureTransferContext();
        // A token older than the stored one, for example from before a refresh, stops the
        // reconcile here.
        var expectedToken = _auth.GetAccountAccessTokenForRelay(apiServerUrl);
        // Only the current account token may drive this reconcile.
        if (!string.Equals(expectedToken, accessToken, StringComparison.Ordinal)) return null;
        if (!AccessCommandStillCurrent(attempt, attemptContext, apiServerUrl, accessToken, null, Path.GetFileName(currentEntry.LocalPath)))
            return null;
        List<FolderListItem> list;
        try
        {
            using var http = CreateRelayClient(accessToken, RelayRequestTimeout);
            using var response = await http.GetAsync(apiServerUrl + "/folders", cancellationToken);
            if (!AccessCommandStillCurrent(attempt, attemptContext, apiServerUrl, accessToken, null, Path.GetFileName(currentEntry.LocalPath))
                || !response.IsSuccessStatusCode) return null;
            list = await response.Content.ReadFromJsonAsync<List<FolderListItem>>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken)
                ?? new List<FolderListItem>();
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && (IsTransientNetworkError(ex) || ex is JsonException)) { return null; }
        if (!AccessCommandStillCurrent(attempt, attemptContext, apiServerUrl, accessToken, null, Path.GetFileName(currentEntry.LocalPath)))
            return null;

        // Auto-discovered folders count as received, just like explicitly received ones.
        var currentIsReceived = currentEntry.Received || currentEntry.AutoDiscovered;
        // Only server folders of the same ownership kind are candidates, and IsOwner null counts
        // as not owned. For a received current folder, A (owner true) and B (owner null) leave
        // only B.
        var ids = ExcludePendingFolderRemovalIds(
            list.Where(f => (f.IsOwner == true) == !currentIsReceived).Select(f => f.FolderId ?? string.Empty),
            PendingFolderRemovalIds());
        // The index is taken before any list change and is -1 when no entry with the current id
        // remains.
        var index = _folders.FindIndex(f => string.Equals(f.FolderId, current, StringComparison.Ordinal));
        var decision = DeviceListHomePresenter.ReconcileActiveFolderOnAccessDenied(
            current, ids, currentIsReceived);
        if (decision.Action == ActiveFolderReconcileAction.ParkNoAccess)
        {
            ParkAccessRevokedFolder(current);
            return null;
        }
        if (decision.Action != ActiveFolderReconcileAction.SwitchToLiveFolder
            || string.IsNullOrWhiteSpace(decision.NewFolderId))
            return null;

        var resolved = decision.NewFolderId;
        // True only when the live folder differs from the current one, some local folder is owned
        // with no access-removal reason, and the live folder already has its own local entry; then
        // the current mapping is the stale one.
        var staleOwnedRemoval = !string.Equals(current, resolved, StringComparison.Ordinal)
            && _folders.Any(folder => !folder.Received
                && !folder.AutoDiscovered
                && folder.AccessRemovalReason == default)
            && _folders.Any(folder => string.Equals(folder.FolderId, resolved, StringComparison.Ordinal));
        // The removal intent is persisted before the list changes; if that fails, the failure is
        // reported and _folders is left untouched.
        if (staleOwnedRemoval && !_folderRemovalPersistence.MarkPending(current))
        {
            ReportFolderRemovalIntentPersistenceFailure(current);
            return null;
        }
        if (staleOwnedRemoval
            && FolderMappingReconciler.RemoveStaleMappingWhenReplacementExists(_folders, current, resolved))
        {
            // Stops the removed id's agent and clears its runtime state before the views refresh.
            _folderRunner.StopProcessForFolder(current);
            _folderRunner.ClearFolderRuntimeState(current);
            RefreshFolderViewModels();

            // After persisting, the context is checked again; a change returns null even though
            // the removal has already happened.
            await PersistPendingFolderRemovalsAsync();
            if (!AccessCommandStillCurrent(attempt, attemptContext, apiServerUrl, accessToken, null, Path.GetFileName(currentEntry.LocalPath)))
                return null;
            DiagLog.Warn("DEVICES", $"active folder '{current}' is gone from the server; removed its stale local mapping and kept the existing mapping for '{resolved}'");
            AppendUserLog("A deleted folder was removed from this device; your remaining folder kept its original local location.");
            return resolved;
        }

        // The record copy changes only FolderId, so the same local root and settings now sync the
        // live folder.
        if (index >= 0)
            _folders[index] = _folders[index] with { FolderId = resolved };
        else
        {
            // The denied folder is not one this device syncs — there is no local root to rebind.
            DiagLog.Warn("DEVICES", $"active folder '{current}' is gone from the server and is not a configured folder here; re-polling on '{resolved}' without re-binding any local folder");
            return resolved;
        }
        SaveSettings();
        RefreshFolderViewModels();
        DiagLog.Warn("DEVICES", $"active folder '{current}' is gone from the server; re-pointed to live folder '{resolved}' and re-polling");
        AppendUserLog("This device's folder was replaced on the server — reconnected to your current folder.");
        // Read after the rebind, so the isCurrent closure checks the rebound entry's path.
        var reboundEntry = _folders[index];

        await RestartAgentAfterFolderReconcileAsync(apiServerUrl, current, resolved,
            () => AccessCommandStillCurrent(attempt, attemptContext, apiServerUrl, accessToken,
                null, reboundEntry.LocalPath));
        // Returns the live id only if the context still matches after the restart.
        return AccessCommandStillCurrent(attempt, attemptContext, apiServerUrl, accessToken, null, reboundEntry.LocalPath)
            ? resolved : null;
    }

    // After a folder rebind, stop the agent of the old folder and start one for the new folder.
    // Best-effort by design: if the token isn't ready yet or nothing is running, this no-ops
    // and the folder still syncs on a later full start cycle.
    private async Task RestartAgentAfterFolderReconcileAsync(string apiServerUrl, string oldFolderId, string newFolderId, Func<bool> isCurrent)
    {
        // Does nothing unless the context is current and the runner is either running or has a
        // start pending.
        if (!isCurrent())
            return;
        if (!_folderRunner.IsRunning && !_folderRunner.HasPendingStart)
            return;
        // The text box URL comes first; apiServerUrl is used only when the box is blank.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
            serverUrl = (apiServerUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
            return;
        // The relay token is preferred, and the bootstrap session's access token fills in only
        // when the relay token is blank.
        var token = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        var session = await EnsureBootstrapSessionAsync(serverUrl, false);
        if (!isCurrent())
            return;
        if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken) && string.IsNullOrWhiteSpace(token))
            token = session.AccessToken.Trim();
        if (string.IsNullOrWhiteSpace(token))
            return;
        // Unparsable, zero or negative poll values fall back to 3 seconds: " 10 " gives 10, while
        // "0" and "abc" give 3.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var poll) || poll <= 0)
            poll = 3;
        var exclude = _settingsView.CommittedExcludePatterns.Trim();
        // The old folder's agent is stopped before seeding, so it is not running next to the new
        // one.
        _folderRunner.StopProcessForFolder(oldFolderId);
        var seeded = await SeedFoldersThenStartAgents(
            serverUrl, token, poll, exclude, session, false,
            null, "folder-reconcile", null, null);
        if (seeded.Started > 0)
            DiagLog.Step("AGENT", $"restarted agent for reconciled folder '{newFolderId}' (was '{oldFolderId}')");
        else if (seeded.Deferred > 0)
            DiagLog.Step("AGENT", $"reconciled folder '{newFolderId}' accepted; lock probe pending");
        else
        {
            var target = _folders.FirstOrDefault(f => string.Equals(f.FolderId, newFolderId, StringComparison.Ordinal));
            // Gathers every by-design reason for having no agent; a missing entry sets
            // FolderListed to false, and the entry-based flags then read false.
            var reason = DescribeFolderWithoutAgentByDesign(new FolderNoAgentState(
                FolderListed: target != null,
                Paused: target?.Paused == true || _folderRunner.IsPaused(newFolderId),
                RootMissingParked: target?.RootMissingParked ?? false,
                AccessRemoved: target != null && target.AccessRemovalReason != default,
                AccessParked: _folderRunner.IsAccessParked(newFolderId),
                SubscriptionDisabled: _folderRunner.IsSubscriptionDisabled(newFolderId),
                RootBindingRefused: HasRootBindingRefusal(newFolderId),
                PendingRebind: _pendingFolderRebinds.Contains(newFolderId),
                AlreadyRunning: _folderRunner.IsRunningFor(newFolderId),
                ExternallyOwned: _folderRunner.IsExternallyOwnedFor(newFolderId),
                Unseeded: WasUnseededInDispatch(seeded, newFolderId)));
            // A null reason means the folder was eligible yet got no agent, so this is logged as a
            // failure, not a step.
            if (reason != null)
                DiagLog.Step("AGENT", $"folder-reconcile: no agent started for '{newFolderId}' ({reason})");
            else
                DiagLog.Fail("AGENT", "folder-reconcile",
                    $"no agent process spawned for '{newFolderId}' although it is eligible (no pause, park, denial or other owner); the start request was retired or the spawn did not run",
                    null);
        }
    }

    /// <summary>
    /// Reasons are checked in a fixed priority and the first true one wins: a paused folder whose
    /// access was removed reads "folder is paused". Returns null only when no flag is set.
    /// </summary>
    internal static string? DescribeFolderWithoutAgentByDesign(FolderNoAgentState state)
    {
        if (!state.FolderListed)
            return "folder no longer in the list";
        if (state.Paused) return "folder is paused";
        if (state.RootMissingParked)
            return "folder root is missing; parked";
        if (state.AccessRemoved)
            return "access to the folder was removed";
        if (state.AccessParked)
            return "access is parked by the relay";
        if (state.SubscriptionDisabled) return "folder sync is not included in the plan";
        if (state.RootBindingRefused)
            return "folder root binding was refused";
        if (state.PendingRebind)
            return "folder is waiting for a root rebind";
        if (state.AlreadyRunning)
            return "an agent is already running for it";
        if (state.ExternallyOwned)
            return "another VellaTor process owns it";
        if (state.Unseeded)
            return "its folder session is not ready; start will retry";
        return null;
    }

    /// <summary>
    /// User-visible log entry; also passed to AccountNameClient as its log sink.
    /// </summary>
    private void AppendLog(string text)
    {
        AppendLogCore(text, userVisible: true);
    }

    /// <summary>
    /// Diagnostic-only log entry; the Activity Log shows only the optional friendly text.
    /// </summary>
    private void AppendAgentLog(string text, string? friendly = null)
    {
        AppendLogCore(text, userVisible: false, friendly: friendly);
    }

    /// <summary>
    /// Returns null for a blank id, an unknown id or a blank display name, so callers can fall back
    /// to the id.
    /// </summary>
    private string? FolderDisplayNameForLog(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return null;
        var entry = _folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        var displayName = entry?.DisplayName;
        return !string.IsNullOrWhiteSpace(displayName) ? displayName : null;
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread, or else posts it; _isClosing is
    /// checked both before posting and when the posted work runs.
    /// </summary>
    private void RunOnAgentUiThread(Action action)
    {
        // Work queued before the window started closing is dropped once it reaches the UI thread.
        if (_isClosing) return;
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!_isClosing) action();
        });
    }

    // Closes admission and drops all buffered agent UI state when the window closes.
    private void CloseAgentUiAdmission()
    {
        // Admission is reset first, then the buffered user and diagnostic log entries, run
        // tracking, boundary probe and saved pre-gap statuses are cleared.
        _agentUiAdmission?.Reset(true);
        _pendingLogEntries.Clear(true);
        _pendingDiagnosticLogEntries.Clear(true);
        _agentUiRuns.Clear();
        _agentUiBoundaryProbe.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
    }

    private void OnAgentUiControlOverflow()
    {
        // With no admission object, long.MaxValue is passed as the overflow sequence.
        OnAgentUiObservationOverflow(_agentUiAdmission?.OverflowSequence ?? long.MaxValue);
    }

    private void OnAgentUiObservationOverflow(long overflowSequence)
    {
        if (_isClosing) return;
        // Marks the runs of every configured folder as overflowed at the current UTC time and the
        // given sequence, then marks each folder's status incomplete.
        _agentUiRuns.Overflow(DateTimeOffset.UtcNow,
            _folders.Select(folder => folder.FolderId),
            overflowSequence);
        foreach (var folder in _folders)
            PaintAgentObservationIncomplete(folder.FolderId);
        AppendUserLog("Agent UI lifecycle observations exceeded their bounded reserve; folder status and transfer accounting are incomplete. Restart syncing to establish a fresh observation stream.");
    }

    // Losing semantic status is not recovery. Make the displayed authority explicitly stale instead
    // of parsing the visible label or silently preserving a healthy-looking final snapshot.
    private void PaintAgentObservationIncomplete(string folderId)
    {
        // The last status is moved into _agentUiStatusOrderingBeforeGap instead of being dropped,
        // so pre-gap ordering is still known.
        _telemetry.NoteFolderIdle(folderId);
        // Any stored sync-check proof reflects a decision made while observations were intact.
        InvalidateSyncCheckProof(folderId);
        if (_lastStatusByFolder.Remove(folderId, out var lostStatus))
            _agentUiStatusOrderingBeforeGap[folderId] = lostStatus;
        _lastStatusReceivedUtcByFolder.Remove(folderId);
        var folder = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        // A folder with no view model only loses its stored status; nothing is repainted.
        if (folder == null) return;
        _structuredFolders.Add(folderId);
        // Only a folder that is not in a resting state, not access-ended and not root-overlap
        // blocked is forced to Error with sticky attention; the others keep what they show.
        if (!FolderPresentationReducer.IsDeviceFactRestingState(folder.SyncState)
            && !folder.AccessEnded
            && !folder.IsRootOverlapBlocked)
        {
            ApplyFolderState(folder, FolderSyncState.Error);
            folder.AttentionIsSticky = true;
        }
        RefreshStructuredSyncStatus();
    }

    private bool IsCurrentAgentFolder(AgentUiEvent item)
    {
        // The folder id is matched case-insensitively, but the path is matched ordinally after
        // trimming trailing separators: "C:\Sync\" matches "C:\Sync", while "c:\sync" does not. An
        // unknown folder returns false.
        var entry = _folders.FirstOrDefault(f => string.Equals(f.FolderId, item.FolderId, StringComparison.OrdinalIgnoreCase));
        if (entry != null)
            return string.Equals(entry.LocalPath?.TrimEnd('\\', '/'), item.SourcePath.TrimEnd('\\', '/'), StringComparison.Ordinal);
        return false;
    }
}
