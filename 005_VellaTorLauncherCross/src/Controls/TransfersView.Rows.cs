/*
 * Feeds the Transfers page and builds its rows and cards in code. LoadTransfers and
 * LoadContactOffers each keep a private snapshot. ApplyFilter narrows the history through
 * FilteredTransfers, then refreshes the count, the filter summary and the empty states.
 * UpdateEmptyStates reads both snapshots, so the two loads can arrive in either order. Each row
 * and card binds to its view model by property name. Their buttons only raise the page's events,
 * carrying the view model or an id, and the subscriber does the work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The Transfers page's data and rows: the events its buttons raise, the loaded transfers and
/// contact offers, the content/direction filter that picks what the list shows, which rows the
/// user can actually see, and the code-built transfer row and offer card.
/// </summary>
public partial class TransfersView
{
    public event EventHandler<TransferDirection>? FileNoLongerAvailable;
    public event EventHandler<int>? FileOpenFailed;
    public event EventHandler? RefreshRequested;
    /// <summary>
    /// The batch, link and clipboard events carry the whole row view model; the offer and withdraw
    /// events further down carry only an id string.
    /// </summary>
    public event EventHandler<TransferViewModel>? ContactBatchAcceptRequested;
    public event EventHandler<TransferViewModel>? ContactBatchDeclineRequested;
    public event EventHandler<TransferViewModel>? BatchResumeRequested;
    public event EventHandler<TransferViewModel>? BatchStopRequested;
    public event EventHandler<TransferViewModel>? BatchSecurityReviewRequested;
    public event EventHandler<TransferViewModel>? BatchRecallRequested;
    public event EventHandler<TransferViewModel>? BatchSendAsNewRequested;
    public event EventHandler<TransferViewModel>? LinkCopyRequested;
    public event EventHandler<TransferViewModel>? LinkRevokeRequested;
    public event EventHandler<TransferViewModel>? ClipboardCopyAgainRequested;
    public event EventHandler<TransferViewModel>? ClipboardDeleteRequested;
    /// <summary>A withdraw of the transfer with this id.</summary>
    public event EventHandler<string>? TransferWithdrawRequested;
    // Decisions on a contact offer card, by offer id (the key review by the sender's user id).
    public event EventHandler<string>? TransferAcceptRequested;
    public event EventHandler<string>? TransferDeclineRequested;
    public event EventHandler<string>? TransferBlockRequested;
    public event EventHandler<string>? ContactClipboardRowAcceptRequested;
    public event EventHandler<string>? ContactClipboardArchiveRequested;
    public event EventHandler<string>? OfferKeyChangeReviewRequested;
    // The empty state's "Send a file" and "How transfers work".
    public event EventHandler? NavigateToSendRequested;
    public event EventHandler? HelpRequested;

    /// <summary>
    /// Null means no content filter, so every content kind passes.
    /// </summary>
    private TransferContentKind? _activeContentFilter;
    /// <summary>
    /// Null means no direction filter, so both sent and received rows pass.
    /// </summary>
    private TransferDirection? _activeDirectionFilter;
    private bool _syncingChips;
    /// <summary>
    /// Null until the first LoadTransfers; FilteredTransfers and UpdateEmptyStates both treat null
    /// as an empty history.
    /// </summary>
    private IReadOnlyList<TransferViewModel>? _allTransfers;
    /// <summary>
    /// Replaced whole on each LoadContactOffers; starts as an empty list so the offer count is zero
    /// before the first load.
    /// </summary>
    private List<ContactOfferViewModel> _contactOffers = new();

    /// <summary>Shows the transfer history (newest first as given) under the current filters.</summary>
    public void LoadTransfers(IEnumerable<TransferViewModel> transfers)
    {
        // ToList takes a snapshot, so a lazy query runs only once and a later change to the
        // caller's collection does not alter what the filters see.
        _allTransfers = transfers.ToList();
        ApplyFilter();
    }

    /// <summary>Shows the contact offers: those awaiting a decision and those already handled.</summary>
    public void LoadContactOffers(IReadOnlyList<ContactOfferViewModel> offers)
    {
        _contactOffers = offers.ToList();
        UpdateContactOffersVisibility();
        // Offers alone can hide the first-use empty state, so the states are recomputed here too,
        // with the shown count taken under the current filters.
        UpdateEmptyStates(FilteredTransfers().Count);
    }

    /// <summary>
    /// Ids of the transfer rows and offer cards that are on screen now: realized and inside the
    /// page's viewport. Rows kept realized outside the viewport do not count as seen.
    /// </summary>
    public IReadOnlyCollection<string> ActuallyVisibleItemIds()
    {
        // An ordinal set, so an id that appears more than once is reported once.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // If the page or any of its ancestors is hidden, nothing counts as seen and the set comes
        // back empty.
        if (!IsEffectivelyVisible)
            return ids;
        // The viewport in the scroll viewer's own coordinates: origin 0,0 and the viewer's current
        // size.
        var viewport = new Rect(TransfersScrollViewer.Bounds.Size);
        foreach (var list in new ItemsControl[] { TransfersList, ContactOffersList })
        {
            if (!list.IsEffectivelyVisible)
                continue;
            // Only realized containers are checked, so a row with no container is never reported.
            foreach (var container in list.GetRealizedContainers())
            {
                var id = container.DataContext switch
                {
                    TransferViewModel transfer => transfer.Id,
                    ContactOfferViewModel offer => offer.Id,
                    _ => null,
                };
                // Skips containers whose data is neither a transfer nor an offer, whose id is
                // empty, or that are hidden by their own visibility binding.
                if (string.IsNullOrEmpty(id) || !container.IsEffectivelyVisible)
                    continue;
                // TranslatePoint gives null when no transform to the scroll viewer can be found;
                // such a row is not counted.
                var topLeft = container.TranslatePoint(new Point(0, 0), TransfersScrollViewer);
                // Partial overlap counts: a row 40 tall whose top is at -30 still shows its bottom
                // 10 and is reported.
                if (topLeft is { } origin && viewport.Intersects(new Rect(origin, container.Bounds.Size)))
                    ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>Applies the content and direction filters to the history and the offer cards.</summary>
    private void ApplyFilter()
    {
        var shown = FilteredTransfers();
        // The same rows keep their containers: each poll's reload would otherwise rebuild every
        // row and close an open More menu under the pointer.
        if (TransfersList.ItemsSource is not IEnumerable<TransferViewModel> listed || !listed.SequenceEqual(shown))
            TransfersList.ItemsSource = shown;
        // The count is of the filtered rows, written with the current culture's digits.
        TransferCountText.Text = shown.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        TransferFilterSummaryText.Text = FilterSummary();
        // The summary line shows only while at least one filter is set; with none set,
        // FilterSummary would give an empty string.
        TransferFilterSummaryText.IsVisible = _activeContentFilter is not null || _activeDirectionFilter is not null;
        UpdateContactOffersVisibility();
        UpdateEmptyStates(shown.Count);
    }

    /// <summary>
    /// The two filters combine with AND and keep the history's order. For example, content Link
    /// with direction Sent keeps only sent links, and a null filter lets every row through.
    /// </summary>
    private List<TransferViewModel> FilteredTransfers()
        => (_allTransfers ?? Array.Empty<TransferViewModel>())
            .Where(t => _activeContentFilter is null || t.ContentKind == _activeContentFilter)
            .Where(t => _activeDirectionFilter is null || t.Direction == _activeDirectionFilter)
            .ToList();

    /// <summary>
    /// Labels the content filter first and the direction filter second, joined by a middle dot:
    /// Links plus Received gives the Links label, a dot, then the Received label. A content kind
    /// other than Clipboard or Link reads as Files. A direction other than Received reads as Sent.
    /// </summary>
    private string FilterSummary()
    {
        var parts = new List<string>();
        if (_activeContentFilter is { } content)
            parts.Add(Loc.T(content switch
            {
                TransferContentKind.Clipboard => "Transfers_Filter_Clipboard",
                TransferContentKind.Link => "Transfers_Filter_Links",
                _ => "Transfers_Filter_Files",
            }));
        if (_activeDirectionFilter is { } direction)
            parts.Add(Loc.T(direction == TransferDirection.Received ? "Transfers_Filter_Received" : "Transfers_Filter_Sent"));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Nothing at all yet: the first-use empty state. Transfers exist but none pass the filters:
    /// the filtered empty state with its clear-filters button. Otherwise the list card.
    /// </summary>
    private void UpdateEmptyStates(int shownCount)
    {
        // Reads the unfiltered history, so the filters cannot turn the first-use state on.
        var anyTransfers = _allTransfers is { Count: > 0 };
        var anyOffers = _contactOffers.Count > 0;
        TransfersEmptyState.IsVisible = !anyTransfers && !anyOffers;
        // With offers but no history, all three are hidden: there are no transfers for the
        // filtered state, and none are shown for the list card.
        TransfersFilteredEmptyState.IsVisible = anyTransfers && shownCount == 0;
        TransferListCard.IsVisible = shownCount > 0;
    }

    /// <summary>One history row: type badge, title and counterpart, status, note, and the row's actions.</summary>
    private Control CreateTransferRow()
    {
        // Only the bottom edge has a border, which draws the line between rows.
        var row = new Border { Padding = new Thickness(16, 12), BorderThickness = new Thickness(0, 0, 0, 1) };
        row.Bind(Border.BorderBrushProperty, Resource("LineBrush"));
        var stack = new StackPanel { Spacing = 6 };
        row.Child = stack;

        // The badge and status pill size to their content and the titles take the rest, so a long
        // title trims with an ellipsis and the pill stays in place.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        stack.Children.Add(header);
        var typeBadge = new Border { VerticalAlignment = VerticalAlignment.Center, Child = Bound(new TextBlock(), TextBlock.TextProperty, nameof(TransferViewModel.TypeBadgeText)) };
        typeBadge.Classes.Add("typeBadge");
        // The badge's style class follows the bound row's content kind on every DataContext
        // change, so a container given another row restyles. Exactly one of clip, link and file is
        // set, and both a missing row and a File row get file.
        typeBadge.DataContextChanged += (_, _) =>
        {
            var kind = (typeBadge.DataContext as TransferViewModel)?.ContentKind;
            typeBadge.Classes.Set("clip", kind == TransferContentKind.Clipboard);
            typeBadge.Classes.Set("link", kind == TransferContentKind.Link);
            typeBadge.Classes.Set("file", kind is null or TransferContentKind.File);
        };
        header.Children.Add(typeBadge);

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);
        var title = Bound(new TextBlock { FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis }, TextBlock.TextProperty, nameof(TransferViewModel.Title));
        title.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        titles.Children.Add(title);
        var meta = Bound(new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis }, TextBlock.TextProperty, nameof(TransferViewModel.MetadataText));
        meta.Bind(TextBlock.ForegroundProperty, Resource("Fg3Brush"));
        titles.Children.Add(meta);
        header.Children.Add(titles);

        // The pill always keeps the neutral class, whatever the status text says.
        var status = new Border { VerticalAlignment = VerticalAlignment.Center, Child = Bound(new TextBlock(), TextBlock.TextProperty, nameof(TransferViewModel.ActivityStatusText)) };
        status.Classes.Add("statusPill");
        status.Classes.Add("neutral");
        Grid.SetColumn(status, 2);
        header.Children.Add(status);

        // The missing-file warning shows only while the row's LocalFileMissing is true.
        var missing = Bound(new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(TransferViewModel.LocalFileMissingText));
        missing.Bind(Visual.IsVisibleProperty, new Binding(nameof(TransferViewModel.LocalFileMissing)));
        missing.Bind(TextBlock.ForegroundProperty, Resource("WaitingBrush"));
        stack.Children.Add(missing);

        var note = Bound(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(TransferViewModel.NoteText));
        note.Bind(Visual.IsVisibleProperty, new Binding(nameof(TransferViewModel.HasNote)));
        // The row decides how many note lines show; TransferNoteSizeChanged sees each resize of
        // the clamped text.
        note.Bind(TextBlock.MaxLinesProperty, new Binding(nameof(TransferViewModel.NoteMaxLines)));
        note.SizeChanged += TransferNoteSizeChanged;
        stack.Children.Add(note);
        // With bindText, the toggle's label comes from the row's NoteToggleText property instead
        // of a localization key; the toggle shows only when the row has a note.
        var noteToggle = RowAction(nameof(TransferViewModel.NoteToggleText), ToggleTransferNoteClicked, nameof(TransferViewModel.HasNote), bindText: true);
        stack.Children.Add(noteToggle);

        // Every action hides itself through its own Can or Show binding, so one row layout serves
        // files, links, clipboard items and batches.
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        stack.Children.Add(actions);
        var open = RowAction("Transfers_Action_Open", OpenFileClicked, nameof(TransferViewModel.CanOpen));
        // Open and Reveal carry the row's local path in Tag for their click handlers.
        open.Bind(Control.TagProperty, new Binding(nameof(TransferViewModel.LocalPath)));
        actions.Children.Add(open);
        var reveal = RowAction("Transfers_Action_Reveal", RevealFileClicked, nameof(TransferViewModel.ShowDirectReveal));
        reveal.Bind(Control.TagProperty, new Binding(nameof(TransferViewModel.LocalPath)));
        actions.Children.Add(reveal);
        actions.Children.Add(RowAction("Transfers_Action_OpenFolder", OpenReceivedBatchFolder, nameof(TransferViewModel.CanOpenBatchFolder)));
        actions.Children.Add(RowAction("Transfers_Action_Accept", AcceptContactBatchClicked, nameof(TransferViewModel.CanAcceptContactBatch)));
        actions.Children.Add(RowAction("Transfers_Action_Decline", DeclineContactBatchClicked, nameof(TransferViewModel.CanDeclineContactBatch)));
        actions.Children.Add(RowAction("Transfers_Action_Resume", ResumeBatchClicked, nameof(TransferViewModel.CanResumeBatch)));
        actions.Children.Add(RowAction("Transfers_Action_Stop", StopBatchClicked, nameof(TransferViewModel.CanStopBatch)));
        actions.Children.Add(RowAction("Transfers_Action_ReviewSecurity", ReviewBatchSecurityClicked, nameof(TransferViewModel.CanReviewBatchSecurity)));
        actions.Children.Add(RowAction("Transfers_Action_Recall", RecallBatchClicked, nameof(TransferViewModel.CanRecallBatch)));
        actions.Children.Add(RowAction("Transfers_Action_SendAsNew", SendBatchAsNewClicked, nameof(TransferViewModel.CanSendBatchAsNew)));
        actions.Children.Add(RowAction("Transfers_Action_CopyLink", CopyLinkClicked, nameof(TransferViewModel.CanCopyLink)));
        actions.Children.Add(RowAction("Transfers_Action_RevokeLink", RevokeLinkClicked, nameof(TransferViewModel.ShowDirectRevoke)));
        actions.Children.Add(RowAction("Transfers_Action_CopyAgain", CopyClipboardAgainClicked, nameof(TransferViewModel.CanCopyAgain)));
        actions.Children.Add(RowAction("Transfers_Action_Delete", DeleteClipboardClicked, nameof(TransferViewModel.ShowDirectDelete)));
        // A contact clipboard item whose copy was not acknowledged: the retry goes by its row id.
        actions.Children.Add(RowAction("ContactClipboard_RetryAcknowledgement", (sender, _) =>
        {
            // The button's DataContext is the row's view model; without one, nothing is raised.
            if (sender is Button { DataContext: TransferViewModel transfer })
                ContactClipboardRowAcceptRequested?.Invoke(this, transfer.Id);
        }, nameof(TransferViewModel.CanRetryContactClipboardAcknowledgement)));
        var withdraw = RowAction("Transfers_Action_Withdraw", WithdrawTransferClicked, nameof(TransferViewModel.CanWithdraw));
        // Withdraw carries the transfer id in Tag for WithdrawTransferClicked.
        withdraw.Bind(Control.TagProperty, new Binding(nameof(TransferViewModel.Id)));
        actions.Children.Add(withdraw);
        var details = DetailsToggle();
        // Both Details toggles bind two-way to IsDetailsExpanded, so either one opens the same
        // section.
        details.Bind(Visual.IsVisibleProperty, new Binding(nameof(TransferViewModel.ShowDirectDetails)));
        actions.Children.Add(details);
        // In compact mode Reveal, Revoke link, Delete and Details move into the row's More menu.
        var more = RowAction("Dash_More", TransferMoreClicked, nameof(TransferViewModel.ShowMoreActions));
        var menu = new StackPanel { Spacing = 4 };
        // Binds the menu's DataContext to the More button's, so the entries inside the flyout bind
        // to the same row.
        menu.Bind(DataContextProperty, new Binding(nameof(DataContext)) { Source = more });
        // The menu's copies use the Can flags (CanReveal, CanRevokeLink, CanDeleteClipboard),
        // where the inline buttons use the ShowDirect flags.
        var menuReveal = RowAction("Transfers_Action_Reveal", RevealFileClicked, nameof(TransferViewModel.CanReveal));
        menuReveal.Bind(Control.TagProperty, new Binding(nameof(TransferViewModel.LocalPath)));
        menu.Children.Add(menuReveal);
        menu.Children.Add(RowAction("Transfers_Action_RevokeLink", RevokeLinkClicked, nameof(TransferViewModel.CanRevokeLink)));
        menu.Children.Add(RowAction("Transfers_Action_Delete", DeleteClipboardClicked, nameof(TransferViewModel.CanDeleteClipboard)));
        var menuDetails = DetailsToggle();
        // The menu's Details toggle also raises TransferDetailsMoreClicked, on top of its two-way
        // binding.
        menuDetails.Click += TransferDetailsMoreClicked;
        menu.Children.Add(menuDetails);
        var flyout = new Flyout { Content = menu };
        // TransferOverflowOpened runs each time the More flyout opens.
        flyout.Opened += TransferOverflowOpened;
        more.Flyout = flyout;
        actions.Children.Add(more);

        // The details section the Details toggle opens: the row's facts, its details note, or
        // the line saying there is nothing else.
        var detailsSection = new StackPanel { Spacing = 4 };
        detailsSection.Bind(Visual.IsVisibleProperty, new Binding(nameof(TransferViewModel.IsDetailsExpanded)));
        // Each detail fact is drawn with DetailRowTemplate.
        detailsSection.Children.Add(Bound(new ItemsControl { ItemTemplate = DetailRowTemplate }, ItemsControl.ItemsSourceProperty, nameof(TransferViewModel.DetailFacts)));
        var detailsNote = Bound(new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(TransferViewModel.DetailsNote));
        detailsNote.Bind(Visual.IsVisibleProperty, new Binding(nameof(TransferViewModel.HasDetailsNote)));
        detailsSection.Children.Add(detailsNote);
        var nothingElse = Bound(new TextBlock { FontSize = 11.5 }, TextBlock.TextProperty, nameof(TransferViewModel.NoDetailsText));
        // The nothing-else line shows only while the row's ShowNoDetailsNote is true.
        nothingElse.Bind(Visual.IsVisibleProperty, new Binding(nameof(TransferViewModel.ShowNoDetailsNote)));
        nothingElse.Bind(TextBlock.ForegroundProperty, Resource("Fg3Brush"));
        detailsSection.Children.Add(nothingElse);
        stack.Children.Add(detailsSection);
        return row;
    }

    /// <summary>The row's Details toggle: checked while its details section is open.</summary>
    private static ToggleButton DetailsToggle()
    {
        var toggle = new ToggleButton();
        toggle.Classes.Add("rowAction");
        Localize(toggle, ContentControl.ContentProperty, "Transfers_Action_Details");
        // Two-way, so a click writes IsDetailsExpanded back to the row, and the details section's
        // own binding follows it.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(TransferViewModel.IsDetailsExpanded)) { Mode = BindingMode.TwoWay });
        return toggle;
    }

    /// <summary>One contact offer card: sender, item, size and expiry, status, and its decisions.</summary>
    private IDataTemplate CreateContactOfferTemplate()
        => new FuncDataTemplate<ContactOfferViewModel>((_, _) =>
        {
            var card = new Border { Padding = new Thickness(14, 10), BorderThickness = new Thickness(0, 0, 0, 1) };
            card.Bind(Border.BorderBrushProperty, Resource("LineBrush"));
            var stack = new StackPanel { Spacing = 4 };
            card.Child = stack;
            var sender = Bound(new TextBlock { FontSize = 13, FontWeight = FontWeight.Medium }, TextBlock.TextProperty, nameof(ContactOfferViewModel.SenderDisplayName));
            stack.Children.Add(sender);
            var email = Bound(new TextBlock { FontSize = 11 }, TextBlock.TextProperty, nameof(ContactOfferViewModel.SenderEmail));
            email.Bind(Visual.IsVisibleProperty, new Binding(nameof(ContactOfferViewModel.HasSenderEmail)));
            email.Bind(TextBlock.ForegroundProperty, Resource("Fg3Brush"));
            stack.Children.Add(email);
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            item.Children.Add(Bound(new TextBlock { FontSize = 13 }, TextBlock.TextProperty, nameof(ContactOfferViewModel.FileName)));
            item.Children.Add(Bound(new TextBlock { FontSize = 12 }, TextBlock.TextProperty, nameof(ContactOfferViewModel.SizeText)));
            item.Children.Add(Bound(new TextBlock { FontSize = 12 }, TextBlock.TextProperty, nameof(ContactOfferViewModel.ExpiresText)));
            stack.Children.Add(item);
            var note = Bound(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(ContactOfferViewModel.NoteText));
            note.Bind(Visual.IsVisibleProperty, new Binding(nameof(ContactOfferViewModel.HasNote)));
            stack.Children.Add(note);
            var status = Bound(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(ContactOfferViewModel.StatusText));
            status.Bind(Visual.IsVisibleProperty, new Binding(nameof(ContactOfferViewModel.HasStatus)));
            status.Bind(TextBlock.ForegroundProperty, Resource("WaitingBrush"));
            stack.Children.Add(status);

            var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
            // While the offer is busy, the whole action row is disabled.
            actions.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ContactOfferViewModel.IsBusy)) { Converter = BoolConverters.Not });
            stack.Children.Add(actions);
            actions.Children.Add(OfferAction("Transfers_Offer_Accept", nameof(ContactOfferViewModel.CanAccept),
                offer => TransferAcceptRequested?.Invoke(this, offer.Id)));
            actions.Children.Add(OfferAction("Transfers_Offer_Decline", nameof(ContactOfferViewModel.CanDecline),
                offer => TransferDeclineRequested?.Invoke(this, offer.Id)));
            actions.Children.Add(OfferAction("Transfers_Offer_Archive", nameof(ContactOfferViewModel.CanArchive),
                offer => ContactClipboardArchiveRequested?.Invoke(this, offer.Id)));
            // Key review is the one decision that goes by the sender's user id rather than the
            // offer id.
            actions.Children.Add(OfferAction("Transfers_Offer_ReviewKey", nameof(ContactOfferViewModel.SecurityReviewAvailable),
                offer => OfferKeyChangeReviewRequested?.Invoke(this, offer.SenderUserId)));
            actions.Children.Add(OfferAction("Transfers_Offer_Block", nameof(ContactOfferViewModel.CanBlock),
                offer => TransferBlockRequested?.Invoke(this, offer.Id)));
            return card;
        });

    /// <summary>
    /// Builds a localized button that hides through the visibleWhen path. On click it reads the
    /// offer from the button's current DataContext and calls raise only when that offer exists and
    /// is not busy.
    /// </summary>
    private Button OfferAction(string labelKey, string visibleWhen, Action<ContactOfferViewModel> raise)
    {
        var button = new Button();
        button.Classes.Add("rowAction");
        Localize(button, ContentControl.ContentProperty, labelKey);
        button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        button.Click += (sender, _) =>
        {
            if ((sender as Control)?.DataContext is ContactOfferViewModel { IsBusy: false } offer)
                raise(offer);
        };
        return button;
    }

    /// <summary>
    /// labelKeyOrPath is a localization key, or, when bindText is true, a binding path on the row.
    /// visibleWhen is a boolean property path on the row.
    /// </summary>
    private static Button RowAction(string labelKeyOrPath, EventHandler<RoutedEventArgs> onClick, string visibleWhen, bool bindText = false)
    {
        var button = new Button();
        button.Classes.Add("rowAction");
        if (bindText)
            button.Bind(ContentControl.ContentProperty, new Binding(labelKeyOrPath));
        else
            Localize(button, ContentControl.ContentProperty, labelKeyOrPath);
        button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Binds one property to a DataContext path and returns the same object, so a control can be
    /// created and bound in one expression.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, string path) where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path));
        return target;
    }
}
