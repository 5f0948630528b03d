/*
 * Shows one banner at a time out of a priority-ordered list, in a shared slot with a pager and a
 * "More" flyout. A banner is eligible while its Banner control is visible, and eligible banners
 * are ordered by Rank: urgent ones first, then list position. Select is the single point that
 * switches the shown Host, rebinds the chrome brushes to the entry's Surface and rewrites the
 * pager. UpdateMore runs after every layout pass and shows the More button when the current text
 * is cut off or its action buttons spill past the Host. The flyout then shows the full text and
 * proxy buttons that forward clicks to the originals.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

internal sealed partial class BannerSlotController
{
    /// <summary>
    /// Slack in device-independent pixels for width comparisons, so a fraction of a pixel from
    /// rounding does not count as trimmed or overflowing.
    /// </summary>
    private const double TrimTolerance = 0.5;
    private readonly global::Avalonia.Controls.Control _slot;
    private readonly global::Avalonia.Controls.Border _chrome;
    private readonly global::Avalonia.Controls.Button _more;
    private readonly global::Avalonia.Controls.Control _pager;
    private readonly global::Avalonia.Controls.TextBlock _pagerText;
    private readonly IReadOnlyList<Entry> _entries;
    private readonly global::Avalonia.Controls.Flyout _moreFlyout;
    private readonly global::Avalonia.Controls.TextBlock _moreText;
    private readonly global::Avalonia.Controls.WrapPanel _moreActions;
    private Entry? _current;
    private IDisposable? _chromeBackground;
    private IDisposable? _chromeBorder;
    /// <summary>
    /// Caches the unwrapped width for one text string, so each layout pass does not rebuild a
    /// TextLayout; Select clears it because the next entry's font may differ.
    /// </summary>
    private string? _measuredText;
    private double _measuredTextWidth;

    public BannerSlotController(
        global::Avalonia.Controls.Control slot, global::Avalonia.Controls.Border chrome, global::Avalonia.Controls.Button more, global::Avalonia.Controls.Control pager,
        global::Avalonia.Controls.Button previous, global::Avalonia.Controls.Button next, global::Avalonia.Controls.TextBlock pagerText, IReadOnlyList<Entry> entriesInPriorityOrder)
    {
        _slot = slot;
        _chrome = chrome;
        _more = more;
        _pager = pager;
        _pagerText = pagerText;
        _entries = entriesInPriorityOrder;
        _moreText = new global::Avalonia.Controls.TextBlock { Name = "BannerSlotMoreText", TextWrapping = TextWrapping.Wrap, FontSize = 12, MaxWidth = 420 };
        _moreActions = new WrapPanel { Name = "BannerSlotMoreActions", Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
        _moreFlyout = new global::Avalonia.Controls.Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = new global::Avalonia.Controls.StackPanel { Spacing = 12, Margin = new Thickness(4), Children = { _moreText, _moreActions } }
        };

        foreach (var entry in _entries)
        {
            // Each handler closes over its own entry, so visibility and text changes are routed to
            // the entry that raised them.
            Entry captured = entry;
            entry.Banner.PropertyChanged += (_, e) => { if (e.Property == global::Avalonia.Visual.IsVisibleProperty) OnEligibilityChanged(captured, captured.Banner.IsVisible); };
            entry.Text.PropertyChanged += (_, e) => { if (e.Property == global::Avalonia.Controls.TextBlock.TextProperty) SyncToolTip(captured.Text); };
            // Sets the tooltip for text that was already present before the handler was attached.
            SyncToolTip(entry.Text);
        }

        more.Click += (_, _) => OpenMore();
        previous.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);
        slot.LayoutUpdated += (_, _) => UpdateMore();
        _slot.AttachedToVisualTree += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription when the slot is detached and
            // attached again.
            Loc.Instance.CultureChanged -= CloseMoreOnCultureChange;
            Loc.Instance.CultureChanged += CloseMoreOnCultureChange;
        };
        _slot.DetachedFromVisualTree += (_, _) => Loc.Instance.CultureChanged -= CloseMoreOnCultureChange;
        // Shows the top-ranked eligible entry at start, or nothing when none is visible.
        Select(Eligible().FirstOrDefault());
    }

    public Entry? Current => _current;

    /// <summary>
    /// OrderBy is a stable sort, so several urgent entries (all rank -1) keep their priority-list
    /// order.
    /// </summary>
    public IReadOnlyList<Entry> Eligible() => [.. _entries.Where(entry => entry.Banner.IsVisible).OrderBy(Rank)];

    public void Reprioritize()
    {
        Entry? first = Eligible().FirstOrDefault();
        // Switches only when the top entry strictly outranks the current one; otherwise it
        // reselects the current entry, which still refreshes the pager and the chrome.
        if (_current is null || first is not null && Rank(first) < Rank(_current)) Select(first);
        else Select(_current);
    }

    internal global::Avalonia.Controls.Flyout MoreFlyout => _moreFlyout;

    internal global::Avalonia.Controls.TextBlock MoreText => _moreText;

    internal global::Avalonia.Controls.WrapPanel MoreActions => _moreActions;

    internal void RefreshMoreNow() => UpdateMore();

    public void Step(int delta)
    {
        IReadOnlyList<Entry> eligible = Eligible();
        if (eligible.Count < 2 || _current is null) return;

        int index = IndexOf(eligible, _current);
        // Wraps around the eligible list, and an index of -1 counts as 0. For example, with 3
        // eligible, index 0 and delta -1: (0 - 1 + 3) % 3 = 2, the last entry.
        int next = ((index < 0 ? 0 : index) + delta + eligible.Count) % eligible.Count;
        Select(eligible[next]);
    }

    public void OpenMore()
    {
        Entry? entry = _current;
        if (entry is null) return;
        _moreText.Text = entry.Text.Text;
        // Rebuilt on every open, so the proxies reflect the buttons that are visible and enabled
        // at that moment.
        _moreActions.Children.Clear();
        foreach (global::Avalonia.Controls.Button button in ActionsOf(entry)) _moreActions.Children.Add(ProxyFor(button));
        _moreFlyout.ShowAt(_more);
    }

    /// <summary>
    /// Posts the hide to the UI thread dispatcher instead of running it inside the event handler.
    /// </summary>
    private void CloseMoreOnCultureChange() => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (_moreFlyout.IsOpen) _moreFlyout.Hide(); });

    private void OnEligibilityChanged(Entry entry, bool eligible)
    {
        if (eligible)
        {
            // A newly visible entry takes over if nothing is shown, the shown entry has become
            // hidden, or it outranks the shown entry; otherwise the current entry is reselected so
            // the pager count includes the new one.
            if (_current is null || !_current.Banner.IsVisible || Rank(entry) < Rank(_current)) Select(Eligible().FirstOrDefault());
            else Select(_current);
        }
        else if (entry == _current)
        {
            // The open flyout holds the text and proxies of the entry that just left, so it is
            // closed first.
            if (_moreFlyout.IsOpen) _moreFlyout.Hide();
            Select(Eligible().FirstOrDefault());
        }
        else Select(_current);
    }

    private void Select(Entry? entry)
    {
        // A hidden entry is never shown; the top eligible entry is used instead, which may be
        // null.
        if (entry is not null && !entry.Banner.IsVisible) entry = Eligible().FirstOrDefault();
        _current = entry;
        foreach (Entry item in _entries) item.Host.IsVisible = item == entry;
        // The old bindings are disposed first, so the previous entry's Surface stops driving the
        // chrome's brushes.
        _chromeBackground?.Dispose();
        _chromeBorder?.Dispose();
        _chromeBackground = null;
        _chromeBorder = null;
        if (entry is not null)
        {
            _chromeBackground = _chrome.Bind(global::Avalonia.Controls.Border.BackgroundProperty, entry.Surface.GetObservable(global::Avalonia.Controls.Border.BackgroundProperty));
            _chromeBorder = _chrome.Bind(global::Avalonia.Controls.Border.BorderBrushProperty, entry.Surface.GetObservable(global::Avalonia.Controls.Border.BorderBrushProperty));
        }
        IReadOnlyList<Entry> eligible = Eligible();
        bool multiple = entry is not null && eligible.Count > 1;
        _pager.IsVisible = multiple;
        // Shows the 1-based position in ranked order. For example, the second of three eligible
        // entries gives "2/3".
        _pagerText.Text = multiple ? $"{IndexOf(eligible, entry!) + 1}/{eligible.Count}" : string.Empty;
        _measuredText = null;
        UpdateMore();
    }

    private void UpdateMore()
    {
        Entry? entry = _current;
        bool trimmed = entry is not null && (IsTrimmed(entry) || ActionsOverflow(entry));
        // Compares first, so a layout pass in which nothing changed writes nothing.
        if (_more.IsVisible != trimmed) _more.IsVisible = trimmed;
        bool shown = trimmed || _pager.IsVisible;
        if (_chrome.IsVisible != shown) _chrome.IsVisible = shown;
    }

    private bool IsTrimmed(Entry entry)
    {
        global::Avalonia.Controls.TextBlock text = entry.Text;
        if (string.IsNullOrEmpty(text.Text) || text.Bounds.Width <= 0) return false;
        var typeface = new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch);
        if (!string.Equals(_measuredText, text.Text, StringComparison.Ordinal))
        {
            var measured = new TextLayout(text.Text, typeface, text.FontSize, null, TextAlignment.Left, TextWrapping.NoWrap, null, null, FlowDirection.LeftToRight, double.PositiveInfinity, double.PositiveInfinity, double.NaN, 0, 0);
            _measuredText = text.Text;
            _measuredTextWidth = measured.WidthIncludingTrailingWhitespace;
        }
        // While More is visible, its width plus a gap (4 with the pager, 16 without) is added
        // back. The text is then judged against the width it would have without the button.
        // Example: text 200 wide, More 24, pager shown gives 228, so a measured 228.4 is not
        // trimmed.
        double reservedWidth = _more.IsVisible ? _more.Bounds.Width + (_pager.IsVisible ? 4 : 16) : 0;
        double available = text.Bounds.Width + reservedWidth;
        if (_measuredTextWidth <= available + TrimTolerance) return false;
        // Single-line text that is wider than the space is trimmed. Wrapping text is only trimmed
        // when it needs more lines than MaxLines allows.
        if (text.TextWrapping == TextWrapping.NoWrap || text.MaxLines < 2) return true;
        var wrapped = new TextLayout(text.Text, typeface, text.FontSize, null, TextAlignment.Left, TextWrapping.Wrap, null, null, FlowDirection.LeftToRight, text.Bounds.Width + reservedWidth, double.PositiveInfinity, double.NaN, 0, 0);
        return wrapped.TextLines.Count > text.MaxLines;
    }

    private bool ActionsOverflow(Entry entry)
    {
        double limit = entry.Host.Bounds.Width;
        if (limit <= 0) return false;
        foreach (global::Avalonia.Controls.Button button in ActionsOf(entry))
        {
            // Maps the button's right edge into Host coordinates. A null result, where no mapping
            // exists, is skipped.
            Point? outer = button.TranslatePoint(new Point(button.Bounds.Width, 0), entry.Host);
            if (outer is { } p && p.X > limit + TrimTolerance) return true;
        }
        return false;
    }

    private static IEnumerable<global::Avalonia.Controls.Button> ActionsOf(Entry entry) => entry.Banner.GetVisualDescendants().OfType<global::Avalonia.Controls.Button>().Where(button => button.IsVisible);

    private global::Avalonia.Controls.Button ProxyFor(global::Avalonia.Controls.Button original)
    {
        var proxy = new global::Avalonia.Controls.Button
        {
            // Named proxies get a "_More" suffix. Non-string content is flattened to its ToString
            // text, so the original's content object is not placed in the flyout.
            Name = string.IsNullOrEmpty(original.Name) ? null : $"{original.Name}_More",
            Content = original.Content is string or null ? original.Content : original.Content.ToString(),
            IsEnabled = original.IsEnabled
        };
        proxy.Classes.Add("sm");
        if (original.Classes.Contains("primary")) proxy.Classes.Add("primary");
        else if (original.Classes.Contains("ghost")) proxy.Classes.Add("ghost");
        proxy.Click += (_, _) =>
        {
            _moreFlyout.Hide();
            // Raises Click on the original button, so its own Click handlers do the work after the
            // flyout closes.
            original.RaiseEvent(new RoutedEventArgs(global::Avalonia.Controls.Button.ClickEvent));
        };
        return proxy;
    }

    private static void SyncToolTip(global::Avalonia.Controls.TextBlock text) => ToolTip.SetTip(text, string.IsNullOrEmpty(text.Text) ? null : text.Text);

    /// <summary>
    /// Urgent is evaluated on every ranking, so urgency can change between calls. An urgent entry
    /// ranks -1, ahead of every list index.
    /// </summary>
    private int Rank(Entry entry) => entry.Urgent?.Invoke() == true ? -1 : IndexOf(_entries, entry);

    private static int IndexOf(IReadOnlyList<Entry> list, Entry entry)
    {
        for (int i = 0; i < list.Count; i++) if (list[i] == entry) return i;
        return -1;
    }

    /// <summary>
    /// Banner visibility decides eligibility, Host is the panel toggled when the entry is selected,
    /// Text is measured for trimming, and Surface supplies the chrome brushes.
    /// </summary>
    internal sealed record Entry(
        string Name, global::Avalonia.Controls.Control Banner, global::Avalonia.Controls.Panel Host, global::Avalonia.Controls.TextBlock Text,
        global::Avalonia.Controls.Border Surface, Func<bool>? Urgent = null);
}
