/*
 * Builds the row templates for the sync dashboard's lists in code rather than markup: a plain
 * stack panel for items, a log entry row, and an incoming-file row with a save button. Every row
 * reads its values through bindings on its data context, so one built row can show any item it is
 * given. Fonts and brushes come from dynamic resources, and the save button hands its transfer id
 * to the view's shared click handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SyncDashboardView : UserControl
{
    private static Control BuildItemsPanel()
    {
        return new StackPanel();
    }

    /// <summary>
    /// Time and badge columns size to their content and the message takes the rest of the width, so
    /// a long message wraps instead of pushing the badge aside.
    /// </summary>
    private static Control BuildLogEntryRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 12.0,
            Margin = new Thickness(18.0, 3.0, 18.0, 3.0)
        };

        var time = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 18.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(time, 0);
        // A Timestamp of 14:05:09 is shown as "[14:05:09]"; the date part is dropped.
        time.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "[{0:HH:mm:ss}]" });
        // A dynamic resource is looked up again when it changes, so the row follows font or brush
        // swaps made while it is shown.
        time.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
        time.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg3Brush"));
        grid.Children.Add(time);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(3.0),
            Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 1);
        // The badge colours are bound per item rather than taken from resources, so each log level
        // can carry its own colours.
        badge.Bind(Border.BackgroundProperty, new Binding("LevelBackground"));

        var level = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeight.Medium,
            LetterSpacing = 0.7
        };
        level.Bind(TextBlock.TextProperty, new Binding("LevelText"));
        level.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
        level.Bind(TextBlock.ForegroundProperty, new Binding("LevelForeground"));
        badge.Child = level;
        grid.Children.Add(badge);

        var message = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 18.0,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(message, 2);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
        message.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg1Brush"));
        grid.Children.Add(message);

        return grid;
    }

    /// <summary>
    /// This is an instance method because the save button's Click handler is an instance member;
    /// the service provider is used only to resolve the localized label.
    /// </summary>
    private Control BuildIncomingFileRow(IServiceProvider serviceProvider)
    {
        var border = new Border
        {
            Padding = new Thickness(8.0, 6.0, 8.0, 6.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8.0
        };
        border.Child = grid;

        var info = new StackPanel();
        grid.Children.Add(info);

        var name = new TextBlock { FontSize = 13.0 };
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        info.Children.Add(name);

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8.0
        };
        info.Children.Add(details);

        var sender = new TextBlock { FontSize = 11.0 };
        // A SenderName of "host1" is shown as "from host1".
        sender.Bind(TextBlock.TextProperty, new Binding("SenderName") { StringFormat = "from {0}" });
        details.Children.Add(sender);

        var size = new TextBlock { FontSize = 11.0 };
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        details.Children.Add(size);

        var save = new Button
        {
            FontSize = 11.0,
            Padding = new Thickness(8.0, 4.0, 8.0, 4.0)
        };
        Grid.SetColumn(save, 1);
        // ProvideValue may return either a binding or a plain value, so both cases are handled
        // below: a binding keeps the label tied to its source, and a plain value is set once.
        var saveContent = new TrExtension("Dash_Save").ProvideValue(serviceProvider);
        if (saveContent is IBinding saveBinding)
            save.Bind(ContentControl.ContentProperty, saveBinding);
        else
            save.Content = saveContent;
        // Every save button uses the same handler, so the row's TransferId is kept in Tag to tell
        // which transfer was clicked.
        save.Bind(Control.TagProperty, new Binding("TransferId"));
        save.Click += SaveIncomingFileClicked;
        grid.Children.Add(save);

        return border;
    }
}
