/*
 * Runs one remote desktop session at a time: it looks up the target, checks its capability and
 * keys, mints an offer, runs the relay session and starts a viewer. Progress is exposed as an
 * immutable status. OpenAsync starts a new generation under a lock and awaits RunAsync, which
 * publishes each stage and starts the viewer launch in the background once the relay invokes its
 * callback. Every status change goes through Publish, which drops updates from older generations
 * and, once a failure is recorded, keeps returning that failure for the rest of the generation.
 * Disconnect, a failed viewer launch and RunAsync's finally block all end a session by cancelling
 * the shared linked token source through CancelSession.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Snapshot of a session's stage, reason code and target; the derived flags sort stages into
/// connected, in-progress and terminal so callers know whether a new session may start.
/// </summary>
internal sealed record RemoteDesktopSessionStatus
{
    /// <summary>
    /// A status with its machine reason code; <paramref name="reason"/> is the user's text for it
    /// when the caller already resolved one (null leaves the wording to the code).
    /// </summary>
    public RemoteDesktopSessionStatus(
        RemoteDesktopSessionState state,
        string? reason = null,
        string reasonCode = "ok",
        string? targetDeviceId = null)
    {
        State = state;
        Reason = reason;
        ReasonCode = reasonCode;
        TargetDeviceId = targetDeviceId;
    }

    public RemoteDesktopSessionState State { get; init; }
    /// <summary>The resolved user-facing text for the reason; null when none was resolved.</summary>
    public string? Reason { get; init; }
    public string ReasonCode { get; init; }
    public string? TargetDeviceId { get; init; }

    /// <summary>
    /// Shared starting value; being a record, it compares equal to any other Idle status with the
    /// same fields.
    /// </summary>
    public static readonly RemoteDesktopSessionStatus Idle = new(RemoteDesktopSessionState.Idle);

    public bool IsConnected => State == RemoteDesktopSessionState.Connected;
    public bool IsBusy =>
        State is RemoteDesktopSessionState.CheckingCapability or
        RemoteDesktopSessionState.Authorizing or
        RemoteDesktopSessionState.AuthenticatingBackend or
        RemoteDesktopSessionState.WaitingForViewer or
        RemoteDesktopSessionState.Disconnecting;
    /// <summary>
    /// Only Idle and Failed are terminal, so OpenAsync refuses to start while any other stage is
    /// current, including Connected and Disconnecting.
    /// </summary>
    public bool IsTerminal => State is RemoteDesktopSessionState.Idle or RemoteDesktopSessionState.Failed;
}

internal sealed class RemoteDesktopSessionService : IDisposable
{
    private readonly IRemoteDesktopRelayClient _relay;
    private readonly IRemoteDesktopViewerLauncher _viewerLauncher;
    private readonly Func<DeviceKeyPair> _deviceKeyPair;
    private readonly Func<string?> _accountId;
    private readonly Func<string> _localDeviceId;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<RemoteDesktopLoopbackGateway> _gatewayFactory;
    private readonly TimeSpan _viewerAttachTimeout;
    /// <summary>
    /// Guards the status, the generation counter, the retained failure, the token source and the
    /// last target, which the session task, the background viewer task and callers all touch.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _sessionCts;
    private Task<RemoteDesktopSessionStatus>? _sessionTask;
    /// <summary>
    /// Incremented per OpenAsync and by Dispose; each async step carries the value it started with
    /// so updates from a superseded session are ignored.
    /// </summary>
    private long _sessionGeneration;
    /// <summary>
    /// First failure of the current generation; once set, later Publish calls return it instead of
    /// overwriting, so a viewer failure is not replaced by the Idle that follows cancellation.
    /// </summary>
    private RemoteDesktopSessionStatus? _sessionFailure;
    /// <summary>
    /// Remembered so AdmitAndOpenNativeViewerAsync can reopen the same target without being told it
    /// again.
    /// </summary>
    private string? _lastTargetDeviceId;

    public RemoteDesktopSessionStatus Status { get; private set; } = RemoteDesktopSessionStatus.Idle;
    public event Action<RemoteDesktopSessionStatus>? StatusChanged;

    public RemoteDesktopSessionService(
        IRemoteDesktopRelayClient relay,
        IRemoteDesktopViewerLauncher viewerLauncher,
        Func<DeviceKeyPair> deviceKeyPair,
        Func<string?> accountId,
        Func<string> localDeviceId,
        Func<DateTimeOffset>? clock = null,
        Func<RemoteDesktopLoopbackGateway>? gatewayFactory = null,
        TimeSpan? viewerAttachTimeout = null)
    {
        _relay = relay;
        _viewerLauncher = viewerLauncher;
        _deviceKeyPair = deviceKeyPair;
        _accountId = accountId;
        _localDeviceId = localDeviceId;
        // Defaults keep the service usable without injection: UTC wall clock, a freshly bound
        // loopback gateway per session, and the gateway's default attach timeout.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _gatewayFactory = gatewayFactory ?? (() => RemoteDesktopLoopbackGateway.Bind());
        _viewerAttachTimeout = viewerAttachTimeout ?? RemoteDesktopLoopbackGateway.DefaultViewerAttachTimeout;
    }

    /// <summary>
    /// A null capability counts as not openable, the same as one whose IsReady is false.
    /// </summary>
    public static bool CanOpen(RemoteDesktopCapability? capability) => capability?.IsReady == true;

    /// <summary>
    /// Checks run in a fixed order and the first miss wins; for example, a capability with a
    /// supported protocol but ViewerGatewayVersion 2 yields "viewer_gateway_version_mismatch"
    /// before its state is looked at. A capability whose state is Ready after passing every check
    /// yields "ok".
    /// </summary>
    public static string UnavailableReason(RemoteDesktopCapability? capability)
    {
        if (capability is null)
        {
            return "target_offline";
        }

        if (!RemoteDesktopProtocol.IsProtocolVersionSupported(capability.ProtocolVersion))
        {
            return "protocol_version_mismatch";
        }

        if (capability.ViewerGatewayVersion != 1)
        {
            return "viewer_gateway_version_mismatch";
        }

        // A capability without managed authorization reports the same code as an unsupported
        // protocol version.
        if (!capability.ManagedAuthorization)
        {
            return "protocol_version_mismatch";
        }

        return capability.ParsedState switch
        {
            RemoteDesktopState.Ready => "ok",
            RemoteDesktopState.Disabled => "disabled",
            RemoteDesktopState.SetupRequired => capability.ReasonCode switch
            {
                "protected_store_unavailable" => "target_protected_store_unavailable",
                "credential_missing" => "target_credential_missing",
                _ => "setup_required",
            },
            RemoteDesktopState.Unhealthy => "target_not_ready",
            RemoteDesktopState.BackendUnreachable => "backend_unreachable",
            RemoteDesktopState.BackendRejectedCredential => "backend_credential_rejected",
            RemoteDesktopState.BackendUnsupportedAuth => "backend_unsupported_auth",
            _ => "target_not_ready",
        };
    }

    /// <summary>
    /// Starts a session unless one is in progress, and completes only when the session ends, with
    /// its final status.
    /// </summary>
    public async Task<RemoteDesktopSessionStatus> OpenAsync(
        string targetDeviceId,
        RemoteDesktopViewerKind viewerKind,
        CancellationToken cancellationToken)
    {
        CancellationTokenSource sessionCts;
        long generation;
        lock (_gate)
        {
            // While a session is in progress, the caller gets the current status and no second
            // session starts.
            if (!Status.IsTerminal)
            {
                return Status;
            }

            _sessionCts?.Dispose();
            // The session token is linked to the caller's token, so cancelling either the caller's
            // token or the session's own source stops the run.
            sessionCts = _sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Claiming the new generation inside the lock makes every later Publish or
            // CancelSession from the previous session a no-op.
            generation = ++_sessionGeneration;
            _sessionFailure = null;
            Status = new RemoteDesktopSessionStatus(RemoteDesktopSessionState.CheckingCapability, "ok", targetDeviceId);
            _lastTargetDeviceId = targetDeviceId;
        }

        // RunAsync runs synchronously up to its first await before the task is stored, so its
        // first publishes happen before _sessionTask is set.
        var task = RunAsync(targetDeviceId, viewerKind, sessionCts.Token, generation);
        lock (_gate)
        {
            _sessionTask = task;
        }

        return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes the stages in order and converts each expected failure into a Failed status;
    /// normal ends, disconnects and cancellation become Idle. The finally block always cancels the
    /// session and releases the gateway and minted offer, whichever way the run exits.
    /// </summary>
    private async Task<RemoteDesktopSessionStatus> RunAsync(
        string targetDeviceId,
        RemoteDesktopViewerKind viewerKind,
        CancellationToken cancellationToken,
        long generation)
    {
        RemoteDesktopLoopbackGateway? gateway = null;
        RemoteDesktopMintedOffer? minted = null;

        try
        {
            Publish(RemoteDesktopSessionState.CheckingCapability, "ok", targetDeviceId, generation);
            var accountId = _accountId();
            var localDeviceId = _localDeviceId();
            // Both the account and the local device id must be present before the relay is
            // contacted; otherwise the run ends as "signed_out".
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(localDeviceId))
            {
                return Fail("signed_out", targetDeviceId, generation);
            }

            var target = await _relay.GetTargetInfoAsync(targetDeviceId, cancellationToken).ConfigureAwait(false);
            if (target is null)
            {
                return Fail("target_offline", targetDeviceId, generation);
            }

            var prerequisite = UnavailableReason(target.Capability);
            if (prerequisite != "ok")
            {
                return Fail(prerequisite, targetDeviceId, generation);
            }

            if (string.IsNullOrWhiteSpace(target.TargetPublicKeyBase64))
            {
                return Fail("key_unavailable", targetDeviceId, generation);
            }

            // The key pair is disposed when the run leaves this scope, after the relay session has
            // finished using the minted keys.
            using var keyPair = _deviceKeyPair();
            // The check only runs when the target reports an initiator key; an empty one skips it,
            // while a different one ends the run before anything is minted.
            if (!string.IsNullOrWhiteSpace(target.InitiatorPublicKeyBase64) &&
                !string.Equals(target.InitiatorPublicKeyBase64, keyPair.ExportPublicKeyBase64(), StringComparison.Ordinal))
            {
                return Fail("key_fingerprint_mismatch", targetDeviceId, generation);
            }

            Publish(RemoteDesktopSessionState.Authorizing, "ok", targetDeviceId, generation);
            minted = RemoteDesktopSessionNegotiation.Mint(
                accountId,
                localDeviceId,
                keyPair,
                targetDeviceId,
                target.TargetPublicKeyBase64,
                target.Capability.BackendProfileId ?? "standard_vnc.loopback",
                _clock());

            Publish(RemoteDesktopSessionState.AuthenticatingBackend, "ok", targetDeviceId, generation);
            gateway = _gatewayFactory();
            // The relay may invoke the ready callback more than once; this flag limits the viewer
            // launch to the first call.
            var viewerLaunched = false;
            var result = await _relay.RunSessionAsync(
                minted.Offer,
                minted.Keys,
                gateway,
                () =>
                {
                    if (viewerLaunched)
                    {
                        return;
                    }

                    viewerLaunched = true;
                    // Started without awaiting so the relay keeps pumping while the viewer starts
                    // and attaches; it reports through Publish and CancelSession rather than its
                    // return value.
                    _ = LaunchViewerAsync(viewerKind, gateway, targetDeviceId, cancellationToken, generation);
                },
                cancellationToken).ConfigureAwait(false);

            // Any result other than "ok" or "disconnected" is itself the failure reason code.
            if (result != "ok" && result != "disconnected")
            {
                return Fail(result, targetDeviceId, generation);
            }

            // If the viewer task already failed this generation, both publishes return that
            // retained failure instead of Idle.
            Publish(RemoteDesktopSessionState.Disconnecting, result, targetDeviceId, generation);
            return Publish(RemoteDesktopSessionState.Idle, result, targetDeviceId, generation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether from Disconnect, the caller or a viewer failure, ends as Idle
            // with "disconnected", unless a failure was already retained.
            return Publish(RemoteDesktopSessionState.Idle, "disconnected", targetDeviceId, generation);
        }
        catch (SecureStoreException)
        {
            return Fail("protected_store_unavailable", targetDeviceId, generation);
        }
        catch (Exception ex) when (ex is System.IO.IOException or
            System.Net.Sockets.SocketException or
            System.Net.WebSockets.WebSocketException)
        {
            return Fail("relay_dropped", targetDeviceId, generation);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return Fail("protocol_failure", targetDeviceId, generation);
        }
        finally
        {
            // Cancelling first stops the background viewer task before the gateway it uses is
            // disposed; the generation check keeps this from touching a newer session.
            CancelSession(generation);
            gateway?.Dispose();
            minted?.Dispose();
        }
    }

    /// <summary>
    /// Runs in the background: it launches the viewer, waits for it to attach to the gateway, and
    /// only then publishes Connected. It rechecks the generation after every await because the
    /// session may have ended meanwhile.
    /// </summary>
    private async Task LaunchViewerAsync(
        RemoteDesktopViewerKind viewerKind,
        RemoteDesktopLoopbackGateway gateway,
        string targetDeviceId,
        CancellationToken cancellationToken,
        long generation)
    {
        try
        {
            if (!IsCurrentSession(generation))
            {
                return;
            }

            Publish(RemoteDesktopSessionState.WaitingForViewer, "ok", targetDeviceId, generation);
            var (launched, launchFailure) = await _viewerLauncher.LaunchAsync(
                viewerKind,
                gateway,
                cancellationToken).ConfigureAwait(false);
            if (!launched)
            {
                // A launch failure is only reported while this session is still current; it is
                // then retained, and the relay session is cancelled so RunAsync ends and returns
                // it.
                if (IsCurrentSession(generation))
                {
                    Fail(launchFailure, targetDeviceId, generation);
                    CancelSession(generation);
                }

                return;
            }

            if (!IsCurrentSession(generation))
            {
                return;
            }

            // Waits at most the configured attach timeout for the viewer to connect to the
            // loopback gateway.
            var attached = await gateway.AcceptViewerAsync(
                _viewerAttachTimeout,
                cancellationToken).ConfigureAwait(false);
            if (!attached.Attached)
            {
                if (IsCurrentSession(generation))
                {
                    Fail(attached.ReasonCode, targetDeviceId, generation);
                    CancelSession(generation);
                }

                return;
            }

            if (!IsCurrentSession(generation))
            {
                return;
            }

            // The earlier check does not hold a lock across this call, so Connected can still
            // follow a Disconnect that lands in between; Publish drops it only if the generation
            // changed.
            Publish(RemoteDesktopSessionState.Connected, "ok", targetDeviceId, generation);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException) when (!IsCurrentSession(generation))
        {
        }
    }

    /// <summary>
    /// Opens the target this session last opened again, with the platform's native viewer, and
    /// returns once the session ended. Throws InvalidOperationException when no target was opened
    /// yet, and <see cref="RemoteDesktopSessionTimeoutException"/> when the viewer never attached
    /// in time.
    /// </summary>
    public async Task<RemoteDesktopViewerAdmission> AdmitAndOpenNativeViewerAsync(CancellationToken cancellationToken = default)
    {
        string? targetDeviceId;
        lock (_gate)
        {
            targetDeviceId = _lastTargetDeviceId;
        }
        if (string.IsNullOrWhiteSpace(targetDeviceId))
        {
            throw new InvalidOperationException("no_target");
        }

        // Uses the platform's default viewer, chosen by whether the process runs on macOS.
        var status = await OpenAsync(
            targetDeviceId,
            RemoteDesktopBridgeCommand.GetDefaultViewer(OperatingSystem.IsMacOS()),
            cancellationToken).ConfigureAwait(false);
        // Only a viewer that never attached is raised as an exception; every other outcome,
        // including other failures, is returned wrapped in the admission.
        if (status.State == RemoteDesktopSessionState.Failed
            && status.ReasonCode == RemoteDesktopReason.ViewerNeverAttached)
        {
            throw new RemoteDesktopSessionTimeoutException(status.ReasonCode);
        }

        return new RemoteDesktopViewerAdmission(status);
    }

    /// <summary>
    /// Does nothing once the session is Idle or Failed. Otherwise it publishes Disconnecting first,
    /// which makes IsCurrentSession false so the viewer task stops, then cancels the run.
    /// </summary>
    public void Disconnect()
    {
        long generation;
        string? targetDeviceId;
        lock (_gate)
        {
            if (Status.IsTerminal)
            {
                return;
            }

            generation = _sessionGeneration;
            targetDeviceId = Status.TargetDeviceId;
        }

        Publish(RemoteDesktopSessionState.Disconnecting, "disconnected", targetDeviceId, generation);
        CancelSession(generation);
    }

    private bool IsCurrentSession(long generation)
    {
        lock (_gate)
        {
            // Disconnecting counts as ended, so a viewer that attaches after Disconnect does not
            // publish Connected.
            return generation == _sessionGeneration &&
                Status.State is not (RemoteDesktopSessionState.Idle or RemoteDesktopSessionState.Disconnecting or RemoteDesktopSessionState.Failed);
        }
    }

    private void CancelSession(long generation)
    {
        lock (_gate)
        {
            // A stale generation must not cancel the token source of the session that replaced it.
            if (generation != _sessionGeneration)
            {
                return;
            }

            try
            {
                // Swallows the race where Dispose has already disposed the source.
                _sessionCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private RemoteDesktopSessionStatus Fail(string reasonCode, string? targetDeviceId, long generation)
        => Publish(RemoteDesktopSessionState.Failed, reasonCode, targetDeviceId, generation);

    /// <summary>
    /// Sets and announces a status for the given generation. A stale generation gets the current
    /// status back, and a generation with a retained failure gets that failure, neither raising
    /// StatusChanged.
    /// </summary>
    private RemoteDesktopSessionStatus Publish(
        RemoteDesktopSessionState state,
        string reasonCode,
        string? targetDeviceId,
        long generation)
    {
        var status = new RemoteDesktopSessionStatus(state, reasonCode: reasonCode, targetDeviceId: targetDeviceId);
        lock (_gate)
        {
            if (generation != _sessionGeneration)
            {
                return Status;
            }

            if (_sessionFailure is not null)
            {
                return _sessionFailure;
            }

            Status = status;
            if (state == RemoteDesktopSessionState.Failed)
            {
                _sessionFailure = status;
            }
        }

        // Telemetry gets only a fixed category, so any reason code outside the four listed is
        // reported as "other".
        if (state == RemoteDesktopSessionState.Failed)
        {
            var category = reasonCode switch
            {
                "viewer_missing" => "viewer_missing",
                "viewer_launch_failed" => "viewer_launch_failed",
                "viewer_never_attached" => "viewer_never_attached",
                "protected_store_unavailable" => "protected_store_unavailable",
                _ => "other",
            };
            Telemetry.CaptureNotice(
                $"Managed Remote Desktop attempt failed ({category}); terminal reason retained for the user.",
                "launcher-remote-desktop",
                new[] { "remote-desktop-session-failed", category });
        }

        // Raised outside the lock on the publishing thread, which may be the session task or the
        // background viewer task.
        StatusChanged?.Invoke(status);
        return status;
    }

    /// <summary>
    /// Cancels and disposes the current session's token source. Status keeps its last value.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Bumping the generation turns every later Publish and CancelSession from the running
            // session into a no-op, so no StatusChanged fires after disposal.
            _sessionGeneration++;
            try
            {
                _sessionCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            _sessionCts?.Dispose();
            _sessionCts = null;
            _sessionTask = null;
        }
    }
}
