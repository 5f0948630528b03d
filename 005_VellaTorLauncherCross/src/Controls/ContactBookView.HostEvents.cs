using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The contact book as its host drives it: the account snapshot it renders, the card and
/// chip requests it raises, the folder operation states and the invitation action error.
/// </summary>
public partial class ContactBookView
{
    public static readonly DirectProperty<ContactBookView, IReadOnlyList<ContactCardViewModel>> CardsProperty =
        AvaloniaProperty.RegisterDirect<ContactBookView, IReadOnlyList<ContactCardViewModel>>(
            nameof(Cards), view => view.Cards);

    public static readonly DirectProperty<ContactBookView, string?> InvitationActionErrorProperty =
        AvaloniaProperty.RegisterDirect<ContactBookView, string?>(
            nameof(InvitationActionError), view => view.InvitationActionError);

    public static readonly DirectProperty<ContactBookView, ContactSnapshotHealth> SnapshotHealthProperty =
        AvaloniaProperty.RegisterDirect<ContactBookView, ContactSnapshotHealth>(
            nameof(SnapshotHealth), view => view.SnapshotHealth);

    private IReadOnlyList<ContactCardViewModel> _cards = Array.Empty<ContactCardViewModel>();
    private string? _invitationActionError;
    private ContactSnapshotHealth _snapshotHealth;
    private IReadOnlyDictionary<string, string?> _folderOperationStatus =
        new Dictionary<string, string?>(StringComparer.Ordinal);

    /// <summary>Raised to share a folder with a contact; carries the contact's user id.</summary>
    public event EventHandler<string>? ShareWithContactRequested;

    /// <summary>Raised to send a file to a contact; carries the contact's user id.</summary>
    public event EventHandler<string>? SendFileToContactRequested;

    /// <summary>Raised to review a contact's security code; carries the contact's user id.</summary>
    public event EventHandler<string>? SecurityReviewRequested;

    public event EventHandler<ContactCardViewModel>? RemoveContactRequested;
    public event EventHandler<ContactCardViewModel>? BlockContactRequested;
    public event EventHandler<ContactCardViewModel>? UnblockContactRequested;

    /// <summary>Raised from a folder chip on a card: the folder's access panel, for that contact.</summary>
    public event EventHandler<(string FolderId, string ContactUserId)>? FolderAccessRequested;

    /// <summary>Raised from a seat holder row: the folder through which the holder takes a seat.</summary>
    public event EventHandler<(string FolderId, string UserId)>? ParticipantHolderAccessRequested;

    /// <summary>
    /// Fires when the operator clicks the add-contact button.
    /// </summary>
    public event EventHandler? AddContactRequested;

    /// <summary>Raised when the user asks to retry a contact snapshot load that failed.</summary>
    public event EventHandler? RetryLoadRequested;

    /// <summary>The cards as last rendered, in display order.</summary>
    public IReadOnlyList<ContactCardViewModel> Cards
    {
        get => _cards;
        private set => SetAndRaise(CardsProperty, ref _cards, value);
    }

    /// <summary>The message of the last accept or decline that failed, or null.</summary>
    public string? InvitationActionError
    {
        get => _invitationActionError;
        private set => SetAndRaise(InvitationActionErrorProperty, ref _invitationActionError, value);
    }

    /// <summary>How fresh the snapshot the cards came from is.</summary>
    public ContactSnapshotHealth SnapshotHealth
    {
        get => _snapshotHealth;
        private set => SetAndRaise(SnapshotHealthProperty, ref _snapshotHealth, value);
    }

    /// <summary>The relay's error code of the last failed refresh, or null.</summary>
    public string? LastErrorCode { get; private set; }

    /// <summary>The folders of the snapshot, with local activations overlaid.</summary>
    public IReadOnlyList<FolderAccessItem> Folders { get; private set; } = Array.Empty<FolderAccessItem>();

    /// <summary>Collaborator seats in use and the plan's limit; -1 when unknown.</summary>
    public int ActiveCollaborators { get; private set; } = -1;
    public int CollaboratorLimit { get; private set; } = -1;

    /// <summary>Whether the relay takes files and clipboard items for contacts.</summary>
    public bool ContactSendAvailable { get; private set; }
    public bool ContactClipboardAvailable { get; private set; }

    /// <summary>Whether any snapshot was ever loaded, so "no contacts" can be told from "not loaded".</summary>
    public bool HasEverLoaded { get; private set; }

    /// <summary>
    /// The control that raised the last folder access request, so the access drawer can return
    /// focus to it when it closes.
    /// </summary>
    public IInputElement? FolderAccessFocusTarget { get; private set; }

