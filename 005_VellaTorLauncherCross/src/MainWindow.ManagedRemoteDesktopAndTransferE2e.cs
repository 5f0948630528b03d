using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using QRCoder;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async void ManagedRemoteDesktopOpenClicked(object? sender, RoutedEventArgs e)
    {
        await OpenManagedRemoteDesktopAsync();
    }

    /// <summary>
    /// Explicit transport-admission checkpoint before the native viewer. DNS, balancer allocation,
    /// raw public endpoint proof and protocol/data-channel readiness precede browser/credential
    /// custody.
    /// </summary>
    private async Task OpenManagedRemoteDesktopAsync()
    {
        var session = _managedRemoteDesktopSession;
        if (session == null) return;
        try
        {
            var capability = _managedRemoteDesktopTargetCapability;
            // A target that cannot be opened fails as setup_required before any backend or viewer
            // work starts.
            if (!RemoteDesktopSessionService.CanOpen(capability))
            {
                OnManagedRemoteDesktopStatusChanged(new RemoteDesktopSessionStatus(
                    RemoteDesktopSessionState.Failed, reasonCode: "setup_required"));
                return;
            }
            // The authenticating state is shown before the await, so the user sees progress during
            // admission.
            OnManagedRemoteDesktopStatusChanged(new RemoteDesktopSessionStatus(
                RemoteDesktopSessionState.AuthenticatingBackend));
            var viewerAdmission = await session.AdmitAndOpenNativeViewerAsync();
            var status = viewerAdmission.Status;
            // Shared reasons already carry the user's safe copy; only embedded-viewer-only prerequisite and
            // local protected-store wording is resolved here ahead of RemoteDesktopSessionService.DescribeReason.
            var statusReason = status.ReasonCode is "viewer_missing" or "viewer_launch_failed"
                ? Loc.T("Main_ManagedRemoteDesktopReasonViewerMissing")
                : status.ReasonCode == "protected_store_unavailable"
                ? Loc.T("Main_ManagedRemoteDesktopSetupNoStore")
                : status.ReasonCode == "configuration_write_failed"
                ? Loc.T("Main_ManagedRemoteDesktopConfigurationSaveFailed")
                : null;
            OnManagedRemoteDesktopStatusChanged(new RemoteDesktopSessionStatus(
                status.State,
                statusReason,
                status.ReasonCode));
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the current status as it is; no Failed state is shown.
            DiagLog.Write("MANAGED-RD: admission/open cancelled by foreground teardown or user");
        }
        catch (RemoteDesktopSessionTimeoutException error)
        {
            DiagLog.Write($"MANAGED-RD: admission/open timeout reason={error.ReasonCode}");
            OnManagedRemoteDesktopStatusChanged(new RemoteDesktopSessionStatus(
                RemoteDesktopSessionState.Failed,
                reasonCode: error.ReasonCode));
        }
        catch (InvalidOperationException error)
        {
            DiagLog.Write($"MANAGED-RD: admission/open refused reason={error.Message}");
            OnManagedRemoteDesktopStatusChanged(new RemoteDesktopSessionStatus(
                RemoteDesktopSessionState.Failed, reasonCode: "target_offline"));
        }
        catch (Exception error)
        {
            // Only the exception type name is logged. The UI falls back to
            // configuration_write_failed copy.
            DiagLog.Write($"MANAGED-RD: admission/open failed reason={error.GetType().Name}");
            OnManagedRemoteDesktopStatusChanged(new RemoteDesktopSessionStatus(
                RemoteDesktopSessionState.Failed, reasonCode: "configuration_write_failed"));
        }
    }

    /// <summary>Always-visible disconnect for every active authentication/viewer/connected state.</summary>
    private void ManagedRemoteDesktopDisconnectClicked(object? sender, RoutedEventArgs e)
    {
        _managedRemoteDesktopSession?.Disconnect();
    }

    /// <summary>Applies a managed Remote Desktop state snapshot; UI work stays on Avalonia's thread.</summary>
    private void OnManagedRemoteDesktopStatusChanged(RemoteDesktopSessionStatus status)
    {
        // Status callbacks can arrive from session worker threads. Off the UI thread the same
        // snapshot is re-posted and applied later, so updates keep the order they were posted in.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => { OnManagedRemoteDesktopStatusChanged(status); });
            return;
        }

        // Failed is the only state whose text comes from the reason code; any state not listed
        // here shows an empty status line.
        ManagedRemoteDesktopStatusText.Text = status.State switch
        {
            RemoteDesktopSessionState.CheckingCapability =>
                Loc.T("Main_ManagedRemoteDesktopStateChecking"),
            RemoteDesktopSessionState.Authorizing =>
                Loc.T("Main_ManagedRemoteDesktopStateAuthorizing"),
            RemoteDesktopSessionState.AuthenticatingBackend =>
                Loc.T("Main_ManagedRemoteDesktopStateAuthenticatingBackend"),
            RemoteDesktopSessionState.WaitingForViewer =>
                Loc.T("Main_ManagedRemoteDesktopStateWaitingForViewer"),
            RemoteDesktopSessionState.Connected =>
                Loc.T("Main_ManagedRemoteDesktopStateConnected"),
            RemoteDesktopSessionState.Disconnecting =>
                Loc.T("Main_ManagedRemoteDesktopStateDisconnecting"),
            RemoteDesktopSessionState.Failed => DescribeReason(status.ReasonCode),
            _ => string.Empty
        };
        // Disconnect shows only while the session is non-terminal. Open is enabled only once it is
        // terminal and the target capability still passes CanOpen, so a second open cannot start
        // over a live session.
        ManagedRemoteDesktopDisconnectButton.IsVisible = !status.IsTerminal;
        ManagedRemoteDesktopOpenButton.IsEnabled = status.IsTerminal
            && RemoteDesktopSessionService.CanOpen(_managedRemoteDesktopTargetCapability);
    }

    /// <summary>Maps structured reason codes to copy; raw transport details stay out of the UI/logs.</summary>
    internal static string DescribeReason(string? reasonCode) => reasonCode switch
    {
        "ok" => string.Empty,
        "disabled" => Loc.T("Main_ManagedRemoteDesktopReasonDisabled"),
        "setup_required" => Loc.T("Main_ManagedRemoteDesktopReasonSetupRequired"),
        "target_offline" => Loc.T("Main_ManagedRemoteDesktopReasonOffline"),
        "backend_unreachable" => Loc.T("Main_ManagedRemoteDesktopReasonBackendUnreachable"),
        "backend_credential_rejected" => Loc.T("Main_ManagedRemoteDesktopReasonCredentialRejected"),
        "backend_unsupported_auth" => Loc.T("Main_ManagedRemoteDesktopReasonUnsupportedAuth"),
        // Both version mismatches share the update-required copy.
        "protocol_version_mismatch" or "viewer_gateway_version_mismatch" => Loc.T("Main_ManagedRemoteDesktopReasonUpdateRequired"),
        "viewer_missing" => Loc.T("Main_ManagedRemoteDesktopReasonViewerMissing"),
        // The viewer IS installed but no session was minted/admitted (offline relay etc.) — never
        // "not installed", which sent users hunting for a file that is already on their machine.
        "viewer_launch_failed" => Loc.T("Main_ManagedRemoteDesktopReasonViewerMissing"),
        "viewer_never_attached" => Loc.T("Main_ManagedRemoteDesktopReasonViewerNeverAttached"),
        "session_in_use" => Loc.T("Main_ManagedRemoteDesktopReasonSessionInUse"),
        "protected_store_unavailable" => Loc.T("Main_ManagedRemoteDesktopSetupNoStore"),
        "target_protected_store_unavailable" => Loc.T("Main_ManagedRemoteDesktopTargetStoreUnavailable"),
        "target_credential_missing" => Loc.T("Main_ManagedRemoteDesktopTargetCredentialMissing"),
        "configuration_write_failed" => Loc.T("Main_ManagedRemoteDesktopConfigurationSaveFailed"),
        _ => Loc.T("Main_ManagedRemoteDesktopReasonGeneric")
    };

    /// <summary>Account identity for the selected Remote Desktop session/scope.</summary>
    private string? CurrentManagedRemoteDesktopAccountId() => _verifiedUserId;

    /// <summary>Device identity for the selected Remote Desktop session/scope.</summary>
    private string? CurrentManagedRemoteDesktopDeviceId() => _deviceId;

    /// <summary>
    /// Complete owner scope for the already-selected account/device session. Saved relay
    /// attribution is not an alternative source once verification has produced a session.
    /// </summary>
    private RemoteDesktopCredentialScope? BuildManagedRemoteDesktopScope()
    {
        var accountId = CurrentManagedRemoteDesktopAccountId();
        var deviceId = CurrentManagedRemoteDesktopDeviceId();
        // Both ids must be non-blank. The backend is passed as null here, unlike the teardown
        // clear, which always supplies one.
        return string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(deviceId)
            ? null
            : RemoteDesktopCredentialScope.For(accountId, deviceId, null);
    }

    /// <summary>
    /// Clears the Remote Desktop credential of the account whose local state is being torn
    /// down (sign-out, or the snap-back that accompanies it). The clear is verified by reading
    /// the credential back, and a credential that survives is REPORTED as a warning — observers
    /// must learn that a minted bearer was left behind on disk instead of it being silently discarded.
    /// </summary>
    /// <returns>True when no credential is known to remain for the account.</returns>
    private bool ClearAccountRemoteDesktopCredential(string? accountId, string? deviceId)
    {
        // A blank account or device would build a scope that cannot match the departing
        // credential. The clear is refused and reported instead of guessing.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(deviceId))
        {
            AppendUserLog("Could not verify the previous account's Remote Desktop credential scope.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "account Remote Desktop credential clear refused because account or device scope was blank",
                "account-teardown", "remote-desktop-credential-scope-blank");
            return false;
        }

        try
        {
            var credentialSetup = _managedRemoteDesktopSetup?.Current;
            // With no current setup, the scope uses the "standard_vnc.loopback" backend id, so
            // teardown still targets that default backend's credential.
            var backendId = credentialSetup?.BackendId ?? "standard_vnc.loopback";
            var scope = RemoteDesktopCredentialScope.For(accountId, deviceId, backendId);
            // Uses the window's store when one exists. Otherwise it creates one just for this
            // clear, so teardown does not depend on setup having run.
            var store = _managedRemoteDesktopCredentials ?? RemoteDesktopCredentialStore.Create();
            // A protected store that NEVER existed on this device (the structural probe says so)
            // holds no credential to clear, so there is nothing to verify or escalate.
            if (store.Protection == RemoteDesktopCredentialProtection.Unavailable &&
                RemoteDesktopCredentialStore.IsStructurallyUnavailable())
            {
                DiagLog.Step("ACCOUNT", "no protected Remote Desktop credential store on this device; nothing to remove at teardown");
                return true;
            }
            if (store.Clear(scope))
            {
                // The codebase convention (Transfers reconcile, active-folder clears) is a READ-BACK
                // verification: lingering file handles (indexer/AV on Windows, any reader mid-clear,
                // a persist racing in) make a clear-is-true oracle optimistic.
                var remaining = store.ReadCredential(scope);
                // Only a read-back status of Missing counts as removed. Any other read status, or
                // Clear returning false, falls through to the warning and returns false.
                if (remaining.Status == RemoteDesktopCredentialReadStatus.Missing) return true;
            }

            AppendUserLog("Could not verify removal of the previous account's Remote Desktop credential.");
            // A store with real protection reports every unverified clear. An Unavailable store
            // reports only the first one per process, because the Interlocked flag flips 0→1 once
            // and would otherwise repeat a notice on every teardown.
            if (store.Protection != RemoteDesktopCredentialProtection.Unavailable ||
                Interlocked.Exchange(ref _rdUnavailableTeardownNoticed, 1) == 0)
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "previous account Remote Desktop credential could not be cleared or verified during teardown",
                    "account-teardown",
                    store.Protection == RemoteDesktopCredentialProtection.Unavailable
                        ? "remote-desktop-credential-store-unavailable-at-teardown"
                        : "remote-desktop-credential-clear-unverified");
            }
            return false;
        }
        catch (Exception error)
        {
            AppendUserLog("Could not clear the previous account's Remote Desktop credential.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                "account Remote Desktop credential clear failed during teardown", error);
            return false;
        }
    }

    /// <summary>Stops the target process and releases its protocol with a daemon-free cleanup only.</summary>
    private void DisposeManagedRemoteDesktop()
    {
        // The session is released before the target service. The service is disposed without
        // awaiting, so this method never blocks the caller on cleanup.
        _managedRemoteDesktopSession?.Dispose();
        _managedRemoteDesktopSession = null;
        var service = _managedRemoteDesktopTarget;
        _managedRemoteDesktopTarget = null;
        if (service != null) _ = service.DisposeAsync().AsTask();
    }

    private Task<ManualTransferE2eClient?> PrepareManualTransferE2eAsync(string server, CancellationToken ct) =>
        PrepareManualTransferE2eAsync(server, ct, allowFolderRecovery: true);

    private ManualTransferPreparationContext CaptureManualTransferPreparationContext(bool allowFolderRecovery)
    {
        // Generation, owner, device and folders are snapshotted before Task.Run, so the later
        // IsCurrentTransferRequest check compares against the state at request time.
        var generation = _accountGeneration.Capture();
        var owner = _settingsService.Raw?.UserId?.Trim();
        var device = _deviceId;
        // When folder recovery is disallowed the folder list is empty. That makes candidateFolders
        // null downstream, so the in-memory session decides.
        var folders = !allowFolderRecovery
            ? Array.Empty<string>()
            : _settingsService.Raw?.Folders?.Select(folder => folder.LocalPath).ToArray()
                ?? Array.Empty<string>();
        return new ManualTransferPreparationContext(
            generation, owner, device, folders, _auth.ActiveFolderPath);
    }

    private Task<ManualTransferE2eClient?> PrepareManualTransferE2eAsync(
        string server, CancellationToken ct, bool allowFolderRecovery)
    {
        return PrepareManualTransferE2eAsync(
            server, ct, allowFolderRecovery,
            CaptureManualTransferPreparationContext(allowFolderRecovery));
    }

    /// <summary>
    /// Validates the actual CRT-owned key file BEFORE loading the native service, then hands the
    /// fresh relay-signed device bearer off. First contact/enrollment and every covenant prove
    /// the exact one-use remote gateway origin; key load never precedes that configured boundary.
    /// </summary>
    private Task<ManualTransferE2eClient?> PrepareManualTransferE2eAsync(
        string server, CancellationToken ct, bool allowFolderRecovery,
        ManualTransferPreparationContext context)
    {
        var (generation, owner, device, folderPaths, activeFolder) = context;
        // Passing ct to Task.Run means a token already cancelled makes the returned task
        // cancelled, not a null result; the catch below only covers cancellation once the body
        // runs.
        return Task.Run(async () =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // No candidate hint in the no-folder/transparent-return case: ResolveFreshAccountAccessTokenAsync
                // decides from the in-memory session (TryResolveValidatedAccessToken) when no hint is supplied,
                // while an empty-but-non-null list would swap that proven in-memory window for ambiguous disk
                // selection — the identity-sliver failure below, where an unreadable disk cache waits 30 s and
                // returns null even though the process already holds a proven session.
                string[]? candidateFolders = folderPaths.Length > 0 ? folderPaths : null;
                // Item1 is the default provider, bound to this call's ct. Each token it resolves
                // rechecks that the transfer context is still current.
                var tokenTask = CreateManualTransferBearerProviders(
                    server, ct, allowFolderRecovery).Item1;
                var prepared = await PrepareManualTransferAsync(
                    server.TrimEnd('/'), owner, device, generation,
                    candidateFolders, activeFolder, AccountLifecycleEpoch,
                    tokenTask,
                    ct,
                    terminalFailure => SetEncryptionRecoveryRequired(
                        terminalFailure.ReasonCode, generation, AccountLifecycleEpoch),
                    degradation =>
                    {
                        DiagLog.Warn(
                            "MANUAL-E2E",
                            $"cache-miss step={degradation.Step} reason={degradation.ReasonCode}");
                        UiInvoke(() => SetEncryptionRecoveryRequired(degradation.ReasonCode));
                    });
                // The account, device, generation or lifecycle epoch may have changed while
                // preparation awaited. A client built for a superseded context is disposed and
                // never returned.
                if (!IsCurrentTransferRequest(server, owner, device, generation, AccountLifecycleEpoch))
                {
                    prepared.Client?.Dispose();
                    return null;
                }
                // A usable client clears any earlier recovery banner. With no client, the terminal
                // failure code is used, defaulting to "manual_e2e_key_unavailable".
                if (prepared.Client != null)
                    ClearEncryptionRecoveryRequired();
                else
                {
                    var reason = prepared.TerminalFailure?.ReasonCode
                                 ?? "manual_e2e_key_unavailable";
                    // Key-store-unavailable refusals also raise the key-store flag, in addition to
                    // the general recovery state set next.
                    if (ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(reason))
                        SetKeyStoreUnavailable("presence", generation, AccountLifecycleEpoch);
                    SetEncryptionRecoveryRequired(reason);
                    DiagLog.Warn("MANUAL-E2E", $"cache-miss step=preflight reason={reason}");
                    // Surface the refusal itself — without it a failed sign-in arrived as empty
                    // cards with nothing to act on, while "unavailable because no current device
                    // certificate" at least tells the user where to go.
                    UiInvoke(() => AppendLogCore($"(user) " + Loc.T(
                        reason == "manual_e2e_sign_in_required"
                            ? "ManualE2e_PollSignIn"
                            : ManualTransferE2eRefusal.NeedsLocalKeyRecovery(reason)
                                ? "ManualE2e_PollKeyRecovery"
                                : ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(reason)
                                    ? "ManualE2e_PollKeyStoreUnavailable"
                                    : ManualTransferE2eRefusal.NeedsOwnDeviceApproval(reason)
                                        ? "ManualE2e_PollApproval"
                                        : "ManualE2e_PollUnavailable")));
                }
                return prepared.Client;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                // Only the sanitized fault description is logged; the raw exception text is not.
                var sanitized = new ManualTransferKeyFault(ex).Describe();
                DiagLog.Warn("MANUAL-E2E", "cache-miss step=preflight " + sanitized);
                // Uses the captured context, so a recovery flag cannot be set for an account that
                // has since changed.
                SetEncryptionRecoveryRequired(ManualTransferE2eRefusal.Unavailable, context);
                return null;
            }
        }, ct);
    }

    private Task<string?> ResolveManualTransferBearerAsync(string server)
    {
        return CreateManualTransferBearerProviders(
            server, default, allowFolderRecovery: true).Item1();
    }

    /// <summary>
    /// One generation-pinned token authority for the native CRT and System.Net.Http adapter. The adapter
    /// may request a fresh token for each signed relay request without re-reading the active folder.
    /// </summary>
    private ManualTransferBearerProviders
        CreateManualTransferBearerProviders(
            string server, CancellationToken operationToken = default, bool allowFolderRecovery = true,
            bool authRefreshAllowed = true, bool firstPartyOnly = false,
            bool includeRawRegistration = false, bool allowAppRegistration = false)
    {
        // Without auth refresh the providers use only the session as it stands, and a first-party-only
        // bearer comes from the account's own session: neither offers folder-session candidates.
        allowFolderRecovery &= authRefreshAllowed && !firstPartyOnly;
        var preparationContext = CaptureManualTransferPreparationContext(allowFolderRecovery);
        var owner = preparationContext.Owner;
        var device = preparationContext.Device;
        var generation = preparationContext.Generation;
        var lifecycle = CaptureFolderE2eLifecycleToken();

        // Every call rechecks the captured server, owner, device, generation and lifecycle epoch,
        // and returns null once any of them is stale. A long-lived HttpClient therefore stops
        // getting tokens after an account switch.
        async Task<string?> ResolveFor(CancellationToken operation)
        {
            var admission = TransferOperationContext.Capture(
                server, owner, device, generation, AccountLifecycleEpoch);
            if (!IsCurrentTransferContext(admission)) return null;
            // Same rule as preparation: an empty candidate list is sent as null rather than as an
            // empty array.
            var explicitCandidates = allowFolderRecovery
                ? BuildSessionCandidateFolders()
                : Array.Empty<string>();
            var deviceBearer = await ResolveManualTransferTokenAsync(
                server.TrimEnd('/'), owner, device, generation,
                explicitCandidates.Count > 0 ? explicitCandidates : null,
                _auth.ActiveFolderPath, lifecycle,
                operation);
            return string.IsNullOrWhiteSpace(deviceBearer) && (includeRawRegistration || allowAppRegistration)
                ? ReadAccountRegistrationBearer(server, owner, device, admission)
                : deviceBearer;
        }

        // Default uses the operation token captured at creation. Operation takes a per-request
        // token. Create builds a client pinned to the captured device.
        return new(() => ResolveFor(operationToken), ResolveFor,
            (token, timeout) => CreateEncryptedManualTransferClient(token, timeout, device));
    }

    private async Task<string?> RefreshManualTransferBearerAsync(
        ManualTransferE2eClient service, string server, CancellationToken ct)
    {
        // This provider is deliberately account/signature ONLY. No ContactClipboard key custody,
        // v4 adapter or historical key reset is reachable from auth recovery or the desktop client.
        var token = await ResolveManualTransferTokenAsync(
            server, service.ParticipantAccountId, service.DeviceId, service.TransferScope,
            allowSessionRecovery: false, ct);
        return token;
    }

    private ManualTransferE2eClient GetManualTransferE2eClient()
    {
        // Any trailing slash is removed from the server URL before the API base is resolved.
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var (session, custodyBound) = _auth.ReadCustodyBoundAccountContext();
        // A custody-bound account context is refused before any owner or device checks run.
        if (custodyBound)
            throw new ManualTransferE2eException(
                "manual_e2e_protected_storage_unavailable");
        var owner = session?.OwnerUserId;
        var deviceId = _deviceId;
        if (string.IsNullOrWhiteSpace(owner) ||
            !TryGetOwnParticipantFromSession(owner, session, out var participant) ||
            string.IsNullOrWhiteSpace(deviceId))
            throw new ManualTransferE2eException(
                "manual_e2e_sign_in_required");
        // The custody read above is target-platform's serialized protected-storage step. A stop,
        // Unlink, daemon replacement or owner swap can interleave before this returns, so recheck
        // the plaintext session snapshot before we create/reuse native key authority for its owner.
        if (session!.DeviceId != deviceId ||
            !_auth.SessionAllowsRelay(session, server) ||
            _settingsService.Raw?.UserId?.Trim() != owner ||
            _settingsService.Raw?.SignedOutDeliberately == true)
            throw new ManualTransferE2eException(
                "manual_e2e_session_changed");
        var generation = _accountGeneration.Capture();
        // The key joins server, owner, device, account generation and participant with newlines. A
        // change in any of them builds a new client instead of reusing the cached one.
        var scopeKey = $"{server}\n{owner}\n{deviceId}\n{generation}\n{participant:D}";
        lock (_manualE2eGate)
        {
            // key_epoch is a current wire requirement, never a compatibility alias for the retired
            // ContactClipboardPairwiseKeys v4 authority. Live objects are scoped to the account/device
            // and survive proactive rotation. Each retains its OWN bearer provider closure and
            // current/previous epoch view: structural cutover and update_key_epoch are recoverable
            // target-publisher states that must not orphan a Windows file-receiver instance a completed
            // Android recipient depends on. Account/device/relay scope, protected private-key custody
            // and the server-owned account identity still fail validation before a ciphertext is emitted.
            if (_manualE2e is not null && _manualE2eScope == scopeKey) return _manualE2e;
            // A null root throws; there is no fallback directory.
            var securityDataDirectory = LauncherRuntimeOptions.TryGetContactSecurityRoot();
            // A non-null root is a successful production-anchor claim, not an availability probe. Never
            // reinterpret Join's account-continuity claim as failure and fall back to an unverified root.
            if (securityDataDirectory is null)
                throw new ManualTransferE2eException(
                    "manual_e2e_protected_storage_unavailable");
            var normalizedRelay = ContactClipboardCanonical.NormalizeRelayOrigin(server)!;
            // Declared before construction so the callbacks below can reference the client. Until
            // the constructor returns it is still null, which is why those callbacks test for
            // null.
            ManualTransferE2eClient? service = null;
            // Re-send the device DIRECTORY whenever the trusted certificate changes. Epoch/directory-version
            // alone cannot distinguish two chains published under the same public accounting value.
            LocalKeyVerificationCache? keyVerification = new(
                LocalKeyVerificationCache.DefaultTtl);
            var devicePublicationGate = new SemaphoreSlim(1, 1);
            DeviceKeyPublication? publishedDeviceKey = null;
            NonRetryableLocalRefusal? localRefusal = null;
            service = new ManualTransferE2eClient(
                server,
                participant.ToString("D"), deviceId,
                Path.Combine(securityDataDirectory, "manual-transfers-v1"),
                AuthenticateContactKeyDiscoveryAsync,
                AuthenticatePeerDeviceKeyDiscoveryAsync,
                () => ManualTransferAccountSessionRecovery.ReadDeviceKey(
                    () => FolderKeyStore.Create().GetOrCreateDeviceKeyPair()),
                ApplyCurrentEncryptionProtocol,
                PublishDeviceKeyForRecipientGenerationAsync,
                diagnostic => DiagLog.Warn("MANUAL-E2E",
                    "recipient-binding-refused " +
                    $"stage={(diagnostic.Stage is ManualTransferBindingStage.PreflightOwner ? "preflight-owner" : diagnostic.Stage is ManualTransferBindingStage.DeviceCertificate ? "device-certificate" : diagnostic.Stage is ManualTransferBindingStage.AccountCapability ? "account-capability" : "unknown")} " +
                    $"ownerPresent={diagnostic.OwnerPresent} ownerMatched={diagnostic.OwnerMatched} " +
                    $"legacyParsed={diagnostic.LegacyParsed} legacyMatched={diagnostic.LegacyMatched} " +
                    $"deviceEmpty={diagnostic.DeviceEmpty} deviceMatched={diagnostic.DeviceMatched} " +
                    $"epochMatched={diagnostic.EpochMatched}"),
                snapshotCancellation => TrustAccountRelayForManualTransferAsync(
                    MomentsE2eClient.ManualTransferNamespace, normalizedRelay, owner, deviceId,
                    snapshotCancellation, (_, _) => service is not null && service.CanAcceptKey()),
                () => { if (service is not null) ScheduleEncryptionRecoveryProbe(service); });
            // The cache entry and its scope key are written together under the gate, so a reader
            // never sees a client paired with another scope.
            _manualE2e = service;
            _manualE2eScope = scopeKey;
            return service;
        }
    }

    private HttpClient CreateEncryptedManualTransferClient(
        string token, TimeSpan timeout, string deviceId)
    {
        var service = GetManualTransferE2eClient();
        // The cached client can outlive the session it was built for. It is revalidated, and its
        // device must still equal the device captured by the token provider.
        service.CheckCurrent(CancellationToken.None);
        if (service.DeviceId != deviceId)
            throw new ManualTransferE2eException(
                "manual_e2e_session_changed");
        var client = ClientVersionInfo.CreateGuardedClient(new ManualTransferE2eHttpHandler(service,
            // Historical safety-number pins may fall out of the bounded cache on a habitual
            // contact; they must not permanently strand an otherwise visible encrypted transfer.
            onPayloadFailure: ManualTransferAccountSessionRecovery.ObservePayloadFailure));
        client.Timeout = timeout;
        // A null token is sent as an empty Bearer value rather than throwing while the header is
        // built.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token ?? "");
        client.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        return client;
    }

    private async Task<HttpStatusCode?> SendKeyStoreStatusAsync(
        string relay, bool blocked, Func<bool> stillCurrent, CancellationToken ct)
    {
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(
            relay, BuildSessionCandidateFolders());
        // The token fetch may outlast an account switch. A stale caller gets null, meaning nothing
        // was sent, while a missing token is reported as Unauthorized without contacting the
        // relay.
        if (!stillCurrent()) return null;
        if (string.IsNullOrWhiteSpace(token))
            return HttpStatusCode.Unauthorized;
        // Short timeout: a hung relay POST froze this once-per-process upload attempt, and
        // with it the whole presence lifecycle (which blocks on the task before emitting any
        // lifecycle message) — the desktop's Status badge and every sender's Reachable/Available
        // view stayed stale for the rest of the session. Bounded so those lifecycle messages
        // always flow no matter what the relay does.
        using var client = _auth.BuildBearerClient(token, TimeSpan.FromSeconds(15));
        // The body is {"blocked": true|false}, PUT to <relay>/me/key-store-status with any
        // trailing slash on the relay removed.
        using var response = await client.PutAsJsonAsync(
            relay.TrimEnd('/') + "/me/key-store-status", new { blocked }, ct);
        return response.StatusCode;
    }

    private TransferSourceRefreshState ReportManualPollRefusal(
        TransferOperationContext context,
        ManualTransferPollSource source,
        ManualTransferPollRefusal refusal)
    {
        // Closing, sign-out or a changed context reports Superseded before any state, log or toast
        // is produced.
        if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(context))
            return TransferSourceRefreshState.Superseded;
        if (refusal.State == TransferSourceRefreshState.Superseded)
        {
            // A native CRT may prove a different account for the folder selected when the request was
            // issued while the transfer identity context remains current. The swipe request is terminal
            // and the long poll otherwise waits forever while repairing, so consume that repeated
            // source-only session conflict as Failed (the Moments isolation pattern) once it PERSISTS
            // — a brief observed flicker is adoption lag that must not paint a healthy active
            // account's presence dead while its transfers keep working. Context changes are handled by
            // the guards above/below as Superseded instead.
            if (!_manualPollEpisodes.SessionMismatchPersists(context, source))
                return TransferSourceRefreshState.Superseded;
            // Runs at most once per context and source episode, so a persisting mismatch logs and
            // notifies one time.
            _manualPollEpisodes.CaptureOnce(context, source, refusal, () =>
            {
                DiagLog.Write($"[TRANSFERS] manual poll result=FAIL source={source} session_changed persisted with a current context");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Transfers: the local session kept disagreeing with the current account while the transfer context stayed current. The source was marked failed instead of loading forever.", "transfers-refresh", "manual-transfer-session-mismatch");
            });
            return TransferSourceRefreshState.Failed;
        }
        // The recovery state is set on every refusal. The log line and toast below are
        // deduplicated per episode by CaptureOnce.
        SetEncryptionRecoveryRequired(refusal.Code, context);
        if (ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(refusal.Code))
            SetKeyStoreUnavailable(source.ToString(), context);
        _manualPollEpisodes.CaptureOnce(context, source, refusal, () =>
        {
            // Suppress the perma-idle batch sources (empty status each poll, never episode-cleared)
            // so a backlog stuck Undecryptable cannot capture hundreds of identical issues.
            if (source != ManualTransferPollSource.Batch)
                DiagLog.Notice("transfers-refresh", "Encrypted transfer history needs attention: " +
                    $"{refusal.Fingerprint} ({refusal.Scope}).",
                    "manual-transfer-poll", source.ToString().ToLowerInvariant(),
                    refusal.Fingerprint, refusal.Scope);
            var isSignIn = refusal.Code == "manual_e2e_sign_in_required";
            var isKeyRecovery = ManualTransferE2eRefusal.NeedsLocalKeyRecovery(refusal.Code);
            var isKeyStoreUnavailable = ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(refusal.Code);
            var isApproval = ManualTransferE2eRefusal.NeedsOwnDeviceApproval(
                refusal.Code, refusal.AccountScope);
            var reason = Loc.T(isSignIn
                ? "ManualE2e_PollSignIn"
                : isKeyRecovery
                    ? "ManualE2e_PollKeyRecovery"
                    : isKeyStoreUnavailable
                        ? "ManualE2e_PollKeyStoreUnavailable"
                    : isApproval
                        ? "ManualE2e_PollApproval"
                        : "ManualE2e_PollUnavailable");
            AppendLogCore($"(user) {reason}", false);
            // The toast appears only for refusals the user can act on: sign-in, key recovery, key
            // store, or device approval. The generic unavailable case is logged only.
            if (isSignIn || isKeyRecovery || isKeyStoreUnavailable || isApproval)
                ShowToast(Loc.T("Transfers_Page_Title"), reason);
        });
        // The refusal's own state is returned, so the caller keeps whatever refresh state the
        // poller chose.
        return refusal.State;
    }

    private void OnBatchManualPollRefusal(
        TransferOperationContext context, ManualTransferPollRefusal? refusal)
    {
        // Posted to the UI thread, where the closing, sign-out and context checks run again
        // because state may change before the post executes.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(context)) return;
            // A null refusal means the batch poll succeeded and marks the batch source healthy.
            if (refusal is null)
            {
                ManualPollHealthy(context, ManualTransferPollSource.Batch);
                return;
            }
            _ = ReportManualPollRefusal(context, ManualTransferPollSource.Batch, refusal);
        });
    }
    private void RenderPlansReason()
    {
        // Checked before dispatching, so nothing is posted while the control is null.
        if (PlansReasonText is null) return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RenderPlansReason);
            return;
        }

        // The reason delegate is evaluated on every render. A null or whitespace result hides the
        // text instead of showing an empty line.
        var reason = _plansReason?.Invoke();
        PlansReasonText.Text = reason ?? string.Empty;
        PlansReasonText.IsVisible = !string.IsNullOrWhiteSpace(reason);
    }

    private static string UpgradeMomentsSidecarPath => LauncherRuntimeOptions.GetVellaTorPath(
        "upgrade-moments.json");

    /// <summary>
    /// Opens the full-page plan selection. Monetization OFF (the default) keeps the shell inert:
    /// no outbound plan/entitlement requests at all. Public side effects keep empty-state and
    /// error rendering separate from a user's already-curated overlay and its authored reason.
    /// </summary>
    private void OpenPlansScreen(string entryPoint, Func<string?>? reason = null)
    {
        // With monetization off this returns before any UI change or analytics event.
        if (!FeatureFlags.Monetization) return; // local no-op: no UI, no request
        // Captured before showing the overlay, so "paywall_viewed" fires only when it opens from
        // hidden, not when an open overlay is refreshed.
        var wasOpen = PlansOverlay.IsVisible;
        // A blank entry point is recorded as "settings".
        _plansEntryPoint = string.IsNullOrWhiteSpace(entryPoint) ? "settings" : entryPoint;
        _plansReason = reason;
        RenderPlansReason();
        RenderPlansState();
        SetBillingToggleSelection();
        // The handoff row is hidden on each open, so an earlier handoff does not carry into a new
        // visit.
        if (PlansHandoffRow != null) PlansHandoffRow.IsVisible = false;
        PlansOverlay.IsVisible = true;
        if (!wasOpen) VellaTor.Core.Diagnostics.ProductAnalytics.CaptureDeduplicated(
            "paywall_viewed", _plansEntryPoint!,
            new Dictionary<string, object?>
            {
                ["entry_point"] = _plansEntryPoint,
                ["plans_shown"] = new[] { "free" }.Concat(_planState?.AvailablePlans ?? new[] { "pro" }).ToArray()
            });
    }

    private void ClosePlansClicked(object? sender, RoutedEventArgs e)
    {
        PlansOverlay.IsVisible = false;
    }
}
