/*
 * Statuses for reading a stored credential. Found is the zero value and so the default.
 */
using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal enum RemoteDesktopCredentialReadStatus
{
    Found,
    Missing,
    Unavailable,
    Corrupt,
}
