/*
 * Remote access states: validating the tunnel before connecting, copying a connect command, and a
 * target's availability. Offline aliases TargetOffline, and the copy results add cases for no
 * clipboard and a missing username.
 */
namespace VellaTor.Launcher.Cross.Services;

public enum RemoteAccessTunnelValidationStatus
{
    Ready,
    TunnelClosed,
    TargetOffline,
    UsernameUnavailable,
    TargetUnverified,
    ListenerUnavailable,

    // The connect flow's name for TargetOffline.
    Offline = TargetOffline,
}

public enum RemoteAccessCommandCopyResult
{
    Copied,
    CopiedWithoutUsername,
    TunnelClosed,
    TargetOffline,
    UsernameUnavailable,
    TargetUnverified,
    ListenerUnavailable,
    ClipboardUnavailable,
}

public enum RemoteTargetAvailability
{
    Unverified,
    Offline,
    UsernameUnavailable,
    Ready,
}
