/*
 * Builds, in code, the clickable destination row that SendView shows for one contact, binding each
 * part to properties of the row's data context such as DeviceId, DisplayName, Subtitle, IsSelected
 * and IsUnreachable. The row is a button holding a card with a circular initial badge, a name, an
 * optional subtitle and a localized unreachable notice, and its clicks go to TargetContactClicked.
 * The file also declares the record describing a clipboard send aimed at one device.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Localization;
using AMedia = Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView : UserControl
{
    /// <summary>Builds the selectable destination row for one contact item.</summary>
    private Control BuildContactDestinationRow(IServiceProvider serviceProvider)
    {
        var row = new Button();
        row.Classes.Add("destinationRow");
        // Listening on both the direct and bubbling routes lets TargetContactClicked run for
        // clicks raised on the button itself as well as ones that bubble up to it.
        row.AddHandler(Button.ClickEvent, TargetContactClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The leading "!" negates the bound value, so a contact whose IsUnreachable is true gets a
        // disabled row that cannot be clicked.
        row.Bind(InputElement.IsEnabledProperty, new Binding("!IsUnreachable"));
        // StringFormat turns a DeviceId of "abc" into the automation id "SendToContact_abc", so
        // each row gets its own id.
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("DeviceId") { StringFormat = "SendToContact_{0}" });
        row.Bind(AutomationProperties.ItemStatusProperty, new Binding("StatusText"));

        var card = new Border();
        row.Content = card;
        card.Classes.Add("destinationCard");
        // Adds or removes the "selected" style class on the card as the item's IsSelected value
        // changes.
        card.BindClass("selected", new Binding("IsSelected"), null);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        card.Child = grid;

        var circle = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1.5)
        };
        // A resource observable rather than a one-time lookup keeps the border brush updated if
        // the TetherBrush resource changes.
        circle.Bind(Border.BorderBrushProperty, circle.GetResourceObservable("TetherBrush"));
        circle.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(circle);

        var initial = new TextBlock();
        initial.Bind(TextBlock.TextProperty, new Binding("Initial"));
        initial.FontSize = 12;
        initial.Bind(TextBlock.ForegroundProperty, initial.GetResourceObservable("TetherBrush"));
        initial.HorizontalAlignment = HorizontalAlignment.Center;
        initial.VerticalAlignment = VerticalAlignment.Center;
        circle.Child = initial;

        var details = new StackPanel { Spacing = 1 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.FontWeight = AMedia.FontWeight.SemiBold;
        name.TextTrimming = AMedia.TextTrimming.CharacterEllipsis;
        details.Children.Add(name);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
        subtitle.Classes.Add("muted");
        subtitle.FontSize = 10;
        subtitle.TextTrimming = AMedia.TextTrimming.CharacterEllipsis;
        details.Children.Add(subtitle);

        var unreachable = new TextBlock();
        // The translation extension can return either a binding or plain text, so both outcomes
        // are handled below.
        var unreachableText = new TrExtension("Send_ContactUnreachable").ProvideValue(serviceProvider);
        if (unreachableText is IBinding unreachableBinding)
            unreachable.Bind(TextBlock.TextProperty, unreachableBinding);
        else
            unreachable.Text = unreachableText as string;
        unreachable.Bind(Visual.IsVisibleProperty, new Binding("IsUnreachable"));
        unreachable.Bind(AutomationProperties.AutomationIdProperty, new Binding("DeviceId") { StringFormat = "SendContactUnreachable_{0}" });
        unreachable.Classes.Add("danger");
        unreachable.FontSize = 10;
        unreachable.TextWrapping = AMedia.TextWrapping.Wrap;
        details.Children.Add(unreachable);

        return row;
    }
}

/// <summary>
/// Describes a clipboard bundle to be sent to a single device, with the name to show for it;
/// RichWasDiscarded is false unless given.
/// </summary>
public sealed record TargetedClipboardSendRequest(
    ClipboardBundle Bundle,
    string TargetDeviceId,
    string TargetDisplayName,
    bool RichWasDiscarded = false);
