/*
 * Builds the row visuals for transfer lists in code: each static template calls a builder that
 * makes a new Grid per item, and its bindings resolve by property name against that item. Detail
 * rows pair a label with a value shown either as plain text or as a read-only selectable box,
 * chosen by IsSelectable. Transfer rows stack title, subtitle and an optional comment beside a
 * timestamp.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

internal sealed class TransferCommentView : TextBlock
{
    /// <summary>
    /// Reuses TextBlock's own registered property object, so binding through this field sets the
    /// inherited text.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        TextBlock.TextProperty!;
}

public partial class TransfersView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored; the built row reads its item through its data context.
    /// </summary>
    internal static readonly FuncDataTemplate<object> DetailRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildDetailRow());

    internal static readonly FuncDataTemplate<object> TransferRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTransferRow());

    private static Control BuildDetailRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 5)
        };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("detailLabel");
        grid.Children.Add(label);

        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Classes.Add("detailValue");
        // The negated path pairs with the TextBox below, so for a given IsSelectable exactly one
        // of the two column-1 controls is visible.
        value.Bind(Visual.IsVisibleProperty, new Binding("!IsSelectable"));
        grid.Children.Add(value);

        var selectableValue = new TextBox();
        Grid.SetColumn(selectableValue, 1);
        // OneWay keeps the box from writing back into Value, since a TextBox text binding
        // otherwise defaults to two-way.
        selectableValue.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.OneWay });
        selectableValue.Classes.Add("detailValueSelectable");
        selectableValue.IsReadOnly = true;
        selectableValue.Bind(Visual.IsVisibleProperty, new Binding("IsSelectable"));
        AutomationProperties.SetAutomationId(selectableValue, "TransferDetailSelectableValue");
        grid.Children.Add(selectableValue);

        return grid;
    }

    private static Control BuildTransferRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4),
            ColumnSpacing = 8
        };

        var stack = new StackPanel { Spacing = 2 };
        grid.Children.Add(stack);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("muted");
        subtitle.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(subtitle);

        var comment = new TransferCommentView();
        comment.Bind(TransferCommentView.TextProperty, new Binding("Comment"));
        // With HasComment false the comment is hidden and takes no space in the stack.
        comment.Bind(Visual.IsVisibleProperty, new Binding("HasComment"));
        stack.Children.Add(comment);

        var note = new TextBlock();
        // The Auto column sizes to the timestamp, leaving the star column's width for the wrapped
        // title and subtitle.
        Grid.SetColumn(note, 1);
        note.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
        note.Classes.Add("muted");
        grid.Children.Add(note);

        return grid;
    }
}
