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
}
