/*
 * Drives two features of the main window: promoting Mac key custody from a legacy import to a
 * helper-run activation, and the managed remote desktop panel. The promotion authorizes under one
 * profile-epoch lease and quiesces settings, auth, clipboard and folder agents. It then stages a
 * generation and writes a handoff under a second lease, starts the helper with no lease held, and
 * closes the window. _macCustodyPendingGeneration holds the staged generation so that any failure
 * path can abort it. The remote desktop members build their services lazily through
 * EnsureManagedRemoteDesktopServices and render availability from the capability the relay
 * reports. Every relay client reads the server URL through ReadManagedRemoteDesktopServerUrl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Maps each outcome to a MacKeyRecoveryResult and returns Restarting only after the helper
    /// reports ready without cancellation. Exceptions become Cancelled or Unavailable, or
    /// ActivationUnresolved when a staged generation cannot be aborted. progress goes only to the
    /// authorization child.
    /// </summary>
    private async Task<MacKeyRecoveryResult> ImportAndActivateMacOwnKeysAsync(
        CancellationToken cancellationToken, Action<int, int>? progress = null)
    {
        // _macCustodyTransitionStarted is set once quiescing begins, so any later call returns
        // Unavailable straight away.
        if (!MacKeyAccessRecoveryProcess.IsSupported || _isClosing ||
            _macCustodyTransitionStarted)
            return MacKeyRecoveryResult.Unavailable;
        string profile = LauncherRuntimeOptions.GetVellaTorPath();
        // Prompt transport and the shared XPC/AppKit wait happen while the
        // current account state is quiesced, but without a profile or device
        // epoch.
        AccountGenerationSnapshot generation = _accountGeneration.Capture(_verifiedUserId);
        LauncherSettings? raw = _settingsService.Raw;
        string owner = _verifiedUserId;
        // Settings must name the verified user and this device, and the user must not have signed
        // out on purpose. For example, if raw.UserId differs from _verifiedUserId, the result is
        // Unavailable before any lease is taken.
        if (raw == null || string.IsNullOrWhiteSpace(owner) ||
            owner != raw.UserId ||
            _deviceId != raw.DeviceId ||
            raw.SignedOutDeliberately)
            return MacKeyRecoveryResult.Unavailable;
        var binding = MacOwnKeyBinding.FromSettings(raw, owner, _deviceId);
        if (binding == null)
            return MacKeyRecoveryResult.Unavailable;
        MacOwnKeyPreparedGeneration? prepared = null;
        try
        {
            // Under the same epoch that owns the spare slot, discover the raw
            // legacy key. An otherwise valid account session alone may be stale
            // and must never bypass this authorization edge.
            var discoveryLease = await ProfileEpochGuard
                .AcquireAsync(profile, cancellationToken);
            ProfileEpochLeaseIdentity authorizationIdentity;
            try
            {
                // A "present" fence sends the flow to RebindMacOwnKeysAsync. The lease is released
                // before that await, so the rebind never runs while this discovery lease is held.
                if (discoveryLease.ReadFence().State == "present")
                {
                    discoveryLease.Dispose();
                    return await RebindMacOwnKeysAsync(
                        profile, binding, () => CurrentAccountStillAllowsMacKeyRecovery(generation),
                        cancellationToken);
                }
                // If this check throws, the generic catch runs. prepared is still null there, so
                // the result is Unavailable.
                MacKeyAccessRecovery.RequireLegacyCustody(discoveryLease);
                // The captured identity lets the later lease be acquired against exactly this
                // authorization edge.
                authorizationIdentity = discoveryLease.CaptureIdentity();
            }
            finally
            {
                discoveryLease.Dispose();
            }
            // Authorization and its prompts run with no epoch lease held, using only the captured
            // identity.
            MacKeyRecoveryResult recovered = await MacKeyAccessRecoveryProcess
                .AuthorizeAsync(authorizationIdentity, cancellationToken, progress);
            // Only Imported and AlreadyUsesDeviceKey continue. Any other result from the child is
            // passed back unchanged.
            if (recovered is not (MacKeyRecoveryResult.Imported or
                MacKeyRecoveryResult.AlreadyUsesDeviceKey))
                return recovered;
            if (!CurrentAccountStillAllowsMacKeyRecovery(generation))
                return MacKeyRecoveryResult.Changed;
            // Set before any quiescing, so a failure from here on still leaves the transition
            // marked as started.
            _macCustodyTransitionStarted = true;
            // Begin refusing ordinary pair sessions once the promotion child
            // has consumed credential authority and before the bounded drain
            // terminates an existing ordinary worker.
            CloseAgentUiAdmission();
            // Close every settings-file authority before either folder
            // transition reports.
            if (!(_settingsService is SettingsService settingsService) ||
                !await settingsService.QuiesceForCustodyAsync(cancellationToken))
                return MacKeyRecoveryResult.Unavailable;
            // The auth pause lease is kept in a field rather than disposed here, so it outlasts
            // this method.
            _macCustodyAuthPauseLease =
                await _auth.QuiesceForCustodyAsync(cancellationToken);
            if (_macCustodyAuthPauseLease == null ||
                !await _clipboardSync.QuiesceForCustodyAsync(cancellationToken))
                return MacKeyRecoveryResult.Unavailable;
            // Parked roots and folders whose directory is gone are skipped. Duplicates collapse
            // under ordinal comparison, so "/A" twice becomes one entry while "/A" and "/a" both
            // stay.
            var isolatedFolders = (raw.Folders ?? new List<FolderEntry>())
                .Where(folder => !folder.RootMissingParked &&
                                 Directory.Exists(folder.LocalPath))
                .Select(folder => folder.LocalPath)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Agent processes are captured before the drain, so the handoff can list them as
            // approved.
            var capturedAgents = _folderRunner.CaptureCustodyProcesses();
            if (!await _folderRunner.QuiesceForCustodyAsync(
                    cancellationToken, isolatedFolders) ||
                !CurrentAccountStillAllowsMacKeyRecovery(generation))
                return MacKeyRecoveryResult.Unavailable;
            // The handoff records the folder paths the runner reports as actually quiesced, not
            // the requested list.
            isolatedFolders = _folderRunner.CaptureQuiescedCustodyFolderPaths();

            // Final source observation, exact prior generation and prepared
            // audit all share another custody lease. Epochs close again before
            // any helper spawn.
            MacCustodyActivationHandoff handoff;
            // A second lease bound to the same authorization identity covers the final source
            // read, the staging and the handoff write together.
            using (var lease = await ProfileEpochGuard.AcquireAsync(
                authorizationIdentity, cancellationToken))
            {
                MacKeyAccessRecovery.RequireLegacyCustody(lease);
                var tokenStore = new FileSecureTokenStore(profile);
                var migration = new MacOwnKeyMigration(
                    new Services.NativeMacNoPromptGenericPasswordApi(), tokenStore,
                    new Services.ContactSecurity.OwnerOnlyFileContactSecretStore(Path.Combine(profile, "mac-own-key-preparations-v1")),
                    profile);
                var source = migration.CaptureFreshSnapshot(cancellationToken);
                // prepared is still null at this return, so no disarm is needed.
                if (source.State != SecureStoreState.Found) return MacKeyRecoveryResult.Unavailable;
                // The final guarded source is now the exact preparation
                // subject.
                string? bootstrap = string.IsNullOrWhiteSpace(raw.Token)
                    ? null : MacOwnKeyActivation.Digest(raw.Token);
                var finalOwnership = await MacOwnKeyOwnership
                    .ValidateAsync(
                        binding, source.Value, profile, bootstrap, cancellationToken);
                if (!CurrentAccountStillAllowsMacKeyRecovery(generation))
                    return MacKeyRecoveryResult.Changed;
                // From here on, prepared and the field are set, so any throw reaches
                // TryDisarmPendingMacCustodyAsync and aborts this generation.
                prepared = MacOwnKeyCustody.StageGeneration(
                    lease,
                    binding.DeviceId,
                    finalOwnership.State,
                    cancellationToken);
                _macCustodyPendingGeneration = prepared;
                using var current = Process.GetCurrentProcess();
                // A missing process path throws here. The generic catch then aborts the staged
                // generation and returns Unavailable.
                string executable = Environment.ProcessPath ??
                    throw new IOException("The current apphost is unavailable.");
                // The helper must finish within five minutes of now, by HelperDeadlineUtc. The
                // handoff also holds digests of the apphost, settings and session files, so their
                // state at this moment is recorded.
                handoff = new MacCustodyActivationHandoff(
                    1,
                    Guid.NewGuid(),
                    ClientVersionInfo.GitSha,
                    MacOwnKeyActivation.CaptureProcess(current),
                    executable,
                    MacOwnKeyActivation.FileDigest(executable),
                    prepared,
                    binding,
                    "legacy-import",
                    source.Value.SnapshotDigest,
                    MacOwnKeyActivation.FileDigest(Path.Combine(profile, "launcher-settings.json")),
                    MacOwnKeyActivation.FileDigest(Path.Combine(
                        profile, "account-session.json")),
                    bootstrap,
                    finalOwnership.ApprovalSha256,
                    IsolatedFolders: isolatedFolders,
                    HelperDeadlineUtc: DateTimeOffset.UtcNow.AddMinutes(5),
                    ApprovedAgentProcesses: capturedAgents);
                // The handoff is written while the lease is still held. The lease closes at the
                // end of the using block, before the helper is spawned.
                MacOwnKeyActivation.WriteHandoff(lease, handoff);
            }

            // XPC and the Keychain prompt occur while no profile or device
            // epoch is owned.
            if (!await MacOwnKeyActivation.StartHelperAndAwaitReadyAsync(
                    handoff, cancellationToken))
            {
                // If this abort throws, the field stays set. The generic catch then tries the
                // abort again, and if that also fails the result is ActivationUnresolved.
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Unavailable;
            }
            // A post-proof user abort must still be able to terminate the
            // helper rather than leaving this main client ineligible to own an
            // exact legacy-import retry.
            if (cancellationToken.IsCancellationRequested)
            {
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Cancelled;
            }
            // Exit approval is set before Close is posted to the UI thread, so the close runs
            // after this method returns Restarting.
            _macCustodyExitApproved = true;
            Dispatcher.UIThread.Post(Close);
            return MacKeyRecoveryResult.Restarting;
        }
        catch (OperationCanceledException)
        {
            // A pre-helper promotion failure or cancellation cannot leave the
            // driver/tray closed by this handle-only transition marker.
            if (!await TryDisarmPendingMacCustodyAsync())
                return MacKeyRecoveryResult.ActivationUnresolved;
            return MacKeyRecoveryResult.Cancelled;
        }
        catch
        {
            // The same disarm runs for every other exception, including one from a failed abort in
            // the branches above.
            if (!await TryDisarmPendingMacCustodyAsync())
                return MacKeyRecoveryResult.ActivationUnresolved;
            return MacKeyRecoveryResult.Unavailable;
        }
    }
    /// <summary>
    /// Returns true when nothing is staged or when the abort succeeds and clears the field. If the
    /// abort throws, it returns false and leaves the field set.
    /// </summary>
    private async Task<bool> TryDisarmPendingMacCustodyAsync()
    {
        var prepared = _macCustodyPendingGeneration;
        if (prepared == null) return true;
        try
        {
            await AbortMacCustodyWithIndependentBudgetAsync(prepared);
            _macCustodyPendingGeneration = null;
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Idempotent: the credentials, setup and session are each built once. The target service and
    /// its Start are reached only on the call that builds the session, and Start runs only if setup
    /// is enabled at that moment.
    /// </summary>
    private void EnsureManagedRemoteDesktopServices()
    {
        // The result is discarded. The call only refreshes the cached URL that later background
        // reads return.
        ReadManagedRemoteDesktopServerUrl();
        _managedRemoteDesktopCredentials ??= RemoteDesktopCredentialStore.Create();
        _managedRemoteDesktopSetup ??= new RemoteDesktopBackendConfigurationService(
            _managedRemoteDesktopCredentials,
            RemoteDesktopConfigurationFile.Read,
            RemoteDesktopConfigurationFile.Write);
        if (_managedRemoteDesktopSession != null) return;
        // The URL and the token are supplied as delegates, so each relay request uses the current
        // server URL and a token fetched for that URL.
        var relayClient = new RemoteDesktopRelayClient(
            ClientVersionInfo.CreateStrictPooledRelayClient(),
            ReadManagedRemoteDesktopServerUrl,
            url => _auth.GetAccountAccessTokenForRelay(url),
            () => _deviceId);
        var viewerLauncher = new ProcessRemoteDesktopViewerLauncher();
        Func<DeviceKeyPair> deviceKeyProvider = () =>
            FolderKeyStore.Create().GetOrCreateDeviceKeyPair();
        var session = new RemoteDesktopSessionService(
            relayClient,
            viewerLauncher,
            deviceKeyProvider,
            CurrentManagedRemoteDesktopAccountId,
            CurrentManagedRemoteDesktopDeviceId);
        session.StatusChanged += OnManagedRemoteDesktopStatusChanged;
        _managedRemoteDesktopSession = session;
        _managedRemoteDesktopTarget ??= new RemoteDesktopTargetService(
            _managedRemoteDesktopSetup,
            ReadManagedRemoteDesktopServerUrl,
            url => _auth.GetAccountAccessTokenForRelay(url),
            CurrentManagedRemoteDesktopDeviceId,
            CurrentManagedRemoteDesktopAccountId,
            () => FolderKeyStore.Create().GetOrCreateDeviceKeyPair(),
            ResolveManagedRemoteDesktopInitiatorPublicKeyAsync,
            AppendLog);
        if (_managedRemoteDesktopSetup.Current.Enabled)
            _managedRemoteDesktopTarget.Start();
    }

    /// <summary>
    /// Looks up the initiator device through the relay and returns its public key. The result is
    /// null when the relay returns no info. The URL is read once up front, and the request is
    /// limited to ten seconds.
    /// </summary>
    private async Task<string?> ResolveManagedRemoteDesktopInitiatorPublicKeyAsync(
        string initiatorDeviceId,
        CancellationToken cancellationToken)
    {
        string serverUrl = ReadManagedRemoteDesktopServerUrl();
        using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
        http.Timeout = TimeSpan.FromSeconds(10);
        var relayClient = new RemoteDesktopRelayClient(
            http,
            () => serverUrl,
            url => _auth.GetAccountAccessTokenForRelay(url),
            () => _deviceId);
        return (await relayClient.GetTargetInfoAsync(
            initiatorDeviceId,
            cancellationToken))?.TargetPublicKeyBase64;
    }

    /// <summary>
    /// A blank target id hides the panel, but the id, name and capability are still stored. When
    /// visible, the intro shows the display name, or the device id if the name is blank.
    /// </summary>
    private void ShowManagedRemoteDesktop(
        string? targetDeviceId,
        string? targetDisplayName,
        RemoteDesktopCapability? capability)
    {
        EnsureManagedRemoteDesktopServices();
        _managedRemoteDesktopTargetDeviceId = targetDeviceId;
        _managedRemoteDesktopTargetDisplayName = targetDisplayName;
        _managedRemoteDesktopTargetCapability = capability;
        bool visible = !string.IsNullOrWhiteSpace(targetDeviceId);
        ManagedRemoteDesktopPanel.IsVisible = visible;
        if (!visible) return;
        ManagedRemoteDesktopIntroText.Text = Loc.TF(
            "Main_ManagedRemoteDesktopIntro",
            string.IsNullOrWhiteSpace(targetDisplayName)
                ? targetDeviceId!
                : targetDisplayName);
        RenderManagedRemoteDesktopAvailability();
    }

    /// <summary>
    /// Any HTTP failure or the 15-second timeout leaves the capability null, which renders as
    /// unavailable. If the user switched from device A to B before the reply, the result for A is
    /// dropped by the id check.
    /// </summary>
    private async Task RefreshManagedRemoteDesktopCapabilityAsync(string? targetDeviceId)
    {
        if (_managedRemoteDesktopSession == null ||
            string.IsNullOrWhiteSpace(targetDeviceId)) return;
        RemoteDesktopCapability? capability = null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var relayClient = new RemoteDesktopRelayClient(
                ClientVersionInfo.CreateStrictPooledRelayClient(),
                ReadManagedRemoteDesktopServerUrl,
                url => _auth.GetAccountAccessTokenForRelay(url),
                () => _deviceId);
            var info = await relayClient.GetTargetInfoAsync(
                targetDeviceId, timeout.Token);
            capability = info?.Capability;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Without authority evidence, control remains unavailable.
        }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!string.Equals(_managedRemoteDesktopTargetDeviceId,
                targetDeviceId, StringComparison.Ordinal))
                return;
            _managedRemoteDesktopTargetCapability = capability;
            RenderManagedRemoteDesktopAvailability();
        });
    }

    /// <summary>
    /// Clearing the target id makes any refresh still in flight for the old device discard its
    /// result.
    /// </summary>
    private void HideManagedRemoteDesktop()
    {
        ManagedRemoteDesktopPanel.IsVisible = false;
        ManagedRemoteDesktopSetupPanel.IsVisible = false;
        _managedRemoteDesktopTargetDeviceId = null;
        _managedRemoteDesktopTargetCapability = null;
    }

    /// <summary>
    /// Open is enabled only when the capability allows it and no session is in a non-terminal
    /// state. While a session is active, the status text is left as it is.
    /// </summary>
    private void RenderManagedRemoteDesktopAvailability()
    {
        var capability = _managedRemoteDesktopTargetCapability;
        bool available = RemoteDesktopSessionService.CanOpen(capability);
        var session = _managedRemoteDesktopSession;
        bool active = session is { Status.IsTerminal: false };
        ManagedRemoteDesktopOpenButton.IsEnabled = available && !active;
        ManagedRemoteDesktopDisconnectButton.IsVisible = active;
        if (active) return;
        ManagedRemoteDesktopStatusText.Text = available
            ? string.Empty
            : DescribeReason(RemoteDesktopSessionService.UnavailableReason(capability));
    }

    private void ShowManagedRemoteDesktopSetup()
    {
        EnsureManagedRemoteDesktopServices();
        ManagedRemoteDesktopSetupPanel.IsVisible = true;
        ManagedRemoteDesktopSetupPortBox.Text = _managedRemoteDesktopSetup!
            .Current.BackendPort
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The != true test also treats a null store as unprotected, which disables every setup
        // input and shows the no-store message.
        if (_managedRemoteDesktopCredentials?.IsProtected != true)
        {
            ManagedRemoteDesktopSetupButton.IsEnabled = false;
            ManagedRemoteDesktopSetupPasswordBox.IsEnabled = false;
            ManagedRemoteDesktopSetupPortBox.IsEnabled = false;
            ManagedRemoteDesktopSetupStatusText.Text = Loc.T(
                "Main_ManagedRemoteDesktopSetupNoStore");
            return;
        }
        ManagedRemoteDesktopSetupButton.IsEnabled = true;
        ManagedRemoteDesktopSetupPasswordBox.IsEnabled = true;
        ManagedRemoteDesktopSetupPortBox.IsEnabled = true;
    }

    /// <summary>
    /// The button is disabled first, so a second click cannot start another apply. Because of
    /// ConfigureAwait(false), later code may run off the UI thread, so each control update goes
    /// through the dispatcher. The password box is cleared only when ApplyAsync returns, whatever
    /// its reason, and the button is re-enabled in finally.
    /// </summary>
    private async void ManagedRemoteDesktopSetupClicked(
        object? sender, RoutedEventArgs e)
    {
        ManagedRemoteDesktopSetupButton.IsEnabled = false;
        ManagedRemoteDesktopSetupStatusText.Text = Loc.T(
            "Main_ManagedRemoteDesktopSetupWorking");
        string password = ManagedRemoteDesktopSetupPasswordBox.Text ?? string.Empty;
        string port = ManagedRemoteDesktopSetupPortBox.Text ?? string.Empty;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // The 90-second timeout covers the whole apply. A timeout exception falls into the
            // catch and shows the failed message.
            var result = await _managedRemoteDesktopSetup!.ApplyAsync(
                password, port, timeout.Token).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ManagedRemoteDesktopSetupStatusText.Text = result.Reason switch
                {
                    RemoteDesktopSetupReason.Ready =>
                        Loc.T("Main_ManagedRemoteDesktopSetupReady"),
                    RemoteDesktopSetupReason.ReadyDownloadsOnly =>
                        Loc.T("Main_ManagedRemoteDesktopSetupReadyDownloadsOnly"),
                    _ => Loc.T("Main_ManagedRemoteDesktopSetupFailed")
                };
                ManagedRemoteDesktopSetupPasswordBox.Text = string.Empty;
            });
        }
        catch
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                ManagedRemoteDesktopSetupStatusText.Text = Loc.T(
                    "Main_ManagedRemoteDesktopSetupFailed"));
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
                ManagedRemoteDesktopSetupButton.IsEnabled = true);
        }
    }

    /// <summary>
    /// On the UI thread, reads the trimmed text box value, caches it and returns it. On any other
    /// thread, it only schedules a refresh and returns the value cached by an earlier read, so the
    /// update helps later calls only.
    /// </summary>
    private string ReadManagedRemoteDesktopServerUrl()
    {
        if (Dispatcher.UIThread.CheckAccess())
            return _managedRemoteDesktopServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();
        try
        {
            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    _managedRemoteDesktopServerUrl =
                        (ServerUrlTextBox.Text ?? string.Empty).Trim();
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
        return _managedRemoteDesktopServerUrl;
    }
}
