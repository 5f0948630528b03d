namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Display model for one card in the contact book: the contact, the folders it can reach, and the
/// invite the card's primary action works on.
/// </summary>
public sealed class ContactCardViewModel
{
    public string ContactUserId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>Folder access shown on the card; its count is the access a removal revokes.</summary>
    public IReadOnlyList<ContactFolderChipViewModel> Chips { get; init; } = [];
    /// <summary>A placeholder card that stands for no contact and takes no keyboard action.</summary>
    public bool IsEmpty { get; init; }
    /// <summary>The card of the signed-in account itself.</summary>
    public bool IsSelf { get; init; }
    /// <summary>A card flagged with a problem; it cannot be renamed.</summary>
    public bool IsWarning { get; init; }
    /// <summary>The contact already finished onboarding, so an invite goes straight to folder creation.</summary>
    public bool IsPeerOnboarded { get; init; }
    /// <summary>The folder the contact accepted; null until an invite was accepted.</summary>
    public string? AcceptedFolder { get; init; }
    public bool InviteSent { get; init; }
    public ContactInviteActionKind InviteAction { get; init; }
    /// <summary>The invite work item the card's invite actions act on.</summary>
    public string? WorkItemId { get; init; }
    public string? InviteProfile { get; init; }
    public string? InvitePeerLabel { get; init; }
    public string? InviteRequestedFolder { get; init; }
    public string? InviteEmail { get; init; }
    public string? InvitePhone { get; init; }
    /// <summary>The text a secondary click copies, ahead of the invite phone and e-mail.</summary>
    public string? SecondaryClickTarget { get; init; }
}
