namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Disabled is 0, so default(RemoteDesktopState) means Disabled.
/// </summary>
public enum RemoteDesktopState
{
    Disabled,
    SetupRequired,
    Probing,
    Ready,
    BackendUnreachable,
    AuthFailed,
    UnsupportedAuth,
    /// <summary>The backend answers but is not fit to serve a session.</summary>
    Unhealthy,
    // Names the launcher uses for the backend's credential and auth-method refusals.
    BackendRejectedCredential = AuthFailed,
    BackendUnsupportedAuth = UnsupportedAuth,
}
