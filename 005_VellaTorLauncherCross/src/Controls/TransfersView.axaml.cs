/*
 * Handles the transfers page's button clicks, filter chips and note previews. Each row button
 * reads its TransferViewModel from DataContext, or a path or id string from Tag, checks the row's
 * matching Can* flag where one exists, and raises a view event for the host to act on. Failed file
 * opens or reveals are reported through FileNoLongerAvailable with the row's direction. Content
 * and direction filters are kept in fields and mirrored onto the toggle chips while _syncingChips
 * is true. After that, ApplyFilter runs, and the scroll position resets only when a filter value
 * actually changed.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using VellaTor.Core;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AvaloniaPath = Avalonia.Controls.Shapes.Path;
using Avalonia.Threading;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class TransfersView : UserControl
{
    /// <summary>Applies the active content/direction filter and visibility to the offer cards.</summary>
    private void UpdateContactOffersVisibility()
    {
        // True when no content filter is set or at least one offer has the filtered kind. For
        // example, with the filter set to Link and only File offers present, this is false and
        // both offer lists become empty.
        var contentMatches = _activeContentFilter == null
            || _contactOffers.Any(o => o.ContentKind == _activeContentFilter);
        // Offer cards belong to the Received direction, so a Sent filter hides them while null or
        // Received lets them show.
        var includesReceived = _activeDirectionFilter == null
            || _activeDirectionFilter == TransferDirection.Received;
        var matchingOffers = contentMatches
            ? _contactOffers.Where(o =>
                _activeContentFilter == null || o.ContentKind == _activeContentFilter).ToList()
            : new List<ContactOfferViewModel>();
        // Matching offers split into those still awaiting a decision and those already handled;
        // the count text reflects only the first group.
        var offers = matchingOffers.Where(o => o.IsAwaitingDecision).ToList();
        var clipboardProcessed = matchingOffers.Where(o => !o.IsAwaitingDecision).ToList();
        ContactOffersList.ItemsSource = offers;
        ContactOffersCountText.Text = offers.Count.ToString();
        // ItemsSource and the count are updated even when the card stays hidden, so switching the
        // direction filter back shows current data.
        ContactOffersCard.IsVisible = offers.Count > 0 && includesReceived;
        ContactClipboardProcessedList.ItemsSource = clipboardProcessed;
        ContactClipboardProcessedCard.IsVisible = clipboardProcessed.Count > 0 && includesReceived;
    }

    private async void OpenBatchFolderClicked(object? sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a button bound to a transfer row are ignored.
        if (sender is not Button button || button.DataContext is not TransferViewModel transfer)
        {
            return;
        }

        // Existence is checked on FilePath, but TransferDirectory is what gets opened; a missing
        // file is reported with the row's direction and nothing opens.
        if (!File.Exists(transfer.FilePath))
        {
            FileNoLongerAvailable?.Invoke(this, transfer.Direction);
            return;
        }

        // The callback reports the same unavailable-file event if opening or revealing the
        // directory fails.
        await FolderOpener.OpenOrRevealAsync(transfer.TransferDirectory, () =>
            FileNoLongerAvailable?.Invoke(this, transfer.Direction));
    }

    private void AcceptContactBatchClicked(object? sender, RoutedEventArgs e)
    {
        // The Can* flag is rechecked at click time, so the event is not raised when the row
        // currently disallows the action.
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanAcceptContactBatch)
        {
            ContactBatchAcceptRequested?.Invoke(this, transfer);
        }
    }

    private void DeclineContactBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanDeclineContactBatch)
        {
            ContactBatchDeclineRequested?.Invoke(this, transfer);
        }
    }

    private void ResumeBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanResumeBatch)
        {
            BatchResumeRequested?.Invoke(this, transfer);
        }
    }

    private void StopBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanStopBatch)
        {
            BatchStopRequested?.Invoke(this, transfer);
        }
    }

    private void ReviewBatchSecurityClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanReviewBatchSecurity)
        {
            BatchSecurityReviewRequested?.Invoke(this, transfer);
        }
    }

    private void RecallBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanRecallBatch)
        {
            BatchRecallRequested?.Invoke(this, transfer);
        }
    }

    private void SendBatchAsNewClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanSendBatchAsNew)
        {
            BatchSendAsNewRequested?.Invoke(this, transfer);
        }
    }

    private void OpenFileClicked(object? sender, RoutedEventArgs e)
    {
        // The file path travels in the button's Tag; a null, empty or whitespace path does
        // nothing.
        if (sender is not Button { Tag: string path } || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // A false return means the file could not be opened at all. A non-zero exit code reported
        // later through the callback is posted to the UI thread before FileOpenFailed is raised.
        if (!FolderOpener.TryOpenFile(path, exitCode =>
                Dispatcher.UIThread.Post(() => FileOpenFailed?.Invoke(this, exitCode))))
        {
            FileNoLongerAvailable?.Invoke(this, RowDirection(sender));
        }
    }

    private void RevealFileClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string path } || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (!FolderOpener.TryRevealInFolder(path))
        {
            FileNoLongerAvailable?.Invoke(this, RowDirection(sender));
        }
    }

    /// <summary>
    /// Falls back to Sent when the sender has no transfer DataContext, so the unavailable-file
    /// event always carries a direction.
    /// </summary>
    private static TransferDirection RowDirection(object? sender) =>
        (sender as Control)?.DataContext is TransferViewModel transfer
            ? transfer.Direction
            : TransferDirection.Sent;

    private void CopyLinkClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer }
            && transfer.CanCopyLink)
        {
            LinkCopyRequested?.Invoke(this, transfer);
        }
    }

    private void RevokeLinkClicked(object? sender, RoutedEventArgs e)
    {
        // Unlike the batch actions, revoke, copy-again and delete check no Can* flag and raise
        // their event for any bound row.
        if (sender is Button { DataContext: TransferViewModel transfer })
        {
            LinkRevokeRequested?.Invoke(this, transfer);
        }
    }

    private void CopyClipboardAgainClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer })
        {
            ClipboardCopyAgainRequested?.Invoke(this, transfer);
        }
    }

    private void DeleteClipboardClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel transfer })
        {
            ClipboardDeleteRequested?.Invoke(this, transfer);
        }
    }

    private void WithdrawTransferClicked(object? sender, RoutedEventArgs e)
    {
        // The withdraw action identifies the transfer by the id string in Tag rather than by the
        // row's DataContext.
        if (sender is not Button { Tag: string transferId } || string.IsNullOrWhiteSpace(transferId))
        {
            return;
        }
        TransferWithdrawRequested?.Invoke(this, transferId);
    }

    /// <summary>
    /// Switches the content-kind chip selection programmatically so a parent window
    /// can navigate the Transfers page into a specific content category.
    /// </summary>
    public void SetContentFilter(TransferContentKind? filter)
    {
        // Compared before assignment so the scroll reset below can tell a real change from a
        // repeated click.
        var changed = _activeContentFilter != filter;
        _activeContentFilter = filter;
        // The flag stays set while IsChecked is written and is cleared in finally even if a setter
        // throws.
        _syncingChips = true;
        try
        {
            // Exactly one chip ends up checked for any filter value, including null, which checks
            // All.
            ContentFilterAllButton.IsChecked = filter == null;
            ContentFilterFilesButton.IsChecked = filter == TransferContentKind.File;
            ContentFilterClipboardButton.IsChecked = filter == TransferContentKind.Clipboard;
            ContentFilterLinksButton.IsChecked = filter == TransferContentKind.Link;
        }
        finally
        {
            _syncingChips = false;
        }
        // The filter is reapplied even when unchanged, but scrolling resets only on a change.
        // Clicking Files twice keeps the scroll position the second time.
        ApplyFilter();
        if (changed)
        {
            ResetScrollToTop();
        }
    }

    /// <summary>Switches the direction chip selection programmatically (sent / received).</summary>
    public void SetDirectionFilter(TransferDirection? filter)
    {
        var changed = _activeDirectionFilter != filter;
        _activeDirectionFilter = filter;
        _syncingChips = true;
        try
        {
            FilterAllButton.IsChecked = filter == null;
            FilterSentButton.IsChecked = filter == TransferDirection.Sent;
            FilterReceivedButton.IsChecked = filter == TransferDirection.Received;
        }
        finally
        {
            _syncingChips = false;
        }
        ApplyFilter();
        if (changed)
        {
            ResetScrollToTop();
        }
    }

    private void ResetScrollToTop()
    {
        // Looked up by name; if no such ScrollViewer exists, the reset is skipped.
        var scrollViewer = this.FindControl<ScrollViewer>("TransfersScrollViewer");
        if (scrollViewer != null)
        {
            scrollViewer.Offset = new Vector(0, 0);
        }
    }

    private void ContentFilterAllClicked(object? sender, RoutedEventArgs e) => SetContentFilter(null);
    private void ContentFilterFilesClicked(object? sender, RoutedEventArgs e) => SetContentFilter(TransferContentKind.File);
    private void ContentFilterClipboardClicked(object? sender, RoutedEventArgs e) => SetContentFilter(TransferContentKind.Clipboard);
    private void ContentFilterLinksClicked(object? sender, RoutedEventArgs e) => SetContentFilter(TransferContentKind.Link);
    private void FilterAllClicked(object? sender, RoutedEventArgs e) => SetDirectionFilter(null);
    private void FilterSentClicked(object? sender, RoutedEventArgs e) => SetDirectionFilter(TransferDirection.Sent);
    private void FilterReceivedClicked(object? sender, RoutedEventArgs e) => SetDirectionFilter(TransferDirection.Received);

    private void ClearFiltersClicked(object? sender, RoutedEventArgs e)
    {
        // Each setter applies the filter on its own, so clearing both runs ApplyFilter twice and
        // may reset scroll twice.
        SetContentFilter(null);
        SetDirectionFilter(null);
    }

    private void RefreshClicked(object? sender, RoutedEventArgs e)
    {
        // The host is asked to refresh first, then the current filters are reapplied to whatever
        // the view holds.
        RefreshRequested?.Invoke(this, EventArgs.Empty);
        ApplyFilter();
    }

    private void TransferMoreClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // The click and its event args are handed to OverflowMenuGuard, which decides how the
            // anchored menu responds.
            OverflowMenuGuard.HandleAnchorClick(button, e);
        }
    }

    private static void TransferOverflowOpened(object? sender, EventArgs e)
    {
        if (sender is PopupFlyoutBase flyout)
        {
            // Each opened overflow flyout is registered with OverflowMenuGuard so CloseAll can
            // close it later.
            OverflowMenuGuard.TrackOpened(flyout);
        }
    }

    private static void TransferDetailsMoreClicked(object? sender, RoutedEventArgs e)
    {
        // Choosing details from an overflow menu closes every tracked overflow menu.
        OverflowMenuGuard.CloseAll();
    }

    private void ToggleTransferNoteClicked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is TransferViewModel transfer)
        {
            // Flipping NoteExpanded is all the handler does; the bound view presumably reacts to
            // the new value.
            transfer.NoteExpanded = !transfer.NoteExpanded;
        }
    }

    /// <summary>
    /// Decides whether the transfer note fits entirely within the collapsed
    /// preview, measured once the note TextBlock is laid out at its clamped
    /// width. TextLine.HasCollapsed / HasOverflowed report what the preview
    /// trimmed or clipped.
    /// </summary>
    private void TransferNoteSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only collapsed notes are measured; while a note is expanded, NoteFullyRendered keeps its
        // previous value.
        if (sender is not TextBlock { DataContext: TransferViewModel transfer } block
            || transfer.NoteExpanded)
        {
            return;
        }

        var maxLines = block.MaxLines;
        // A MaxLines of zero or less means no clamp, so there is no preview to compare against.
        if (maxLines <= 0)
        {
            return;
        }

        var lines = block.TextLayout.TextLines;
        // Before layout has produced any lines there is nothing to judge, and the flag is left
        // unchanged.
        if (lines.Count == 0)
        {
            return;
        }

        transfer.NoteFullyRendered = FitsWithoutTrimming(lines, maxLines);
    }

    /// <summary>
    /// True when a laid-out note filled fewer lines than its clamp while losing
    /// no text to ellipsis or overflow.
    /// </summary>
    private static bool FitsWithoutTrimming(
        IReadOnlyList<TextLine> lines,
        int maxLines)
    {
        // Reaching the clamp counts as not fitting, even when the text might exactly fill it. With
        // maxLines 3, a note laid out on 3 lines gives false, while one on 2 lines with no
        // trimming gives true.
        if (lines.Count >= maxLines)
        {
            return false;
        }

        foreach (var line in lines)
        {
            // Any line that shows an ellipsis or runs past its width means text is hidden in the
            // preview.
            if (line.HasCollapsed || line.HasOverflowed)
            {
                return false;
            }
        }

        return true;
    }
}