    /// <summary>
    /// Renders the account snapshot: one card per contact that is not removed, self excluded,
    /// each with a chip per folder the contact can reach (a pending chip for an invitation not yet
    /// accepted), ordered by name; and one invitation row per folder awaiting this account's answer.
    /// </summary>
    public void Load(
        IReadOnlyList<ContactListItem> contacts,
        ContactSnapshotHealth health,
        string? lastErrorCode,
        IReadOnlyList<FolderAccessItem> folders,
        int activeCollaborators,
        int collaboratorLimit,
        bool contactSendAvailable,
        bool contactClipboardAvailable,
        bool hasEverLoaded)
    {
        Folders = folders ?? Array.Empty<FolderAccessItem>();
        LastErrorCode = lastErrorCode;
        ActiveCollaborators = activeCollaborators;
        CollaboratorLimit = collaboratorLimit;
        ContactSendAvailable = contactSendAvailable;
        ContactClipboardAvailable = contactClipboardAvailable;
        HasEverLoaded = hasEverLoaded;
        SnapshotHealth = health;
        Cards = (contacts ?? Array.Empty<ContactListItem>())
            .Where(contact => !string.IsNullOrWhiteSpace(contact.ContactUserId)
                && contact.Status != ContactStatus.Removed)
            .Select(BuildCard)
            .OrderBy(card => card.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // The folders this account was invited to and has not answered yet, with who invited.
        InvitationRows.ItemsSource = Folders
            .Where(folder => folder.IsMyMembershipPending)
            .Select(folder => new IncomingFolderInvitationViewModel(folder.FolderId, folder.DisplayName, folder.OwnerDisplayName))
            .ToArray();
    }

    private static ContactCardViewModel BuildCard(ContactListItem contact)
    {
        var name = string.IsNullOrWhiteSpace(contact.Nickname) && string.IsNullOrWhiteSpace(contact.DisplayName)
            ? contact.Email ?? contact.ContactUserId
            : contact.EffectiveName;
        var chips = contact.FolderAccesses
            .Where(access => !string.IsNullOrWhiteSpace(access.FolderId)
                && access.State is not MembershipState.None)
            .GroupBy(access => access.FolderId, StringComparer.Ordinal)
            .Select(group => new ContactFolderChipViewModel
            {
                FolderId = group.Key,
                Label = group.First().FolderDisplayName,
                // A folder is pending only while no accepted access to it exists.
                IsPending = group.All(access => access.State == MembershipState.Pending),
            })
            .ToArray();
        var accepted = contact.FolderAccesses
            .FirstOrDefault(access => access.State is MembershipState.Active or MembershipState.Accepted
                or MembershipState.Committed or MembershipState.Member or MembershipState.AdminManagedMember)?.FolderId;
        return new ContactCardViewModel
        {
            ContactUserId = contact.ContactUserId,
            DisplayName = name,
            Chips = chips,
            IsWarning = contact.Status == ContactStatus.Blocked,
            IsPeerOnboarded = contact.Status == ContactStatus.Active,
            AcceptedFolder = accepted,
            InviteSent = chips.Length > 0,
            InviteEmail = contact.Email,
        };
    }

    /// <summary>The rendered card of a contact, or null when the page does not show it.</summary>
    public ContactCardViewModel? FindRenderedCard(string contactUserId) =>
        Cards.FirstOrDefault(card => string.Equals(card.ContactUserId, contactUserId, StringComparison.Ordinal));

    /// <summary>
    /// Takes the running folder operations' status keys (saving, deleting, ...) for the folders the
    /// cards show; a folder without a running operation has none.
    /// </summary>
    public void ApplyFolderOperationStates(Func<string, string?> statusKeyFor)
    {
        var states = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var folderId in Cards.SelectMany(card => card.Chips)
                     .Select(chip => chip.FolderId)
                     .Concat(Folders.Select(folder => folder.FolderId))
                     .Where(id => !string.IsNullOrWhiteSpace(id))
                     .Distinct(StringComparer.Ordinal))
        {
            if (statusKeyFor(folderId!) is { Length: > 0 } key)
                states[folderId!] = key;
        }
        _folderOperationStatus = states;
    }

    /// <summary>The status key of the operation running on a folder, or null.</summary>
    public string? FolderOperationStatusKey(string folderId) =>
        _folderOperationStatus.TryGetValue(folderId, out var key) ? key : null;

    public void ShowInvitationActionError(string message) =>
        InvitationActionError = string.IsNullOrWhiteSpace(message) ? null : message;

    public void ClearInvitationActionError() => InvitationActionError = null;

    /// <summary>A folder chip on a card: opens that folder's access for the card's contact.</summary>
    private void FolderChipClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: ContactFolderChipViewModel { FolderId: { Length: > 0 } folderId } } chip)
            return;
        var card = CardOf(chip);
        if (card is null)
            return;
        FolderAccessFocusTarget = chip;
        FolderAccessRequested?.Invoke(this, (folderId, card.ContactUserId));
        e.Handled = true;
    }

    /// <summary>The card a control inside a card template belongs to.</summary>
    private static ContactCardViewModel? CardOf(Control control)
    {
        for (var current = control.Parent as Control; current is not null; current = current.Parent as Control)
        {
            if (current.DataContext is ContactCardViewModel card)
                return card;
        }
        return null;
    }

    private void AddContactClicked(object? sender, RoutedEventArgs e)
    {
        AddContactRequested?.Invoke(this, EventArgs.Empty);
    }

    // The card menu's entries raise the host's requests for the card they were opened on.
    internal void RequestShareWith(ContactCardViewModel card) => ShareWithContactRequested?.Invoke(this, card.ContactUserId);
    internal void RequestSendFileTo(ContactCardViewModel card) => SendFileToContactRequested?.Invoke(this, card.ContactUserId);
    internal void RequestSecurityReview(ContactCardViewModel card) => SecurityReviewRequested?.Invoke(this, card.ContactUserId);
    internal void RequestRemove(ContactCardViewModel card) => RemoveContactRequested?.Invoke(this, card);
    internal void RequestBlock(ContactCardViewModel card, bool blocked)
    {
        if (blocked)
            BlockContactRequested?.Invoke(this, card);
        else
            UnblockContactRequested?.Invoke(this, card);
    }
    internal void RequestParticipantHolderAccess(string folderId, string userId) =>
        ParticipantHolderAccessRequested?.Invoke(this, (folderId, userId));
    internal void RequestRetryLoad() => RetryLoadRequested?.Invoke(this, EventArgs.Empty);
}
