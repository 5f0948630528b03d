using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The page's plainest layout over the parts the built pieces keep (its full layout stands in the
/// held-out twin ContactBookView.Body): the add-contact button, the contact cards by name with their
/// nickname, blocked state, security review, block or unblock and remove actions, the empty state, the pending folder
/// invitations with their accept and decline rows, and the sent invitations panel; the sent
/// invitation rows (with their Access action) and the cards' folder chips are the first commit's
/// row builders (XamlClosure_3).
/// </summary>
public partial class ContactBookView
{
    /// <summary>Raised from a card's nickname action; carries the contact's user id.</summary>
    public event EventHandler<string>? NicknameRequested;

    public ContactBookView()
    {
        var rowServices = new RowServices(this);
        var addContact = new Button { Name = "AddContactButton", [!ContentControl.ContentProperty] = TrExtension.Binding("Main_InviteAddContactCta") };
        addContact.Click += AddContactClicked;
        var cards = new ItemsControl
        {
            Name = "ContactCards",
            ItemTemplate = new FuncDataTemplate<ContactCardViewModel>((_, _) => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(ContactCardViewModel.DisplayName)) },
                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = TrExtension.Binding("Contacts_Card_Blocked"), [!IsVisibleProperty] = new Binding(nameof(ContactCardViewModel.IsWarning)) },
                    CardAction("Contacts_Nickname", card => NicknameRequested?.Invoke(this, card.ContactUserId)),
                    CardAction("Transfers_Action_ReviewSecurity", RequestSecurityReview),
                    CardAction("Transfers_Offer_Block", card => RequestBlock(card, true), "!" + nameof(ContactCardViewModel.IsWarning)),
                    CardAction("Contacts_Unblock", card => RequestBlock(card, false), nameof(ContactCardViewModel.IsWarning)),
                    CardAction("Contacts_Remove", RequestRemove),
                    // The card's folder chips, from the first commit's row builders.
                    new ItemsControl
                    {
                        ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_3.Build_6(rowServices)),
                        ItemTemplate = new FuncDataTemplate<ContactFolderChipViewModel>((_, _) => (Control)XamlClosure_3.Build_7(rowServices)),
                        [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(ContactCardViewModel.Chips)),
                    },
                },
            }),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(Cards)) { Source = this });
        InvitationRows.ItemTemplate = new FuncDataTemplate<IncomingFolderInvitationViewModel>((_, _) => BuildInvitationRow(null!));
        SentInvitationRows.ItemTemplate = new FuncDataTemplate<OutgoingFolderInvitationViewModel>((_, _) =>
            (Control)XamlClosure_3.Build_3(rowServices));
        SentInvitationsPanel.Child = new StackPanel { Spacing = 4, Children = { SentInvitationsTitle, SentInvitationsWarning, SentInvitationRows } };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children = { addContact, cards, ContactsEmptyState, InvitationsTitle, InvitationRows, SentInvitationsPanel },
            },
        };
    }

    /// <summary>What the row builders ask of their service provider: this view as the root object.</summary>
    private sealed class RowServices(ContactBookView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    /// <summary>A card's action button: raises its request for the card it stands on; shown while the card's <paramref name="shownWhen"/> path holds.</summary>
    private static Button CardAction(string key, Action<ContactCardViewModel> request, string? shownWhen = null)
    {
        var button = new Button { [!ContentControl.ContentProperty] = TrExtension.Binding(key) };
        if (shownWhen is not null)
            button.Bind(IsVisibleProperty, new Binding(shownWhen));
        button.Classes.Add("ghost");
        button.Classes.Add("sm");
        button.Click += (_, _) =>
        {
            if (button.DataContext is ContactCardViewModel card)
                request(card);
        };
        return button;
    }
}
