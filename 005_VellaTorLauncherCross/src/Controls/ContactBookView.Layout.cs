using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The page's plainest layout over the parts the built pieces keep (its full layout stands in the
/// held-out twin ContactBookView.2): the contact cards by name, the empty state, the pending
/// folder invitations with their accept and decline rows, and the sent invitations panel.
/// </summary>
public partial class ContactBookView
{
    public ContactBookView()
    {
        var cards = new ItemsControl
        {
            Name = "ContactCards",
            ItemTemplate = new FuncDataTemplate<ContactCardViewModel>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(ContactCardViewModel.DisplayName)) }),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(Cards)) { Source = this });
        InvitationRows.ItemTemplate = new FuncDataTemplate<IncomingFolderInvitationViewModel>((_, _) => BuildInvitationRow(null!));
        SentInvitationRows.ItemTemplate = new FuncDataTemplate<OutgoingFolderInvitationViewModel>((_, _) =>
            new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(OutgoingFolderInvitationViewModel.FolderDisplayName)) });
        SentInvitationsPanel.Child = new StackPanel { Spacing = 4, Children = { SentInvitationsTitle, SentInvitationsWarning, SentInvitationRows } };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children = { cards, ContactsEmptyState, InvitationsTitle, InvitationRows, SentInvitationsPanel },
            },
        };
    }
}
