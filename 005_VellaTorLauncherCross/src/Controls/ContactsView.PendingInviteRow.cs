/*
 * Builds, in code, the visual tree for one pending-invite row in the contacts list: a Border with
 * a bottom rule holding a three-column grid of avatar initials, name and detail lines, and a fixed
 * "invite sent" status. Text comes from bindings resolved against the row's inherited DataContext,
 * while brushes and fonts come from dynamic resources, so theme changes reach existing rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

internal partial class ContactsView : UserControl
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Each call returns a new, unattached tree, so every list item gets its own;
        /// serviceProvider is used only to resolve the localized status text.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider)
        {
            // A thickness of (0,0,0,1) draws just the bottom edge, giving a divider between
            // stacked rows.
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            row.Classes.Add("contactRow");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("48,*,Auto"),
                ColumnSpacing = 10
            };
            row.Child = grid;

            var avatar = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            avatar.Classes.Add("avatar");
            // Dynamic resources are looked up again when the resource changes, unlike a one-time
            // lookup.
            avatar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WaitingSurfaceBrush"));
            avatar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("WaitingBrush"));

            var initials = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            initials.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WaitingBrush"));
            avatar.Child = initials;
            // With no Grid.SetColumn call, the avatar stays in column 0.
            grid.Children.Add(avatar);

            var info = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var name = new TextBlock
            {
                FontSize = 13
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"));
            info.Children.Add(name);

            var detail = new TextBlock
            {
                FontSize = 10.5
            };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            // Hiding the detail line when HasDetail is false leaves the name alone in the centered
            // stack.
            detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
            detail.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
            detail.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg3Brush"));
            info.Children.Add(detail);

            var status = new TextBlock
            {
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(status, 2);
            // The result may be a binding, so the text can follow language changes, or a plain
            // value; both cases are handled.
            var inviteText = new TrExtension("Contacts_InviteSent").ProvideValue(serviceProvider);
            if (inviteText is IBinding inviteBinding)
            {
                status.Bind(TextBlock.TextProperty, inviteBinding);
            }
            else
            {
                // Any result that is neither a binding nor a string becomes null here, leaving the
                // status blank.
                status.Text = inviteText as string;
            }
            status.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
            status.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WaitingBrush"));
            grid.Children.Add(status);

            return row;
        }
    }
}
