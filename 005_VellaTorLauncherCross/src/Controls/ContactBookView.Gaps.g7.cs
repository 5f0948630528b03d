using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView
{
    /// <summary>The folder invitations this device has sent, as last loaded; empty until the first load.</summary>
    private IReadOnlyList<OutgoingFolderInvitationViewModel> _sentInvitations = Array.Empty<OutgoingFolderInvitationViewModel>();

    /// <summary>The health of the sent-invitation snapshot that <see cref="_sentInvitations"/> came from.</summary>
    private ContactSnapshotHealth _sentInvitationHealth;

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
