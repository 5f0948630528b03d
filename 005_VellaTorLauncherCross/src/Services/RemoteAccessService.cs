/*
 * Wraps a running local tunnel process in a handle and defines the records, events and exception
 * used to report that tunnel's state. RemoteConnectHandle owns the Process and raises Closed when
 * it exits. ApplyTargetInfo updates the target's availability and SSH username, and Apply updates
 * the connection count and the last-session flag. Both write under one lock and raise StateChanged
 * after releasing it. Snapshot reads the same state under that lock and builds the ssh command
 * through RemoteAccessSshCommand. Stop marks the stop as requested and kills the process tree;
 * Dispose calls Stop and then disposes the process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.RemoteAccess;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

public sealed class RemoteTunnelClosedEventArgs : EventArgs
{
    public RemoteTunnelClosedEventArgs(string deviceId, int localPort, bool requestedByUser)
    {
        DeviceId = deviceId;
        LocalPort = localPort;
        RequestedByUser = requestedByUser;
    }

    public string DeviceId { get; }
    public int LocalPort { get; }
    public bool RequestedByUser { get; }
}

/// <summary>
/// SshCommand is empty when Availability is Offline, because Snapshot skips building the command in
/// that case.
/// </summary>
public sealed record RemoteTunnelSnapshot(
    int LocalPort,
    string SshUsername,
    string SshCommand,
    RemoteTargetAvailability Availability,
    int ActiveConnections,
    bool LastSessionDisconnected);

public sealed record RemoteAccessTunnelValidationResult(
    RemoteAccessTunnelValidationStatus Status,
    RemoteTunnelSnapshot? Snapshot)
{
    /// <summary>
    /// Ready and Usable carry a snapshot; only Failed leaves it null.
    /// </summary>
    public static RemoteAccessTunnelValidationResult Ready(RemoteTunnelSnapshot snapshot) =>
        new(RemoteAccessTunnelValidationStatus.Ready, snapshot);

    public static RemoteAccessTunnelValidationResult Failed(RemoteAccessTunnelValidationStatus status) =>
        new(status, null);

    public static RemoteAccessTunnelValidationResult Usable(
        RemoteAccessTunnelValidationStatus status,
        RemoteTunnelSnapshot snapshot) =>
        new(status, snapshot);
}

internal sealed record RemoteTargetInfoResult(
    RemoteTargetAvailability Availability,
    string? SshUsername)
{
    /// <summary>
    /// The three fixed results each carry a null username; only Ready(username) carries one.
    /// </summary>
    public static RemoteTargetInfoResult Unverified { get; } = new(RemoteTargetAvailability.Unverified, null);
    public static RemoteTargetInfoResult Offline { get; } = new(RemoteTargetAvailability.Offline, null);
    public static RemoteTargetInfoResult UsernameUnavailable { get; } = new(RemoteTargetAvailability.UsernameUnavailable, null);
    public static RemoteTargetInfoResult Ready(string username) => new(RemoteTargetAvailability.Ready, username);
}

public sealed class RemoteAccessTargetNotReadyException : InvalidOperationException
{
    public RemoteAccessTargetNotReadyException(RemoteTargetAvailability availability)
        : base($"Remote Access target is not ready: {availability}.")
    {
        Availability = availability;
    }

    public RemoteTargetAvailability Availability { get; }
}

public sealed class RemoteTunnelStateChangedEventArgs : EventArgs
{
    public RemoteTunnelStateChangedEventArgs(
        string deviceId,
        int localPort,
        string sshUsername,
        string sshCommand,
        RemoteTargetAvailability availability,
        int activeConnections,
        bool lastSessionDisconnected)
    {
        DeviceId = deviceId;
        LocalPort = localPort;
        SshUsername = sshUsername;
        SshCommand = sshCommand;
        Availability = availability;
        ActiveConnections = activeConnections;
        LastSessionDisconnected = lastSessionDisconnected;
    }

    public string DeviceId { get; }
    public int LocalPort { get; }
    public string SshUsername { get; }
    public RemoteTargetAvailability Availability { get; }
    public string SshCommand { get; }
    public int ActiveConnections { get; }
    public bool LastSessionDisconnected { get; }
}

public sealed class RemoteConnectHandle : IDisposable
{
    private readonly Process _process;
    private readonly AgentExitWatcher? _exitWatcher;
    /// <summary>
    /// Volatile, so StoppedByRequest sees the latest write from Stop even when it is read on
    /// another thread.
    /// </summary>
    private volatile bool _stoppedByRequest;
    private int _activeConnections;
    private bool _lastSessionDisconnected;
    private string? _sshUsername;
    private RemoteTargetAvailability _availability;
    /// <summary>
    /// Guards _sshUsername, _availability, _activeConnections and _lastSessionDisconnected, so a
    /// snapshot never mixes values from two updates.
    /// </summary>
    private readonly object _stateGate = new();

    internal RemoteConnectHandle(
        Process process,
        int localPort,
        string deviceId = "",
        string? sshUsername = null,
        AgentExitWatcher? exitWatcher = null)
    {
        _process = process;
        _exitWatcher = exitWatcher;
        LocalPort = localPort;
        DeviceId = deviceId;
        _sshUsername = TunnelProtocol.NormalizeSshUsername(sshUsername);
        // A handle starts as Ready only if the username survives normalization; otherwise it
        // starts as UsernameUnavailable.
        _availability = _sshUsername is null
            ? RemoteTargetAvailability.UsernameUnavailable
            : RemoteTargetAvailability.Ready;
        // Relies on Process.Exited, which the Process class raises only when EnableRaisingEvents
        // is true on the process.
        process.Exited += (_, _) => Closed?.Invoke(this, EventArgs.Empty);
    }

    public string DeviceId { get; }
    public int LocalPort { get; }
    public string? SshUsername
    {
        get { lock (_stateGate) return _sshUsername; }
    }

    public RemoteTargetAvailability Availability
    {
        get { lock (_stateGate) return _availability; }
    }

    public bool StoppedByRequest => _stoppedByRequest;
    public int? ExitCode
    {
        get
        {
            // Any exception from querying the process is reported as null, the same as a process
            // that is still running.
            try
            {
                return _process.HasExited
                    ? _process.ExitCode
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    public event EventHandler? Closed;
    public event EventHandler? StateChanged;

    public bool IsRunning
    {
        get
        {
            try
            {
                return !_process.HasExited;
            }
            catch
            {
                return false;
            }
        }
    }

    internal RemoteTunnelSnapshot Snapshot()
    {
        lock (_stateGate)
        {
            // When no username is set, Build puts its placeholder in the command. For example,
            // UsernameUnavailable on port 2222 yields -l "REMOTE_USERNAME".
            return new RemoteTunnelSnapshot(
                LocalPort,
                _sshUsername!,
                _availability == RemoteTargetAvailability.Offline
                    ? string.Empty
                    : RemoteAccessSshCommand.Build(DeviceId, LocalPort, _sshUsername),
                _availability,
                _activeConnections,
                _lastSessionDisconnected);
        }
    }

    internal void ApplyTargetInfo(RemoteTargetInfoResult target)
    {
        var username = TunnelProtocol.NormalizeSshUsername(target.SshUsername);
        // A Ready result whose username normalizes to null is treated as UsernameUnavailable.
        var availability = target.Availability == RemoteTargetAvailability.Ready && username is null
            ? RemoteTargetAvailability.UsernameUnavailable
            : target.Availability;
        var changed = false;
        lock (_stateGate)
        {
            // Once Ready, Unverified or UsernameUnavailable results are ignored, so only Offline
            // or another Ready can change a Ready handle.
            if ((availability == RemoteTargetAvailability.Unverified
                || availability == RemoteTargetAvailability.UsernameUnavailable)
                && _availability == RemoteTargetAvailability.Ready)
            {
                return;
            }

            if (_availability != availability
                || !string.Equals(_sshUsername, username, StringComparison.Ordinal))
            {
                _availability = availability;
                // The username is kept only in the Ready state and cleared in every other state.
                _sshUsername = availability == RemoteTargetAvailability.Ready ? username : null;
                changed = true;
            }
        }

        // The event is raised outside the lock, and only when availability or username actually
        // changed.
        if (changed)
            StateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void Apply(RemoteAccessProcessState state)
    {
        lock (_stateGate)
        {
            // Negative counts from the process state are clamped to 0.
            _activeConnections = Math.Max(0, state.ActiveConnections);
            // data_started clears the flag, and data_ended sets it to whether the end was
            // unexpected. Other events leave the flag as it is, but StateChanged is still raised
            // for every call.
            if (string.Equals(state.Event, "data_started", StringComparison.Ordinal))
            {
                _lastSessionDisconnected = false;
            }
            else if (string.Equals(state.Event, "data_ended", StringComparison.Ordinal))
            {
                _lastSessionDisconnected = state.Unexpected;
            }
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        // The flag is set and the watcher is told before the kill, so exit handling sees the stop
        // as requested.
        _stoppedByRequest = true;
        _exitWatcher?.MarkExpectedStop();
        try
        {
            if (!_process.HasExited)
                _process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Process exited between check and Kill.
        }
    }

    public void Dispose()
    {
        // Dispose always stops the process first; an error while disposing the Process is ignored.
        Stop();
        try
        {
            _process.Dispose();
        }
        catch
        {
            // no-op
        }
    }
}

internal static class RemoteAccessSshCommand
{
    internal const string UsernamePlaceholder = "REMOTE_USERNAME";

    public static string Build(string deviceId, int localPort, string? sshUsername)
    {
        // The placeholder stands in for a missing or invalid username, so a command is always
        // produced.
        var user = TunnelProtocol.NormalizeSshUsername(sshUsername) ?? UsernamePlaceholder;
        var alias = RemoteAccessHostKeyAlias.Build(deviceId);
        // For example, port 2222 and user admin give ssh -o HostKeyAlias=<alias> -o
        // StrictHostKeyChecking=accept-new -p 2222 -l "admin" 127.0.0.1. With accept-new, OpenSSH
        // records a key it has not seen before but refuses a key that has changed.
        return $"ssh -o HostKeyAlias={alias} -o StrictHostKeyChecking=accept-new " +
               $"-p {localPort.ToString(CultureInfo.InvariantCulture)} -l \"{user}\" 127.0.0.1";
    }
}
