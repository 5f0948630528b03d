/*
 * Four states for the clipboard tab. Stream is the zero value and so the default.
 */
namespace VellaTor.Launcher.Cross.State;

public enum ClipboardTabState

{
    Stream,
    Empty,
    Offline,
    Error,
}
