/*
 * Builds the controls for the contact book's item templates: a row pairing a sent invitation's
 * current value and label with an access button, an empty stack panel, a horizontal wrap panel,
 * and a folder chip button. Each builder returns a new control whose bindings name no source, so
 * they resolve against the data context of the item it is shown for. The builders that handle
 * clicks first fetch the root ContactBookView from the service provider and route those clicks to
 * its handlers.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView : UserControl
{
    private partial class XamlClosure_3
    {
        public static object Build_3(IServiceProvider serviceProvider)
        {
            // The root object must be a ContactBookView or the cast throws, and the null-forgiving
            // operator assumes the provider supplies an IRootObjectProvider.
            var view = (ContactBookView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            // The star column gives the text the remaining width, while the Auto column keeps the
            // button at its natural size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
                Margin = new Thickness(0, 4, 0, 4)
            };

            var textPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(textPanel);

            var titleText = new TextBlock();
            textPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Current"));
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;

            var labelText = new TextBlock();
            textPanel.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, new Binding("CurrentLabel"));
            labelText.TextWrapping = TextWrapping.Wrap;
            labelText.FontSize = 11.5;
            // Binding to the resource observable keeps the foreground in step if the Fg2Brush
            // lookup later resolves to a different brush.
            labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("Fg2Brush"));
            // The automation id is derived from Folder; a Folder of 7 gives
            // SentInvitationSummary_7.
            labelText.Bind(AutomationProperties.AutomationIdProperty,
                new Binding("Folder") { StringFormat = "SentInvitationSummary_{0}" });

            var accessButton = new Button();
            grid.Children.Add(accessButton);
            Grid.SetColumn(accessButton, 1);
            accessButton.Classes.Add("ghost");
            accessButton.Classes.Add("sm");
            // The translation extension may return a binding or a plain value, so the content
            // either tracks the binding or is set once.
            object accessContent = new TrExtension("Folders_Action_Access").ProvideValue(serviceProvider);
            if (accessContent is IBinding accessBinding)
                accessButton.Bind(ContentControl.ContentProperty, accessBinding);
            else
                accessButton.Content = accessContent;
            accessButton.Bind(AutomationProperties.AutomationIdProperty,
                new Binding("Folder") { StringFormat = "ManageSentInvitations_{0}" });
            // Listening on both Direct and Bubble routes lets the view's handler see the button's
            // click event.
            accessButton.AddHandler(Button.ClickEvent, view.SentInvitationAccessClicked,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            return grid;
        }

        public static object Build_4(IServiceProvider serviceProvider)
        {
            return new StackPanel();
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority lets a local value or style setter on the panel still override
            // this orientation.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            var view = (ContactBookView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            var chip = new Button();
            chip.Classes.Add("accessChip");
            // The pending class is present only while HasPendingSent is true, so chip styles can
            // react to it.
            chip.BindClass("pending", new Binding("HasPendingSent"), null!);
            chip.BindClass("incommon", new Binding("HasAcceptedOther"), null!);
            chip.Margin = new Thickness(0, 0, 6, 5);
            // Together with the character-ellipsis trimming on the text, this width cap cuts long
            // folder labels short.
            chip.MaxWidth = 240;
            chip.Bind(ToolTip.TipProperty, new Binding("DisplayTooltip"));
            chip.Bind(AutomationProperties.AutomationIdProperty, new Binding("FolderId"));
            chip.AddHandler(Button.ClickEvent, view.FolderChipClicked,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var chipText = new TextBlock();
            chip.Content = chipText;
            chipText.Bind(TextBlock.TextProperty, new Binding("Label"));
            chipText.TextTrimming = TextTrimming.CharacterEllipsis;

            return chip;
        }
    }
}
