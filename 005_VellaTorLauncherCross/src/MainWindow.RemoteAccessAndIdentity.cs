/*
 * Part of the main window that reacts to page navigation, works out the server URL, token and
 * device identity used at startup, and starts or stops the remote-access listener. It also handles
 * the received-folder choice and device and profile renames, resolves the user's own display name,
 * and fills in the remote-access guide overlay and the remote-desktop bridge panel. Start requests
 * for the listener are tagged with a generation from `_remoteAccess`, so a newer request makes an
 * older one stop at its next check. The Settings identity retry loop is tied to
 * `_accountGeneration` in the same way. Several refreshes are started without awaiting, so
 * navigation and event handlers return before the network work finishes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Restarts the folder agents so they pick up a changed Exclude list.
        /// </summary>
        private Task RestartAgentsForExcludePatternsChange()
        {
            // Forwards to the shared settings-change restart with three strings: an identifier, a
            // reason text and a localized pending-restart message.
            return RestartAgentsForSettingsChange(
                "exclude-patterns-restart",
                "exclude patterns changed",
                Loc.T("Main_ExcludePatternsPendingRestart"));
        }

        /// <summary>
        /// True while any of three start signals is live: a dispatched start task that has not
        /// completed, a startup folder preparation task that has not completed, or a start click
        /// still being handled.
        /// </summary>
        private bool HasPreparingAgentStart
        {
            get
            {
                // If `_agentStartDispatch` or its `Running` task is null, the pattern fails and
                // the check falls through to the other two signals.
                if (_agentStartDispatch?.Running is { IsCompleted: false })
                {
                    return true;
                }

                // The field is copied once so the completion check and the result read the same
                // task instance.
                var preparation = _startupFolderPreparation;
                return preparation is { IsCompleted: false } || _startClickInFlight;
            }
        }

        /// <summary>
        /// Runs on every route change. It first settles transient UI (upload pill, clipboard
        /// operation, folder drawer), then starts the refreshes that the target page needs.
        /// </summary>
        private void ShellRouteChanged(object sender, string route)
        {
            // Defensive: routing events can fire before the XAML references resolve. Bail early.
            if (ServerUrlTextBox is null) return;
            // A finished upload pill (Success or Declined) is dismissed when the user navigates
            // away. Any other pill state only has its overlay visibility recomputed.
            if (_uploadPillState is not (UploadPillState.Success or UploadPillState.Declined))
            {
                UpdateTransientOverlayVisibility();
            }
            else
            {
                HideUploadPill();
            }
            CancelTargetedClipboardOperation();
            // Each navigation bumps this counter, so a value captured before the route change no
            // longer matches afterwards.
            _folderAccessOpenGeneration++;

            // Close the folder drawer if we are leaving the Folders page.
            if (!string.Equals(route, "folders", StringComparison.Ordinal))
            {
                // The drawer host is read into a local and checked for null because XAML
                // references may not be resolved yet.
                var drawer = FolderAccessDrawerHost;
                if (drawer is not null && drawer.IsVisible)
                    CloseFolderAccessDrawer(restoreFocus: false);
            }

            // Send and Transfers both trigger this refresh. It is discarded rather than awaited,
            // so navigation is never held up by loading transfer sources.
            if (ShouldRefreshTransfersOnRoute(route))
            {
                // Refresh the cached sources so the selector is already populated by the time the user arrives.
                _ = RefreshAllTransferSourcesAsync();
            }

            // Routes are matched with ordinal comparison and the first matching branch wins, so a
            // route string must match the constant exactly, including case.
            if (string.Equals(route, HomeRoute, StringComparison.Ordinal))
            {
                // The Home card reads the stored device list. Refresh so opening
                // Home reflects the machine's latest connected/offline state.
                RefreshDevicesAsync();
            }
            else if (string.Equals(route, "devices", StringComparison.Ordinal))
            {
                // The devices view is redrawn from the data already in memory first. The async
                // refresh then updates it once fresh device state arrives.
                RefreshDevicesView();
                RefreshDevicesAsync();
            }
            else if (string.Equals(route, SendRoute, StringComparison.Ordinal))
            {
                // On each visit to Send, the view is reset, the cached transfer targets are
                // loaded, restored sources are revalidated, and devices are refreshed. None of the
                // async calls are awaited.
                _manualSendView.ResetForGenericNavigation();
                _manualSendView.LoadDevices(_manualTransferTargets);

                // Re-run content validation on every visit to the Send page.
                _manualSendView.RevalidateRestoredSourcesAsync();
                RefreshDevicesAsync();
            }
            else if (string.Equals(route, TransfersRoute, StringComparison.Ordinal))
            {
                // Transfer sources were already refreshed above.
            }
            else if (FeatureFlags.Contacts && string.Equals(route, ContactsRoute, StringComparison.Ordinal))
            {
                // This branch is only taken when the Contacts feature flag is on. With the flag
                // off, the contacts route skips it and is compared against the remaining routes.
                ShowAccountWideContacts();
                RefreshContactProjectionAsync();
                RefreshContactsAsync();
            }
            else if (string.Equals(route, "folders", StringComparison.Ordinal))
            {
                // Folder members are checked on every visit to Folders. The contact projection is
                // refreshed too, but only when the Contacts flag is on.
                CheckFolderMembersAsync(null);
                if (FeatureFlags.Contacts)
                    RefreshContactProjectionAsync();
            }
            else if (string.Equals(route, "settings", StringComparison.Ordinal))
            {
                if (FeatureFlags.Contacts)
                    RefreshContactProjectionAsync();
            }
        }

        /// <summary>
        /// Returns false for a null route, because ordinal equality with a non-null route constant
        /// fails. Only the Send and Transfers routes return true.
        /// </summary>
        internal static bool ShouldRefreshTransfersOnRoute(string? route)
            => string.Equals(route, SendRoute, StringComparison.Ordinal)
                || string.Equals(route, TransfersRoute, StringComparison.Ordinal);

        /// <summary>
        /// Apply the resolution chain for the effective server URL:
        ///   env var (VELLATOR_SERVER_URL)          // used by isolated QA runs
        ///   → user-entered textbox value            // explicit choice - never overridden
        ///   → canonical production API default      // shipped default
        /// </summary>
        private static string UseDefaultServerUrl(string? serverUrl = null)
        {
            // When called without an argument, `serverUrl` is null, so only the environment
            // variable and the default remain as candidates.
            var resolved = ServerUrlResolution.Resolve(
                Environment.GetEnvironmentVariable("VELLATOR_SERVER_URL"),
                serverUrl,
                LauncherRuntimeOptions.IsIsolatedProfile,
                DefaultServerUrl);

            // Outside a QA profile, normalise the resolved URL to the production relay endpoint;
            // a QA profile keeps its own choice.
            return LauncherRuntimeOptions.IsIsolatedProfile
                ? resolved
                : RelayEndpointResolver.ResolveApiBaseUrl(resolved);
        }

        /// <summary>
        /// Normalises the stored API token before it is used as a runtime grant source.
        /// </summary>
        private static string UseDefaultToken(string token)
        {
            // Delegates the whole normalisation to `AuthTokenService`; this method adds no rules
            // of its own.
            return AuthTokenService.NormalizeApiToken(token);
        }

        /// <summary>
        /// Account session wins once it still holds an unexpired access or refresh token;
        /// otherwise the settings device id is used.
        /// </summary>
        internal static string? ResolveStartupDeviceId(
            AgentAuthSessionFile? accountSession,
            string? settingsDeviceId,
            DateTimeOffset nowUtc)
        {
            // The session's device id is offered only if the session has a non-blank token whose
            // expiry is strictly after `nowUtc`. For example, an access token that expired an hour
            // ago with a refresh token valid for another week still qualifies. A token expiring
            // exactly at `nowUtc` does not. Otherwise null is passed, and the settings device id
            // is the candidate.
            return AuthTokenService.ResolveRefreshDeviceId(
                accountSession is not null
                    && ((!string.IsNullOrWhiteSpace(accountSession.AccessToken)
                            && accountSession.AccessTokenExpiresAtUtc > nowUtc)
                        || (!string.IsNullOrWhiteSpace(accountSession.RefreshToken)
                            && accountSession.RefreshTokenExpiresAtUtc > nowUtc))
                    ? accountSession.DeviceId
                    : null,
                state: null,
                deviceId: settingsDeviceId);
        }

        /// <summary>
        /// Returns the current `_deviceId` unless the account session names a different device. In
        /// that case it adopts that id, saves it to settings, reconfigures analytics, logs the
        /// switch, and returns the new id.
        /// </summary>
        private string ResolveAgentLaunchDeviceId()
        {
            var resolved = ResolveStartupDeviceId(
                _auth.ReadAccountSession(),
                _deviceId,
                DateTimeOffset.UtcNow);

            // A blank or unchanged result leaves everything as it is, with no save and no log.
            if (string.IsNullOrWhiteSpace(resolved)
                || string.Equals(resolved, _deviceId, StringComparison.Ordinal))
            {
                return _deviceId;
            }

            var previousDeviceId = _deviceId;
            // The field is updated before the save, so later reads in this window already see the
            // reconciled id.
            _deviceId = resolved;

            // Persist the corrected identity so the settings file and the account session
            // name the same device.
            var settings = _settingsService.Raw;
            if (settings is not null)
            {
                // `GetAwaiter().GetResult()` blocks the caller until the queued save has run. The
                // lambda rereads `Raw` when it runs, falling back to the snapshot taken above if
                // `Raw` became null. It reports success only when the settings in memory
                // afterwards equal what was written, using record value equality.
                _receivedFolderSaveCoordinator.EnqueueVerifiedSave(async () =>
                {
                    var effective = (_settingsService.Raw ?? settings) with { DeviceId = resolved };
                    await _settingsService.SaveRawAsync(effective);
                    return Equals(_settingsService.Raw, effective);
                }).GetAwaiter().GetResult();
            }

            // Analytics is reconfigured with the adopted device id alongside the current user id
            // and plan.
            ProductAnalytics.Configure(_deviceId, _verifiedUserId, _planState?.Plan);
            DiagLog.Warn(
                "AUTH",
                $"reconciled agent launch identity from account session ({previousDeviceId} -> {resolved})");
            return resolved;
        }

        /// <param name="clearPromptMemo">Forget that the sign-in prompt was already logged, so a
        /// new account that still lacks a session is told again.</param>
        private void StartRemoteAccessListener(bool accountSessionOnly = false, bool forceRestart = false,
            bool clearPromptMemo = false)
        {
            // Nothing starts once the window is closing. This check runs before the prompt memo is
            // cleared, so a closing window leaves the memo untouched.
            if (_isClosing)
            {
                return;
            }
            // The memo is reset before the ledger check below, so it is cleared even when the
            // start is then refused.
            if (clearPromptMemo)
            {
                _remoteAccessSessionPromptLogged = false;
            }

            // The listener stays off while the upload ledger blocks the folder agents.
            if (VellaTor.Launcher.Cross.Services.UploadLedgerStartup.BlocksFolderAgents)
            {
                // The listener is refused here without reporting a start state through
                // `_remoteAccess`. Only a log line is written.
                LogRemoteAccess("Remote access can't start: the bundled sync engine is missing or doesn't match this version.");
                return;
            }

            // Fire-and-forget. The async method catches its own exceptions and reports them as a
            // `start_failed` state.
            _ = StartRemoteAccessListenerAsync(accountSessionOnly, forceRestart);
        }

        private async Task StartRemoteAccessListenerAsync(bool accountSessionOnly, bool forceRestart)
        {
            // Each call gets a new generation, and every loop iteration checks that it is still
            // current. A later start request therefore makes this one return quietly at its next
            // check.
            var generation = _remoteAccess.BeginStartRequest(_settingsView.UpdateRemoteBrowseStatus);
            try
            {
                // Wait for the account session with a bounded backoff, and surface ONE
                // actionable message when it still is not there.
                int[] retryDelays = [2_000, 4_000, 8_000];
                // The loop runs four attempts (`retryDelays.Length` + 1), waiting 2 s, 4 s and
                // then 8 s between them. The last attempt (index 3) does not wait; it logs the
                // prompt and returns. That is about 14 s of waiting plus any bootstrap time.
                for (var attempt = 0; attempt <= retryDelays.Length; attempt++)
                {
                    if (_isClosing || !_remoteAccessEnabled || !_remoteAccess.IsCurrentStartRequest(generation))
                    {
                        return;
                    }

                    // The URL is read from the text box on every attempt, so an edit made during a
                    // delay is picked up by the next attempt.
                    var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(rawServerUrl))
                    {
                        // A blank server URL fails at once with `server_missing`; there is no
                        // retry.
                        _remoteAccess.ReportStartState(
                            generation,
                            new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Failed, _browseRoots, failureCode: "server_missing"));
                        LogRemoteAccess("Remote access: no server URL — listener not started.");
                        return;
                    }

                    // Use the account session's relay token; bootstrap a session when none is there yet.
                    var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
                    // The account session's token for this relay base is tried first.
                    var token = _auth.GetAccountAccessTokenForRelay(apiBase);

                    // A bootstrap session is requested only when there is no account token and the
                    // caller allows sources other than the account session.
                    if (string.IsNullOrWhiteSpace(token) && !accountSessionOnly)
                    {
                        var session = await EnsureBootstrapSessionAsync(rawServerUrl);
                        if (session is not null && !string.IsNullOrWhiteSpace(session.AccessToken))
                        {
                            token = session.AccessToken.Trim();
                        }
                    }

                    // The bootstrap call is awaited, so closing, disabling and superseding are
                    // checked again before the result is used.
                    if (_isClosing || !_remoteAccessEnabled || !_remoteAccess.IsCurrentStartRequest(generation))
                    {
                        return;
                    }
                    // The text box is compared with the URL captured at the start of this attempt.
                    // If the user switched servers meanwhile, a new request is started (which
                    // takes a newer generation) and this one ends.
                    if (!string.Equals(
                            rawServerUrl,
                            (ServerUrlTextBox.Text ?? string.Empty).Trim(),
                            StringComparison.Ordinal))
                    {
                        // The user changed servers while the session bootstrap was awaiting. Leave
                        // the prior generation as stale and start the new server in a new one.
                        StartRemoteAccessListener(accountSessionOnly, forceRestart);
                        return;
                    }

                    // The account token is read again after the bootstrap. If one is now
                    // available, it replaces the bootstrap session's token.
                    var resolvedToken = _auth.GetAccountAccessTokenForRelay(apiBase);
                    if (!string.IsNullOrWhiteSpace(resolvedToken))
                    {
                        token = resolvedToken;
                    }

                    // With no token, `WaitingForSession` is reported on every attempt, so the
                    // status stays current while the retries run.
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        _remoteAccess.ReportStartState(
                            generation,
                            new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.WaitingForSession, _browseRoots));
                        if (attempt == retryDelays.Length)
                        {
                            // The sign-in prompt is logged once. It is logged again only after
                            // `StartRemoteAccessListener` is called with `clearPromptMemo` set.
                            if (!_remoteAccessSessionPromptLogged)
                            {
                                _remoteAccessSessionPromptLogged = true;
                                LogRemoteAccess("Remote access: session still unavailable — sign in and use Apply and check again.");
                            }
                            return;
                        }
                        // The delay is picked by attempt index, so attempt 0 waits 2 s, attempt 1
                        // waits 4 s and attempt 2 waits 8 s.
                        await Task.Delay(retryDelays[attempt]);
                        continue;
                    }

                    // The listener receives this request's generation as `callerGeneration`, along
                    // with the restart flag, the session file path and the browse roots.
                    _remoteAccess.Start(
                        RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl),
                        _deviceId,
                        token,
                        LogRemoteAccess,
                        _auth.AccountSessionPath,
                        _browseRoots,
                        restart: forceRestart,
                        callerGeneration: generation);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the loop, including from the bootstrap, ends in a
                // `start_failed` state. The log line names only the exception type.
                _remoteAccess.ReportStartState(
                    generation,
                    new RemoteBrowseListenerStatus(
                        RemoteBrowseListenerPhase.Failed,
                        _browseRoots,
                        failureCode: "start_failed"));
                LogRemoteAccess($"Remote access: listener start failed ({ex.GetType().Name}). Check the installed agent and local logs.");
            }
        }

        /// <summary>
        /// An empty path is ignored. A disallowed path resets the settings view to the current
        /// folder and shows a toast. An allowed path is resolved and queued through the save
        /// coordinator, and that save is awaited.
        /// </summary>
        private async Task OnReceivedFolderChosen(object? sender, string path)
        {
            var trimmed = (path ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return;
            }

            if (!ReceivedFolderSafety.IsAllowed(trimmed, LauncherRuntimeOptions.HasIsolatedQaStorage))
            {
                _settingsView.MarkReceivedFolderSaved(_receivedFolder);
                ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Settings_ReceivedFolderTemporary"));
                return;
            }

            // The resolved folder, not the raw text, is what gets queued. The fallback-reported
            // set is emptied first, so it starts fresh for the newly chosen folder.
            var desired = ResolveReceivedFolder(trimmed);
            _receivedFolderFallbackReported.Clear();
            await _receivedFolderSaveCoordinator.Enqueue(desired);
        }

        /// <summary>
        /// Both checks run on the trimmed name, so surrounding spaces neither count toward
        /// `MaxNameLength` nor make a name non-blank.
        /// </summary>
        private void OnDeviceNameSaveRequested(object? sender, string newName)
        {
            var trimmed = (newName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_EnterDeviceName"));
                return;
            }
            if (trimmed.Length > MaxNameLength)
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), string.Format(Loc.T("Main_NameTooLong"), MaxNameLength));
                return;
            }

            // The comparison is ordinal, so a change in case alone counts as a rename and is
            // saved.
            if (string.Equals(_deviceName, trimmed, StringComparison.Ordinal))
            {
                // Nothing changed; no-op silently.
                _settingsView.UpdateDeviceName(trimmed);
                return;
            }

            // The local name, label, devices view and settings file are updated first. The server
            // push then runs without being awaited, so the success toast appears before the server
            // answers.
            _deviceName = trimmed;
            ThisDeviceNameTextBlock.Text = DisplayDeviceName;
            RefreshDevicesView();
            SaveSettings();
            _settingsView.UpdateDeviceName(trimmed);
            PushSelfRenameFromSettingsAsync(trimmed);

            ShowToast(Loc.T("Main_ToastTitle_Rename"), string.Format(Loc.T("Main_DeviceRenamedTo"), trimmed));
        }

        /// <summary>
        /// Unlike the device rename, nothing is stored locally here. The new name goes only to the
        /// server, and contacts are refreshed after a success.
        /// </summary>
        private async void OnProfileNameSaveRequested(object? sender, string newName)
        {
            var trimmed = (newName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                ShowToast(Loc.T("Settings_DisplayName"), Loc.T("Main_EnterDisplayName"));
                return;
            }
            if (trimmed.Length > MaxNameLength)
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), string.Format(Loc.T("Main_NameTooLong"), MaxNameLength));
                return;
            }

            // Trailing slashes are removed before the URL is validated and used. The URL must
            // parse as absolute, or the rename is refused with a toast.
            var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(rawServerUrl)
                || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_ServerUrlInvalid"));
                return;
            }

            var result = await BuildAccountNameClient(rawServerUrl, string.Empty).RenameProfileAsync(
                rawServerUrl,
                trimmed);

            // Failures are handed to `ShowNameChangeFailureToast` with the whole result, and the
            // contacts refresh is skipped.
            if (!result.IsSuccess)
            {
                ShowNameChangeFailureToast(result);
                return;
            }

            ShowToast(Loc.T("Main_ToastTitle_Rename"), string.Format(Loc.T("Main_ProfileNameSavedTo"), trimmed));

            await RefreshContactsAsync();
        }

        /// <summary>
        /// Your own account display name. Prefers the folder owner's entry when you own a
        /// folder, then your entry in the folder member list, and otherwise falls back to the
        /// auto-assigned placeholder name derived from your user id. Empty when signed out.
        /// </summary>
        private string ResolveOwnProfileName()
        {
            // The user id is trimmed before use. A blank id, or a deliberate sign-out, yields an
            // empty name.
            var myUserId = GetConfiguredUserId().Trim();

            // Signed out, the in-memory member entries are the last session's. Resolving from
            // them would repaint the previous account's display name on this signed-out page.
            if (string.IsNullOrWhiteSpace(myUserId) || _signedOutDeliberately)
            {
                return string.Empty;
            }

            // Prefer a folder owner entry for you, when one is cached locally.
            var ownerEntry = _contactStore.Current.Folders.FirstOrDefault(f =>
                f.IsOwner &&
                !string.IsNullOrWhiteSpace(f.OwnerDisplayName) &&
                !string.Equals(f.OwnerDisplayName, f.OwnerUserId, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(f.OwnerDisplayName, myUserId, StringComparison.OrdinalIgnoreCase));
            // The first owned folder in store order wins. Its owner name is skipped if it merely
            // repeats the owner's user id or the current user id, compared case-insensitively, so
            // a raw id is never shown as a name.
            if (ownerEntry is not null)
            {
                return ownerEntry.OwnerDisplayName;
            }

            // Member ids are matched case-insensitively. The member's display name is returned as
            // it is, even if it is blank.
            var selfMember = _memberViewModels.FirstOrDefault(m =>
                string.Equals(m.UserId, myUserId, StringComparison.OrdinalIgnoreCase));
            if (selfMember is not null)
            {
                return selfMember.DisplayName;
            }

            return DerivePlaceholderDisplayName(myUserId);
        }

        /// <summary>
        /// Reproduces the auto-assigned display name so the settings label can name the user
        /// even when no folder-member or contacts entry carries it.
        ///
        /// Rule: when the first 8 characters of the user id are lowercase hex →
        /// "user-" + those 8 characters; otherwise empty.
        /// </summary>
        private static string DerivePlaceholderDisplayName(string userId)
        {
            // For example, a user id beginning `0a1b2c3d` yields `user-0a1b2c3d`. An id beginning
            // with an uppercase `0A1B2C3D`, or shorter than 8 characters, yields an empty string.
            if (userId.Length < 8) return string.Empty;
            var first8 = userId.Substring(0, 8);
            foreach (var ch in first8)
            {
                var isLowerHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f');
                if (!isLowerHex) return string.Empty;
            }
            return "user-" + first8;
        }

        /// <summary>
        /// The settings view is null-checked because this can run before the page exists. The
        /// rename notice fires only for the current account generation and is cleared when shown,
        /// so the toast appears at most once per notice.
        /// </summary>
        private void RefreshOwnProfileName()
        {
            var resolved = ResolveOwnProfileName();
            _settingsView?.UpdateProfileName(resolved);

            // When an account that started with its generated default name now shows its
            // email local part, say once why that name was used.
            if (_displayNameChangeNotice is { } notice
                && _accountGeneration.IsCurrent(notice.Generation)
                && DisplayNameChangedByEmail(notice.NameBefore, notice.EmailLocalPart, resolved))
            {
                _displayNameChangeNotice = null;
                ShowToast(Loc.T("Main_ToastTitle_Rename"), string.Format(Loc.T("Main_DisplayNameFromEmail"), resolved));
            }
        }

        /// <summary>
        /// Only an account still wearing its generated default name can have been named from
        /// its email local part.
        /// </summary>
        internal static bool ShouldNoticeDisplayNameChange(string nameBefore)
        {
            // Only the earlier name decides eligibility. The email-derived comparison happens
            // later, in `DisplayNameChangedByEmail`.
            return IsAutoAssignedDisplayName(nameBefore);
        }

        /// <summary>
        /// True when the name now shown equals the email local part and differs from the name
        /// shown before.
        /// </summary>
        internal static bool DisplayNameChangedByEmail(string nameBefore, string emailLocalPart, string nameNow)
        {
            // For example, with a previous name of `user-0a1b2c3d`, a local part of `alex` and a
            // current name of `Alex`, the result is true. The match against the local part is
            // case-insensitive, and the difference from the previous name is ordinal. If the
            // previous name was already `Alex`, the result is false.
            return !string.IsNullOrWhiteSpace(nameNow)
                && !string.IsNullOrWhiteSpace(emailLocalPart)
                && string.Equals(nameNow.Trim(), emailLocalPart, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(nameBefore.Trim(), nameNow.Trim(), StringComparison.Ordinal);
        }

        internal static string EmailLocalPart(string email)
        {
            // Returns the text before the first `@`. Null gives an empty string. A string without
            // `@`, or one that starts with `@` (where `at` is 0), comes back whole after trimming.
            var trimmed = (email ?? string.Empty).Trim();
            var at = trimmed.IndexOf('@');
            var localPart = at > 0 ? trimmed[..at] : trimmed;
            return string.IsNullOrWhiteSpace(localPart) ? trimmed : localPart;
        }

        internal static bool IsAutoAssignedDisplayName(string name)
        {
            // Accepts exactly the shape `DerivePlaceholderDisplayName` produces: `user-` plus 8
            // lowercase hex characters, 13 in total. `user-0a1b2c3d` passes, while `user-0A1B2C3D`
            // and `user-0a1b2c3` fail.
            var trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length != 13 || !trimmed.StartsWith("user-", StringComparison.Ordinal))
            {
                return false;
            }

            for (var i = 5; i < trimmed.Length; i++)
            {
                var ch = trimmed[i];
                var isLowerHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f');
                if (!isLowerHex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Re-resolve everything the Settings page shows for the account moment: the display name
        /// and the plan state, then keep retrying until both resolve.
        /// </summary>
        private void RefreshSettingsIdentityForNewAccount()
        {
            // The name is applied immediately, and the relay usage and contact projection
            // refreshes start without being awaited. The retry loop then covers whichever of name
            // and plan is still unresolved.
            RefreshOwnProfileName();
            RefreshRelayUsageAsync();
            if (FeatureFlags.Contacts)
            {
                RefreshContactProjectionAsync();
            }

            RetrySettingsIdentityResolutionAsync();
        }

        /// <summary>
        /// One detached loop per account generation; it stops the moment both the profile name
        /// and the plan state resolve, or when the session moves on.
        /// </summary>
        private async Task RetrySettingsIdentityResolutionAsync()
        {
            // The generation check and the field assignment both happen before the first await, so
            // a second call in the same account generation returns at once. As a result, only one
            // loop runs per generation.
            var generation = _accountGeneration.Capture();
            if (_identityRetryLoopGeneration == generation)
            {
                return;
            }

            _identityRetryLoopGeneration = generation;

            // A few quick retries first, then a steady 30s cadence.
            var burstDelays = new[]
            {
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(3),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(9),
                TimeSpan.FromSeconds(15),
            };
            // The checks run at about 2, 5, 10, 19 and 34 seconds, and then every 30 seconds for
            // as long as something stays unresolved.
            var steadyDelay = TimeSpan.FromSeconds(30);

            var attempt = 0;
            while (true)
            {
                await Task.Delay(attempt < burstDelays.Length ? burstDelays[attempt] : steadyDelay);

                // The loop ends when the account generation moves on or the user signs out
                // deliberately, even if the name or plan never resolved.
                if (!_accountGeneration.IsCurrent(generation) || _signedOutDeliberately)
                {
                    return;
                }

                // The name counts as resolved only once the settings view exists and reports that
                // it is no longer resolving. The plan counts as resolved once `_planState` is set.
                var namePresent = _settingsView is not null && !_settingsView.IsProfileNameResolving;
                var planStateResolved = _planState is not null;
                if (namePresent && planStateResolved)
                {
                    return;
                }

                DiagLog.Step(
                    "IDENTITY",
                    $"retrying settings identity resolution attempt={attempt + 1} (name-resolved={namePresent} plan-resolved={planStateResolved})");

                // Only the part that is still missing is refreshed again, so a resolved plan is
                // not fetched a second time.
                if (!namePresent)
                {
                    RefreshOwnProfileName();
                    if (FeatureFlags.Contacts)
                    {
                        RefreshContactProjectionAsync();
                    }
                }

                if (!planStateResolved)
                {
                    RefreshRelayUsageAsync();
                }

                attempt++;
            }
        }

        /// <summary>
        /// Events raised while `_loadingSettings` is true are dropped entirely, so they neither
        /// save settings nor touch the listener.
        /// </summary>
        private void OnRemoteAccessToggled(object? sender, bool enabled)
        {
            // Firing the callback as the page syncs its toggle state during programmatic
            // settings load is not a user action - ignore so loading settings can't start a listener.
            if (_loadingSettings) return;

            // The new state is saved before the listener starts or stops.
            _remoteAccessEnabled = enabled;
            SaveSettings();

            if (enabled)
            {
                ShowToast(Loc.T("Main_ToastTitle_RemoteAccess"), Loc.T("Main_RemoteAccessTurningOn"));
                LogRemoteAccess("Remote access: toggled ON by user — starting listener…");
                StartRemoteAccessListener();
                ShowRemoteAccessGuide();
            }
            else
            {
                _remoteAccess.Stop();
                LogRemoteAccess("Remote access OFF — this device is no longer reachable.");
                ShowToast(Loc.T("Main_ToastTitle_RemoteAccess"), Loc.T("Main_RemoteAccessTurnedOff"));
            }
        }

        /// <summary>
        /// Resets the overlay to its introductory state. The steps and footnote are shown, the
        /// command and desktop panels are hidden and emptied, the copy buttons are reset, the
        /// desktop actions are disabled, and every remembered command and bridge session is
        /// cleared. The overlay is made visible only after all of this is set.
        /// </summary>
        private void ShowRemoteAccessGuide()
        {
            RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessGuideTitle");
            RemoteAccessGuideIntroText.Text = Loc.T("Main_RemoteAccessGuideIntro");
            RemoteAccessGuideFootnoteText.Text = Loc.T("Main_RemoteAccessGuideFootnote");
            RemoteAccessGuideFootnoteText.IsVisible = true;
            RemoteAccessGuideStepsPanel.IsVisible = true;
            RemoteAccessCommandPanel.IsVisible = false;
            RemoteAccessCommandTextBox.Text = string.Empty;
            RemoteAccessCopyCommandButton.Content = Loc.T("Main_Copy");
            RemoteDesktopCommandPanel.IsVisible = false;
            HideManagedRemoteDesktop();
            RemoteDesktopCommandTextBox.Text = string.Empty;
            RemoteDesktopViewerAddressTextBox.Text = string.Empty;
            RemoteDesktopCopyCommandButton.Content = Loc.T("Main_Copy");
            RemoteDesktopCopyCommandButton.IsEnabled = false;
            RemoteDesktopCopyViewerAddressButton.Content = Loc.T("Main_CopyAddress");
            RemoteDesktopCopyViewerAddressButton.IsEnabled = false;
            RemoteDesktopOpenViewerButton.IsEnabled = false;
            RemoteDesktopViewerActionStatusText.IsVisible = false;
            _remoteDesktopBridgeSession = null;
            _remoteAccessCommandDeviceId = null;
            _remoteAccessCommandDisplayName = null;
            _remoteAccessCommandBridgeSession = null;
            _remoteAccessShownInvalidation = null;
            RemoteAccessGuideOverlay.IsVisible = true;
        }

        private void RemoteAccessGuideSetupRemoteDesktopClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Only switches the overlay to the managed remote-desktop setup.
            ShowManagedRemoteDesktopSetup();
        }

        /// <summary>
        /// A remembered bridge session is kept only if it belongs to the same device, with ids
        /// compared case-insensitively. Otherwise it is dropped. The `copied` flag picks both the
        /// intro text and the button label.
        /// </summary>
        private void ShowRemoteAccessCommand(string deviceId, string displayName, string command, bool copied)
        {
            _remoteAccessCommandDeviceId = deviceId;
            _remoteAccessCommandDisplayName = displayName;
            _remoteAccessShownInvalidation = null;
            if (_remoteAccessCommandBridgeSession is not null &&
                !string.Equals(_remoteAccessCommandBridgeSession.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                _remoteAccessCommandBridgeSession = null;
            }
            RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessCommandReadyTitle");
            RemoteAccessGuideIntroText.Text = string.Format(
                Loc.T(copied ? "Main_RemoteAccessCommandCopiedIntro" : "Main_RemoteAccessCommandReadyIntro"),
                displayName);
            RemoteAccessGuideFootnoteText.IsVisible = false;
            RemoteAccessGuideStepsPanel.IsVisible = false;
            RemoteAccessCommandTextBox.Text = command;
            RemoteAccessCommandPanel.IsVisible = true;
            RemoteAccessCopyCommandButton.Content = copied ? Loc.T("Main_Copied") : Loc.T("Main_Copy");
            RemoteDesktopCommandPanel.IsVisible = false;
            HideManagedRemoteDesktop();
            _remoteDesktopBridgeSession = null;
            RemoteAccessGuideOverlay.IsVisible = true;
        }

        private void ShowRemoteAccessConnection(
            string deviceId,
            string displayName,
            string command,
            bool copied,
            RemoteDesktopBridgeSession? remoteDesktop)
        {
            // Builds on the command view. Without a desktop session it stops there, leaving the
            // desktop panel hidden.
            ShowRemoteAccessCommand(deviceId, displayName, command, copied);
            if (remoteDesktop is null)
            {
                return;
            }

            ShowManagedRemoteDesktop(
                remoteDesktop.DeviceId,
                displayName,
                _managedRemoteDesktopTargetCapability);
            RefreshManagedRemoteDesktopCapabilityAsync(remoteDesktop.DeviceId);
            ShowManagedRemoteDesktopSetup();
            RemoteAccessGuideTitleText.Text = Loc.T("Main_RemoteAccessConnectionReadyTitle");
            RemoteAccessGuideIntroText.Text = string.Format(
                Loc.T("Main_RemoteAccessConnectionReadyIntro"),
                displayName);
            // The session is stored in both fields. Later command views for the same device keep
            // it, while the desktop field is cleared whenever the command view is shown again.
            _remoteDesktopBridgeSession = remoteDesktop;
            _remoteAccessCommandBridgeSession = remoteDesktop;
            var serviceProfile = RemoteDesktopBridgeCommand.ResolveServiceProfile(
                remoteDesktop.RemotePlatform);
            var viewerKind = RemoteDesktopBridgeCommand.GetDefaultViewer(OperatingSystem.IsMacOS());
            var remotePort = RemoteDesktopBridgeCommand.GetDefaultRemotePort(serviceProfile);
            // A stored preference is applied only if all three parts are valid: a port within
            // 1..65535 and a service profile and viewer kind that both parse case-insensitively.
            // If any part fails, all three defaults are kept.
            if (_remoteDesktopPreferences.TryGetValue(remoteDesktop.DeviceId, out var preference)
                && preference.RemotePort is >= 1 and <= 65535
                && Enum.TryParse<RemoteDesktopServiceProfile>(preference.ServiceProfile, ignoreCase: true, out var storedProfile)
                && Enum.TryParse<RemoteDesktopViewerKind>(preference.ViewerKind, ignoreCase: true, out var storedViewer))
            {
                serviceProfile = storedProfile;
                remotePort = preference.RemotePort;
                // A stored Screen Sharing viewer is replaced with TigerVNC on systems other than
                // macOS.
                viewerKind = storedViewer == RemoteDesktopViewerKind.ScreenSharing
                    && !OperatingSystem.IsMacOS()
                        ? RemoteDesktopViewerKind.TigerVnc
                        : storedViewer;
            }

            // The flag is raised while the selectors and port box are filled in from code, and
            // lowered before the bridge is refreshed.
            _updatingRemoteDesktopControls = true;
            RemoteDesktopScreenSharingViewerItem.IsVisible = OperatingSystem.IsMacOS();
            // The enum value is used directly as the item index, so the order of items in the
            // selectors must match the enum's numeric values.
            RemoteDesktopServiceSelect.SelectedIndex = (int)serviceProfile;
            // The port is formatted with the invariant culture.
            RemoteDesktopPortTextBox.Text = remotePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            RemoteDesktopViewerSelect.SelectedIndex = (int)viewerKind;
            _updatingRemoteDesktopControls = false;
            RemoteDesktopCommandPanel.IsVisible = true;
            // The bridge is refreshed only after the controls hold their final values and the
            // panel is visible.
            RefreshRemoteDesktopBridge();
        }

        private RemoteDesktopBridgeSession? RestoreRemoteDesktopBridgeSession(
            RemoteTunnelStateChangedEventArgs e,
            DeviceViewModel device)
        {
            // The local desktop port of the remembered session is reused only for the same device.
            // Otherwise it starts at 0, which forces a new allocation below.
            var existing = _remoteAccessCommandBridgeSession;
            var localPort = existing is not null
                && string.Equals(existing.DeviceId, e.DeviceId, StringComparison.OrdinalIgnoreCase)
                ? existing.LocalDesktopPort
                : 0;

            try
            {
                if (localPort is < 1 or > 65535)
                {
                    // Any port outside 1..65535, including 0, triggers a search for a free local
                    // port.
                    localPort = RemoteDesktopBridgeCommand.FindAvailableLocalPort();
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // A socket failure while allocating is logged, and null is returned, so no bridge
                // session is created.
                AppendLog("Remote desktop bridge: could not allocate a local viewer port — " + ex.Message);
                return null;
            }

            // The new session combines the event's device id, tunnel `LocalPort` and SSH user name
            // with the device's platform and the local desktop port chosen above.
            return new RemoteDesktopBridgeSession(
                e.DeviceId,
                e.LocalPort,
                e.SshUsername,
                device.Platform,
                localPort);
        }
    }
}
