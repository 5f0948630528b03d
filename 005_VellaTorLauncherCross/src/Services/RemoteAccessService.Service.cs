/*
 * Starts, tracks and stops the agent child processes behind remote access: one long-lived
 * listener, plus a map of connect processes keyed by device id. Both kinds are launched through
 * AgentProcessFactory and PrepareAgent, which hand over credentials in environment variables and
 * redirect output for logging and status parsing. Listener work is serialized by _listenerGate,
 * and status reaches the sink from BeginStartRequest only while the caller's generation is the
 * newest; Stop bumps the generation so late callbacks go silent. Tunnels live in a concurrent
 * dictionary, are confirmed ready by a parsed output event, and report changes and closure through
 * the two events.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Owns the launcher's remote-access agent processes: the one "remote-listen" host that keeps this
/// device reachable over the relay (/v1/tunnel/control) and one "remote-connect" process per
/// outgoing SSH tunnel, each bound to a loopback port (/v1/tunnel/open + /v1/tunnel/data/{id}).
/// Start requests and connect requests are generation-stamped so a stale caller cannot paint over
/// a newer one.
/// </summary>
public sealed class RemoteAccessService
{
    /// <summary>
    /// How long ConnectAsync waits for the agent's ready event before stopping the tunnel.
    /// </summary>
    private static readonly TimeSpan ListenerReadyTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// One shared client for relay target lookups; its 10-second timeout bounds each query.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly object _listenerGate = new();
    /// <summary>
    /// Keyed case-insensitively, so device ids differing only in case share one tunnel slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteConnectHandle> _tunnels = new(StringComparer.OrdinalIgnoreCase);
    private Process? _listener;
    private AgentExitWatcher? _listenerWatcher;
    /// <summary>
    /// Server, device and roots joined by newlines; a running listener with the same key is reused.
    /// </summary>
    private string? _listenerKey;
    private Action<RemoteBrowseListenerStatus>? _statusSink;
    /// <summary>
    /// Both generation counters only grow; a caller holding an older value is stale.
    /// </summary>
    private long _startGeneration;
    private long _connectGeneration;

    public event EventHandler<RemoteTunnelClosedEventArgs>? TunnelClosed;
    public event EventHandler<RemoteTunnelStateChangedEventArgs>? TunnelStateChanged;

    public bool IsRunning
    {
        get
        {
            lock (_listenerGate)
                return IsAlive(_listener);
        }
    }

    /// <summary>
    /// True when at least one handle's process is still running; handles left in the map after
    /// their process ended do not count.
    /// </summary>
    public bool HasOpenTunnels => _tunnels.Values.Any(handle => handle.IsRunning);

    /// <summary>Opens a new start request; every older one becomes stale.</summary>
    public long BeginStartRequest(Action<RemoteBrowseListenerStatus> statusSink)
    {
        lock (_listenerGate)
        {
            _statusSink = statusSink;
            // The newest request's sink replaces any earlier one; after generations 4 then 5, only
            // holders of 5 can report.
            return ++_startGeneration;
        }
    }

    /// <summary>
    /// Read outside the lock; Interlocked.Read returns the whole 64-bit value in one piece.
    /// </summary>
    public bool IsCurrentStartRequest(long generation) => Interlocked.Read(ref _startGeneration) == generation;

    /// <summary>Only the newest start request may report listener status.</summary>
    public void ReportStartState(long generation, RemoteBrowseListenerStatus status)
    {
        Action<RemoteBrowseListenerStatus>? sink;
        lock (_listenerGate)
        {
            if (_startGeneration != generation)
                return;
            sink = _statusSink;
        }

        // The sink runs outside the lock so a handler that calls back into the service does not
        // block on _listenerGate.
        sink?.Invoke(status);
    }

    /// <summary>
    /// Starts (or keeps) the remote-listen agent for this device. A listener already running with
    /// the same server, device and roots is kept unless <paramref name="restart"/> is set.
    /// </summary>
    public void Start(
        string apiBaseUrl,
        string deviceId,
        string accessToken,
        Action<string> log,
        string credentialPath,
        string approvedRoots,
        bool restart = false,
        long callerGeneration = 0)
    {
        // A caller without a generation adopts the current one, so its reports go out unless a
        // newer request arrives meanwhile.
        var generation = callerGeneration != 0 ? callerGeneration : Interlocked.Read(ref _startGeneration);
        var key = string.Join('\n', apiBaseUrl.TrimEnd('/'), deviceId, approvedRoots);
        lock (_listenerGate)
        {
            // Checked both here and after the process is prepared, because a newer request or Stop
            // may arrive while the lock is released.
            if (callerGeneration != 0 && _startGeneration != callerGeneration)
                return;
            if (!restart && IsAlive(_listener) && string.Equals(_listenerKey, key, StringComparison.Ordinal))
            {
                ReportUnlocked(generation, new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Running, approvedRoots));
                return;
            }

            // A changed key or a forced restart kills the old listener before the new one is
            // built.
            StopListenerUnlocked();
        }

        var startInfo = AgentProcessFactory.BuildStartInfo(
            $"remote-listen \"{apiBaseUrl.TrimEnd('/')}\" \"{deviceId}\"");
        if (startInfo is null)
        {
            ReportStartState(generation, new RemoteBrowseListenerStatus(
                RemoteBrowseListenerPhase.Failed, approvedRoots, FailureCode: "agent_missing"));
            log("Remote access: the sync engine could not be found — listener not started.");
            return;
        }

        PrepareAgent(startInfo, accessToken, credentialPath, deviceId);
        // The approved roots reach the agent only through its environment, not its command line.
        startInfo.Environment["VELLATOR_BROWSE_ROOTS"] = approvedRoots;
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var watcher = new AgentExitWatcher();
        process.OutputDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;
            log(e.Data);
            // The listener reports Running only after it prints this control-channel line; until
            // then the last report is Starting.
            if (e.Data.Contains("remote-listen: control channel up", StringComparison.Ordinal))
                ReportStartState(generation, new RemoteBrowseListenerStatus(
                    RemoteBrowseListenerPhase.Running, approvedRoots, CheckedAt: DateTimeOffset.UtcNow));
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
                log(e.Data);
        };
        process.Exited += (_, _) =>
        {
            // Exits caused by StopListenerUnlocked are ignored, so a deliberate stop is not
            // reported as a failure.
            if (watcher.ExpectedStop)
                return;
            int? exitCode = null;
            // Reading ExitCode may throw; the exit is then logged with "?" and reported as
            // listener_exited.
            try { exitCode = process.ExitCode; } catch { }
            log($"Remote access: listener exited ({exitCode?.ToString(CultureInfo.InvariantCulture) ?? "?"}).");
            // Only the agent's authorization-lost exit code gets its own failure code; any other
            // or unknown code becomes listener_exited.
            ReportStartState(generation, new RemoteBrowseListenerStatus(
                RemoteBrowseListenerPhase.Failed,
                approvedRoots,
                FailureCode: exitCode == RemoteAccessProcessState.AuthorizationLostExitCode ? "authorization_lost" : "listener_exited"));
        };

        lock (_listenerGate)
        {
            if (callerGeneration != 0 && _startGeneration != callerGeneration)
            {
                // A process that was never started is discarded when a newer request won while the
                // lock was released.
                process.Dispose();
                return;
            }

            ReportUnlocked(generation, new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Starting, approvedRoots));
            // Starting is reported under the lock before Start, and the output handler needs the
            // same lock to report Running, so Starting always precedes Running.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _listener = process;
            _listenerWatcher = watcher;
            _listenerKey = key;
        }
    }

    /// <summary>Stops the listener and makes every pending start request stale.</summary>
    public void Stop()
    {
        Action<RemoteBrowseListenerStatus>? sink;
        string approvedRoots;
        lock (_listenerGate)
        {
            // Bumping the generation first makes every in-flight Start and status report stale.
            _startGeneration++;
            // The roots are the last newline-separated part of the key; with no listener they are
            // empty.
            approvedRoots = _listenerKey?.Split('\n')[^1] ?? string.Empty;
            StopListenerUnlocked();
            sink = _statusSink;
        }

        // Off goes to the sink without a generation check because this call itself just became the
        // newest.
        sink?.Invoke(new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Off, approvedRoots));
    }

    /// <summary>Opens a new connect request; every older one becomes stale.</summary>
    public long CaptureConnectGeneration() => Interlocked.Increment(ref _connectGeneration);

    public bool IsCurrentConnectGeneration(long generation) => Interlocked.Read(ref _connectGeneration) == generation;

    /// <summary>
    /// Opens (or reuses) a loopback tunnel to <paramref name="deviceId"/>'s <paramref name="remotePort"/>
    /// through the relay at <paramref name="accountId"/> (the resolved API base the caller's context
    /// carries) and returns once the agent reports its listener ready.
    /// </summary>
    public async Task<RemoteConnectHandle> ConnectAsync(
        string accountId,
        string deviceId,
        int remotePort,
        string accessToken,
        Action<string> log,
        string credentialPath,
        string consumerDeviceId)
    {
        // The port is checked before any relay query or process launch.
        if (!TunnelProtocol.IsPortAllowed(remotePort))
            throw new ArgumentOutOfRangeException(nameof(remotePort), remotePort, "Only the SSH port may be tunneled.");
        // An existing running tunnel for the device is returned without starting a new process.
        if (_tunnels.TryGetValue(deviceId, out var existing) && existing.IsRunning)
            return existing;

        // The accountId argument is used as the relay base URL.
        var serverUrl = accountId.TrimEnd('/');
        // The OS picks a free loopback port, which is then passed to the agent on its command
        // line.
        var localPort = FreeLoopbackPort();
        var startInfo = AgentProcessFactory.BuildStartInfo(
            $"remote-connect \"{serverUrl}\" \"{deviceId}\" {remotePort.ToString(CultureInfo.InvariantCulture)} {localPort.ToString(CultureInfo.InvariantCulture)}")
            ?? throw new InvalidOperationException("The sync engine could not be found.");
        PrepareAgent(startInfo, accessToken, credentialPath, consumerDeviceId);

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var watcher = new AgentExitWatcher();
        // The target's presence and SSH user are fetched before the process starts, so the handle
        // begins with them.
        var target = await FetchTargetInfoAsync(serverUrl, accessToken, deviceId, consumerDeviceId).ConfigureAwait(false);
        var handle = new RemoteConnectHandle(process, localPort, deviceId, target.SshUsername, watcher);
        handle.ApplyTargetInfo(target);
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;
            // Lines that are not status records are only logged.
            if (!RemoteAccessProcessState.TryParse(e.Data, out var state) || state is null)
            {
                log(e.Data);
                return;
            }

            // The ready event completes the wait below; every parsed record also updates the
            // handle.
            if (state.Event == RemoteAccessProcessState.ListenerReady)
                ready.TrySetResult(true);
            handle.Apply(state);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
                log(e.Data);
        };
        // An exit before readiness completes the wait with false, so a crashing agent fails at
        // once instead of waiting out the timeout.
        process.Exited += (_, _) => ready.TrySetResult(false);
        handle.StateChanged += (_, _) => RaiseStateChanged(handle);
        handle.Closed += (_, _) =>
        {
            // The key-and-value removal drops only this handle; a newer handle stored under the
            // same device id stays.
            _tunnels.TryRemove(new KeyValuePair<string, RemoteConnectHandle>(deviceId, handle));
            TunnelClosed?.Invoke(this, new RemoteTunnelClosedEventArgs(deviceId, localPort, handle.StoppedByRequest));
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // A non-running handle still in the map is disposed and replaced.
        if (_tunnels.TryRemove(deviceId, out var replaced))
            replaced.Dispose();
        _tunnels[deviceId] = handle;

        // An agent that prints no ready event for 20 seconds loses to the delay, is stopped, and
        // the caller gets the not-ready message.
        var finished = await Task.WhenAny(ready.Task, Task.Delay(ListenerReadyTimeout)).ConfigureAwait(false);
        if (finished != ready.Task || !ready.Task.Result)
        {
            // The exit code is read before StopTunnel disposes the handle; null means the agent
            // had not exited.
            var exitCode = handle.ExitCode;
            StopTunnel(deviceId);
            throw new InvalidOperationException(exitCode is null
                ? "Remote Access listener did not become ready."
                : $"Remote Access agent exited ({exitCode.Value.ToString(CultureInfo.InvariantCulture)}).");
        }

        log($"Remote access: tunnel to {deviceId} listening on 127.0.0.1:{localPort.ToString(CultureInfo.InvariantCulture)}.");
        return handle;
    }

    /// <summary>
    /// Proves the open tunnel (listener up, target online and owned) and copies its SSH command
    /// through <paramref name="copy"/>; without a copy function the clipboard is unavailable.
    /// </summary>
    public async Task<RemoteAccessCommandCopyResult> CopySshCommandAsync(
        string deviceId,
        string serverUrl,
        string accessToken,
        string localDeviceId,
        Func<string, Task<bool>>? copy = null)
    {
        var validation = await ValidateTunnelAsync(deviceId, serverUrl, accessToken, localDeviceId, null).ConfigureAwait(false);
        if (validation.Snapshot is null)
        {
            return validation.Status switch
            {
                RemoteAccessTunnelValidationStatus.TargetOffline => RemoteAccessCommandCopyResult.TargetOffline,
                RemoteAccessTunnelValidationStatus.UsernameUnavailable => RemoteAccessCommandCopyResult.UsernameUnavailable,
                RemoteAccessTunnelValidationStatus.TargetUnverified => RemoteAccessCommandCopyResult.TargetUnverified,
                RemoteAccessTunnelValidationStatus.ListenerUnavailable => RemoteAccessCommandCopyResult.ListenerUnavailable,
                _ => RemoteAccessCommandCopyResult.TunnelClosed,
            };
        }

        // A missing copy function, an empty command or a failed copy all report
        // ClipboardUnavailable.
        if (copy is null || string.IsNullOrWhiteSpace(validation.Snapshot.SshCommand)
            || !await copy(validation.Snapshot.SshCommand).ConfigureAwait(false))
        {
            return RemoteAccessCommandCopyResult.ClipboardUnavailable;
        }

        // A tunnel usable without a username still copies, but reports CopiedWithoutUsername.
        return validation.Status == RemoteAccessTunnelValidationStatus.Ready
            ? RemoteAccessCommandCopyResult.Copied
            : RemoteAccessCommandCopyResult.CopiedWithoutUsername;
    }

    public RemoteTunnelSnapshot? TunnelState(string deviceId) =>
        _tunnels.TryGetValue(deviceId, out var handle) && handle.IsRunning ? handle.Snapshot() : null;

    public bool IsTunnelOpen(string deviceId) =>
        _tunnels.TryGetValue(deviceId, out var handle) && handle.IsRunning;

    /// <summary>Re-reads every open tunnel's target (presence and SSH account) from the relay.</summary>
    public async Task RefreshTunnelTargetsAsync(string serverUrl, string accessToken, string localDeviceId)
    {
        foreach (var handle in _tunnels.Values.Where(handle => handle.IsRunning).ToArray())
        {
            // A tunnel to this device itself is skipped.
            if (string.Equals(handle.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase))
                continue;
            handle.ApplyTargetInfo(await FetchTargetInfoAsync(serverUrl, accessToken, handle.DeviceId, localDeviceId).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Refreshes the tunnel's target across the relay and checks its loopback listener (and, when
    /// given, the managed remote-desktop executable) before a command may be shown or copied.
    /// </summary>
    public async Task<RemoteAccessTunnelValidationResult> ValidateTunnelAsync(
        string deviceId,
        string serverUrl,
        string accessToken,
        string localDeviceId,
        string? managedRemoteDesktopExecutablePath)
    {
        // A tunnel to the local device, or one not running, fails as TunnelClosed before any relay
        // query.
        if (string.Equals(deviceId, localDeviceId, StringComparison.OrdinalIgnoreCase)
            || !_tunnels.TryGetValue(deviceId, out var handle) || !handle.IsRunning)
        {
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TunnelClosed);
        }

        handle.ApplyTargetInfo(await FetchTargetInfoAsync(serverUrl, accessToken, deviceId, localDeviceId).ConfigureAwait(false));
        // Checked again because the process may have ended during the relay round trip.
        if (!handle.IsRunning)
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TunnelClosed);
        // A TCP connect to the loopback port shows the agent's listener is up; a given
        // remote-desktop executable must also exist.
        if (!await IsListeningAsync(handle.LocalPort).ConfigureAwait(false)
            || (managedRemoteDesktopExecutablePath is not null && !File.Exists(managedRemoteDesktopExecutablePath)))
        {
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.ListenerUnavailable);
        }

        var snapshot = handle.Snapshot();
        // Ready and UsernameUnavailable carry a snapshot; Offline and everything unverified fail
        // without one.
        return snapshot.Availability switch
        {
            RemoteTargetAvailability.Ready => RemoteAccessTunnelValidationResult.Ready(snapshot),
            RemoteTargetAvailability.UsernameUnavailable => RemoteAccessTunnelValidationResult.Usable(
                RemoteAccessTunnelValidationStatus.UsernameUnavailable, snapshot),
            RemoteTargetAvailability.Offline => RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TargetOffline),
            _ => RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TargetUnverified),
        };
    }

    /// <summary>Closes one tunnel; false when none was open for the device.</summary>
    public bool StopTunnel(string deviceId)
    {
        if (!_tunnels.TryRemove(deviceId, out var handle))
            return false;
        // Whether it was running is taken before Dispose; TunnelClosed is raised in both cases.
        var wasRunning = handle.IsRunning;
        handle.Dispose();
        TunnelClosed?.Invoke(this, new RemoteTunnelClosedEventArgs(deviceId, handle.LocalPort, handle.StoppedByRequest));
        return wasRunning;
    }

    public void StopAllTunnels()
    {
        // Bumping the connect generation makes every in-flight connect request stale.
        Interlocked.Increment(ref _connectGeneration);
        // The keys are copied first so entries can be removed while looping.
        foreach (var deviceId in _tunnels.Keys.ToArray())
        {
            if (_tunnels.TryRemove(deviceId, out var handle))
                handle.Dispose();
        }
    }

    /// <summary>
    /// The caller must hold _listenerGate; both generation and sink are read under it.
    /// </summary>
    private void ReportUnlocked(long generation, RemoteBrowseListenerStatus status)
    {
        if (_startGeneration == generation)
            _statusSink?.Invoke(status);
    }

    private void StopListenerUnlocked()
    {
        var process = _listener;
        // The watcher is marked before the kill so the Exited handler treats the exit as expected.
        _listenerWatcher?.MarkExpectedStop();
        _listener = null;
        _listenerWatcher = null;
        _listenerKey = null;
        if (process is null)
            return;
        try
        {
            // entireProcessTree also ends any processes the agent started.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Exited between the check and Kill.
        }

        process.Dispose();
    }

    private void RaiseStateChanged(RemoteConnectHandle handle)
    {
        var snapshot = handle.Snapshot();
        TunnelStateChanged?.Invoke(this, new RemoteTunnelStateChangedEventArgs(
            handle.DeviceId,
            snapshot.LocalPort,
            snapshot.SshUsername,
            snapshot.SshCommand,
            snapshot.Availability,
            snapshot.ActiveConnections,
            snapshot.LastSessionDisconnected));
    }

    /// <summary>
    /// For connect processes deviceId is the caller's own device, the same value sent as
    /// X-Device-Id to the relay.
    /// </summary>
    private static void PrepareAgent(ProcessStartInfo startInfo, string accessToken, string credentialPath, string deviceId)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.Environment["VELLATOR_ACCESS_TOKEN"] = accessToken;
        startInfo.Environment["VELLATOR_SESSION_FILE"] = credentialPath;
        startInfo.Environment["VELLATOR_DEVICE_ID"] = deviceId;
    }

    /// <summary>
    /// Any error reading HasExited counts as not alive.
    /// </summary>
    private static bool IsAlive(Process? process)
    {
        try
        {
            return process is not null && !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static int FreeLoopbackPort()
    {
        // Port 0 asks the OS for any free loopback port, whose number is read from the bound
        // endpoint.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }

    /// <summary>
    /// A connect within 3 seconds counts as listening; any failure or timeout counts as not.
    /// </summary>
    private static async Task<bool> IsListeningAsync(int localPort)
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, localPort, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// GET /v1/tunnel/target?target={deviceId}: the relay's owner-scoped view of the target's live
    /// control channel ({ isOnline, sshUsername }), asked as this device (X-Device-Id, the token's device,
    /// as the relay's tunnel routes require). A missing or foreign device answers 404 → Offline.
    /// </summary>
    private static async Task<RemoteTargetInfoResult> FetchTargetInfoAsync(string serverUrl, string accessToken, string deviceId, string localDeviceId)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{serverUrl.TrimEnd('/')}/v1/tunnel/target?target={Uri.EscapeDataString(deviceId)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // TryAddWithoutValidation adds the custom header without format checks.
            request.Headers.TryAddWithoutValidation("X-Device-Id", localDeviceId);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // A 404 means Offline; any other failure status means Unverified.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return RemoteTargetInfoResult.Offline;
            if (!response.IsSuccessStatusCode)
                return RemoteTargetInfoResult.Unverified;
            var info = await response.Content.ReadFromJsonAsync<TargetInfo>().ConfigureAwait(false);
            if (info is null)
                return RemoteTargetInfoResult.Unverified;
            if (!info.IsOnline)
                return RemoteTargetInfoResult.Offline;
            // An online target whose username normalizes to null is usable, but without a
            // username.
            var username = TunnelProtocol.NormalizeSshUsername(info.SshUsername);
            return username is null ? RemoteTargetInfoResult.UsernameUnavailable : RemoteTargetInfoResult.Ready(username);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Network errors, shared-client timeouts and malformed JSON all become Unverified
            // rather than exceptions.
            return RemoteTargetInfoResult.Unverified;
        }
    }

    /// <summary>
    /// The JSON keys are pinned to isOnline and sshUsername.
    /// </summary>
    private sealed record TargetInfo(
        [property: JsonPropertyName("isOnline")] bool IsOnline,
        [property: JsonPropertyName("sshUsername")] string? SshUsername);
}
