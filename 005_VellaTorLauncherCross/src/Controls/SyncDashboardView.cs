/*
 * Builds one clipboard device row in code and keeps a checkbox and a TetherSwitch in step.
 * ClipboardSwitchLink copies the switch's IsOn into the checkbox and asks the owning view to
 * refresh its master-state label. A checkbox click writes the new state back to the switch.
 * Build_1 lays out a grid with a bound title, a status dot with a monospace detail line, a badge
 * and a switch bound two-way to IsClipboardToLocal. Theme brushes and fonts are bound through
 * resource observables, so they follow later resource changes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls {
    public partial class SyncDashboardView : UserControl {

        /// <summary>
        /// All three fields must be set before the handlers are attached, since each handler
        /// dereferences them without a null check. Setting IsChecked in code does not raise Click,
        /// so the two handlers do not call each other in a loop.
        /// </summary>
        private sealed class ClipboardSwitchLink {
            public CheckBox clipCheck;
            public TetherSwitch clipSwitch;
            public SyncDashboardView owner;

            internal void OnSwitchPropertyChanged(object _, AvaloniaPropertyChangedEventArgs args) {
                // PropertyChanged fires for every property of the switch, so only IsOn changes are
                // mirrored.
                if (args.Property == TetherSwitch.IsOnProperty)
                {
                    clipCheck.IsChecked = clipSwitch.IsOn;
                    owner.UpdateClipboardMasterStateLabel(clipSwitch.IsOn);
                }
            }

            internal void OnCheckClick(object _, RoutedEventArgs __) {
                // An unchecked or indeterminate (null) checkbox both turn the switch off; only
                // true turns it on.
                clipSwitch.IsOn = clipCheck.IsChecked == true;
            }
        }

        private partial class XamlClosure_12 {
            /// <summary>Builds one clipboard device row: name, status dot and detail, badge and switch.</summary>
            public static object Build_1(IServiceProvider serviceProvider) {
                // The single star column stretches the row to full width, and the bottom margin of
                // 10 spaces stacked rows apart.
                var root = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*"),
                    Margin = new Thickness(0, 0, 0, 10)
                };

                // The info column takes the remaining width, while the badge and the switch size
                // to their content with 12 between columns.
                var row = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 12
                };
                Grid.SetColumn(row, 0);
                root.Children.Add(row);

                var info = new StackPanel {
                    Spacing = 3,
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 0,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(info, 0);
                row.Children.Add(info);

                var title = new TextBlock {
                    FontSize = 14.5,
                    FontWeight = FontWeight.Medium,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // These bindings resolve against the row's DataContext, the device item being
                // shown.
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                BindResource(title, TextBlock.ForegroundProperty, "Fg0Brush");
                info.Children.Add(title);

                var statusLine = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 7
                };
                info.Children.Add(statusLine);

                var dot = new Ellipse {
                    Width = 9,
                    Height = 9,
                    VerticalAlignment = VerticalAlignment.Center
                };
                dot.Bind(Shape.FillProperty, new Binding("DotFill"));
                statusLine.Children.Add(dot);

                var value = new TextBlock {
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(value, 1);
                value.Bind(TextBlock.TextProperty, new Binding("Value"));
                BindResource(value, TextBlock.FontFamilyProperty, "FontMono");
                BindResource(value, TextBlock.ForegroundProperty, "Fg3Brush");
                statusLine.Children.Add(value);

                // MinWidth 146 keeps short badges from shrinking, so badge and switch positions
                // line up across rows.
                var badgeBorder = new Border {
                    MinWidth = 146,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(8, 3, 8, 3),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(badgeBorder, 1);
                BindResource(badgeBorder, Border.BackgroundProperty, "Ink3Brush");
                BindResource(badgeBorder, Border.BorderBrushProperty, "LineBrush");
                row.Children.Add(badgeBorder);

                var badge = new TextBlock {
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                badge.Bind(TextBlock.TextProperty, new Binding("Badge"));
                BindResource(badge, TextBlock.FontFamilyProperty, "FontMono");
                BindResource(badge, TextBlock.ForegroundProperty, "Fg3Brush");
                badgeBorder.Child = badge;

                var deviceSwitch = new TetherSwitch {
                    IsSignal = true,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(deviceSwitch, 2);
                // The automation id comes from the item's Key, so Key "desk" yields
                // "ClipboardDevice_desk".
                deviceSwitch.Bind(AutomationProperties.AutomationIdProperty, new Binding("Key") { StringFormat = "ClipboardDevice_{0}" });
                // TwoWay mode writes each toggle back to the item's IsClipboardToLocal.
                deviceSwitch.Bind(TetherSwitch.IsOnProperty, new Binding("IsClipboardToLocal") { Mode = BindingMode.TwoWay });
                row.Children.Add(deviceSwitch);

                return root;
            }

            /// <summary>
            /// Binds the property to the resource found by key from this control's position in the
            /// tree, and updates it whenever that resource changes.
            /// </summary>
            private static void BindResource(Control target, AvaloniaProperty property, string key) {
                target.Bind(property, target.GetResourceObservable(key));
            }
        }
    }
}
