namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What the launcher needs to open a remote desktop viewer itself through an open SSH bridge: the
/// device, the local VellaTor SSH port and user, the host the tunnel's remote end forwards to, the
/// device's desktop port, the tunnel's private key (null for ssh's own defaults) and the viewer.
/// </summary>
internal sealed record ManagedRemoteDesktopRequest(
    string DeviceId,
    int VellaTorSshPort,
    string SshUsername,
    string SshHost,
    int RemoteDesktopPort,
    string? SshKeyPath,
    RemoteDesktopViewerKind Viewer);
