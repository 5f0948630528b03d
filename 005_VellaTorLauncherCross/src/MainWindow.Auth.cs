using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    public MainWindow() : this(CheckServerHealthAsync, null)
    {
    }

    private async Task LoadUiStateAsync()
    {
        var uiState = ServiceLocator.GetOptional<IUiStateService>() ?? new UiStateService();
        await uiState.LoadAsync();
        Shell.InitializeFromUiState(uiState);
        _uiState = uiState;
        RestoreAttentionFromDisk();
        _dashboard.ApplyLogsExpanded(uiState.LogsExpanded);
        // A Recent history populated while the section was collapsed defers
        // its render; flush it now when the section is already visible.
        if (LogBodyBorder.IsVisible && !_rawLogView) ApplyLogFilter();
        // Opening the section marks the refresh as user-requested and renders the filtered log;
        // the saved state is written only when it actually changed.
        _dashboard.LogsExpandedChanged += (_, expanded) =>
        {
            if (expanded) _logRefreshRequestedByUser = true;
            if (expanded && !_rawLogView) ApplyLogFilter();
            if (_uiState is null || _uiState.LogsExpanded == expanded) return;
            _uiState.LogsExpanded = expanded;
            _ = _uiState.SaveAsync();
        };
    }

    /// <summary>
    /// (Re)build the tray update checker against the currently-edited server
    /// URL and start polling.
    /// </summary>
    private void StartUpdateChecker()
    {
        var rawUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // Fall back to the default relay when the settings box is blank or
        // not an absolute URL, so a fresh install still checks for updates.
        if (string.IsNullOrWhiteSpace(rawUrl)
            || !Uri.TryCreate(rawUrl, UriKind.Absolute, out _))
        {
            rawUrl = DefaultServerUrl;
        }
        // The previous checker is disposed before the replacement is built, so only one checker
        // polls at a time.
        _updateChecker?.Dispose();
        _updateChecker = new UpdateChecker(
            RelayEndpointResolver.ResolveApiBaseUrl(rawUrl));
        // Wire the banner before the first check runs.
        UpdateBannerControl.BindToChecker(_updateChecker);
        _updateChecker.Start();
    }

    /// <summary>
    /// While the window is open and the process-wide
    /// <see cref="ClientBlockState"/> flag is set, the
    /// <c>ClientBlockOverlay</c> covers the whole window.
    /// </summary>
    private void OnClientBlockWindowOpened(object? sender, EventArgs e)
    {
        // The flag keeps a repeated Opened event from subscribing twice, which would post the wall
        // twice for each change.
        if (_clientBlockSubscribed) return;
        _clientBlockSubscribed = true;
        ClientBlockState.Instance.BlockedChanged += OnClientBlockChanged;
        // The flag may already be set from before the window was shown;
        // surface the wall now.
        if (ClientBlockState.Instance.IsBlocked)
        {
            // Posted rather than run inline, so the wall is shown after the open handling
            // finishes.
            Dispatcher.UIThread.Post(ShowClientBlockWallIfSubscribed);
        }
    }

    private void OnClientBlockWindowClosed(object? sender, EventArgs e)
    {
        if (!_clientBlockSubscribed) return;
        _clientBlockSubscribed = false;
        ClientBlockState.Instance.BlockedChanged -= OnClientBlockChanged;
    }

    /// <summary>
    /// The flag flipped: show the wall on the UI thread.
    /// </summary>
    private void OnClientBlockChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(ShowClientBlockWallIfSubscribed);
    }

    /// <summary>
    /// Posted callbacks can run after the window closed; checking the flag keeps a closed window
    /// from showing the wall.
    /// </summary>
    private void ShowClientBlockWallIfSubscribed()
    {
        if (_clientBlockSubscribed) ShowClientBlockWall();
    }

    private void ShowClientBlockWall()
    {
        var state = ClientBlockState.Instance;
        ClientBlockMessage.Text = !string.IsNullOrWhiteSpace(state.Message)
            ? state.Message
            : Loc.T("ClientBlock_DefaultMessage");
        // With no server download URL, the default relay's /download page is the fallback.
        _clientBlockDownloadUrl = string.IsNullOrWhiteSpace(state.DownloadUrl)
            ? $"{DefaultServerUrl.TrimEnd('/')}/download"
            : UpdateDownloadUrlResolver.ForBrowser(state.DownloadUrl);
        if (!string.IsNullOrWhiteSpace(state.MinVersion))
        {
            ClientBlockMinVersion.Text = Loc.TF("ClientBlock_MinVersion", state.MinVersion);
            ClientBlockMinVersion.IsVisible = true;
        }
        // Report only when the wall is first shown, not on every repeat.
        if (!ClientBlockOverlay.IsVisible)
        {
            ClientBlockOverlay.IsVisible = true;
            Telemetry.CaptureNotice(
                $"client blocked: this build is below the server's minimum supported version (min={state.MinVersion})",
                "client-version-block",
                new[] { "client-too-old-426" });
        }
    }

    /// <summary>
    /// "Download the update" pressed from the block wall. Opens the target
    /// resolved from what the update checker knows, falling back to the
    /// <c>/download</c> page.
    /// </summary>
    private void ClientBlockDownloadClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var target = UpdateDownloadUrlResolver.ForBlockWall(
            _updateChecker?.ReleasePageUrl,
            _updateChecker?.LatestVersion,
            ClientBlockState.Instance.MinVersion,
            _clientBlockDownloadUrl);
        // Process.Start is skipped when there is no target; shell execute hands the URL to the
        // system's default browser.
        if (string.IsNullOrWhiteSpace(target)) return;
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
            /* no browser — nothing else the block wall can do; the message already steers the user */
        }
    }

    /// <summary>
    /// On a first run (no settings file), or when the identity is missing and
    /// the user did not deliberately sign out, mint an anonymous session —
    /// unless a pending account join owns the device identity.
    /// </summary>
    private void ShowOnboardingIfFirstRun()
    {
        // In UI automation mode no anonymous session is minted; the sign-in overlay is shown
        // instead, which keeps tests deterministic.
        if (LauncherRuntimeOptions.UiAutomationMode)
        {
            if (!IsSignedIn)
            {
                if (!File.Exists(_settingsPath))
                    Funnel.Event("app_first_run");
                SyncSignInViewProps(OnboardingSignInView);
                OnboardingOverlay.IsVisible = true;
            }
            return;
        }

        // A pending invitation owns the device identity, so minting an
        // anonymous session here would race the join.
        if (PendingJoinBootstrapPolicy.ShouldDeferAnonymousBootstrap(
                IsSignedIn, PendingJoinStore.Load() is not null))
        {
            DiagLog.Step("ONBOARD", "pending account join owns device identity — deferring anonymous bootstrap");
            return;
        }

        // With no settings file, analytics count a first launch and the anonymous session is
        // minted without waiting for it to finish.
        if (!File.Exists(_settingsPath))
        {
            Funnel.Event("app_first_run");
            ProductAnalytics.Capture("app_first_launch");
            _ = BootstrapFirstRunAnonymouslyAsync();
            return;
        }
        // Settings file exists but there's no identity. Mint one now, unless
        // the user deliberately chose to stay signed out this session.
        if (!IsSignedIn && !_signedOutDeliberately)
        {
            DiagLog.Step("ONBOARD", "no identity and not a deliberate sign-out — (re)minting anonymous session");
            _ = BootstrapFirstRunAnonymouslyAsync();
        }
    }

    /// <summary>
    /// After sign-in: create a default sync folder only when none exist.
    /// </summary>
    private async Task EnsureDefaultFolderAfterSignInAsync(
        string accessToken, string verifiedServerUrl)
    {
        // The generation and lifecycle token are captured before the first await, so every later
        // check compares against the account that started this flow.
        var generation = _accountGeneration.Capture();
        var lifecycleCancellationToken = CaptureFolderE2eLifecycleToken();
        bool stillCurrent() => IsAccountGenerationCurrent(generation);
        if (!stillCurrent())
        {
            return;
        }

        // Cheap check before taking the gate; the same check repeats once the gate is held, since
        // this one can go stale while waiting.
        if (_folders.Count > 0)
            return;

        var enteredGate = false;
        try
        {
            // The wait observes the lifecycle token, so a sign-out or teardown while queued here
            // ends the flow through the filtered catch below instead of leaving it blocked.
            await _ensureDefaultFolderGate.WaitAsync(lifecycleCancellationToken);
            enteredGate = true;
            // Generation and folder count are checked again inside the gate because another caller
            // may have created the starter folder, or the account may have changed, while this one
            // waited.
            if (!stillCurrent())
            {
                return;
            }
            if (_folders.Count > 0)
            {
                return;
            }
            await EnsureDefaultFolderCoreAsync(
                accessToken,
                verifiedServerUrl,
                lifecycleCancellationToken,
                stillCurrent);
        }
        catch (OperationCanceledException)
            when (lifecycleCancellationToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            // Release only when WaitAsync actually succeeded; a cancelled wait never acquired the
            // semaphore, and releasing it would raise its count above one.
            if (enteredGate)
            {
                _ensureDefaultFolderGate.Release();
            }
        }
    }

    /// <summary>
    /// IDs of folders belonging to a signed-out account, plus stopped folders
    /// bound to another account or relay. Also refreshes the mask snapshot
    /// used by <see cref="IsPreviousAccountFolderPath"/>.
    /// </summary>
    private IReadOnlySet<string> PreviousAccountFolderIds()
    {
        // Stopped bindings are counted as previous-account folders when their user or their
        // resolved relay differs from the current one; both sides of the relay test go through
        // ResolveApiBaseUrl.
        var keptCorpses = _stoppedFolderBindings
            .Where(binding => binding.UserId != _verifiedUserId
                || binding.ServerUrl != RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')))
            .Select(binding => binding.Folder.FolderId);
        // The ordinal set is built once here so callers get a stable snapshot; the same run also
        // publishes the mask that IsPreviousAccountFolderPath reads.
        var ids = StarterFolderPlacement.PreviousAccountFolderIds(
            _signedOutFolderBindings,
            _verifiedUserId,
            _folders.Select(f => f.FolderId))
            .Concat(keptCorpses)
            .ToHashSet(StringComparer.Ordinal);
        // The mask holds other accounts' parked folders and the live rows'
        // paths, which are never treated as a previous account's folder.
        _previousAccountFolderMaskSnapshot = new PreviousAccountFolderMask(
            StarterFolderPlacement.OtherAccountsParkedFolderIds(_signedOutFolderBindings, _verifiedUserId)
                .Concat(keptCorpses)
                .ToHashSet(StringComparer.Ordinal),
            _folders.Select(f => f.LocalPath).ToArray());
        return ids;
    }

    /// <summary>
    /// IDs of every parked folder of signed-out accounts plus every stopped
    /// folder binding.
    /// </summary>
    private IReadOnlySet<string> ParkedFolderIds()
    {
        return StarterFolderPlacement.ParkedFolderIds(_signedOutFolderBindings)
            .Concat(_stoppedFolderBindings.Select(b => b.Folder.FolderId))
            .ToHashSet(StringComparer.Ordinal);
    }

    private FolderEntry? LiveFolderAt(string path)
    {
        return _folders.FirstOrDefault(f =>
            StarterFolderPlacement.SamePath(f.LocalPath, path));
    }

    /// <returns>
    /// true when the picked path is not near a previous account's folder, or
    /// the user confirmed adopting it; false when declined or when
    /// <paramref name="stillCurrent"/> reports the flow is no longer current.
    /// </returns>
    private async Task<bool> ConfirmPickNearPreviousAccountsFolderAsync(
        string where,
        string pickedPath,
        string takingFolderId,
        Func<bool> stillCurrent)
    {
        var previousPath = StarterFolderPlacement.PreviousAccountFolderAround(
            pickedPath,
            _signedOutFolderBindings,
            StarterFolderPlacement.OtherAccountsParkedFolderIds(_signedOutFolderBindings, _verifiedUserId),
            takingFolderId,
            _folders.Select(f => f.LocalPath));
        if (previousPath is null)
            return true;
        var adopt = await ConfirmAdoptPreviousAccountFolderAsync(pickedPath);
        if (!stillCurrent())
            return false;
        DiagLog.Step(where,
            adopt
                ? $"user confirmed adopting the signed-out account's folder at {previousPath} via {pickedPath}"
                : $"adopting the signed-out account's folder at {previousPath} via {pickedPath} declined; left untouched");
        return adopt;
    }

    private bool IsPreviousAccountFolderPath(string path)
    {
        // Off the UI thread the last published snapshot answers.
        if (Dispatcher.UIThread.CheckAccess())
            PreviousAccountFolderIds();
        var mask = _previousAccountFolderMaskSnapshot;
        // A path that is currently a live folder row is never reported, even if it also matches a
        // parked folder ID.
        return !mask.LivePaths.Any(live => StarterFolderPlacement.SamePath(live, path))
            && StarterFolderPlacement.HoldsPreviousAccountsFolder(path, mask.FolderIds, out _);
    }

    /// <summary>
    /// The default folder unless it holds a previous account's folder — then
    /// an empty string.
    /// </summary>
    private string DefaultFolderUnlessPreviousAccounts()
    {
        var path = LauncherHelpers.GetDefaultFolder();
        return IsPreviousAccountFolderPath(path) ? string.Empty : path;
    }

    /// <summary>
    /// A known leaving user parks all folders under that ID in one step. Without one, each folder
    /// is parked under its own session owner, read separately, so one unreadable session does not
    /// stop the rest.
    /// </summary>
    private void ParkLeavingAccountFolders(string? leavingUserId)
    {
        if (!string.IsNullOrWhiteSpace(leavingUserId))
        {
            _signedOutFolderBindings = AccountFolderBindingStore.Remember(
                _signedOutFolderBindings, leavingUserId, _accountEmail, _folders);
        }
        else
        {
            string? accountOwner = null;
            // A failed read leaves the owner null and is only logged; parking still goes ahead
            // with whatever owner can be found.
            try { accountOwner = _auth.ReadAccountSession()?.OwnerUserId; }
            catch (Exception ex) { DiagLog.Warn("AUTH", "could not read the leaving account's owner: " + ex.Message); }
            foreach (var entry in _folders)
            {
                string? folderOwner = null;
                try { folderOwner = _auth.ReadAgentAuthSession(entry.LocalPath)?.OwnerUserId; }
                catch (Exception ex) { DiagLog.Warn("AUTH", "could not read the owner of " + entry.LocalPath + ": " + ex.Message); }
                // A folder session without an owner falls back to the account's owner.
                var owner = string.IsNullOrWhiteSpace(folderOwner) ? accountOwner : folderOwner;
                _signedOutFolderBindings = AccountFolderBindingStore.Park(
                    _signedOutFolderBindings, owner, _accountEmail, [entry]);
            }
        }
        // The published mask has no live paths, since the leaving account's live rows are about to
        // stop being its folders.
        PublishLeavingAccountFolderMask();
    }

    /// <summary>
    /// Publish the parked folder IDs into the cross-thread mask.
    /// </summary>
    private void PublishLeavingAccountFolderMask()
    {
        // Assigning a fresh mask object replaces the snapshot in one reference write, so readers
        // off the UI thread see either the old mask or the new one and never a partly built one.
        _previousAccountFolderMaskSnapshot = new PreviousAccountFolderMask(
            StarterFolderPlacement.ParkedFolderIds(_signedOutFolderBindings),
            Array.Empty<string>());
    }

    /// <summary>
    /// Log, and report once, that a previous account's folder was left
    /// unsynced and a different path was used.
    /// </summary>
    private void ReportPreviousAccountFolderLeftUnsynced(string where, string leftBehindPath, string? folderId, string usedPath)
    {
        DiagLog.Warn(where,
            $"{leftBehindPath} is bound to folder {folderId ?? "(unknown)"} of a signed-out account; " +
            $"left unsynced, using {usedPath} instead");
        // The warning is logged every time, but telemetry is sent once per pair of path and folder
        // ID; a null ID makes a key ending in "|".
        if (!_reportedLeftBehindFolders.Add(leftBehindPath + "|" + folderId))
            return;
        Telemetry.CaptureNotice(
            "A signed-out account's folder was left unsynced; the new account's folder went to a fresh path.",
            "onboarding",
            new[] { "starter-folder-previous-account-left-unsynced" });
    }

    internal StarterFolderPlacement.Placement ResolveStarterFolderPlacement(
        IReadOnlySet<string>? rejectedPaths = null,
        bool allowOwnedResume = true)
    {
        var placement = StarterFolderPlacement.ResolveStarter(
            LauncherHelpers.GetDefaultFolder(),
            _verifiedUserId,
            _signedOutFolderBindings,
            PreviousAccountFolderIds(),
            rejectedPaths,
            allowOwnedResume);
        // A relocated placement means the default path was held by a previous account's folder,
        // and that is reported before the placement is returned.
        if (placement.Relocated)
        {
            ReportPreviousAccountFolderLeftUnsynced("ONBOARD", placement.LeftBehindPath, placement.LeftBehindFolderId, placement.FolderPath);
        }
        return placement;
    }

    /// <summary>
    /// Activate a starter folder the server accepted, non-interactively, and
    /// mark its row as the starter folder.
    /// </summary>
    private async Task<bool> ActivateCreatedStarterFolderAsync(
        string folderPath,
        string folderId,
        string displayName,
        CancellationToken cancellationToken,
        Func<bool>? isCurrent = null)
    {
        // Nothing is marked live when the flow is already cancelled or stale.
        if (cancellationToken.IsCancellationRequested || isCurrent?.Invoke() == false)
            return false;
        // The ID is marked live before the upsert awaits, which is what later mask and parked-ID
        // checks see.
        MarkCreatedFolderLive(folderId);
        var activated = await UpsertAndActivateFolderCoreAsync(
            folderPath,
            folderId,
            displayName,
            false,
            cancellationToken,
            isCurrent,
            requireInteractiveApproval: false);
        if (!activated)
            return false;
        // If the row disappeared during activation, the flag is skipped but activation is still
        // reported as successful.
        var index = _folders.FindIndex(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        if (index >= 0)
        {
            // Rows are records, so a copy with StarterFolder set replaces the row, and the view
            // models are rebuilt so the list shows the change.
            _folders[index] = _folders[index] with { StarterFolder = true };
            RefreshFolderViewModels();
        }
        return true;
    }

    private async Task EnsureDefaultFolderCoreAsync(
        string accessToken,
        string verifiedServerUrl,
        CancellationToken lifecycleCancellationToken,
        Func<bool> isCurrent)
    {
        if (!isCurrent())
            return;

        StarterFolderPlacement.Placement? placement = null;
        try
        {
            if (string.IsNullOrWhiteSpace(_verifiedUserId))
            {
                throw new StarterFolderPlacementException(
                    StarterFolderPlacementFailureReason.UnverifiedOwner,
                    "The starter folder requires a verified account.");
            }
            var rejected = new HashSet<string>(StringComparer.Ordinal);
            const int placementAttempts = 3;
            // Each rejected candidate path is fed back into the resolver, so a retry gets a
            // different path; after three misses the loop gives up with NoDestination.
            for (var attempt = 0; attempt < placementAttempts && placement is null; attempt++)
            {
                // allowOwnedResume is false here, so an existing folder this account already owns
                // is not offered as the new starter destination.
                var candidate = ResolveStarterFolderPlacement(rejected, allowOwnedResume: false);
                if (StarterFolderDestination.TryCreate(candidate, out var destination))
                {
                    placement = destination;
                }
                else
                {
                    rejected.Add(candidate.FolderPath);
                }
            }
            if (placement is null)
            {
                throw new StarterFolderPlacementException(
                    StarterFolderPlacementFailureReason.NoDestination,
                    "No private starter folder destination is available. Choose a folder explicitly.");
            }
        }
        catch (Exception ex)
        {
            // Failures are grouped into a short reason for the telemetry tag: the placement reason
            // name, "IoUnavailable" for file-system errors, or "Unexpected" for anything else.
            var reason = ex is StarterFolderPlacementException starterFailure
                ? starterFailure.Reason.ToString()
                : (ex is IOException or UnauthorizedAccessException) ? "IoUnavailable" : "Unexpected";
            Telemetry.CaptureNotice(
                $"The starter folder could not be created: {reason}",
                "onboarding",
                new[] { "starter-folder-create-failed-" + reason });
            AppendUserLog("Could not create a private starter folder: " + ex.Message);
            return;
        }

        var folderPath = placement.FolderPath;
        // The default folder gets the fixed display name "VellaTor"; any relocated path uses its
        // last segment, e.g. a path ending in "VellaTor (2)" is named "VellaTor (2)".
        var starterName = StarterFolderPlacement.SamePath(folderPath, LauncherHelpers.GetDefaultFolder())
            ? "VellaTor"
            : Path.GetFileName(folderPath);
        // Each isCurrent check after an await stops the flow when the account generation changed,
        // so no later step runs for an account that has since been switched.
        if (!isCurrent()) return;

        var rawUrl = (verifiedServerUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawUrl)
            || !Uri.TryCreate(rawUrl, UriKind.Absolute, out _))
        {
            AppendUserLog("Could not create your starter folder: server URL is invalid — check the Settings tab.");
            return;
        }
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawUrl);
        // The relay's own folder list decides whether the account is empty; a null result means it
        // could not be confirmed, and nothing is created so an existing account is not given a
        // second starter.
        var authoritativeFolderIds = await LoadAuthoritativeBearerFolderIdsAsync(
            serverUrl,
            accessToken);
        if (!isCurrent()) return;
        if (authoritativeFolderIds is null)
        {
            AppendUserLog("Your folders could not be confirmed. Starter creation will wait for the relay; existing files were left untouched.");
            return;
        }
        var existingFolderIds = authoritativeFolderIds;
        if (existingFolderIds.Count > 0)
        {
            AppendUserLog("Your account already has folders. Enable or add an existing folder to resume syncing.");
            return;
        }
        var created = await CreateServerFolderAsync(
            serverUrl,
            accessToken,
            starterName,
            "local:" + Path.GetFullPath(folderPath),
            lifecycleCancellationToken);
        if (!isCurrent()) return;

        if (created is null || string.IsNullOrWhiteSpace(created.FolderId))
        {
            AppendUserLog("Could not register your starter folder on the relay. Use Add folder to retry.");
            return;
        }

        // The local destination is checked again after the relay round-trip, because bindings may
        // have changed meanwhile; a refusal leaves the server-side folder registered but unsynced.
        if (!StarterFolderDestination.IsReadyForActivation(
                placement, _verifiedUserId, _signedOutFolderBindings))
        {
            AppendUserLog(Loc.T("Main_StarterActivationRefused"));
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_StarterActivationRefused",
                null, isError: true);
            Telemetry.CaptureNotice(
                "A registered starter folder could not be activated because its local destination changed; files were left unsynced.",
                "onboarding",
                new[] { "starter-folder-activation-refused" });
            return;
        }

        // The isCurrent passed into activation also rechecks the destination, so it stays valid
        // through every await inside activation.
        if (!await ActivateCreatedStarterFolderAsync(
            folderPath,
            created.FolderId,
            string.IsNullOrWhiteSpace(created.DisplayName) ? starterName : created.DisplayName,
            lifecycleCancellationToken,
            () => isCurrent()
                && StarterFolderDestination.IsReadyForActivation(
                    placement, _verifiedUserId, _signedOutFolderBindings)))
        {
            return;
        }
        if (!isCurrent()) return;

        // Its result feeds awaitTrust below: E2E enablement waits for trust only when a new key
        // was just made for this folder.
        var keyCreated = EnsureFolderEncryptionKey(created.FolderId, folderPath);
        if (!isCurrent()) return;
        // Settings are saved before E2E is enabled, so the activated folder and its key persist
        // even if the E2E step fails or the flow ends.
        SaveSettings();
        if (!isCurrent()) return;

        await TryEnableFolderE2eAsync(
            serverUrl,
            accessToken,
            created.FolderId,
            silent: true,
            awaitTrust: keyCreated,
            lifecycleCancellationToken: lifecycleCancellationToken,
            isCurrent: isCurrent,
            deviceEnabledPersistenceKey: CaptureDeviceE2ePublicationBinding().EnabledStateKey(created.FolderId));
        if (!isCurrent()) return;

        DiagLog.Ok("ONBOARD", $"auto-created default folder {folderPath}");
        AppendUserLog(Loc.TF("Log_CreatedFirstFolder", folderPath));
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Log_CreatedFirstFolder", folderPath));
        Funnel.Event("first_folder_ready", "kind=auto");
    }

    private void EmailReminderAddEmailClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        EmailReminderBanner.IsVisible = false;
        OpenSignInDialog();
    }

    private void EmailReminderLaterClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _emailSkippedSessionDismissed = true;
        EmailReminderBanner.IsVisible = false;
        PersistBackupNudgeDismissed();
    }

    private void SessionExpiredSignInClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetSessionExpiredBannerVisible(false);
        OpenSignInDialog();
    }

    private void SignedOutUseLinkClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OpenSignInDialog(preferLink: true);
    }

    /// <summary>
    /// Switch the welcome overlay's sign-in view to link-first mode.
    /// </summary>
    private void OnboardingJoinDeviceLinkClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnboardingSignInTitleText.Text = Loc.T("Main_JoinThisDevice");
        OnboardingSignInHintText.Text = Loc.T("SignIn_LinkFirstHint");
        OnboardingSignInView.Reset(true);
    }

    private void OnboardingJoinFolderClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnboardingOverlay.IsVisible = false;
        OpenJoinFolderOverlay(null, false);
    }

    private void OpenSignInDialog(bool preferLink = false, bool startOffline = false,
        bool returnToOnboarding = false, bool initialSendEmail = true,
        bool speakInviteLanguage = false, bool useDeviceLinkLayout = false)
    {
        // The device-link and invite layouts are link-first; a dialog opened from onboarding
        // sends a later skip-warning close back there.
        preferLink |= useDeviceLinkLayout || speakInviteLanguage;
        if (returnToOnboarding)
            _skipEmailWarnReturnsToOnboarding = true;
        if (startOffline)
            AppendUserLog(Loc.T("Shell_RelayOffline"));
        // The generation counter invalidates focus callbacks posted by earlier opens; only the
        // latest call may move focus.
        var focusGeneration = ++_signInDialogFocusGeneration;
        if (!SignInDialogOverlay.IsVisible)
        {
            // Remember the focused control so focus can be handed back when
            // the dialog closes.
            _signInDialogReturnFocus = FocusManager?.GetFocusedElement() as Control;
        }
        SyncSignInViewProps(SignInDialogView);
        var isRecentDevice = HasRecoverableAccountSession();
        var offerSkip = ShouldOfferContinueWithoutEmail(isRecentDevice, IsEmailBound);
        // Folders that block continuing without email move the dialog into
        // link-first mode.
        var blockedByFolders = offerSkip && ContinueWithoutEmailBlockedByFolders();
        if (blockedByFolders)
            preferLink = true;
        SignInDialogView.Reset(preferLink);
        var titleKey = preferLink
            ? "Main_JoinThisDevice"
            : EmailAuthDialogTitleKey(isRecentDevice, IsEmailBound);
        SignInDialogTitle.Text = Loc.T(speakInviteLanguage ? "Main_JoinWithLinkTitle" : titleKey);
        SignInDialogView.AddsEmailToSignedInAccount = titleKey == "Main_AddEmail";
        SignInDialogEmailHint.IsVisible = !preferLink;
        SignInDialogLinkHint.IsVisible = preferLink;
        // Skip is offered in email mode when allowed, and always when folders forced link-first
        // mode, since that is the path the user still needs.
        ShowSignInDialogSkip(offerSkip && !preferLink || blockedByFolders);
        SignInDialogOverlay.IsVisible = true;
        Dispatcher.UIThread.Post(() =>
        {
            // A dialog opened without the email step first leaves focus where it is.
            if (!initialSendEmail || focusGeneration != _signInDialogFocusGeneration ||
                !SignInDialogOverlay.IsVisible)
                return;
            var topLayer = TopmostVisibleLayer();
            // Only focus the dialog when it is still the topmost layer.
            if (!ReferenceEquals(topLayer?.Host, SignInDialogOverlay))
                return;
            SignInDialogView.FocusInitialControl();
        }, DispatcherPriority.Input);
    }

    private bool HasRecoverableAccountSession() =>
        _auth.HasLiveAccountSession() && !_auth.AccountSessionEndedByRelay();

    private void ShowSignInDialogSkip(bool offered)
    {
        var key = offered && SkipStartsFresh()
            ? "SignIn_StartFreshKeepFiles"
            : "Main_SkipUseWithoutEmail";
        SignInDialogSkipButton.Bind(ContentControl.ContentProperty, TrExtension.Binding(key));
        SignInDialogSkipButton.IsVisible = offered;
    }

    /// <summary>
    /// Skipping starts a fresh account when no email is bound, no account
    /// session is recoverable and no folder session could restore one.
    /// </summary>
    private bool SkipStartsFresh() =>
        !IsEmailBound && !HasRecoverableAccountSession() && NoReusableFolderSession();

    private void ShowSkipEmailWarn()
    {
        var startsFresh = SkipStartsFresh();
        SkipEmailWarnTitleText.Bind(TextBlock.TextProperty,
            TrExtension.Binding(startsFresh ? "Main_StartFreshWarnTitle" : "Main_SkipEmailWarnTitle"));
        SkipEmailWarnSubtitleText.Bind(TextBlock.TextProperty,
            TrExtension.Binding(startsFresh ? "Main_StartFreshWarnSubtitle" : "Main_SkipEmailWarnSubtitle"));
        SkipEmailWarnWarningText.Bind(TextBlock.TextProperty,
            TrExtension.Binding(startsFresh ? "Main_StartFreshWarnWarning" : "Main_SkipEmailWarnWarning"));
        SkipEmailWarnConfirmButton.Bind(ContentControl.ContentProperty,
            TrExtension.Binding(startsFresh ? "SignIn_StartFresh" : "Main_ContinueWithoutEmail"));
        SkipEmailWarnOverlay.IsVisible = true;
    }

    private bool ContinueWithoutEmailBlockedByFolders() =>
        _folders.Count > 0 &&
        (_continueWithoutEmailRefusedByFolders || NoReusableFolderSession());

    private bool NoReusableFolderSession()
    {
        // No folders returns false, so with no folders SkipStartsFresh is false and
        // ContinueWithoutEmailBlockedByFolders does not apply.
        if (_folders.Count == 0) return false;
        var relay = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        return !_folders.Any(folder => _auth.FolderSessionCouldRestoreAccount(folder.LocalPath, relay));
    }

    /// <summary>
    /// Pure decision for the automatic agent start after signing in: start
    /// only when nothing is running or pending and at least one folder is
    /// not paused.
    /// </summary>
    internal static bool ShouldAutoStartAgentsAfterSignIn(
        bool running,
        bool pendingStart,
        IReadOnlyCollection<FolderEntry> folders)
    {
        // Agents already running or starting are never started a second time; the folders are only
        // consulted when neither is true.
        if (running || pendingStart) return false;
        return folders.Any(folder => !folder.Paused);
    }
}
