/*
 * Re-checks restored draft files against an upload size limit and refreshes the send screen when
 * any are accepted, and builds the card rows for the destination device list. The revalidation
 * snapshots the draft and file-list revisions before awaiting the validator, and drops the result
 * if a send started or either revision changed meanwhile. Each row gets its name, short id, status
 * colour, badge and selected state from its data context through bindings, and its clicks go to
 * TargetDeviceClicked.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Send screen, with the target device picked from a card-style device list.
/// </summary>
public partial class SendView : UserControl
{
    /// <summary>
    /// Returns true only when MarkRestored marked at least one file; returns false when a send is
    /// in flight, nothing is restorable, a revision went stale, or nothing was marked.
    /// </summary>
    private async Task<bool> RevalidateRestoredFilesAsync()
    {
        var restorable = _composer.Draft.Files.RestorableItems;
        if (_sendInFlight || restorable.Count == 0)
        {
            return false;
        }

        // These revisions are read before the await so that edits made during validation can be
        // caught afterwards; for example, if the draft revision goes from 4 to 5, the result is
        // discarded.
        var draftRevision = _draftRevision;
        var filesRevision = _composer.Draft.Files.Revision;
        // The size limit comes from the override provider when one is set, otherwise from
        // RelayTransferLimits; CancellationToken.None means nothing here ever cancels the
        // validation.
        var restored = await _restoredSourceValidator.ValidateAsync(
            Sources(restorable),
            PickedFileMaxUploadBytesProvider?.Invoke() ?? RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(),
            CancellationToken.None);

        // MarkRestored is checked last, so the draft is changed only when no send has started and
        // both revisions still match.
        if (_sendInFlight
            || draftRevision != _draftRevision
            || filesRevision != _composer.Draft.Files.Revision
            || _composer.Draft.Files.MarkRestored(restored) == 0)
        {
            return false;
        }

        SyncTargetToDraftDestination();
        RenderFileCollection();
        // Progress and retry are hidden only when every selected file is valid; if any file is
        // invalid, they stay as they were.
        if (SelectedFiles.All(file => file.IsValid))
        {
            SendProgressPanel.IsVisible = false;
            ManualSendRetryButton.IsVisible = false;
        }
        RepaintSelection();
        UpdateUi();
        return true;
    }

    private Button BuildDestinationRow()
    {
        var row = new Button();
        row.Classes.Add("destinationRow");
        row.Click += TargetDeviceClicked;
        // The automation id is "SendToDevice_" followed by the bound Id.
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "SendToDevice_{0}" });

        var card = new Border();
        row.Content = card;
        card.Classes.Add("destinationCard");
        // Adds or removes the "selected" style class as the item's IsSelected changes.
        card.BindClass("selected", new Binding("IsSelected"), null);

        var grid = new Grid();
        card.Child = grid;
        // The columns hold the status dot, the labels (which take the remaining width) and the
        // badge.
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        grid.ColumnSpacing = 8;

        var statusDot = new Ellipse();
        grid.Children.Add(statusDot);
        statusDot.Width = 8;
        statusDot.Height = 8;
        statusDot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        statusDot.VerticalAlignment = VerticalAlignment.Center;

        var labels = new StackPanel();
        grid.Children.Add(labels);
        Grid.SetColumn(labels, 1);
        labels.Spacing = 1;

        var title = new TextBlock();
        labels.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontWeight = FontWeight.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;
        title.Bind(ToolTip.TipProperty, new Binding("Name"));

        var detail = new TextBlock();
        labels.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new Binding("ShortId"));
        detail.Bind(ToolTip.TipProperty, new Binding("ShortId"));
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("FontMono"));
        detail.FontSize = 10;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;

        var badge = new TextBlock();
        grid.Children.Add(badge);
        Grid.SetColumn(badge, 2);
        badge.Bind(TextBlock.TextProperty, new Binding("Badge"));
        // Uses a dynamic resource, so the badge colour follows later changes to TetherBrush.
        badge.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TetherBrush"));
        badge.FontWeight = FontWeight.Bold;
        badge.VerticalAlignment = VerticalAlignment.Center;

        return row;
    }
}
