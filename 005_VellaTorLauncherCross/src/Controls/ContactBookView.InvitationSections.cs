using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView
{
    /// <summary>The folder invitations this device has sent, as last loaded; empty until the first load.</summary>
    private IReadOnlyList<OutgoingFolderInvitationViewModel> _sentInvitations = Array.Empty<OutgoingFolderInvitationViewModel>();

    /// <summary>The health of the sent-invitation snapshot that <see cref="_sentInvitations"/> came from.</summary>
    private ContactSnapshotHealth _sentInvitationHealth;

    // Named parts of the page's invitation sections and empty state, moved from the held-out
    // layout twin (ContactBookView.Body), which builds and places them; until a layout places them
    // they stand alone, in that layout's initial state (panels and notices hidden).
    internal TextBlock InvitationsTitle = new() { TextWrapping = TextWrapping.Wrap };
    internal ItemsControl InvitationRows = new();
    internal Border SentInvitationsPanel = new() { IsVisible = false };
    internal TextBlock SentInvitationsTitle = new() { TextWrapping = TextWrapping.Wrap };
    internal TextBlock SentInvitationsWarning = new() { IsVisible = false, TextWrapping = TextWrapping.Wrap };
    internal ItemsControl SentInvitationRows = new();
    internal EmptyStateView ContactsEmptyState = new() { IsVisible = false };

    /// <summary>Raised when the user accepts a pending folder invitation; carries its <c>FolderId</c>.</summary>
    public event EventHandler<string>? AcceptFolderInvitationRequested;

    /// <summary>Raised when the user declines a pending folder invitation; carries its <c>FolderId</c>.</summary>
    public event EventHandler<string>? DeclineFolderInvitationRequested;

    private void AcceptInvitationClicked(object? sender, RoutedEventArgs e)
    {
        // As with decline: a row that cannot respond (a response is pending) raises nothing.
        if (sender is Button { DataContext: IncomingFolderInvitationViewModel inv } && inv.CanRespond)
            AcceptFolderInvitationRequested?.Invoke(this, inv.FolderId);
    }
}
