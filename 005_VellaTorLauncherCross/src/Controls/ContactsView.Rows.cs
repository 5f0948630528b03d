using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The list rows of the contacts page, built in code like the page itself: a member row on the
/// header's grid (avatar, name, role, last seen, actions), a member awaiting approval, and a sent
/// invitation (the page's own pending-invite template). Action buttons carry their target in Tag
/// and the member as DataContext, as the click handlers read them.
/// </summary>
internal partial class ContactsView
{
    private Control BuildMemberRow(MemberViewModel member)
    {
        var row = RowBorder();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,100,100,Auto"), ColumnSpacing = 10 };
        row.Child = grid;

        grid.Children.Add(Avatar(member.Initials, member.AvatarColor));

        var info = NameBlock(member.DisplayName, member.EmailLine, member.HasEmailLine, member.AccountSourceText);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var roleChip = new Border
        {
            Background = member.RoleChipBg,
            BorderBrush = member.RoleChipBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = member.RoleDisplay, FontSize = 10.5, Foreground = member.RoleChipFg },
        };
        Grid.SetColumn(roleChip, 2);
        grid.Children.Add(roleChip);

        var lastSeen = new TextBlock { Text = member.LastSeenText, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        Resource(lastSeen, TextBlock.ForegroundProperty, "Fg3Brush");
        Grid.SetColumn(lastSeen, 3);
        grid.Children.Add(lastSeen);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 4);
        grid.Children.Add(actions);
        if (member.CanNickname)
            actions.Children.Add(ActionButton("Contacts_Nickname", member.UserId, member, NicknameClicked));
        if (member.CanChangeToReader)
            actions.Children.Add(ActionButton("Contacts_MakeReader", "viewer", member, ChangeRoleClicked));
        if (member.CanChangeToEditor)
            actions.Children.Add(ActionButton("Contacts_MakeEditor", "member", member, ChangeRoleClicked));
        if (member.CanRemove)
            actions.Children.Add(ActionButton("Contacts_Remove", member.UserId, member, RemoveMemberClicked));
        return row;
    }

    private Control BuildPendingRow(MemberViewModel member)
    {
        var row = RowBorder();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,Auto"), ColumnSpacing = 10 };
        row.Child = grid;

        var avatar = Avatar(member.Initials, null);
        Resource(avatar, Border.BackgroundProperty, "WaitingSurfaceBrush");
        Resource(avatar, Border.BorderBrushProperty, "WaitingBrush");
        grid.Children.Add(avatar);

        var info = NameBlock(member.DisplayName, member.EmailLine, member.HasEmailLine, member.AccountSourceText);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        var status = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
        Localize(status, TextBlock.TextProperty, "Contacts_PendingApproval_Status");
        Resource(status, TextBlock.FontFamilyProperty, "FontMono");
        Resource(status, TextBlock.ForegroundProperty, "WaitingBrush");
        actions.Children.Add(status);
        // A pending member can be turned away by whoever may manage members.
        if (member.CanManageMember)
            actions.Children.Add(ActionButton("Contacts_Remove", member.UserId, member, RemoveMemberClicked));
        return row;
    }

    private Control BuildPendingInviteRow(PendingInviteViewModel invite)
        => (Control)XamlClosure_4.Build_2(null!);

    private static Border RowBorder()
    {
        var row = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 10, 18, 10) };
        row.Classes.Add("contactRow");
        Resource(row, Border.BorderBrushProperty, "LineBrush");
        return row;
    }

    private static Border Avatar(string initials, IBrush? background)
    {
        var avatar = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = initials,
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White,
            },
        };
        avatar.Classes.Add("avatar");
        if (background is not null)
            avatar.Background = background;
        return avatar;
    }

    private static StackPanel NameBlock(string name, string emailLine, bool hasEmailLine, string accountSource)
    {
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var nameText = new TextBlock { Text = name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        Resource(nameText, TextBlock.ForegroundProperty, "Fg0Brush");
        info.Children.Add(nameText);
        if (hasEmailLine)
        {
            var email = new TextBlock { Text = emailLine, FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis };
            Resource(email, TextBlock.FontFamilyProperty, "FontMono");
            Resource(email, TextBlock.ForegroundProperty, "Fg3Brush");
            info.Children.Add(email);
        }

        if (!string.IsNullOrWhiteSpace(accountSource))
        {
            var source = new TextBlock { Text = accountSource, FontSize = 10.5 };
            Resource(source, TextBlock.ForegroundProperty, "Fg2Brush");
            info.Children.Add(source);
        }

        return info;
    }

    private static Button ActionButton(
        string labelKey,
        string tag,
        MemberViewModel member,
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick)
    {
        var button = new Button { Tag = tag, DataContext = member, VerticalAlignment = VerticalAlignment.Center };
        button.Classes.Add("ghost");
        button.Classes.Add("sm");
        Localize(button, ContentControl.ContentProperty, labelKey);
        button.Click += onClick;
        return button;
    }
}
