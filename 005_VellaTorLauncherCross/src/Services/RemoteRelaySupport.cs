/*
 * Remote desktop service profiles for each platform, and the viewer kinds used.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum RemoteDesktopServiceProfile
{
    WindowsVnc,
    MacScreenSharing,
    LinuxVnc,
    CustomVnc,
}

internal enum RemoteDesktopViewerKind
{
    TigerVnc,
    ScreenSharing,
}
