/*
 * Prepares the local side of a remote desktop session. After checking the ports, Build composes an
 * ssh command that forwards a loopback port to the remote desktop port through the SSH port on
 * localhost, and formats the address the chosen viewer expects. Helpers choose the service profile
 * from the device platform, the default remote port for that profile, the default viewer for the
 * host OS, and a free local port. The records at the end of the file carry a session's parameters
 * and Build's output.
 */
using VellaTor.Core.Devices;
using VellaTor.Core.RemoteAccess;
using System.Globalization;
using System.Net.Sockets;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Builds the local part of the VellaTor-over-SSH VNC bridge.
/// </summary>
internal static class RemoteDesktopBridgeCommand
{
    internal const int StandardVncPort = 5900;
    /// <summary>
    /// Only the WindowsVnc profile uses this port; every other profile uses 5900.
    /// </summary>
    internal const int WindowsTigerVncPort = 5908;

    public static RemoteDesktopBridgeInstructions? Build(string deviceId, int vellaTorSshPort, string sshUsername, int remoteDesktopPort, RemoteDesktopViewerKind viewerKind, int localDesktopPort)
    {
        // Any port outside 1–65535 makes Build return null instead of instructions.
        if (vellaTorSshPort is < 1 or > 65535 ||
            remoteDesktopPort is < 1 or > 65535 ||
            localDesktopPort is < 1 or > 65535)
            return null;

        // If normalization yields null, the command carries the literal REMOTE_USERNAME text in
        // its -l argument.
        var username = TunnelProtocol.NormalizeSshUsername(sshUsername) ?? "REMOTE_USERNAME";
        var hostKeyAlias = RemoteAccessHostKeyAlias.Build(deviceId);
        var command = $"ssh -N -T -o ExitOnForwardFailure=yes -o ServerAliveInterval=30 " +
                      $"-o ServerAliveCountMax=3 -o HostKeyAlias={hostKeyAlias} " +
                      $"-o StrictHostKeyChecking=accept-new " +
                      $"-L 127.0.0.1:{localDesktopPort.ToString(CultureInfo.InvariantCulture)}:" +
                      $"127.0.0.1:{remoteDesktopPort.ToString(CultureInfo.InvariantCulture)} " +
                      $"-p {vellaTorSshPort.ToString(CultureInfo.InvariantCulture)} " +
                      $"-l \"{username}\" 127.0.0.1";
        var viewerAddress = viewerKind == RemoteDesktopViewerKind.TigerVnc
            ? "127.0.0.1::" + localDesktopPort.ToString(CultureInfo.InvariantCulture)
            : "vnc://127.0.0.1:" + localDesktopPort.ToString(CultureInfo.InvariantCulture);
        return new RemoteDesktopBridgeInstructions(command, viewerAddress, viewerKind, localDesktopPort, remoteDesktopPort);
    }

    public static RemoteDesktopServiceProfile ResolveServiceProfile(string? platform) =>
        DevicePlatform.Normalize(platform) switch
        {
            "windows" => RemoteDesktopServiceProfile.WindowsVnc,
            "macos" => RemoteDesktopServiceProfile.MacScreenSharing,
            "linux" => RemoteDesktopServiceProfile.LinuxVnc,
            _ => RemoteDesktopServiceProfile.CustomVnc,
        };

    public static int GetDefaultRemotePort(RemoteDesktopServiceProfile profile) =>
        profile == RemoteDesktopServiceProfile.WindowsVnc
            ? WindowsTigerVncPort
            : StandardVncPort;

    public static RemoteDesktopViewerKind GetDefaultViewer(bool isMacOS) =>
        isMacOS ? RemoteDesktopViewerKind.ScreenSharing : RemoteDesktopViewerKind.TigerVnc;

    public static int FindAvailableLocalPort()
    {
        // Port 0 asks the OS for any free loopback port. The listener is disposed on return, so
        // the returned port is no longer bound.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// One open VellaTor-over-SSH bridge to a device. <c>SshKeyPath</c> is the private key the
/// launcher's own ssh uses for the tunnel, or null when ssh authenticates by its own means
/// (agent, default keys).
/// </summary>
internal sealed record RemoteDesktopBridgeSession(
    string DeviceId,
    int VellaTorSshPort,
    string SshUsername,
    string RemotePlatform,
    int LocalDesktopPort,
    string? SshKeyPath = null);

internal sealed record RemoteDesktopBridgeInstructions(
    string Command,
    string ViewerAddress,
    RemoteDesktopViewerKind ViewerKind,
    int LocalPort,
    int RemotePort);
