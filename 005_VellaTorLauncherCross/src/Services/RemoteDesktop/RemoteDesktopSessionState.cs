namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Lifecycle phase of one remote-desktop attempt.
/// </summary>
internal enum RemoteDesktopSessionState
{
    /// <summary>
    /// Idle is the default value; Failed and Connected are separate end phases of one attempt.
    /// </summary>
    Idle,
    CheckingCapability,
    Authorizing,
    AuthenticatingBackend,
    WaitingForViewer,
    Connected,
    Disconnecting,
    Failed,
}
