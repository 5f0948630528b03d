/*
 * Four tray states. Healthy is the zero value and so the default.
 */
namespace VellaTor.Launcher.Cross.State;

public enum MenubarTrayState
{
    Healthy,
    Offline,
    Paused,
    Error,
}
