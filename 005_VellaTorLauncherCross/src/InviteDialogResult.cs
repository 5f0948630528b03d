namespace VellaTor.Launcher.Cross;

/// <summary>
/// What the invite dialog ended with. DialogClosed is zero: the dialog was closed before any action.
/// </summary>
internal enum InviteDialogResult
{
    DialogClosed,
    Cancelled,
    LinkCopied,
    LinkCopyFailed,
    NewLinkRequested,
    InviteRevoked,
    RevokedClosed,
}
