/*
 * Builds the visual row for one pending invitation entirely in code, for use inside the partial
 * ContactBookView control. The row reads Title, Subtitle, Id and CanRespond from whatever
 * DataContext it inherits, so a single builder serves every invitation item. Colours come from
 * dynamic theme resources, and the button captions come from the localization extension through
 * SetTranslatedContent. Clicks on the two buttons are routed to AcceptInvitationClicked and
 * DeclineInvitationClicked.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls
{
    public partial class ContactBookView : UserControl
    {
        /// <summary>
        /// Builds one pending-invitation row: name and detail on the left,
        /// accept and decline buttons on the right.
        /// </summary>
        private Control BuildInvitationRow(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 8),
            };
            // Dynamic resources are re-resolved when the named brush changes, so the row follows a
            // theme switch without being rebuilt.
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Ink2Brush"));
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));

            // The star column takes whatever width the two Auto button columns leave, so long
            // names shrink instead of pushing the buttons out of the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 10,
            };
            border.Child = grid;

            // MinWidth 0 lets the stack narrow below its text's natural width, which allows the
            // ellipsis trimming on both text blocks to take effect.
            var textStack = new StackPanel
            {
                Spacing = 2,
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(textStack);

            var titleText = new TextBlock
            {
                FontSize = 13.5,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // These bindings have no explicit source, so they resolve against the row's inherited
            // DataContext.
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
            textStack.Children.Add(titleText);

            var detailText = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            detailText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"));
            textStack.Children.Add(detailText);

            var acceptButton = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(acceptButton, 1);
            acceptButton.Classes.Add("primary");
            acceptButton.Classes.Add("sm");
            SetTranslatedContent(acceptButton, "Contacts_Invitations_Accept", serviceProvider);
            // For an item whose Id is 42, the StringFormat yields "AcceptInvitation_42", which
            // gives each row's button its own automation identifier.
            acceptButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "AcceptInvitation_{0}" });
            // Both buttons bind to the same CanRespond value, so setting it to false disables
            // accept and decline together.
            acceptButton.Bind(InputElement.IsEnabledProperty, new Binding("CanRespond"));
            // The handler is registered for both direct and bubbling routes of the button's click
            // event.
            acceptButton.AddHandler(Button.ClickEvent, AcceptInvitationClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.Children.Add(acceptButton);

            var declineButton = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(declineButton, 2);
            declineButton.Classes.Add("ghost");
            declineButton.Classes.Add("sm");
            SetTranslatedContent(declineButton, "Contacts_Invitations_Decline", serviceProvider);
            declineButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "DeclineInvitation_{0}" });
            declineButton.Bind(InputElement.IsEnabledProperty, new Binding("CanRespond"));
            declineButton.AddHandler(Button.ClickEvent, DeclineInvitationClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.Children.Add(declineButton);

            return border;
        }

        private static void SetTranslatedContent(ContentControl target, string key, IServiceProvider serviceProvider)
        {
            // A binding result is attached so the caption can follow later changes; any other
            // result is assigned once as fixed content.
            object? value = new TrExtension(key).ProvideValue(serviceProvider);
            if (value is IBinding binding)
                target.Bind(ContentControl.ContentProperty, binding);
            else
                target.Content = value;
        }
    }
}
