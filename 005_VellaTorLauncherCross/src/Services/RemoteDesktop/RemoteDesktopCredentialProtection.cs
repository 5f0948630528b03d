/*
 * Lists the kinds of protection for remote-desktop credentials. Unavailable is the zero value, so
 * an unset value reads as Unavailable.
 */
using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal enum RemoteDesktopCredentialProtection
{
    Unavailable,
    WindowsDpapi,
    MacKeychain,
    LinuxSecretService,
    InMemoryTestDouble,
}
