/*
 * Builds the activity view's control tree in code rather than from markup. InitializeComponent
 * creates a NameScope and adds the offer item template and the styles to this control first. It
 * then stacks the title row, the two state banners, the filter tabs, the offer and clipboard
 * cards, the history card and the two empty states inside a scroll viewer. Each named control goes
 * through Register, which stores it by name in the scope; the scope is attached and completed
 * after the last registration. Visible text comes from Localize, and colours, fonts and radii are
 * dynamic resource references, so they update when the resource they point to changes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Activity view: a title row with refresh, the state banners, content and direction
/// filter tabs, pending contact offers, processed clipboard items, the transfer history
/// list inside a card, and the empty states.
///
/// To preserve the test selector IDs (TransfersList, TransfersRefreshingText,
/// TransfersEncryptionRecoveryBanner, RefreshButton, TransfersStateBanner), the encryption
/// recovery banner and the state banner remain the only two StateBannerView roots in this
/// view; the populated and filtered-empty containers wrap Border cards instead.
/// </summary>
public partial class TransfersView : UserControl
{
    /// <summary>
    /// Each field is assigned by InitializeComponent or one of the Create methods it calls, so all
    /// of them are set once the constructor returns; the null! initializers only silence nullable
    /// warnings until then.
    /// </summary>
    private ScrollViewer TransfersScrollViewer = null!;
    private TextBlock TransfersRefreshingText = null!;
    private Button RefreshButton = null!;
    private StateBannerView EncryptionRecoveryBanner = null!;
    private StateBannerView TransfersStateBanner = null!;
    private WrapPanel TransferFiltersPanel = null!;
    private ToggleButton ContentFilterAllButton = null!;
    private ToggleButton ContentFilterFilesButton = null!;
    private ToggleButton ContentFilterClipboardButton = null!;
    private ToggleButton ContentFilterLinksButton = null!;
    private ToggleButton FilterAllButton = null!;
    private ToggleButton FilterSentButton = null!;
    private ToggleButton FilterReceivedButton = null!;
    private Border ContactOffersCard = null!;
    private TextBlock ContactOffersTitle = null!;
    private TextBlock ContactOffersCountText = null!;
    private ItemsControl ContactOffersList = null!;
    private Border ContactClipboardProcessedCard = null!;
    private ItemsControl ContactClipboardProcessedList = null!;
    private Border TransferListCard = null!;
    private Border TransferHistoryHeader = null!;
    private TextBlock TransferCountText = null!;
    private TextBlock TransferFilterSummaryText = null!;
    private ItemsControl TransfersList = null!;
    private EmptyStateView TransfersEmptyState = null!;
    private Border TransfersFilteredEmptyState = null!;
    private Button TransfersClearFiltersButton = null!;

    /// <summary>
    /// The whole tree is built synchronously here, so any other member can rely on the fields being
    /// populated after construction.
    /// </summary>
    public TransfersView() => InitializeComponent();

    /// <summary>
    /// The order matters in three ways. The template resource must exist before the offer and
    /// clipboard cards read it back by key. Each root.Children.Add fixes the vertical order on
    /// screen. The scope is attached and completed only after every Register call.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Resources.Add("ContactOfferTemplate", CreateContactOfferTemplate());
        AddStyles();

        var root = new StackPanel { Margin = new Thickness(16, 12, 16, 48), Spacing = 0 };
        TransfersScrollViewer = Register(scope, "TransfersScrollViewer", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = root,
        });
        Content = TransfersScrollViewer;

        root.Children.Add(CreateTitleRow(scope));

        EncryptionRecoveryBanner = Register(scope, "EncryptionRecoveryBanner", new StateBannerView { Margin = new Thickness(0, 12, 0, 0) });
        AutomationProperties.SetAutomationId(EncryptionRecoveryBanner, "TransfersEncryptionRecoveryBanner");
        root.Children.Add(EncryptionRecoveryBanner);

        TransfersStateBanner = Register(scope, "TransfersStateBanner", new StateBannerView { Margin = new Thickness(0, 12, 0, 0) });
        AutomationProperties.SetAutomationId(TransfersStateBanner, "TransfersStateBanner");
        root.Children.Add(TransfersStateBanner);

        root.Children.Add(CreateFiltersPanel(scope));
        root.Children.Add(CreateContactOffersCard(scope));
        root.Children.Add(CreateClipboardProcessedCard(scope));
        root.Children.Add(CreateTransferListCard(scope));

        TransfersEmptyState = Register(scope, "TransfersEmptyState", new EmptyStateView
        {
            IconKind = "transfers",
            IsVisible = false,
            Margin = new Thickness(0, 14, 0, 0),
        });
        Localize(TransfersEmptyState, EmptyStateView.HeadlineProperty, "Transfers_Empty_Headline");
        Localize(TransfersEmptyState, EmptyStateView.BodyProperty, "Transfers_Empty_Body");
        Localize(TransfersEmptyState, EmptyStateView.PrimaryCtaTextProperty, "Transfers_Empty_Cta");
        Localize(TransfersEmptyState, EmptyStateView.SecondaryLinkTextProperty, "Transfers_Empty_Link");
        TransfersEmptyState.PrimaryClicked += (_, _) => NavigateToSendRequested?.Invoke(this, EventArgs.Empty);
        TransfersEmptyState.SecondaryLinkClicked += (_, _) => HelpRequested?.Invoke(this, EventArgs.Empty);
        root.Children.Add(TransfersEmptyState);

        root.Children.Add(CreateFilteredEmptyState(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// The title takes the remaining width in the star column, while the refreshing text and the
    /// refresh button size to their content in the two Auto columns.
    /// </summary>
    private Grid CreateTitleRow(NameScope scope)
    {
        // With ColumnSpacing 10, the hidden refreshing text's Auto column collapses, leaving the
        // title and button spaced by the column gap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10 };

        var title = new TextBlock { FontSize = 25, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Localize(title, TextBlock.TextProperty, "Transfers_Page_Title");
        title.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        grid.Children.Add(title);

        // The text starts hidden and trims with an ellipsis, so a long localized loading string
        // cannot push the refresh button out of the row.
        TransfersRefreshingText = Register(scope, "TransfersRefreshingText", new TextBlock
        {
            IsVisible = false,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The refreshing text sits in column 1, between the title (column 0) and the button
        // (column 2).
        Grid.SetColumn(TransfersRefreshingText, 1);
        AutomationProperties.SetAutomationId(TransfersRefreshingText, "TransfersRefreshingText");
        Localize(TransfersRefreshingText, TextBlock.TextProperty, "Transfers_Loading_Title");
        TransfersRefreshingText.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        grid.Children.Add(TransfersRefreshingText);

        RefreshButton = Register(scope, "RefreshButton", new Button { VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(RefreshButton, 2);
        AutomationProperties.SetAutomationId(RefreshButton, "RefreshButton");
        // The accessible name and the visible content both use "Transfers_Refresh", so assistive
        // tools announce the same words the user sees.
        Localize(RefreshButton, AutomationProperties.NameProperty, "Transfers_Refresh");
        Localize(RefreshButton, ContentControl.ContentProperty, "Transfers_Refresh");
        // The "ghost" and "sm" classes are not styled in this view's AddStyles, so their look
        // comes from styles defined higher in the tree.
        RefreshButton.Classes.Add("ghost");
        RefreshButton.Classes.Add("sm");
        RefreshButton.Click += RefreshClicked;
        grid.Children.Add(RefreshButton);

        return grid;
    }

    /// <summary>
    /// There are two groups, content type and direction, and each starts with its first tab checked
    /// (All and Any). No radio grouping is set up here: each ToggleButton only gets its own click
    /// handler.
    /// </summary>
    private WrapPanel CreateFiltersPanel(NameScope scope)
    {
        // The WrapPanel moves the direction group to a new line when the width is too small for
        // both. That can happen because the scroll viewer disables horizontal scrolling.
        TransferFiltersPanel = Register(scope, "TransferFiltersPanel", new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 16,
            LineSpacing = 9,
            Margin = new Thickness(0, 14, 0, 14),
        });

        // The last argument to CreateFilterTab is the click handler for that tab. Passing true for
        // the All tab makes it start checked.
        ContentFilterAllButton = CreateFilterTab(scope, "ContentFilterAllButton", "Transfers_Filter_All", true, ContentFilterAllClicked);
        ContentFilterFilesButton = CreateFilterTab(scope, "ContentFilterFilesButton", "Transfers_Filter_Files", false, ContentFilterFilesClicked);
        ContentFilterClipboardButton = CreateFilterTab(scope, "ContentFilterClipboardButton", "Transfers_Filter_Clipboard", false, ContentFilterClipboardClicked);
        ContentFilterLinksButton = CreateFilterTab(scope, "ContentFilterLinksButton", "Transfers_Filter_Links", false, ContentFilterLinksClicked);
        TransferFiltersPanel.Children.Add(CreateFilterGroup("Transfers_Filter_Show",
            ContentFilterAllButton, ContentFilterFilesButton, ContentFilterClipboardButton, ContentFilterLinksButton));

        FilterAllButton = CreateFilterTab(scope, "FilterAllButton", "Transfers_Filter_Any", true, FilterAllClicked);
        FilterSentButton = CreateFilterTab(scope, "FilterSentButton", "Transfers_Filter_Sent", false, FilterSentClicked);
        FilterReceivedButton = CreateFilterTab(scope, "FilterReceivedButton", "Transfers_Filter_Received", false, FilterReceivedClicked);
        TransferFiltersPanel.Children.Add(CreateFilterGroup("Transfers_Filter_Direction",
            FilterAllButton, FilterSentButton, FilterReceivedButton));

        return TransferFiltersPanel;
    }

    /// <summary>
    /// Puts a small mono label beside a bordered strip of tabs. The params array order is the
    /// left-to-right tab order, so the caller's argument order decides the layout.
    /// </summary>
    private static StackPanel CreateFilterGroup(string labelKey, params ToggleButton[] tabs)
    {
        var group = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var label = new TextBlock();
        Localize(label, TextBlock.TextProperty, labelKey);
        label.Classes.Add("sectionLabel");
        group.Children.Add(label);

        // A Spacing of 1 leaves a hairline gap between tabs inside the filterGroup border's 3-unit
        // padding.
        var tabsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        foreach (var tab in tabs)
        {
            tabsPanel.Children.Add(tab);
        }

        var border = new Border { Child = tabsPanel };
        border.Classes.Add("filterGroup");
        group.Children.Add(border);

        return group;
    }

    /// <summary>
    /// The same string is used as the scope name and the automation ID, and the same text key feeds
    /// both the accessible name and the content.
    /// </summary>
    private static ToggleButton CreateFilterTab(NameScope scope, string name, string textKey, bool isChecked, EventHandler<RoutedEventArgs> clicked)
    {
        var tab = Register(scope, name, new ToggleButton());
        AutomationProperties.SetAutomationId(tab, name);
        Localize(tab, AutomationProperties.NameProperty, textKey);
        // IsChecked is only written when requested, which leaves unchecked tabs at the
        // ToggleButton default of false.
        if (isChecked)
        {
            tab.IsChecked = true;
        }
        Localize(tab, ContentControl.ContentProperty, textKey);
        tab.Classes.Add("filterTab");
        tab.Click += clicked;
        return tab;
    }

    /// <summary>
    /// The card starts hidden and uses the waiting palette with a 2-unit border, which sets it
    /// apart from the 1-unit transferCard borders elsewhere.
    /// </summary>
    private Border CreateContactOffersCard(NameScope scope)
    {
        ContactOffersCard = Register(scope, "ContactOffersCard", new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(2),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
        });
        ContactOffersCard.Bind(Border.BackgroundProperty, Resource("WaitingSurfaceBrush"));
        ContactOffersCard.Bind(Border.BorderBrushProperty, Resource("WaitingBrush"));
        // The corner radius is bound to the "RadiusCard" resource, the same key the transferCard
        // style uses, so this card's corners match the other cards.
        ContactOffersCard.Bind(Border.CornerRadiusProperty, Resource("RadiusCard"));

        var content = new StackPanel { Spacing = 10 };
        ContactOffersCard.Child = content;

        var header = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 10, LineSpacing = 5 };
        content.Children.Add(header);

        ContactOffersTitle = Register(scope, "ContactOffersTitle", new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Localize(ContactOffersTitle, TextBlock.TextProperty, "Transfers_Offers_Title");
        ContactOffersTitle.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        header.Children.Add(ContactOffersTitle);

        ContactOffersCountText = Register(scope, "ContactOffersCountText", new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 11,
        });
        ContactOffersCountText.Bind(TextBlock.ForegroundProperty, Resource("Ink1Brush"));

        // A corner radius of 999 exceeds half of any realistic badge height, so the count badge is
        // drawn as a pill at any font size.
        var countBadge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = ContactOffersCountText,
        };
        countBadge.Bind(Border.BackgroundProperty, Resource("WaitingBrush"));
        header.Children.Add(countBadge);

        // The subtitle shares the header WrapPanel with the title and badge, so on narrow widths
        // it wraps below them instead of overflowing.
        var subtitle = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Localize(subtitle, TextBlock.TextProperty, "Transfers_Waiting_Subtitle");
        subtitle.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        header.Children.Add(subtitle);

        ContactOffersList = Register(scope, "ContactOffersList", new ItemsControl());
        AutomationProperties.SetAutomationId(ContactOffersList, "ContactOffersList");
        // The template is read back from Resources under the key InitializeComponent added, and it
        // is cast to IDataTemplate for ItemsControl.ItemTemplate.
        ContactOffersList.ItemTemplate = (IDataTemplate?)Resources["ContactOfferTemplate"];
        content.Children.Add(ContactOffersList);

        return ContactOffersCard;
    }

    /// <summary>
    /// Builds a second, initially hidden card that lists items with the same ContactOfferTemplate
    /// as the offers card, under its own title and subtitle.
    /// </summary>
    private Border CreateClipboardProcessedCard(NameScope scope)
    {
        ContactClipboardProcessedCard = Register(scope, "ContactClipboardProcessedCard", new Border
        {
            IsVisible = false,
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
        });
        ContactClipboardProcessedCard.Classes.Add("transferCard");

        var content = new StackPanel { Spacing = 10 };
        ContactClipboardProcessedCard.Child = content;

        // The title sets no Foreground, so it takes the foreground inherited from its ancestors
        // rather than Fg0Brush.
        var title = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        Localize(title, TextBlock.TextProperty, "Transfers_ClipboardProcessed_Title");
        content.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        Localize(subtitle, TextBlock.TextProperty, "Transfers_ClipboardProcessed_Subtitle");
        subtitle.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        content.Children.Add(subtitle);

        ContactClipboardProcessedList = Register(scope, "ContactClipboardProcessedList", new ItemsControl());
        AutomationProperties.SetAutomationId(ContactClipboardProcessedList, "ContactClipboardProcessedList");
        ContactClipboardProcessedList.ItemTemplate = (IDataTemplate?)Resources["ContactOfferTemplate"];
        content.Children.Add(ContactClipboardProcessedList);

        return ContactClipboardProcessedCard;
    }

    /// <summary>
    /// Unlike the offer cards and the empty states, this card is created without IsVisible = false,
    /// so the history list is shown by default.
    /// </summary>
    private Border CreateTransferListCard(NameScope scope)
    {
        TransferListCard = Register(scope, "TransferListCard", new Border());
        TransferListCard.Classes.Add("transferCard");

        var content = new StackPanel { Spacing = 0 };
        TransferListCard.Child = content;

        var headerPanel = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 9, LineSpacing = 4 };
        // The header's 1-unit bottom border draws the separator line between the header and the
        // rows below it.
        TransferHistoryHeader = Register(scope, "TransferHistoryHeader", new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(13, 10, 13, 10),
            Child = headerPanel,
        });
        TransferHistoryHeader.Bind(Border.BorderBrushProperty, Resource("LineBrush"));
        content.Children.Add(TransferHistoryHeader);

        var historyTitle = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        Localize(historyTitle, TextBlock.TextProperty, "Transfers_History_Short");
        historyTitle.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        headerPanel.Children.Add(historyTitle);

        // The count and filter summary texts start empty here; nothing in this layout sets their
        // Text.
        TransferCountText = Register(scope, "TransferCountText", new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        });
        TransferCountText.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        headerPanel.Children.Add(TransferCountText);

        TransferFilterSummaryText = Register(scope, "TransferFilterSummaryText", new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        });
        TransferFilterSummaryText.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        headerPanel.Children.Add(TransferFilterSummaryText);

        TransfersList = Register(scope, "TransfersList", new ItemsControl { MinHeight = 1 });
        AutomationProperties.SetAutomationId(TransfersList, "TransfersList");
        // The factory ignores both the item and the name-scope arguments, so every row is built
        // the same way. The ItemsControl gives each row its item as DataContext, which is where
        // per-item values can come from.
        TransfersList.ItemTemplate = new FuncDataTemplate<TransferViewModel>((_, _) => CreateTransferRow());
        content.Children.Add(TransfersList);

        return TransferListCard;
    }

    /// <summary>
    /// This is the card shown for the "filters match nothing" case. It is kept apart from
    /// TransfersEmptyState and starts hidden, like that empty state.
    /// </summary>
    private Border CreateFilteredEmptyState(NameScope scope)
    {
        TransfersFilteredEmptyState = Register(scope, "TransfersFilteredEmptyState", new Border
        {
            IsVisible = false,
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(22),
        });
        TransfersFilteredEmptyState.Classes.Add("transferCard");

        var content = new StackPanel { Spacing = 10 };
        TransfersFilteredEmptyState.Child = content;

        var message = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap,
        };
        Localize(message, TextBlock.TextProperty, "Transfers_Filtered_Empty");
        message.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        content.Children.Add(message);

        // Left alignment stops the button from stretching to the full card width.
        TransfersClearFiltersButton = Register(scope, "TransfersClearFiltersButton", new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        AutomationProperties.SetAutomationId(TransfersClearFiltersButton, "TransfersClearFiltersButton");
        Localize(TransfersClearFiltersButton, AutomationProperties.NameProperty, "Transfers_ClearFilters");
        Localize(TransfersClearFiltersButton, ContentControl.ContentProperty, "Transfers_ClearFilters");
        TransfersClearFiltersButton.Classes.Add("ghost");
        TransfersClearFiltersButton.Classes.Add("sm");
        TransfersClearFiltersButton.Click += ClearFiltersClicked;
        content.Children.Add(TransfersClearFiltersButton);

        return TransfersFilteredEmptyState;
    }

    /// <summary>
    /// The styles go into this control's own Styles, so they apply to this view and its
    /// descendants. Avalonia has no selector specificity: when two matching styles set the same
    /// property, the one added later wins. The checked and variant styles are therefore added after
    /// their base styles.
    /// </summary>
    private void AddStyles()
    {
        // The sectionLabel class is used by the filter-group labels that CreateFilterGroup
        // creates.
        Styles.Add(MakeStyle(x => x.OfType<TextBlock>().Class("sectionLabel"),
            Set(TextBlock.FontFamilyProperty, Resource("FontMono")),
            Set(TextBlock.FontSizeProperty, 10d),
            Set(TextBlock.ForegroundProperty, Resource("Fg3Brush")),
            Set(TextBlock.LetterSpacingProperty, 0.8),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("transferCard"),
            Set(Border.BackgroundProperty, Resource("Ink2Brush")),
            Set(Border.BorderBrushProperty, Resource("LineBrush")),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, Resource("RadiusCard"))));

        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("filterGroup"),
            Set(Border.BackgroundProperty, Resource("Ink3Brush")),
            Set(Border.BorderBrushProperty, Resource("LineBrush")),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(11)),
            Set(Decorator.PaddingProperty, new Thickness(3))));

        Styles.Add(MakeStyle(x => x.OfType<ToggleButton>().Class("filterTab"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            Set(TemplatedControl.PaddingProperty, new Thickness(11, 7, 11, 7)),
            Set(TemplatedControl.FontSizeProperty, 12d),
            Set(TemplatedControl.ForegroundProperty, Resource("Fg2Brush")),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        // Class(":checked") matches the ToggleButton's checked pseudo-class. Because this style
        // comes after the base filterTab style, the tab's background, foreground and weight change
        // while it is checked.
        Styles.Add(MakeStyle(x => x.OfType<ToggleButton>().Class("filterTab").Class(":checked"),
            Set(TemplatedControl.BackgroundProperty, Resource("Ink1Brush")),
            Set(TemplatedControl.ForegroundProperty, Resource("Fg0Brush")),
            Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)));

        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("typeBadge"),
            Set(Border.CornerRadiusProperty, new CornerRadius(7)),
            Set(Decorator.PaddingProperty, new Thickness(8, 4, 8, 4)),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)));

        // A Border has no Foreground or font properties, so badge text is styled through a
        // descendant TextBlock selector instead.
        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("typeBadge").Descendant().OfType<TextBlock>(),
            Set(TextBlock.FontFamilyProperty, Resource("FontMono")),
            Set(TextBlock.FontSizeProperty, 10d),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.LetterSpacingProperty, 0.4)));

        // For example, a Border with the classes typeBadge and clip gets a TetherSurfaceBrush
        // background, and any TextBlock inside it is drawn with TetherBrush.
        AddBadgeVariant("typeBadge", "clip", "TetherSurfaceBrush", "TetherBrush");
        AddBadgeVariant("typeBadge", "file", "Ink4Brush", "Fg2Brush");
        AddBadgeVariant("typeBadge", "link", "DeliveredSurfaceBrush", "DeliveredBrush");

        // Status pills align right and use a 999 radius for a full pill shape. Their text wraps
        // and is centred, so a long status can grow the pill downward.
        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("statusPill"),
            Set(Border.CornerRadiusProperty, new CornerRadius(999)),
            Set(Decorator.PaddingProperty, new Thickness(10, 5, 10, 5)),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right)));

        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("statusPill").Descendant().OfType<TextBlock>(),
            Set(TextBlock.FontSizeProperty, 10.5),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Set(TextBlock.TextAlignmentProperty, TextAlignment.Center)));

        AddBadgeVariant("statusPill", "positive", "DeliveredSurfaceBrush", "DeliveredBrush");
        AddBadgeVariant("statusPill", "waiting", "WaitingSurfaceBrush", "WaitingBrush");

        // The closed variant adds a 1-unit Line2Brush border, which the AddBadgeVariant variants
        // do not set. It also lightens its text to Fg2Brush with medium weight.
        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("statusPill").Class("closed"),
            Set(Border.BackgroundProperty, Resource("Ink3Brush")),
            Set(Border.BorderBrushProperty, Resource("Line2Brush")),
            Set(Border.BorderThicknessProperty, new Thickness(1))));

        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("statusPill").Class("closed").Descendant().OfType<TextBlock>(),
            Set(TextBlock.ForegroundProperty, Resource("Fg2Brush")),
            Set(TextBlock.FontWeightProperty, FontWeight.Medium)));

        // Attention pills reuse the waiting palette with a 1-unit border, so they look like an
        // outlined version of the waiting variant.
        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("statusPill").Class("attention"),
            Set(Border.BackgroundProperty, Resource("WaitingSurfaceBrush")),
            Set(Border.BorderBrushProperty, Resource("WaitingBrush")),
            Set(Border.BorderThicknessProperty, new Thickness(1))));

        Styles.Add(MakeStyle(x => x.OfType<Border>().Class("statusPill").Class("attention").Descendant().OfType<TextBlock>(),
            Set(TextBlock.ForegroundProperty, Resource("WaitingBrush"))));

        AddBadgeVariant("statusPill", "danger", "DangerSurfaceBrush", "FailedBrush");
        AddBadgeVariant("statusPill", "neutral", "Ink4Brush", "Fg2Brush");

        // The detailLabel style aligns labels to the top, so a label stays level with the first
        // line of a value that wraps.
        Styles.Add(MakeStyle(x => x.OfType<TextBlock>().Class("detailLabel"),
            Set(TextBlock.FontFamilyProperty, Resource("FontMono")),
            Set(TextBlock.FontSizeProperty, 9.5),
            Set(TextBlock.LetterSpacingProperty, 0.6),
            Set(TextBlock.ForegroundProperty, Resource("Fg3Brush")),
            Set(Layoutable.MinWidthProperty, 84d),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)));

        Styles.Add(MakeStyle(x => x.OfType<TextBlock>().Class("detailValue"),
            Set(TextBlock.FontSizeProperty, 11.5),
            Set(TextBlock.ForegroundProperty, Resource("Fg1Brush")),
            Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        // This TextBox style strips the background, border and padding, so selectable values look
        // like detailValue TextBlocks while still allowing text selection.
        Styles.Add(MakeStyle(x => x.OfType<TextBox>().Class("detailValueSelectable"),
            Set(TemplatedControl.FontSizeProperty, 11.5),
            Set(TemplatedControl.ForegroundProperty, Resource("Fg1Brush")),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(TextBox.TextWrappingProperty, TextWrapping.Wrap),
            Set(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Top)));

        // Button and ToggleButton each get their own style built from a new setter array, because
        // RowActionSetters creates fresh Setter objects on every call.
        Styles.Add(MakeStyle(x => x.OfType<Button>().Class("rowAction"), RowActionSetters()));
        Styles.Add(MakeStyle(x => x.OfType<ToggleButton>().Class("rowAction"), RowActionSetters()));

        // A checked row-action toggle gets a filled Ink3Brush background and a TetherSoftBrush
        // border on top of the shared row-action setters.
        Styles.Add(MakeStyle(x => x.OfType<ToggleButton>().Class("rowAction").Class(":checked"),
            Set(TemplatedControl.BackgroundProperty, Resource("Ink3Brush")),
            Set(TemplatedControl.BorderBrushProperty, Resource("TetherSoftBrush")),
            Set(TemplatedControl.ForegroundProperty, Resource("Fg0Brush"))));
    }

    /// <summary>
    /// Adds two styles per variant: the background goes on the Border itself, and the foreground
    /// goes on descendant TextBlocks because Border has no Foreground. Both selectors require the
    /// base class and the variant class on the same Border.
    /// </summary>
    private void AddBadgeVariant(string baseClass, string variant, string backgroundKey, string foregroundKey)
    {
        Styles.Add(MakeStyle(x => x.OfType<Border>().Class(baseClass).Class(variant),
            Set(Border.BackgroundProperty, Resource(backgroundKey))));
        Styles.Add(MakeStyle(x => x.OfType<Border>().Class(baseClass).Class(variant).Descendant().OfType<TextBlock>(),
            Set(TextBlock.ForegroundProperty, Resource(foregroundKey))));
    }

    private static SetterBase[] RowActionSetters() => new SetterBase[]
    {
        Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
        Set(TemplatedControl.BorderBrushProperty, Resource("Line3Brush")),
        Set(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
        Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
        Set(TemplatedControl.PaddingProperty, new Thickness(9, 5, 9, 5)),
        Set(TemplatedControl.FontSizeProperty, 10.5),
        Set(TemplatedControl.ForegroundProperty, Resource("Fg1Brush")),
        Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
    };

    /// <summary>
    /// Wraps the selector function into a Style and appends the setters in the order given; a later
    /// setter for the same property in one style replaces an earlier one.
    /// </summary>
    private static Style MakeStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// The value may be a plain object or the DynamicResourceExtension returned by Resource. In the
    /// second case the setter resolves the key from the resource tree instead of storing a fixed
    /// value.
    /// </summary>
    private static Setter Set(AvaloniaProperty property, object? value) => new(property, value);

    /// <summary>
    /// The same extension object is used as a setter value and as the Bind argument for direct
    /// properties, so each call creates a separate reference to the key.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// The Name property and the scope entry use the same string. Names must therefore be unique
    /// across the whole view, because every control here shares one scope.
    /// </summary>
    private static T Register<T>(NameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Hands TrExtension a ValueTarget describing the target and property, then applies whatever it
    /// returns. A binding result is attached with Bind, and any other value is written once with
    /// SetValue. For example, Localize(title, TextBlock.TextProperty, "Transfers_Page_Title") lets
    /// the extension see that it is supplying the title's Text.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TrExtension(key).ProvideValue(new ValueTarget(target, property));
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// A minimal service provider: it answers IProvideValueTarget with itself and returns null for
    /// every other service type. A markup extension that needs a different service receives null
    /// from it.
    /// </summary>
    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
