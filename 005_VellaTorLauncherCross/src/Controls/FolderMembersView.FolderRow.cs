/*
 * Builds one folder row entirely in code: a header grid with an open-folder button, an info column
 * and row actions, plus a strip of inline actions below it. Every shown value comes from a binding
 * with no Source, so it resolves against the DataContext the row inherits. Three static helpers do
 * the repeated wiring: theme brushes as dynamic resources, localized text through TrExtension, and
 * inline action buttons. The more-actions toggle is registered in the supplied name scope, and the
 * inline strip's visibility is bound straight to that toggle's IsChecked.
 */
using System;
using System.ComponentModel.Design;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderMembersView : UserControl
{
    /// <summary>
    /// One empty ServiceContainer is shared by every row and handed to TrExtension.ProvideValue in
    /// SetTr. Nothing is added to it here, so TrExtension gets only what an empty container offers.
    /// </summary>
    private static readonly IServiceProvider TrServices = new ServiceContainer();

    /// <summary>
    /// Returns the outer Border. Because the bindings carry no Source, data reaches the row only
    /// once it has a DataContext. Registering the toggle in scope lets code holding that scope find
    /// it by the name "FolderActionsToggle".
    /// </summary>
    private Control BuildFolderRow(object? item, INameScope scope)
    {
        var row = new Border();
        row.Classes.Add("folderRow");
        row.PointerPressed += FolderCardPointerPressed;

        var body = new StackPanel();
        row.Child = body;

        // The icon button and the actions panel size to their content, and the star column between
        // them gives the info stack whatever width is left.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        body.Children.Add(header);

        // Folder icon button
        var openButton = new Button
        {
            Width = 38,
            Height = 38,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A dynamic resource rather than a fixed brush, so the background follows resource or
        // theme changes while the row is alive.
        BindResource(openButton, TemplatedControl.BackgroundProperty, "TetherSurfaceBrush");
        // The tooltip shows the full LocalPath, while pathText shows LocalPathDisplay.
        openButton.Bind(ToolTip.TipProperty, new Binding("LocalPath"));
        openButton.Click += OpenFolderClicked;
        header.Children.Add(openButton);

        var folderIcon = new StrokeIcon { Width = 18, Height = 18 };
        // FindResource runs once at build time, so the icon geometry is fixed for this row's life,
        // unlike the brushes bound through BindResource.
        folderIcon.SetValue(StrokeIcon.DataProperty, this.FindResource("IconFolder"));
        BindResource(folderIcon, TemplatedControl.ForegroundProperty, "TetherBrush");
        openButton.Content = folderIcon;

        // Name, direction, owner, path and status
        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0
        };
        Grid.SetColumn(info, 1);
        header.Children.Add(info);

        var nameText = new TextBlock();
        nameText.Classes.Add("folderName");
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        // Automation ids are built from the folder's FolderId, so each row's controls stay unique and
        // findable in UI tests. A FolderId of 42 gives "FolderName_42".
        nameText.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderName_{0}" });
        info.Children.Add(nameText);

        var starterNote = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        // The note text comes from localization, not from the item; only its visibility depends on
        // IsStarterFolder.
        SetTr(starterNote, TextBlock.TextProperty, "Folders_StarterFolderNote");
        starterNote.Bind(Visual.IsVisibleProperty, new Binding("IsStarterFolder"));
        starterNote.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderStarterNote_{0}" });
        BindResource(starterNote, TextBlock.ForegroundProperty, "Fg3Brush");
        info.Children.Add(starterNote);

        // Both direction badges are added without a column, so they share column 0 and each is
        // shown only while its own flag is true. The owner panel sits right-aligned in the star
        // column.
        var directionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        info.Children.Add(directionRow);

        // With FolderId 42 this badge gets classes "dirBadge" and "dirOut", shows while IsOutgoing
        // is true, and has the automation id "FolderDirection_Out_42".
        directionRow.Children.Add(BuildDirectionBadge("dirOut", "IsOutgoing", "FolderDirection_Out_{0}", "IconArrowUp", "TetherBrush", "Dash_Out"));
        directionRow.Children.Add(BuildDirectionBadge("dirIn", "IsIncoming", "FolderDirection_In_{0}", "IconArrowDown", "SignalBrush", "Dash_In"));

        var ownerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(ownerPanel, 1);
        directionRow.Children.Add(ownerPanel);

        var ownerText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        ownerText.Classes.Add("ownerLabel");
        ownerText.Bind(TextBlock.TextProperty, new Binding("OwnerLabel"));
        ownerText.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderOwner_{0}" });
        ownerPanel.Children.Add(ownerText);

        var roleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        roleText.Classes.Add("ownerLabel");
        roleText.Bind(TextBlock.TextProperty, new Binding("MyRoleText"));
        // The role label is hidden unless HasMyRole is true, so the owner label can stand alone.
        roleText.Bind(Visual.IsVisibleProperty, new Binding("HasMyRole"));
        roleText.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderMyRole_{0}" });
        ownerPanel.Children.Add(roleText);

        var pathText = new TextBlock();
        pathText.Classes.Add("folderPath");
        pathText.Bind(TextBlock.TextProperty, new Binding("LocalPathDisplay"));
        pathText.Bind(ToolTip.TipProperty, new Binding("LocalPath"));
        info.Children.Add(pathText);

        var excludedNote = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Text, visibility and tooltip come from three separate item properties, so the source
        // must keep HasExcludedNote in step with ExcludedNote.
        excludedNote.Bind(TextBlock.TextProperty, new Binding("ExcludedNote"));
        excludedNote.Bind(Visual.IsVisibleProperty, new Binding("HasExcludedNote"));
        excludedNote.Bind(ToolTip.TipProperty, new Binding("ExcludedNoteTooltip"));
        excludedNote.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderExcludedNoteCompact_{0}" });
        BindResource(excludedNote, TextBlock.ForegroundProperty, "Fg3Brush");
        info.Children.Add(excludedNote);

        // The whole status line is a button, so clicking the dot or the text raises
        // FolderDetailsClicked.
        var detailsButton = new Button { Margin = new Thickness(-4, 0, 0, 0) };
        detailsButton.Classes.Add("statusDetails");
        detailsButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderDetails_{0}" });
        // Screen readers get StatusAccessibilityText as the button's name instead of reading the
        // dot and text content.
        detailsButton.Bind(AutomationProperties.NameProperty, new Binding("StatusAccessibilityText"));
        detailsButton.Click += FolderDetailsClicked;
        info.Children.Add(detailsButton);

        var statusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 7
        };
        detailsButton.Content = statusGrid;

        var statusDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // StatusColor feeds Shape.Fill, so the bound value must be usable as a brush.
        statusDot.Bind(Shape.FillProperty, new Binding("StatusColor"));
        statusGrid.Children.Add(statusDot);

        var statusText = new TextBlock();
        Grid.SetColumn(statusText, 1);
        statusText.Classes.Add("colValue");
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusGrid.Children.Add(statusText);

        // The indeterminate bar is added without a column, so it shares column 0 with the status
        // dot and is drawn over it while IsOperationBusy is true.
        var statusProgress = new ProgressBar
        {
            Width = 10,
            Height = 3,
            IsIndeterminate = true
        };
        statusProgress.Bind(Visual.IsVisibleProperty, new Binding("IsOperationBusy"));
        statusGrid.Children.Add(statusProgress);

        // Row actions
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        header.Children.Add(actions);

        var manageButton = new Button();
        manageButton.Classes.Add("rowAction");
        // The button label is data-driven text from PrimaryAccessActionText, not a localization
        // key.
        manageButton.Bind(ContentControl.ContentProperty, new Binding("PrimaryAccessActionText"));
        manageButton.Bind(Visual.IsVisibleProperty, new Binding("CanManageAccess"));
        manageButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "ManageMembers_{0}" });
        // Visibility and enabled state come from separate flags: CanManageAccess decides whether
        // the button exists for this folder, and CanInteract greys it out.
        manageButton.Bind(InputElement.IsEnabledProperty, new Binding("CanInteract"));
        manageButton.Click += ManageMembersClicked;
        actions.Children.Add(manageButton);

        // The Name and the scope registration use the same string; a lookup by name through the
        // scope needs both to match.
        var actionsToggle = new ToggleButton { Name = "FolderActionsToggle" };
        scope.Register("FolderActionsToggle", actionsToggle);
        actionsToggle.Bind(InputElement.IsEnabledProperty, new Binding("CanInteract"));
        actionsToggle.Classes.Add("kebab");
        actionsToggle.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderMoreActions_{0}" });
        SetTr(actionsToggle, AutomationProperties.NameProperty, "Members_More");
        // Showing and hiding the strip is done by the IsChecked binding below. These routed
        // handlers run on top of that, each time the toggle changes state.
        actionsToggle.AddHandler(ToggleButton.CheckedEvent, InlineActionsOpened);
        actionsToggle.AddHandler(ToggleButton.UncheckedEvent, InlineActionsClosed);
        actions.Children.Add(actionsToggle);

        // A fixed literal glyph, so it is not localized; only its brush follows the theme.
        var kebabText = new TextBlock
        {
            Text = "•••",
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(kebabText, TextBlock.ForegroundProperty, "Fg2Brush");
        actionsToggle.Content = kebabText;

        // Inline actions, shown while the toggle is checked
        var inlineActions = new Border();
        inlineActions.Classes.Add("inlineActions");
        // Source = actionsToggle makes this binding read the toggle's IsChecked instead of the
        // DataContext, so the strip opens and closes with the toggle without any handler code.
        inlineActions.Bind(Visual.IsVisibleProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = actionsToggle });
        inlineActions.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = "FolderInlineActions_{0}" });
        body.Children.Add(inlineActions);

        var inlinePanel = new WrapPanel();
        inlineActions.Child = inlinePanel;

        // Open has no enabled binding, so it stays usable when CanInteract is false, unlike
        // every other inline action.
        AddInlineAction(inlinePanel, "Folders_Menu_Open", "FolderMenuOpen_{0}", null, false, MenuOpenClicked);
        // This button shows only while ShowEnableHereAction is true and is greyed out while
        // CanInteract is false.
        AddInlineAction(inlinePanel, "FolderDiagnosis_Action_EnableOnThisDevice", "FolderMenuEnableHere_{0}", "ShowEnableHereAction", true, EnableHereClicked);
        AddInlineAction(inlinePanel, "FolderDiagnosis_Action_ReselectFolder", "FolderMenuReselect_{0}", "ShowReselectFolderAction", true, ReselectFolderClicked);
        // With no visibility path, Configure devices is always shown but still follows
        // CanInteract.
        AddInlineAction(inlinePanel, "Folders_Menu_ConfigureDevices", "FolderMenuDevices_{0}", null, true, ScopeClicked);
        AddInlineAction(inlinePanel, "Folders_Menu_ShareWithPeople", "FolderMenuShare_{0}", "CanManageSharing", true, ShareFolderClicked);
        AddInlineAction(inlinePanel, "Folders_Menu_ManageAccess", "FolderMenuAccess_{0}", "CanManageAccess", true, ManageMembersClicked);
        AddInlineAction(inlinePanel, "Folders_Menu_Rename", "FolderMenuRename_{0}", "CanRename", true, RenameFolderClicked);
        // The returned button lets this one action take the extra "dangerAction" class on top of
        // "inlineAction".
        var stopButton = AddInlineAction(inlinePanel, "Folders_Menu_StopSync", "FolderMenuStop_{0}", null, true, RemoveFolderClicked);
        stopButton.Classes.Add("dangerAction");

        return row;
    }

    private Border BuildDirectionBadge(string directionClass, string visibilityPath, string automationFormat, string iconKey, string brushKey, string labelKey)
    {
        var badge = new Border();
        badge.Classes.Add("dirBadge");
        badge.Classes.Add(directionClass);
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        badge.Bind(ToolTip.TipProperty, new Binding("DirectionTip"));
        badge.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = automationFormat });

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        badge.Child = content;

        var icon = new StrokeIcon { Width = 11, Height = 11 };
        icon.SetValue(StrokeIcon.DataProperty, this.FindResource(iconKey));
        BindResource(icon, TemplatedControl.ForegroundProperty, brushKey);
        content.Children.Add(icon);

        var label = new TextBlock();
        SetTr(label, TextBlock.TextProperty, labelKey);
        BindResource(label, TextBlock.ForegroundProperty, brushKey);
        content.Children.Add(label);

        return badge;
    }

    /// <summary>
    /// A null visibilityPath leaves the button always visible; followsActionsEnabled false leaves
    /// IsEnabled unbound, so CanInteract cannot disable it. The button is added to panel in call
    /// order, so the order of calls decides the order in the wrap panel.
    /// </summary>
    private static Button AddInlineAction(Panel panel, string labelKey, string automationFormat, string? visibilityPath, bool followsActionsEnabled, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button();
        button.Classes.Add("inlineAction");
        SetTr(button, ContentControl.ContentProperty, labelKey);
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId") { StringFormat = automationFormat });
        if (visibilityPath != null)
            button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        if (followsActionsEnabled)
            button.Bind(InputElement.IsEnabledProperty, new Binding("CanInteract"));
        button.Click += onClick;
        panel.Children.Add(button);
        return button;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // Binding a DynamicResourceExtension makes the property look the key up again whenever the
        // resources it resolves against change.
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static void SetTr(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // TrExtension may hand back either a binding or a plain value. A binding is attached so
        // its updates reach the property, and a plain value is set once. With a Binding = foo, Set
        // = bar split, the same helper serves both Text and automation Name targets.
        var value = new TrExtension(key).ProvideValue(TrServices);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
