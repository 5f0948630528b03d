/*
 * Builds the visual row for one device in the scope list entirely in code, with no markup. Every
 * text, visibility and enabled state comes from a path binding with no explicit source, so each
 * value resolves against whatever data object becomes the row's DataContext. Colours and fonts are
 * linked to theme resources by key through BindResource rather than fixed values, so they follow
 * resource changes. Ticking the checkbox writes IsInScope back to that data object and also raises
 * a click that reaches ScopeDeviceToggleClicked.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using SkiaSharp;
using Avalonia.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core;
using VellaTor.DesktopUpdate;
using QRCoder;
using VellaTor.Launcher.Cross.Localization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using Microsoft.Data.Sqlite;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        // Row for one device in the scope list: name, short id and an optional
        // capability note on the left; the "Source device" badge and the scope
        // checkbox on the right.
        private Border BuildScopeDeviceRow()
        {
            // Row styling is fixed here; only the background and border brushes come from
            // resources below. The bottom margin of 8 spaces stacked rows apart.
            var row = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
            };
            BindResource(row, Border.BackgroundProperty, "Ink2Brush");
            BindResource(row, Border.BorderBrushProperty, "LineBrush");

            // With "*,Auto", the actions column takes only the width its badge and checkbox need.
            // The info column gets the rest, so long names or notes wrap instead of pushing the
            // checkbox out of view.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
            };
            row.Child = grid;

            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            grid.Children.Add(info);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
            };
            // This binding has no source, so it reads DisplayName from the inherited DataContext.
            // The same holds for every binding in this method.
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            BindResource(nameText, TextBlock.ForegroundProperty, "Fg0Brush");
            info.Children.Add(nameText);

            var idText = new TextBlock
            {
                FontSize = 10.5,
            };
            idText.Bind(TextBlock.TextProperty, new Binding("ShortId"));
            BindResource(idText, TextBlock.FontFamilyProperty, "FontMono");
            BindResource(idText, TextBlock.ForegroundProperty, "Fg3Brush");
            info.Children.Add(idText);

            var noteText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            };
            noteText.Bind(TextBlock.TextProperty, new Binding("CapabilityNote"));
            // The note is hidden whenever HasCapabilityNote is false, so an empty note leaves no
            // gap in the stack.
            noteText.Bind(Visual.IsVisibleProperty, new Binding("HasCapabilityNote"));
            AutomationProperties.SetAutomationId(noteText, "ScopeDeviceCapabilityNote");
            BindResource(noteText, TextBlock.ForegroundProperty, "Fg3Brush");
            info.Children.Add(noteText);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);

            var sourceBadge = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 3, 9, 3),
            };
            // The badge shows only for the device whose IsSource is true. Otherwise the actions
            // panel holds just the checkbox.
            sourceBadge.Bind(Visual.IsVisibleProperty, new Binding("IsSource"));
            BindResource(sourceBadge, Border.BackgroundProperty, "TetherBrush");
            actions.Children.Add(sourceBadge);

            var sourceBadgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                LetterSpacing = 0.6,
            };
            // ProvideValue is called with no service provider. The result may be a binding, which
            // keeps the label live when the language changes, or a plain value, which is copied
            // once. A null result leaves the text null.
            object? badgeLabel = new TrExtension("Main_SourceDeviceBadge").ProvideValue(null!);
            if (badgeLabel is IBinding badgeBinding)
                sourceBadgeText.Bind(TextBlock.TextProperty, badgeBinding);
            else
                sourceBadgeText.Text = badgeLabel?.ToString();
            BindResource(sourceBadgeText, TextBlock.FontFamilyProperty, "FontMono");
            BindResource(sourceBadgeText, TextBlock.ForegroundProperty, "BtnPrimaryFgBrush");
            sourceBadge.Child = sourceBadgeText;

            var scopeCheckBox = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            // ShowToggle and CanToggle are separate, so a row can show its checkbox greyed out
            // rather than hide it. ToggleTooltip can then explain why the box is disabled.
            scopeCheckBox.Bind(Visual.IsVisibleProperty, new Binding("ShowToggle"));
            scopeCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
            scopeCheckBox.Bind(ToolTip.TipProperty, new Binding("ToggleTooltip"));
            // StringFormat builds a per-device automation id. For example, DeviceId "d42" gives
            // "ScopeDevice_d42".
            scopeCheckBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("DeviceId") { StringFormat = "ScopeDevice_{0}" });
            // Two-way mode pushes the checked state back into IsInScope on the data object as well
            // as reading it.
            scopeCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsInScope") { Mode = BindingMode.TwoWay });
            // Tag carries the DeviceId so the shared click handler can tell which row's checkbox
            // was clicked.
            scopeCheckBox.Bind(Control.TagProperty, new Binding("DeviceId"));
            // Click is a routed event from Button, and CheckBox inherits it. Listening for Direct
            // and Bubble routes covers a click raised on the checkbox itself.
            scopeCheckBox.AddHandler(Button.ClickEvent, ScopeDeviceToggleClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            actions.Children.Add(scopeCheckBox);

            return row;
        }

        /// <summary>
        /// GetResourceObservable looks the key up from this control's position in the tree and
        /// emits again when the resource changes. Binding to it keeps the property current instead
        /// of resolving it once.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key) =>
            control.Bind(property, control.GetResourceObservable(key));
    }
}
