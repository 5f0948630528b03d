/*
 * Lifecycle phases of the remote browse listener, which is Off by default.
 */
namespace VellaTor.Launcher.Cross.Services;

public enum RemoteBrowseListenerPhase
{
    Off,
    WaitingForSession,
    Starting,
    Running,
    Failed,
}
