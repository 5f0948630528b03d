/*
 * Builds, entirely in code, the per-item template for a folder row on the sync dashboard. The row
 * is a bordered card with a four-column header and a collapsible strip of further actions below
 * it. The header holds an open-folder button, a column of name, path, status and progress lines,
 * direction badges, and a wrapping panel of action buttons. CreateFolderRowTemplate wraps
 * BuildFolderRow, and BuildFolderRow creates the controls with three helpers: BindTo for values
 * bound to the row's data item, BindResource for theme resources, and SetTr for localized text.
 * Click handlers are methods shared by the view, and most action buttons carry the item's FolderId
 * in Tag. A "more" toggle registered in the row's name scope decides whether the inline strip is
 * visible.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Threading;
using VellaTor.Launcher;
using VellaTor.Launcher.Cross.Localization;
using CrossModels = VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using Shapes = Avalonia.Controls.Shapes;

namespace VellaTor.Launcher.Cross.Controls
{
    public partial class SyncDashboardView : UserControl
    {
        /// <summary>
        /// The data item argument is ignored. The row is built without data, and its bindings
        /// resolve once the template's DataContext is set, so each call creates a fresh control
        /// tree that shares no controls with other rows.
        /// </summary>
        private IDataTemplate CreateFolderRowTemplate()
        {
            return new FuncDataTemplate<object>((_, nameScope) => BuildFolderRow(nameScope));
        }

        /// <summary>
        /// Returns the outer Border. The Border holds a StackPanel whose first child is the header
        /// grid and whose second child is the inline actions strip, so the strip opens below the
        /// header, not beside it.
        /// </summary>
        private Control BuildFolderRow(INameScope nameScope)
        {
            var row = new Border { Margin = new Thickness(0, 0, 0, 6) };
            row.Classes.Add("folderRow");

            var rowStack = new StackPanel();
            row.Child = rowStack;

            // Column 0 holds the open button, column 1 the title stack, column 2 the direction
            // badges and column 3 the actions. The two star columns split the leftover width
            // equally, except that column 1 never drops below 90 and column 3 never grows past
            // 460.
            var header = new Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 90 },
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 460 },
                },
            };
            rowStack.Children.Add(header);

            // Open folder
            var openButton = new Button
            {
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "OpenFolder",
            };
            openButton.Classes.Add("ghost");
            openButton.Classes.Add("sm");
            openButton.Click += OpenFolderClicked;
            var folderIcon = new StrokeIcon { Width = 18, Height = 18 };
            // FindResource reads the icon geometry once, at build time. The foreground on the next
            // line is different: it goes through BindResource, which follows later changes to the
            // resource.
            folderIcon.SetValue(StrokeIcon.DataProperty, this.FindResource("IconFolder"));
            BindResource(folderIcon, TemplatedControl.ForegroundProperty, "TetherBrush");
            openButton.Content = folderIcon;
            header.Children.Add(openButton);

            // Name, path and status lines
            var titleStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                MinWidth = 90,
                MaxWidth = 420,
            };
            Grid.SetColumn(titleStack, 1);
            header.Children.Add(titleStack);

            // Long names are cut off with an ellipsis at 390 pixels. The tooltip bound below still
            // shows the whole DisplayName.
            var nameText = new TextBlock
            {
                FontSize = 14.5,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 18,
                MaxWidth = 390,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            BindTo(nameText, TextBlock.TextProperty, "DisplayName");
            BindTo(nameText, ToolTip.TipProperty, "DisplayName");
            BindResource(nameText, TextBlock.ForegroundProperty, "Fg0Brush");
            titleStack.Children.Add(nameText);

            var pathText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.Normal,
                LineHeight = 15,
                LetterSpacing = 0.3,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            BindTo(pathText, TextBlock.TextProperty, "LocalPathDisplay");
            // The visible line shows LocalPathDisplay, but the tooltip shows the full LocalPath, so the
            // complete location can still be read when the line is trimmed.
            BindTo(pathText, ToolTip.TipProperty, "LocalPath");
            BindResource(pathText, TextBlock.FontFamilyProperty, "FontMono");
            BindResource(pathText, TextBlock.ForegroundProperty, "Fg3Brush");
            titleStack.Children.Add(pathText);

            // Unlike the name and path lines, this line wraps instead of trimming. It is collapsed
            // entirely while HasDeviceSummary is false.
            var secondaryText = new TextBlock
            {
                FontSize = 11,
                LineHeight = 14,
                TextWrapping = TextWrapping.Wrap,
            };
            BindTo(secondaryText, TextBlock.TextProperty, "DeviceSummary");
            BindTo(secondaryText, Visual.IsVisibleProperty, "HasDeviceSummary");
            BindResource(secondaryText, TextBlock.ForegroundProperty, "Fg3Brush");
            titleStack.Children.Add(secondaryText);

            // This line shows ExcludedNote only while HasExcludedNote is true. Its tooltip comes
            // from a separate ExcludedNoteTooltip property, so the hover text can differ from the
            // visible note.
            var detailText = new TextBlock
            {
                FontSize = 11,
                LineHeight = 14,
                TextWrapping = TextWrapping.Wrap,
            };
            BindTo(detailText, TextBlock.TextProperty, "ExcludedNote");
            BindTo(detailText, Visual.IsVisibleProperty, "HasExcludedNote");
            BindResource(detailText, TextBlock.ForegroundProperty, "Fg3Brush");
            BindTo(detailText, ToolTip.TipProperty, "ExcludedNoteTooltip");
            titleStack.Children.Add(detailText);

            var progressRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The whole progress row, bar and text, is shown only while HasProgress is true.
            BindTo(progressRow, Visual.IsVisibleProperty, "HasProgress");
            titleStack.Children.Add(progressRow);

            var progressBar = new ProgressBar
            {
                Width = 150,
                Height = 4,
                Minimum = 0,
                Maximum = 100,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The bar's range is fixed at 0 to 100, so ProgressPercent is expected as a percentage
            // rather than a 0 to 1 fraction. Values outside that range are clamped by the bar.
            BindTo(progressBar, RangeBase.ValueProperty, "ProgressPercent");
            BindResource(progressBar, TemplatedControl.ForegroundProperty, "SignalBrush");
            BindResource(progressBar, TemplatedControl.BackgroundProperty, "Ink3Brush");
            progressRow.Children.Add(progressBar);

            // The text next to the bar is a separate ProgressText property, so it need not match
            // ProgressPercent. Long text is trimmed with an ellipsis.
            var progressText = new TextBlock
            {
                FontSize = 10.5,
                LineHeight = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindTo(progressText, TextBlock.TextProperty, "ProgressText");
            BindResource(progressText, TextBlock.FontFamilyProperty, "FontMono");
            BindResource(progressText, TextBlock.ForegroundProperty, "Fg3Brush");
            progressRow.Children.Add(progressText);

            // Direction badges
            header.Children.Add(CreateDirectionBadge("dirOut", "IsOutgoing", "HomeFolderDirection_Out_{0}", "IconArrowUp", "TetherBrush", "Dash_Out"));
            header.Children.Add(CreateDirectionBadge("dirIn", "IsIncoming", "HomeFolderDirection_In_{0}", "IconArrowDown", "SignalBrush", "Dash_In"));

            // Actions
            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(actions, 3);
            header.Children.Add(actions);

            // This button is not made with CreateFolderActionButton and has no CanInteract
            // binding, so it stays clickable even when the other actions are disabled. Its width
            // is kept between 140 and 224.
            var statusButton = new Button
            {
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 2, 8, 2),
                Background = Brushes.Transparent,
                MinWidth = 140,
                MaxWidth = 224,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            statusButton.Classes.Add("ghost");
            statusButton.Classes.Add("sm");
            // The StringFormat turns FolderId into the automation id. For example, FolderId "abc"
            // gives "FolderStatus_abc".
            BindTo(statusButton, AutomationProperties.AutomationIdProperty, "FolderId", "FolderStatus_{0}");
            BindTo(statusButton, AutomationProperties.NameProperty, "StatusAccessibilityText");
            statusButton.Click += ShowFolderDetailsClicked;
            BindTo(statusButton, Control.TagProperty, "FolderId");
            BindTo(statusButton, ToolTip.TipProperty, "StatusTooltip");
            actions.Children.Add(statusButton);

            // Three auto-sized columns, spaced 6 apart, hold the status dot, the label and the
            // busy bar.
            var statusGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
                ColumnSpacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            statusButton.Content = statusGrid;

            var statusDot = new Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindTo(statusDot, Shapes.Shape.FillProperty, "StatusColor");
            statusGrid.Children.Add(statusDot);

            // Width budget: 224 maximum button width, minus 12 of horizontal padding, minus the
            // 8-pixel dot, minus two 6-pixel gaps, minus the 16-pixel busy bar, leaves 176. A
            // 172-pixel label therefore fits, wrapping to at most two lines before the ellipsis.
            var statusLabel = new TextBlock
            {
                MaxWidth = 172,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(statusLabel, 1);
            statusLabel.Classes.Add("statusLabel");
            BindTo(statusLabel, TextBlock.TextProperty, "StatusText");
            LongestWordMinWidth.SetIsEnabled(statusLabel, true);
            statusGrid.Children.Add(statusLabel);

            // This indeterminate bar is shown only while IsOperationBusy is true, next to the
            // status text.
            var busyBar = new ProgressBar
            {
                Width = 16,
                Height = 3,
                IsIndeterminate = true,
            };
            Grid.SetColumn(busyBar, 2);
            BindTo(busyBar, Visual.IsVisibleProperty, "IsOperationBusy");
            statusGrid.Children.Add(busyBar);

            // This button has no visibility binding, so it is always present. Its TetherBrush
            // foreground reaches both labels through their ancestor binding in CreateDevicesLabel.
            var devicesButton = CreateFolderActionButton(new Thickness(0, 2, 8, 2), "FolderDevicesAction_{0}", ScopeFolderClicked);
            BindResource(devicesButton, TemplatedControl.ForegroundProperty, "TetherBrush");
            SetTr(devicesButton, ToolTip.TipProperty, "Dash_DevicesTip");
            devicesButton.VerticalAlignment = VerticalAlignment.Center;
            var devicesContent = new Panel();
            // Both labels sit in one Panel, and their visibility bindings on ShowDeviceChips and
            // ShowAddDevices are expected to be exclusive. If both were true the labels would
            // overlap; if both were false the button would be empty.
            devicesContent.Children.Add(CreateDevicesLabel("Dash_Devices", "ShowDeviceChips"));
            devicesContent.Children.Add(CreateDevicesLabel("Dash_AddDevices", "ShowAddDevices"));
            devicesButton.Content = devicesContent;
            actions.Children.Add(devicesButton);

            // Shown only while CanManageSharing is true. Its label is localized through SetTr.
            var shareButton = CreateFolderActionButton(new Thickness(0, 2, 8, 2), "ShareFolder_{0}", ShareFolderClicked);
            SetTr(shareButton, ContentControl.ContentProperty, "Dash_Share");
            BindTo(shareButton, Visual.IsVisibleProperty, "CanManageSharing");
            BindResource(shareButton, TemplatedControl.ForegroundProperty, "TetherBrush");
            shareButton.VerticalAlignment = VerticalAlignment.Center;
            actions.Children.Add(shareButton);

            // Pause is bound to ShowPauseAction and resume to IsPaused. These are two separate
            // properties, so which button shows depends on how the item sets both.
            var pauseButton = CreateFolderActionButton(new Thickness(0, 2, 8, 2), "DashboardFolderPause_{0}", PauseFolderClicked);
            pauseButton.Padding = new Thickness(8, 5, 8, 5);
            BindTo(pauseButton, Visual.IsVisibleProperty, "ShowPauseAction");
            SetTr(pauseButton, ToolTip.TipProperty, "Dash_PauseTip");
            pauseButton.VerticalAlignment = VerticalAlignment.Center;
            // The pause glyph is two rounded bars built by CreatePauseBar, set side by side 3
            // pixels apart.
            var pauseGlyph = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            pauseGlyph.Children.Add(CreatePauseBar());
            pauseGlyph.Children.Add(CreatePauseBar());
            pauseButton.Content = pauseGlyph;
            actions.Children.Add(pauseButton);

            var resumeButton = CreateFolderActionButton(new Thickness(0, 2, 8, 2), "DashboardFolderResume_{0}", ResumeFolderClicked);
            resumeButton.Padding = new Thickness(8, 5, 8, 5);
            BindTo(resumeButton, Visual.IsVisibleProperty, "IsPaused");
            SetTr(resumeButton, ToolTip.TipProperty, "Dash_ResumeTip");
            resumeButton.VerticalAlignment = VerticalAlignment.Center;
            // Stretch.None draws the triangle at its own coordinates, (5.5,3.5), (12.5,8) and
            // (5.5,12.5), inside the 16 by 16 box, with no scaling.
            var playGlyph = new Shapes.Path
            {
                Data = Geometry.Parse("M5.5 3.5 L12.5 8 L5.5 12.5 Z"),
                Stretch = Stretch.None,
                Width = 16,
                Height = 16,
            };
            BindResource(playGlyph, Shapes.Shape.FillProperty, "TetherBrush");
            resumeButton.Content = playGlyph;
            actions.Children.Add(resumeButton);

            // MinWidth and MinHeight of 44 keep the toggle at least 44 pixels square, however
            // small its "⋯" content is.
            var actionsToggle = new ToggleButton
            {
                Name = "FolderActionsToggle",
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 44,
                MinHeight = 44,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Each row has its own name scope, so every row can register the same name
            // "FolderActionsToggle" without conflict, and the lookup finds the toggle of that row.
            nameScope.Register("FolderActionsToggle", actionsToggle);
            // When CanInteract is false the toggle is disabled. A panel that is already open stays
            // open, but every button inside it is disabled too, because CreateFolderActionButton
            // binds them to CanInteract as well.
            BindTo(actionsToggle, InputElement.IsEnabledProperty, "CanInteract");
            actionsToggle.Classes.Add("folderActionsToggle");
            AutomationProperties.SetAutomationId(actionsToggle, "FolderMoreActionsButton");
            SetTr(actionsToggle, AutomationProperties.NameProperty, "Dash_More");
            // The view is notified through these handlers every time the toggle opens or closes a
            // row's inline panel.
            actionsToggle.AddHandler(ToggleButton.CheckedEvent, InlineActionsOpened);
            actionsToggle.AddHandler(ToggleButton.UncheckedEvent, InlineActionsClosed);
            var moreText = new TextBlock
            {
                Text = "⋯",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(moreText, TextBlock.ForegroundProperty, "Fg3Brush");
            actionsToggle.Content = moreText;
            actions.Children.Add(actionsToggle);

            // Inline actions shown while the toggle is checked
            var inlineActions = new Border();
            inlineActions.Classes.Add("folderInlineActions");
            inlineActions.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = actionsToggle });
            AutomationProperties.SetAutomationId(inlineActions, "FolderInlineActionsPanel");
            rowStack.Children.Add(inlineActions);

            var inlinePanel = new WrapPanel();
            inlineActions.Child = inlinePanel;

            // Appears only while CanRename is true. Like every button made by
            // CreateFolderActionButton, it is also disabled unless CanInteract is true.
            var renameButton = CreateFolderActionButton(new Thickness(0, 0, 6, 0), "DashboardFolderRename_{0}", RenameFolderMenuClicked);
            SetTr(renameButton, ContentControl.ContentProperty, "Dash_RenameFolder");
            BindTo(renameButton, Visual.IsVisibleProperty, "CanRename");
            inlinePanel.Children.Add(renameButton);

            // Recover and remove have no visibility binding, so they appear whenever the panel is
            // open. They are still disabled unless CanInteract is true.
            var recoverButton = CreateFolderActionButton(new Thickness(0, 0, 6, 0), "DashboardFolderRecover_{0}", RecoverDeletedFilesMenuClicked);
            SetTr(recoverButton, ContentControl.ContentProperty, "Dash_RecoverDeletedFiles");
            inlinePanel.Children.Add(recoverButton);

            // Shown only while ShowEnableHereAction is true. Its label reuses a FolderDiagnosis
            // localization key, not a Dash key.
            var enableHereButton = CreateFolderActionButton(new Thickness(0, 0, 6, 0), "DashboardFolderEnableHere_{0}", EnableHereMenuClicked);
            SetTr(enableHereButton, ContentControl.ContentProperty, "FolderDiagnosis_Action_EnableOnThisDevice");
            BindTo(enableHereButton, Visual.IsVisibleProperty, "ShowEnableHereAction");
            inlinePanel.Children.Add(enableHereButton);

            // Shown only while ShowUseExistingLocalCopyAction is true.
            var useExistingButton = CreateFolderActionButton(new Thickness(0, 0, 6, 0), "DashboardFolderUseExisting_{0}", UseExistingLocalCopyMenuClicked);
            SetTr(useExistingButton, ContentControl.ContentProperty, "Dash_UseExistingLocalCopy");
            BindTo(useExistingButton, Visual.IsVisibleProperty, "ShowUseExistingLocalCopyAction");
            inlinePanel.Children.Add(useExistingButton);

            // As the last item in the panel it has zero margin, and the extra folderInlineDanger
            // class sets it apart from the other ghost buttons. Its automation id uses the
            // DashboardFolderStop_ prefix.
            var removeButton = CreateFolderActionButton(new Thickness(0), "DashboardFolderStop_{0}", RemoveFolderClicked);
            removeButton.Classes.Add("folderInlineDanger");
            SetTr(removeButton, ContentControl.ContentProperty, "Dash_RemoveFolder");
            inlinePanel.Children.Add(removeButton);

            return row;
        }

        /// <summary>
        /// Returns a Border that is already placed in grid column 2. The parameters supply the
        /// direction class, the visibility binding path, the automation id format, the icon key,
        /// the brush key and the label key.
        /// </summary>
        private Border CreateDirectionBadge(string directionClass, string visibilityPath, string automationIdFormat, string iconKey, string brushKey, string labelKey)
        {
            var badge = new Border();
            Grid.SetColumn(badge, 2);
            badge.Classes.Add("dirBadge");
            badge.Classes.Add(directionClass);
            BindTo(badge, Visual.IsVisibleProperty, visibilityPath);
            // Both badges bind the same DirectionTip property, so they share one tooltip text.
            BindTo(badge, ToolTip.TipProperty, "DirectionTip");
            BindTo(badge, AutomationProperties.AutomationIdProperty, "FolderId", automationIdFormat);

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            var icon = new StrokeIcon { Width = 11, Height = 11 };
            // As with the folder icon, the icon geometry is looked up once, while the brush is a
            // live resource binding.
            icon.SetValue(StrokeIcon.DataProperty, this.FindResource(iconKey));
            BindResource(icon, TemplatedControl.ForegroundProperty, brushKey);
            content.Children.Add(icon);

            var label = new TextBlock();
            SetTr(label, TextBlock.TextProperty, labelKey);
            // The label uses the same brush key as the icon, so the text and arrow of a badge are
            // always the same colour.
            BindResource(label, TextBlock.ForegroundProperty, brushKey);
            content.Children.Add(label);

            badge.Child = content;
            return badge;
        }

        /// <summary>
        /// Every action button is bound to CanInteract for its enabled state and to FolderId for its
        /// Tag. automationIdFormat must contain {0}, which is replaced with FolderId.
        /// </summary>
        private static Button CreateFolderActionButton(Thickness margin, string automationIdFormat, EventHandler<RoutedEventArgs> clickHandler)
        {
            // The margin is the only visual difference between callers. Header buttons get a right
            // and vertical margin, while inline buttons get only a right gap.
            var button = new Button { Margin = margin };
            button.Classes.Add("ghost");
            button.Classes.Add("sm");
            BindTo(button, InputElement.IsEnabledProperty, "CanInteract");
            BindTo(button, Control.TagProperty, "FolderId");
            BindTo(button, AutomationProperties.AutomationIdProperty, "FolderId", automationIdFormat);
            button.Click += clickHandler;
            return button;
        }

        /// <summary>
        /// The foreground is bound to the nearest ancestor Button's Foreground, not to a resource.
        /// The label therefore follows whatever brush its button is given, here TetherBrush.
        /// </summary>
        private static TextBlock CreateDevicesLabel(string textKey, string visibilityPath)
        {
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            SetTr(label, TextBlock.TextProperty, textKey);
            label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
            });
            // Only the label whose visibility path is true shows inside the devices button's
            // shared Panel.
            BindTo(label, Visual.IsVisibleProperty, visibilityPath);
            return label;
        }

        /// <summary>
        /// Returns one rounded 3.2 by 13 bar filled from Fg2Brush. It is called twice per pause
        /// button, so each bar is a separate instance.
        /// </summary>
        private static Shapes.Rectangle CreatePauseBar()
        {
            var bar = new Shapes.Rectangle
            {
                Width = 3.2,
                Height = 13,
                RadiusX = 1.4,
                RadiusY = 1.4,
            };
            BindResource(bar, Shapes.Shape.FillProperty, "Fg2Brush");
            return bar;
        }

        /// <summary>
        /// The binding has no Source, so it resolves against the target's DataContext, which is the
        /// row's data item. When stringFormat is null, the value is passed through unformatted.
        /// </summary>
        private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, string? stringFormat = null)
        {
            target.Bind(property, new Binding(path) { StringFormat = stringFormat });
        }

        /// <summary>
        /// GetResourceObservable looks the key up from the target's place in the logical tree. It
        /// pushes a new value when the resource changes, for example on a theme switch, and starts
        /// resolving once the control is attached.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }

        /// <summary>
        /// TrExtension.ProvideValue is called with no service provider. Its result can be either a
        /// binding, which is attached so the text follows localization changes, or a plain value,
        /// which is set once.
        /// </summary>
        private static void SetTr(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var value = new TrExtension(key).ProvideValue(null!);
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
