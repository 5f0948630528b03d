namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// What a contact card's primary action does with the card's invite. None leaves the card without
/// an invite action; the contact book then opens the invite flow only for a requested folder.
/// </summary>
public enum ContactInviteActionKind
{
    None,
    Invite,
    RestoreSend,
    Rotate,
    Retry,
    Cancel,
    Dismiss
}
