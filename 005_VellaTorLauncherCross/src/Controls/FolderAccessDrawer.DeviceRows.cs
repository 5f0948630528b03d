/*
 * Builds in code the visual row for one folder-access device: an initials avatar, the device's
 * name and description, and a checkbox that selects the device. A static typed data template calls
 * the builder, and every binding inside resolves against the row's data context. Brushes come from
 * dynamic resources, so a resource change reaches rows already shown. The checkbox label goes
 * through a helper that accepts either a binding or a plain value from the localization extension.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;


using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderAccessDrawer : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored, so each call returns a fresh, identical control tree and
    /// no item data is captured at build time.
    /// </summary>
    public static readonly FuncDataTemplate<FolderAccessDeviceViewModel> DeviceRowTemplate =
        new FuncDataTemplate<FolderAccessDeviceViewModel>((_, _) => BuildDeviceRow());

    private static Control BuildDeviceRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes whatever width the two Auto columns leave, but never less than 90,
        // so the name and description keep room to wrap.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Child = grid;

        var avatar = new Border();
        avatar.Classes.Add("avatar");
        avatar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Ink1Brush"));
        grid.Children.Add(avatar);

        var avatarText = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        avatarText.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatarText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"));
        avatar.Child = avatarText;

        var texts = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var nameText = new TextBlock
        {
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
        texts.Children.Add(nameText);

        var detailText = new TextBlock
        {
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Description"));
        detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"));
        texts.Children.Add(detailText);

        var syncCheckBox = new CheckBox
        {
            FontSize = 15,
            MaxWidth = 160,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(syncCheckBox, 2);
        // TwoWay makes a tick in the box write straight back to IsSelected on the item, not just
        // display it.
        syncCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        // The id is formatted from the item's Id, so an Id of 7 gives the automation id
        // "AccessDevice_7".
        syncCheckBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "AccessDevice_{0}" });
        grid.Children.Add(syncCheckBox);

        var syncText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // ProvideValue is given a null service provider, and its result is passed on without
        // assuming whether it is a binding or a plain value.
        SetLocalizedText(syncText, new TrExtension("Access_Device_SyncOnDevice").ProvideValue(null!));
        syncCheckBox.Content = syncText;

        return row;
    }

    /// <summary>
    /// A binding keeps the text live as its source changes, while any other value is applied once
    /// through ToString, and null leaves the text null.
    /// </summary>
    private static void SetLocalizedText(TextBlock target, object? value)
    {
        if (value is IBinding binding)
        {
            target.Bind(TextBlock.TextProperty, binding);
        }
        else
        {
            target.Text = value?.ToString();
        }
    }
}
