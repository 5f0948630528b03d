/*
 * Compile-time flag, set to false, for whether automatically captured clipboard content is saved
 * to history.
 */
namespace VellaTor.Core.Clipboard;

public static class ClipboardHistoryPolicy
{
    public const bool SaveAutomaticClipboardToHistory = false;
}
