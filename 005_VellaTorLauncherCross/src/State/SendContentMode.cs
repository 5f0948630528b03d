/*
 * Two kinds of content to send. File is the zero value and so the default.
 */
namespace VellaTor.Launcher.Cross.State;

public enum SendContentMode
{
    File,
    Clipboard,
}
