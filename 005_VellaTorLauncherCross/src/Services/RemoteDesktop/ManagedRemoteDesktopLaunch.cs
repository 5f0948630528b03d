using System.Diagnostics;
using System.Globalization;
using VellaTor.Core.Devices;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>What a managed launch did, with the message the remote desktop panel shows.</summary>
internal sealed record ManagedRemoteDesktopLaunchResult(bool Launched, string Message);

/// <summary>
/// Opens a remote desktop through an SSH bridge the launcher runs itself: a local ssh process
/// forwards a free loopback port to the device's desktop port over the VellaTor SSH port, then the
/// chosen viewer is opened on that local port. Both ends stay on loopback.
/// </summary>
internal static class ManagedRemoteDesktopLaunch
{
    private const int ImmediateFailureWindowMs = 1500;

    public static async Task<ManagedRemoteDesktopLaunchResult> LaunchAsync(ManagedRemoteDesktopRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        int localPort;
        try
        {
            localPort = RemoteDesktopBridgeCommand.FindAvailableLocalPort();
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            return new(false, "No local port is free for the viewer: " + ex.Message);
        }

        var instructions = RemoteDesktopBridgeCommand.Build(
            request.DeviceId,
            request.VellaTorSshPort,
            request.SshUsername,
            request.RemoteDesktopPort,
            request.Viewer,
            localPort);
        if (instructions is null)
            return new(false, "The remote desktop port is not valid.");

        Process? tunnel;
        try
        {
            tunnel = Process.Start(CreateTunnelStartInfo(request, localPort));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new(false, "ssh could not be started: " + ex.Message);
        }
        if (tunnel is null)
            return new(false, "ssh could not be started.");

        // An ssh that ends at once could not open the forward (refused, key, port in use).
        var exited = tunnel.WaitForExitAsync();
        if (await Task.WhenAny(exited, Task.Delay(ImmediateFailureWindowMs)).ConfigureAwait(false) == exited)
        {
            var code = tunnel.ExitCode;
            tunnel.Dispose();
            return new(false, $"The SSH bridge closed at once (exit code {code.ToString(CultureInfo.InvariantCulture)}).");
        }

        var (opened, error) = await RemoteDesktopViewerLauncher
            .TryOpenAsync(request.Viewer, instructions.ViewerAddress)
            .ConfigureAwait(false);
        if (!opened)
        {
            // Without a viewer the bridge serves nobody: it is closed again.
            try { tunnel.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            tunnel.Dispose();
            return new(false, "The viewer could not be opened: " + (error ?? "unknown error"));
        }
        return new(true, "Viewer opened on " + instructions.ViewerAddress);
    }

    private static ProcessStartInfo CreateTunnelStartInfo(ManagedRemoteDesktopRequest request, int localPort)
    {
        var info = new ProcessStartInfo("ssh")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in new[]
                 {
                     "-N", "-T",
                     "-o", "ExitOnForwardFailure=yes",
                     "-o", "ServerAliveInterval=30",
                     "-o", "ServerAliveCountMax=3",
                     "-o", "HostKeyAlias=" + RemoteAccessHostKeyAlias.Build(request.DeviceId),
                     "-o", "StrictHostKeyChecking=accept-new",
                     "-L", $"127.0.0.1:{localPort.ToString(CultureInfo.InvariantCulture)}:127.0.0.1:{request.RemoteDesktopPort.ToString(CultureInfo.InvariantCulture)}",
                     "-p", request.VellaTorSshPort.ToString(CultureInfo.InvariantCulture),
                     "-l", TunnelProtocol.NormalizeSshUsername(request.SshUsername) ?? request.SshUsername,
                 })
        {
            info.ArgumentList.Add(argument);
        }
        if (!string.IsNullOrWhiteSpace(request.SshKeyPath))
        {
            info.ArgumentList.Add("-i");
            info.ArgumentList.Add(request.SshKeyPath);
            info.ArgumentList.Add("-o");
            info.ArgumentList.Add("IdentitiesOnly=yes");
        }
        info.ArgumentList.Add(request.SshHost);
        return info;
    }
}
