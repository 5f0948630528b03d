/*
 * Builds, in code, the visual tree for one person's row in the drawer's access list, and wraps it
 * as the item template. Each row binds to properties of its data context. Avatar initials, name,
 * email and detail text sit on the left, a role picker and a remove button on the right, and a
 * state chip underneath appears only when the role can't be edited. Brushes and fonts are dynamic
 * resources, so they follow theme changes. Role labels are localized through TrExtension, and
 * remove clicks go to RemoveToggled.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>Inline drawer for one folder row's access management. Compose it between rows.</summary>
public partial class FolderAccessDrawer : UserControl
{
    /// <summary>Template for one person's access row.</summary>
    private FuncDataTemplate<object> CreateMemberRowTemplate() => new((_, _) => BuildMemberRow());

    /// <summary>
    /// Runs once for each row the template realizes, so every row gets its own controls. All
    /// bindings resolve against that row's DataContext.
    /// </summary>
    private Control BuildMemberRow()
    {
        var row = new Border();
        row.Classes.Add("row");
        // Adds or removes the "highlight" style class as IsHighlighted changes, so styles keyed on
        // that class follow the item's state.
        row.BindClass("highlight", new Binding("IsHighlighted"), null!);
        row.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));

        // There are two rows: row 0 holds the main content, and row 1 holds only the state chip.
        var grid = new Grid
        {
            ColumnSpacing = 10,
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes the leftover width, with a floor of 120, so long names and emails
        // wrap instead of squeezing the column away. The auto columns on either side size to the
        // avatar and the actions.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Child = grid;

        // Avatar
        var avatar = new Border { VerticalAlignment = VerticalAlignment.Center };
        avatar.Classes.Add("avatar");
        avatar.Bind(Border.BackgroundProperty, new Binding("AvatarBrush"));
        var initials = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TetherBrush"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        // Name, e-mail and details
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 1);

        var name = new TextBlock { FontSize = 16, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
        info.Children.Add(name);

        var email = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        email.Bind(TextBlock.TextProperty, new Binding("Email"));
        email.Bind(Visual.IsVisibleProperty, new Binding("ShowEmail"));
        // StringFormat builds a per-row automation id. For example, AutomationKey "a1" gives
        // "AccessEmail_a1", so each row's controls can be told apart by automation.
        email.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationKey") { StringFormat = "AccessEmail_{0}" });
        email.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
        email.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg3Brush"));
        email.Bind(ToolTip.TipProperty, new Binding("Email"));
        info.Children.Add(email);

        var detail = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap };
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        detail.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"));
        info.Children.Add(detail);

        grid.Children.Add(info);

        // Role selection and removal
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);

        var roleSelect = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
        roleSelect.Classes.Add("roleSelect");
        // CanEditRole hides the picker entirely, while IsRoleEditable below only disables it. A
        // row can therefore show the picker in a disabled state.
        roleSelect.Bind(Visual.IsVisibleProperty, new Binding("CanEditRole"));
        roleSelect.Bind(InputElement.IsEnabledProperty, new Binding("IsRoleEditable"));
        // TwoWay writes the chosen position back to RoleIndex. The binding works by position, not
        // by Tag, so index 0 means the editor item and 1 means the reader item. Reordering these
        // items changes what each RoleIndex value means.
        roleSelect.Bind(ComboBox.SelectedIndexProperty, new Binding("RoleIndex") { Mode = BindingMode.TwoWay });
        roleSelect.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationKey") { StringFormat = "AccessRole_{0}" });

        var editorItem = new ComboBoxItem { Tag = "member" };
        SetLocalizedContent(editorItem, "Role_Editor");
        roleSelect.Items.Add(editorItem);

        var readerItem = new ComboBoxItem { Tag = "viewer" };
        SetLocalizedContent(readerItem, "Role_Reader");
        roleSelect.Items.Add(readerItem);

        actions.Children.Add(roleSelect);

        var removeButton = new Button();
        removeButton.Classes.Add("ghost");
        removeButton.Classes.Add("sm");
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
        removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        removeButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationKey") { StringFormat = "AccessRemove_{0}" });
        // Every row's button subscribes to the same RemoveToggled handler.
        removeButton.Click += RemoveToggled;

        var removeGlyph = new TextBlock { Text = "✕", FontSize = 13 };
        removeGlyph.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FailedBrush"));
        removeButton.Content = removeGlyph;

        actions.Children.Add(removeButton);
        grid.Children.Add(actions);

        // Access state shown when the role can't be edited
        var stateChip = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
        };
        Grid.SetRow(stateChip, 1);
        Grid.SetColumn(stateChip, 1);
        // Spanning columns 1 and 2 with right alignment puts the chip under the info and action
        // area, clear of the avatar column.
        Grid.SetColumnSpan(stateChip, 2);
        stateChip.Classes.Add("stateChip");
        stateChip.BindClass("pending", new Binding("IsPending"), null!);
        // The leading "!" negates the bound value. The chip shows exactly when the role picker is
        // hidden, so only one of the two is ever visible.
        stateChip.Bind(Visual.IsVisibleProperty, new Binding("!CanEditRole"));

        var stateText = new TextBlock { FontSize = 14 };
        stateText.Bind(TextBlock.TextProperty, new Binding("StateLabel"));
        stateText.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationKey") { StringFormat = "AccessState_{0}" });
        stateChip.Child = stateText;

        grid.Children.Add(stateChip);

        return row;
    }

    /// <summary>
    /// Sets localized content on an item created in code, where no XAML markup evaluates the
    /// extension.
    /// </summary>
    private static void SetLocalizedContent(ContentControl target, string key)
    {
        // If the extension yields a binding, the content is bound and can update when the
        // translation changes. Any other value is assigned once as fixed content.
        object value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(ContentControl.ContentProperty, binding);
        else
            target.Content = value;
    }
}
