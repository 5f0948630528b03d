/*
 * Builds the contacts page in code: class styles are registered first, then a scrolling stack
 * holds the header, the pending-membership banner, the members card, the revocation note, the
 * empty state and two initially hidden sections for approvals and sent invites. Helpers attach
 * localized text and dynamic resources, and the Leave Folder, Invite and Accept Membership buttons
 * are wired to their click handlers. Named controls are kept in fields and registered in a name
 * scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Contacts page: the folder's members, members awaiting approval and sent
/// invitations, with the invite / leave-folder / accept-membership actions.
/// </summary>
internal partial class ContactsView : UserControl
{
    internal TextBlock ContactsTitle;
    internal TextBlock FolderContextText;
    internal Button LeaveFolderButton;
    internal Button InviteButton;
    internal Border MembershipPendingBanner;
    internal Button AcceptMembershipButton;
    internal ItemsControl MembersList;
    internal TextBlock RevocationNote;
    internal EmptyStateView ContactsEmptyState;
    internal StackPanel PendingSection;
    internal TextBlock PendingTitle;
    internal ItemsControl PendingList;
    internal StackPanel PendingInvitesSection;
    internal TextBlock PendingInvitesTitle;
    internal ItemsControl PendingInvitesList;

    /// <summary>
    /// Styles go in before the tree is built so class selectors such as sectionName and
    /// contactsCard match the controls created below; the name scope is completed only after every
    /// named control exists.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sectionAnchor"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono")),
                new Setter(TextBlock.FontSizeProperty, 10.0),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg3Brush")),
                new Setter(TextBlock.LetterSpacingProperty, 0.8),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sectionName"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 17.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush")),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("contactsCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Ink2Brush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusCard")),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("contactRow"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush")),
                new Setter(Decorator.PaddingProperty, new Thickness(18, 14, 18, 14)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("avatar"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 36.0),
                new Setter(Layoutable.HeightProperty, 36.0),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(18)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            }
        });

        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 60), Spacing = 0 };
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = root
        };

        // Header: anchor, title, folder context and actions.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 20, 0, 14) };
        root.Children.Add(header);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        header.Children.Add(titleRow);
        titleRow.Children.Add(SectionAnchor("Contacts_Anchor"));

        var titleStack = new StackPanel { Spacing = 2 };
        titleRow.Children.Add(titleStack);

        ContactsTitle = new TextBlock { Name = "ContactsTitle" };
        Localize(ContactsTitle, TextBlock.TextProperty, "Contacts_Title");
        ContactsTitle.Classes.Add("sectionName");
        titleStack.Children.Add(ContactsTitle);

        FolderContextText = new TextBlock
        {
            Name = "FolderContextText",
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsVisible = false
        };
        Resource(FolderContextText, TextBlock.FontFamilyProperty, "FontMono");
        Resource(FolderContextText, TextBlock.ForegroundProperty, "Fg3Brush");
        titleStack.Children.Add(FolderContextText);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);

        LeaveFolderButton = new Button { Name = "LeaveFolderButton", VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        Localize(LeaveFolderButton, ContentControl.ContentProperty, "Contacts_LeaveFolder");
        LeaveFolderButton.Classes.Add("ghost");
        LeaveFolderButton.Classes.Add("sm");
        LeaveFolderButton.Click += LeaveFolderClicked;
        actions.Children.Add(LeaveFolderButton);

        InviteButton = new Button { Name = "InviteButton", VerticalAlignment = VerticalAlignment.Center };
        Localize(InviteButton, ContentControl.ContentProperty, "Contacts_Invite");
        InviteButton.Classes.Add("primary");
        InviteButton.Classes.Add("sm");
        InviteButton.Click += InviteClicked;
        actions.Children.Add(InviteButton);

        // Banner shown while the user's own membership awaits acceptance.
        MembershipPendingBanner = new Border
        {
            Name = "MembershipPendingBanner",
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 14)
        };
        Resource(MembershipPendingBanner, Border.BackgroundProperty, "WaitingSurfaceBrush");
        Resource(MembershipPendingBanner, Border.BorderBrushProperty, "WaitingBrush");
        Resource(MembershipPendingBanner, Border.CornerRadiusProperty, "RadiusCard");
        root.Children.Add(MembershipPendingBanner);

        var bannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        MembershipPendingBanner.Child = bannerGrid;

        var bannerText = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        bannerGrid.Children.Add(bannerText);

        var bannerTitle = new TextBlock { FontSize = 13, FontWeight = FontWeight.Medium };
        Localize(bannerTitle, TextBlock.TextProperty, "Contacts_MembershipPending_Title");
        Resource(bannerTitle, TextBlock.ForegroundProperty, "WaitingBrush");
        bannerText.Children.Add(bannerTitle);

        var bannerBody = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        Localize(bannerBody, TextBlock.TextProperty, "Contacts_MembershipPending_Body");
        Resource(bannerBody, TextBlock.ForegroundProperty, "Fg2Brush");
        bannerText.Children.Add(bannerBody);

        AcceptMembershipButton = new Button { Name = "AcceptMembershipButton", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(AcceptMembershipButton, 1);
        Localize(AcceptMembershipButton, ContentControl.ContentProperty, "Contacts_AcceptMembership");
        AcceptMembershipButton.Classes.Add("primary");
        AcceptMembershipButton.Classes.Add("sm");
        AcceptMembershipButton.Click += AcceptMembershipClicked;
        bannerGrid.Children.Add(AcceptMembershipButton);

        // Members card: column headers and the member list.
        var membersCard = new Border();
        membersCard.Classes.Add("contactsCard");
        root.Children.Add(membersCard);

        var membersStack = new StackPanel { Spacing = 0 };
        membersCard.Child = membersStack;

        var columnHeaderBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 10, 18, 10)
        };
        Resource(columnHeaderBorder, Border.BorderBrushProperty, "LineBrush");
        membersStack.Children.Add(columnHeaderBorder);

        var columnHeaders = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,100,100,Auto"), ColumnSpacing = 10 };
        columnHeaderBorder.Child = columnHeaders;

        var nameHeader = ColumnHeader("Contacts_ColName");
        Grid.SetColumn(nameHeader, 1);
        columnHeaders.Children.Add(nameHeader);

        var roleHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(roleHeader, 2);
        columnHeaders.Children.Add(roleHeader);

        var roleText = ColumnHeader("Contacts_ColRole");
        roleText.VerticalAlignment = VerticalAlignment.Center;
        roleHeader.Children.Add(roleText);

        roleHeader.Children.Add(new HelpHint
        {
            HelpTitle = "Member roles",
            Summary = "Roles set what each person can do in a shared folder. Reader can view and download; Editor can also add and change files; Owner has full control, including inviting and removing members.",
            Url = "https://vellator.example/help/member-roles"
        });

        var lastSeenHeader = ColumnHeader("Contacts_ColLastSeen");
        Grid.SetColumn(lastSeenHeader, 3);
        columnHeaders.Children.Add(lastSeenHeader);

        MembersList = new ItemsControl
        {
            Name = "MembersList",
            ItemTemplate = new FuncDataTemplate<MemberViewModel>((member, _) => BuildMemberRow(member))
        };
        membersStack.Children.Add(MembersList);

        RevocationNote = new TextBlock
        {
            Name = "RevocationNote",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 12, 2, 0)
        };
        Localize(RevocationNote, TextBlock.TextProperty, "Manage_Revocation_Note");
        Resource(RevocationNote, TextBlock.ForegroundProperty, "Fg3Brush");
        root.Children.Add(RevocationNote);

        ContactsEmptyState = new EmptyStateView
        {
            Name = "ContactsEmptyState",
            IconKind = "contacts",
            IsVisible = false,
            Margin = new Thickness(0, 14, 0, 0)
        };
        Localize(ContactsEmptyState, EmptyStateView.HeadlineProperty, "Contacts_Empty_Headline");
        Localize(ContactsEmptyState, EmptyStateView.BodyProperty, "Contacts_Empty_Body");
        Localize(ContactsEmptyState, EmptyStateView.PrimaryCtaTextProperty, "Contacts_Empty_Cta");
        root.Children.Add(ContactsEmptyState);

        // Members awaiting approval.
        PendingSection = new StackPanel { Name = "PendingSection", IsVisible = false, Margin = new Thickness(0, 24, 0, 0) };
        root.Children.Add(PendingSection);

        var pendingHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 0, 0, 14) };
        PendingSection.Children.Add(pendingHeader);
        pendingHeader.Children.Add(SectionAnchor("Contacts_PendingApproval_Anchor"));

        PendingTitle = new TextBlock { Name = "PendingTitle", VerticalAlignment = VerticalAlignment.Bottom };
        Localize(PendingTitle, TextBlock.TextProperty, "Contacts_PendingApproval_Title_Count");
        PendingTitle.Classes.Add("sectionName");
        pendingHeader.Children.Add(PendingTitle);

        var pendingCard = new Border();
        pendingCard.Classes.Add("contactsCard");
        PendingSection.Children.Add(pendingCard);

        PendingList = new ItemsControl
        {
            Name = "PendingList",
            ItemTemplate = new FuncDataTemplate<MemberViewModel>((member, _) => BuildPendingRow(member))
        };
        pendingCard.Child = PendingList;

        // Invitations sent and not yet answered.
        PendingInvitesSection = new StackPanel { Name = "PendingInvitesSection", IsVisible = false, Margin = new Thickness(0, 24, 0, 0) };
        root.Children.Add(PendingInvitesSection);

        var invitesHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 0, 0, 14) };
        PendingInvitesSection.Children.Add(invitesHeader);
        invitesHeader.Children.Add(SectionAnchor("Contacts_SentInvites_Anchor"));

        PendingInvitesTitle = new TextBlock { Name = "PendingInvitesTitle", VerticalAlignment = VerticalAlignment.Bottom };
        Localize(PendingInvitesTitle, TextBlock.TextProperty, "Contacts_SentInvites_Title_Count");
        PendingInvitesTitle.Classes.Add("sectionName");
        invitesHeader.Children.Add(PendingInvitesTitle);

        var invitesCard = new Border();
        invitesCard.Classes.Add("contactsCard");
        PendingInvitesSection.Children.Add(invitesCard);

        PendingInvitesList = new ItemsControl
        {
            Name = "PendingInvitesList",
            ItemTemplate = new FuncDataTemplate<PendingInviteViewModel>((invite, _) => BuildPendingInviteRow(invite))
        };
        invitesCard.Child = PendingInvitesList;

        var nameScope = new NameScope();
        nameScope.Register("ContactsTitle", ContactsTitle);
        nameScope.Register("FolderContextText", FolderContextText);
        nameScope.Register("LeaveFolderButton", LeaveFolderButton);
        nameScope.Register("InviteButton", InviteButton);
        nameScope.Register("MembershipPendingBanner", MembershipPendingBanner);
        nameScope.Register("AcceptMembershipButton", AcceptMembershipButton);
        nameScope.Register("MembersList", MembersList);
        nameScope.Register("RevocationNote", RevocationNote);
        nameScope.Register("ContactsEmptyState", ContactsEmptyState);
        nameScope.Register("PendingSection", PendingSection);
        nameScope.Register("PendingTitle", PendingTitle);
        nameScope.Register("PendingList", PendingList);
        nameScope.Register("PendingInvitesSection", PendingInvitesSection);
        nameScope.Register("PendingInvitesTitle", PendingInvitesTitle);
        nameScope.Register("PendingInvitesList", PendingInvitesList);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static TextBlock SectionAnchor(string key)
    {
        // Bottom alignment lines the anchor up with the section title placed beside it.
        var anchor = new TextBlock { VerticalAlignment = VerticalAlignment.Bottom };
        Localize(anchor, TextBlock.TextProperty, key);
        anchor.Classes.Add("sectionAnchor");
        return anchor;
    }

    private static TextBlock ColumnHeader(string key)
    {
        var text = new TextBlock { FontSize = 9, LetterSpacing = 0.6 };
        Localize(text, TextBlock.TextProperty, key);
        Resource(text, TextBlock.FontFamilyProperty, "FontMono");
        Resource(text, TextBlock.ForegroundProperty, "Fg3Brush");
        return text;
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension may return a binding, which is attached so the property follows it, or a
        // plain value, which is set once.
        object value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static void Resource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The property follows the resource, so it updates when the resource changes.
        target.Bind(property, new DynamicResourceExtension(key));
    }
}
