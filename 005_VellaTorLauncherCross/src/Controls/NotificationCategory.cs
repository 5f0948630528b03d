namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Kind of an in-app or native notification; Info is zero.
/// </summary>
public enum NotificationCategory
{
    Info,
    Attention,
    ActionCompleted,
    ClipboardReceived,
    FileIncoming,
    FileReceived,
    FolderInvitation,
    ShellActionDone,
    ShellActionFailed,
    ShellActionFailure,
    ShellActionResult,
    ShellActionWorking,
    SyncDownload,
}
