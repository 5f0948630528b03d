/*
 * Converts RemoteDesktopState values to lowercase snake_case wire tokens and back. Parse matches
 * tokens case-sensitively, so "Ready", null or any unknown token becomes Disabled.
 */
namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Conversions between <see cref="RemoteDesktopState"/> and the public Remote Desktop state string.
/// </summary>
public static class RemoteDesktopStateExtensions
{
    /// <summary>
    /// The default arm turns a value outside the named members, such as a cast integer, into
    /// "disabled". Every named state gives the token Parse expects, so Parse(s.ToWire()) returns s
    /// for each of them.
    /// </summary>
    public static string ToWire(this RemoteDesktopState state) => state switch
    {
        RemoteDesktopState.Disabled => "disabled",
        RemoteDesktopState.SetupRequired => "setup_required",
        RemoteDesktopState.Probing => "probing",
        RemoteDesktopState.Ready => "ready",
        RemoteDesktopState.BackendUnreachable => "backend_unreachable",
        RemoteDesktopState.AuthFailed => "auth_failed",
        RemoteDesktopState.UnsupportedAuth => "unsupported_auth",
        RemoteDesktopState.Unhealthy => "unhealthy",
        _ => "disabled",
    };

    /// <summary>
    /// Parses a wire state. Unknown tokens fall back to <see cref="RemoteDesktopState.Disabled"/>.
    /// </summary>
    public static RemoteDesktopState Parse(string? wire) => wire switch
    {
        "setup_required" => RemoteDesktopState.SetupRequired,
        "probing" => RemoteDesktopState.Probing,
        "ready" => RemoteDesktopState.Ready,
        "backend_unreachable" => RemoteDesktopState.BackendUnreachable,
        "auth_failed" => RemoteDesktopState.AuthFailed,
        "unsupported_auth" => RemoteDesktopState.UnsupportedAuth,
        "unhealthy" => RemoteDesktopState.Unhealthy,
        _ => RemoteDesktopState.Disabled,
    };
}
