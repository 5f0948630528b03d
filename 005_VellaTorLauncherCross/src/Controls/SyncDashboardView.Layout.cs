/*
 * Builds the home page's control tree in code, stacking cards and sections inside a scrolling
 * panel in the order they are created. A local helper names each control that is looked up later
 * and registers it in one new name scope. That scope is attached to the page and completed only
 * after the whole tree exists. Text comes from translation bindings and colours from dynamic theme
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The home page's visual tree, built in code like the page's row templates: this device's header,
/// the sync status and its actions, the relay usage tile, the folder list, the clipboard panel and
/// the log panel. Every control the page or the window looks up by name is registered in the
/// page's name scope.
/// </summary>
public partial class SyncDashboardView
{
    /// <summary>
    /// The scope is set on the page only at the end, so names resolve only once this method has
    /// finished.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        var root = new StackPanel { Spacing = 16, Margin = new Thickness(24, 20, 24, 24) };
        Content = new ScrollViewer { Content = root };

        // This device: status dot, name, connection badge, rename.
        var header = Card(root);
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        header.Child = headerGrid;
        var headerDot = Named(new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center }, "ThisDeviceHeaderStatusDot");
        Resource(headerDot, Shape.FillProperty, "Fg3Brush");
        headerGrid.Children.Add(headerDot);
        var nameRow = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
        }, "ThisDeviceNameRow");
        Grid.SetColumn(nameRow, 1);
        headerGrid.Children.Add(nameRow);
        var deviceName = Named(new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }, "ThisDeviceNameTextBlock");
        nameRow.Children.Add(deviceName);
        var badge = Named(new StatusBadge { VerticalAlignment = VerticalAlignment.Center }, "ConnectionBadge");
        Grid.SetColumn(badge, 1);
        nameRow.Children.Add(badge);
        var rename = Named(GhostButton("Dash_RenameDevice"), "RenameThisDeviceButton");
        Grid.SetColumn(rename, 3);
        nameRow.Children.Add(rename);

        // Sync status and its actions.
        var status = Card(root);
        var statusStack = new StackPanel { Spacing = 8 };
        status.Child = statusStack;
        statusStack.Children.Add(Named(new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap }, "SyncStatusTextBlock"));
        var progressPanel = Named(new StackPanel { Spacing = 4, IsVisible = false }, "SyncProgressPanel");
        progressPanel.Children.Add(Named(new ProgressBar { Minimum = 0, Maximum = 100, Height = 6 }, "SyncProgressBar"));
        var progressLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        progressLine.Children.Add(Named(new TextBlock { FontSize = 12 }, "ProgressTextBlock"));
        progressLine.Children.Add(Named(new TextBlock { FontSize = 12 }, "SpeedTextBlock"));
        progressPanel.Children.Add(progressLine);
        statusStack.Children.Add(progressPanel);
        var counters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        counters.Children.Add(Named(new TextBlock { FontSize = 12 }, "SyncedFilesTextBlock"));
        counters.Children.Add(Named(new TextBlock { FontSize = 12 }, "TotalTextBlock"));
        statusStack.Children.Add(counters);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
        var start = Named(new Button { Content = Named(new TextBlock(), "StartButtonText") }, "StartButton");
        start.Classes.Add("primary");
        actions.Children.Add(start);
        actions.Children.Add(Named(GhostButton("Dash_Stop"), "StopButton"));
        actions.Children.Add(Named(new Button { Content = Named(new TextBlock { [!TextBlock.TextProperty] = TrExtension.Binding("Dash_Test") }, "TestButtonText") }, "TestButton"));
        actions.Children.Add(Named(GhostButton("Dash_Conflicts"), "ConflictsButton"));
        actions.Children.Add(Named(GhostButton("Dash_UnsyncedFiles"), "UnsyncedFilesButton"));
        actions.Children.Add(Named(GhostButton("Dash_FullScan"), "FullScanButton"));
        actions.Children.Add(Named(new Button { IsVisible = false }, "SyncAttentionActionButton"));
        statusStack.Children.Add(actions);

        // Relay usage and this network's public address.
        var usage = Card(root);
        var usageStack = new StackPanel { Spacing = 6 };
        usage.Child = usageStack;
        var usageLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        usageLine.Children.Add(Named(new TextBlock { FontSize = 12 }, "RelayUsageText"));
        usageLine.Children.Add(Named(new TextBlock { FontSize = 12 }, "RelayUsagePercentText"));
        usageLine.Children.Add(Named(GhostButton("Dash_GetMoreSpace"), "RelayGetMoreSpaceButton"));
        usageLine.Children.Add(Named(GhostButton("Dash_ManageRelay"), "ManageRelayButton"));
        usageStack.Children.Add(usageLine);
        usageStack.Children.Add(Named(new UpgradeMomentBanner { IsVisible = false }, "RelayUpgradeBanner"));
        usageStack.Children.Add(Named(new Button { Content = Named(new TextBlock { FontSize = 12 }, "PublicIpHomeText"), IsVisible = false }, "PublicIpHomeButton"));

        // Folders.
        root.Children.Add(SectionTitle("Dash_Folders"));
        root.Children.Add(Named(new ItemsControl { ItemTemplate = CreateFolderRowTemplate() }, "FoldersList"));
        root.Children.Add(Named(new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap }, "IncomingEmptyText"));

        // Clipboard: the master switch (bridged to the check box) and the other devices.
        var clipboard = Card(root);
        var clipStack = new StackPanel { Spacing = 10 };
        clipboard.Child = clipStack;
        var clipHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        clipHeader.Children.Add(SectionTitle("Dash_Clipboard"));
        clipHeader.Children.Add(Named(new TetherSwitch { VerticalAlignment = VerticalAlignment.Center }, "ClipboardSwitch"));
        clipHeader.Children.Add(Named(new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, "ClipboardMasterStateLabel"));
        clipHeader.Children.Add(Named(new CheckBox { IsVisible = false }, "ClipboardSyncCheckBox"));
        clipStack.Children.Add(clipHeader);
        clipStack.Children.Add(Named(new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap }, "ClipboardDevicesEmpty"));
        clipStack.Children.Add(Named(new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap }, "ClipboardDevicesUnknown"));
        clipStack.Children.Add(Named(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_12.Build_1(null!)),
        }, "ClipboardDevicesList"));

        // Logs: a header that folds the body, filters, the list and the raw text.
        var logHeader = Named(new Border { Padding = new Thickness(12, 8), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) }, "LogHeaderBorder");
        Resource(logHeader, Border.BackgroundProperty, "Ink2Brush");
        var logHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 8 };
        logHeader.Child = logHeaderGrid;
        var chevron = Named(new StrokeIcon { Width = 14, Height = 14, RenderTransform = new RotateTransform(-90) }, "LogChevron");
        chevron.Bind(StrokeIcon.DataProperty, new DynamicResourceExtension("IconChevronDown"));
        Resource(chevron, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Fg2Brush");
        logHeaderGrid.Children.Add(chevron);
        var logTitle = SectionTitle("Dash_Logs");
        Grid.SetColumn(logTitle, 1);
        logHeaderGrid.Children.Add(logTitle);
        var logCount = Named(new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, "LogCountText");
        Grid.SetColumn(logCount, 2);
        logHeaderGrid.Children.Add(logCount);
        var toggleLogs = Named(GhostButton("Dash_ShowLogs"), "ToggleLogsButton");
        Grid.SetColumn(toggleLogs, 3);
        logHeaderGrid.Children.Add(toggleLogs);
        root.Children.Add(logHeader);

        var logBody = Named(new Border { IsVisible = false, Padding = new Thickness(0, 8) }, "LogBodyBorder");
        var logStack = new StackPanel { Spacing = 8 };
        logBody.Child = logStack;
        var filters = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        filters.Children.Add(Named(GhostButton("Dash_LogsAll"), "AllLogsFilterButton"));
        filters.Children.Add(Named(GhostButton("Dash_LogsImportant"), "ImportantLogsFilterButton"));
        filters.Children.Add(Named(GhostButton("Dash_LogsErrors"), "ErrorLogsFilterButton"));
        filters.Children.Add(Named(GhostButton("Dash_LogsRaw"), "RawLogsButton"));
        filters.Children.Add(Named(GhostButton("Dash_CopyLogs"), "CopyLogsButton"));
        filters.Children.Add(Named(GhostButton("Dash_ClearLogs"), "ClearLogsButton"));
        logStack.Children.Add(filters);
        logStack.Children.Add(Named(new ListBox
        {
            MaxHeight = 360,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLogEntryRow()),
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildItemsPanel()),
        }, "LogsList"));
        logStack.Children.Add(Named(new TextBox { IsReadOnly = true, IsVisible = false, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MaxHeight = 360 }, "LogRawTextBox"));
        root.Children.Add(logBody);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Adds the card to the parent before returning, so cards appear in call order and callers only
    /// fill Child.
    /// </summary>
    private static Border Card(Panel parent)
    {
        var card = new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        Resource(card, Border.BackgroundProperty, "Ink2Brush");
        Resource(card, Border.BorderBrushProperty, "LineBrush");
        parent.Children.Add(card);
        return card;
    }

    private static TextBlock SectionTitle(string key)
    {
        var title = new TextBlock { FontSize = 15, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, TrExtension.Binding(key));
        Resource(title, TextBlock.ForegroundProperty, "Fg0Brush");
        return title;
    }

    private static Button GhostButton(string key)
    {
        var button = new Button();
        button.Classes.Add("ghost");
        button.Classes.Add("sm");
        button.Bind(ContentControl.ContentProperty, TrExtension.Binding(key));
        return button;
    }

    private static void Resource(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.Bind(property, new DynamicResourceExtension(key));
}
