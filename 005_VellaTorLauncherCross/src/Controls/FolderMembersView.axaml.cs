/*
 * Builds the folders page in code. InitializeComponent first adds styles and two row templates to
 * the control's own resources. It then builds a scroll viewer that holds a header, a bar of three
 * filter chips, a card wrapping the folder ItemsControl, a filter notice and an empty state. Each
 * named control is registered in one NameScope, which is attached to the control and completed
 * only after the whole tree exists, so lookups by name find these instances. Text goes through
 * Localize, colours and fonts through Dyn, and every button's Click is wired to a handler as it is
 * created.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Desktop "Folders" page: a list of the user's synced folders with
/// All / Owned / Shared filter chips, plus "Join folder" and "Add folder"
/// buttons in the header. An inline notice shows when a filter matches
/// nothing, and an empty state shows when there are no folders at all.
/// </summary>
public partial class FolderMembersView : UserControl
{
    /// <summary>
    /// Each of these fields is assigned exactly once in InitializeComponent. The null! initialiser
    /// only silences nullable warnings, so reading a field before that call yields null.
    /// </summary>
    private StackPanel PageContent = null!;
    private Grid PageHeader = null!;
    private TextBlock FoldersTitle = null!;
    private Button JoinFolderButton = null!;
    private Button AddFolderButton = null!;
    private StackPanel FilterRow = null!;
    private Button FilterAllButton = null!;
    private Button FilterOwnedButton = null!;
    private Button FilterSharedButton = null!;
    private Border FoldersListCard = null!;
    private ItemsControl FoldersList = null!;
    private Border FoldersFilterEmpty = null!;
    private TextBlock FoldersFilterEmptyOwned = null!;
    private TextBlock FoldersFilterEmptyShared = null!;
    private Button FoldersFilterResetButton = null!;
    private EmptyStateView FoldersEmptyState = null!;

    /// <summary>
    /// Binding the returned extension, directly or through a style Setter, makes the property look
    /// up the keyed resource again whenever that resource is replaced in scope, instead of copying
    /// its value once.
    /// </summary>
    private static DynamicResourceExtension Dyn(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Applies a localized value to <paramref name="property"/>, binding it
    /// when the translation is live and setting it otherwise.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue gets no service provider here, so this works only while the extension
        // ignores it. The result is either a binding or a finished value.
        var value = new TrExtension(key).ProvideValue(null!);
        // A binding is attached with Bind so the property follows later changes from its source.
        // Any other value is stored once with SetValue and stays fixed until code sets it again.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// The order matters. AddStyles and the two row templates go into Resources first, because
    /// FoldersList reads Resources["WideFolderRow"] further down; if that entry were missing or not
    /// an IDataTemplate, the as-cast would give null and the list would fall back to default item
    /// display. PageContent is capped at 1180 wide inside a scroll viewer that scrolls only
    /// vertically. FilterAllButton is the only chip created with the "selected" class. The filter
    /// notice, both of its messages and the empty state all start hidden. NameScope.Complete runs
    /// last, after every Register call.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();

        Resources["WideFolderRow"] = BuildWideFolderRow();
        Resources["CompactFolderRow"] = BuildCompactFolderRow();

        var nameScope = new NameScope();

        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        Content = scrollViewer;

        PageContent = new StackPanel
        {
            Name = "PageContent",
            Margin = new Thickness(28, 20, 28, 48),
            Spacing = 0,
            MaxWidth = 1180,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        nameScope.Register("PageContent", PageContent);
        scrollViewer.Content = PageContent;

        // Header: eyebrow, title, subtitle with help hint, and the two header actions.
        PageHeader = new Grid
        {
            Name = "PageHeader",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18,
            Margin = new Thickness(0, 0, 0, 20),
        };
        nameScope.Register("PageHeader", PageHeader);
        PageContent.Children.Add(PageHeader);

        var headerText = new StackPanel { MinWidth = 0 };
        PageHeader.Children.Add(headerText);

        var eyebrow = new TextBlock();
        Localize(eyebrow, TextBlock.TextProperty, "Folders_Page_Eyebrow");
        eyebrow.Classes.Add("pageEyebrow");
        headerText.Children.Add(eyebrow);

        FoldersTitle = new TextBlock { Name = "FoldersTitle" };
        nameScope.Register("FoldersTitle", FoldersTitle);
        Localize(FoldersTitle, TextBlock.TextProperty, "Folders_Page_Title");
        FoldersTitle.Classes.Add("pageTitle");
        headerText.Children.Add(FoldersTitle);

        var subtitleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        headerText.Children.Add(subtitleRow);

        var subtitle = new TextBlock();
        Localize(subtitle, TextBlock.TextProperty, "Folders_Page_Subtitle");
        subtitle.Classes.Add("pageSubtitle");
        subtitleRow.Children.Add(subtitle);

        subtitleRow.Children.Add(new HelpHint
        {
            HelpTitle = "Sharing a folder",
            Summary = "Two different things: \"Configure my devices\" just adds the folder to your own trusted devices — instant, no link. \"Share with people\" makes an invitation for a different account, who must accept before they can see it.",
            Url = "https://vendor.example/help/folder-sharing",
            VerticalAlignment = VerticalAlignment.Center,
        });

        var headerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(headerActions, 1);
        PageHeader.Children.Add(headerActions);

        JoinFolderButton = new Button
        {
            Name = "JoinFolderButton",
            FontSize = 13,
            Padding = new Thickness(14, 8, 14, 8),
        };
        nameScope.Register("JoinFolderButton", JoinFolderButton);
        AutomationProperties.SetAutomationId(JoinFolderButton, "JoinFolderButton");
        Localize(JoinFolderButton, ContentControl.ContentProperty, "Devices_JoinFolder");
        JoinFolderButton.Classes.Add("ghost");
        JoinFolderButton.Click += JoinFolderClicked;
        headerActions.Children.Add(JoinFolderButton);

        AddFolderButton = new Button
        {
            Name = "AddFolderButton",
            FontSize = 13,
            Padding = new Thickness(14, 8, 14, 8),
        };
        nameScope.Register("AddFolderButton", AddFolderButton);
        AutomationProperties.SetAutomationId(AddFolderButton, "AddFolderButton");
        Localize(AddFolderButton, ContentControl.ContentProperty, "Dash_AddFolder");
        AddFolderButton.Classes.Add("primary");
        AddFolderButton.Click += AddFolderClicked;
        headerActions.Children.Add(AddFolderButton);

        // Filter chips.
        var filterBar = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, -6, 0, 14),
        };
        filterBar.Bind(Border.BackgroundProperty, Dyn("Ink2Brush"));
        filterBar.Bind(Border.BorderBrushProperty, Dyn("LineBrush"));
        PageContent.Children.Add(filterBar);

        FilterRow = new StackPanel
        {
            Name = "FilterRow",
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        nameScope.Register("FilterRow", FilterRow);
        filterBar.Child = FilterRow;

        FilterAllButton = new Button { Name = "FilterAllButton", Tag = "All" };
        nameScope.Register("FilterAllButton", FilterAllButton);
        FilterAllButton.Classes.Add("filterChip");
        FilterAllButton.Classes.Add("selected");
        Localize(FilterAllButton, ContentControl.ContentProperty, "Folders_Filter_All");
        AutomationProperties.SetAutomationId(FilterAllButton, "FolderFilter_All");
        FilterAllButton.Click += FilterClicked;
        FilterRow.Children.Add(FilterAllButton);

        FilterOwnedButton = new Button { Name = "FilterOwnedButton", Tag = "Owned" };
        nameScope.Register("FilterOwnedButton", FilterOwnedButton);
        FilterOwnedButton.Classes.Add("filterChip");
        Localize(FilterOwnedButton, ContentControl.ContentProperty, "Folders_Filter_Owned");
        AutomationProperties.SetAutomationId(FilterOwnedButton, "FolderFilter_Owned");
        FilterOwnedButton.Click += FilterClicked;
        FilterRow.Children.Add(FilterOwnedButton);

        FilterSharedButton = new Button { Name = "FilterSharedButton", Tag = "Shared" };
        nameScope.Register("FilterSharedButton", FilterSharedButton);
        FilterSharedButton.Classes.Add("filterChip");
        Localize(FilterSharedButton, ContentControl.ContentProperty, "Folders_Filter_Shared");
        AutomationProperties.SetAutomationId(FilterSharedButton, "FolderFilter_Shared");
        FilterSharedButton.Click += FilterClicked;
        FilterRow.Children.Add(FilterSharedButton);

        // Folder list.
        FoldersListCard = new Border
        {
            Name = "FoldersListCard",
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
        };
        nameScope.Register("FoldersListCard", FoldersListCard);
        FoldersListCard.Bind(Border.BackgroundProperty, Dyn("Ink1Brush"));
        FoldersListCard.Bind(Border.BorderBrushProperty, Dyn("Line2Brush"));
        PageContent.Children.Add(FoldersListCard);

        var listPanel = new StackPanel();
        FoldersListCard.Child = listPanel;

        FoldersList = new ItemsControl { Name = "FoldersList" };
        nameScope.Register("FoldersList", FoldersList);
        AutomationProperties.SetAutomationId(FoldersList, "FoldersList");
        FoldersList.ItemTemplate = Resources["WideFolderRow"] as IDataTemplate;
        listPanel.Children.Add(FoldersList);

        // Notice shown when the active filter matches nothing.
        FoldersFilterEmpty = new Border
        {
            Name = "FoldersFilterEmpty",
            IsVisible = false,
            Margin = new Thickness(0, 12, 0, 0),
        };
        nameScope.Register("FoldersFilterEmpty", FoldersFilterEmpty);
        AutomationProperties.SetAutomationId(FoldersFilterEmpty, "FoldersFilterEmpty");
        FoldersFilterEmpty.Classes.Add("filterEmpty");
        PageContent.Children.Add(FoldersFilterEmpty);

        var filterEmptyPanel = new StackPanel { Spacing = 10 };
        FoldersFilterEmpty.Child = filterEmptyPanel;

        FoldersFilterEmptyOwned = new TextBlock { Name = "FoldersFilterEmptyOwned", IsVisible = false };
        nameScope.Register("FoldersFilterEmptyOwned", FoldersFilterEmptyOwned);
        AutomationProperties.SetAutomationId(FoldersFilterEmptyOwned, "FoldersFilterEmpty_Owned");
        Localize(FoldersFilterEmptyOwned, TextBlock.TextProperty, "Folders_Filter_NoMatch_Owned");
        filterEmptyPanel.Children.Add(FoldersFilterEmptyOwned);

        FoldersFilterEmptyShared = new TextBlock { Name = "FoldersFilterEmptyShared", IsVisible = false };
        nameScope.Register("FoldersFilterEmptyShared", FoldersFilterEmptyShared);
        AutomationProperties.SetAutomationId(FoldersFilterEmptyShared, "FoldersFilterEmpty_Shared");
        Localize(FoldersFilterEmptyShared, TextBlock.TextProperty, "Folders_Filter_NoMatch_Shared");
        filterEmptyPanel.Children.Add(FoldersFilterEmptyShared);

        FoldersFilterResetButton = new Button
        {
            Name = "FoldersFilterResetButton",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        nameScope.Register("FoldersFilterResetButton", FoldersFilterResetButton);
        AutomationProperties.SetAutomationId(FoldersFilterResetButton, "FoldersFilterReset");
        FoldersFilterResetButton.Classes.Add("ghost");
        FoldersFilterResetButton.Classes.Add("sm");
        Localize(FoldersFilterResetButton, ContentControl.ContentProperty, "Folders_Filter_ShowAll");
        FoldersFilterResetButton.Click += FilterResetClicked;
        filterEmptyPanel.Children.Add(FoldersFilterResetButton);

        // Empty state when there are no folders at all.
        FoldersEmptyState = new EmptyStateView
        {
            Name = "FoldersEmptyState",
            IconKind = "folders",
            IsVisible = false,
            Margin = new Thickness(0, 12, 0, 0),
        };
        nameScope.Register("FoldersEmptyState", FoldersEmptyState);
        Localize(FoldersEmptyState, EmptyStateView.HeadlineProperty, "Members_Empty_Headline");
        Localize(FoldersEmptyState, EmptyStateView.BodyProperty, "Members_Empty_Body");
        Localize(FoldersEmptyState, EmptyStateView.PrimaryCtaTextProperty, "Members_Empty_Cta");
        PageContent.Children.Add(FoldersEmptyState);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Later entries in this collection win over earlier ones when both match and set the same
    /// property. That is why each two-class or pseudo-class style is added after the base style it
    /// refines.
    /// </summary>
    private void AddStyles()
    {
        // A transparent fill is still hit-tested, unlike a null background, so a control painted
        // with it reports pointer-over across its whole area rather than only over its content.
        var transparent = Brushes.Transparent;

        // Small semibold monospace caps line above the title. Its 5px bottom margin is the only
        // gap between the eyebrow and the title, since the header stack has no spacing.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pageEyebrow"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Dyn("FontMono")),
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 1.35),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg3Brush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 5)),
            }
        });

        // The negative letter spacing tightens the 26pt title; the smaller text styles here all
        // use zero or positive spacing.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pageTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 26d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, -0.45),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg0Brush")),
            }
        });

        // The 5px top margin separates the subtitle from the title above it in the header stack.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pageSubtitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg2Brush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 5, 0, 0)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });

        // The 1px transparent border reserves the same space the selected chip fills with colour.
        // Selecting a chip therefore repaints it without changing its size or shifting its
        // neighbours.
        Styles.Add(new Style(x => x.OfType<Button>().Class("filterChip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, transparent),
                new Setter(TemplatedControl.ForegroundProperty, Dyn("Fg2Brush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            }
        });

        // This matches only buttons carrying both "filterChip" and "selected". Which chip looks
        // active depends solely on which button has the "selected" class, and at construction that
        // is FilterAllButton.
        Styles.Add(new Style(x => x.OfType<Button>().Class("filterChip").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("TetherSurfaceBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Dyn("TetherSurfaceBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Dyn("TetherBrush")),
            }
        });

        // Column headings trim with an ellipsis, so a column narrower than its label cuts the text
        // off instead of overflowing into the next column.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("colHead"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Dyn("FontMono")),
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.75),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg3Brush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });

        // Only the top edge gets a 1px border, so stacked rows draw a single divider between
        // neighbours rather than doubled lines. The transparent fill lets the pointer-over style
        // below react anywhere in the row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("folderRow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, transparent),
                new Setter(Border.BorderBrushProperty, Dyn("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(13, 11, 13, 11)),
            }
        });

        // A class name that starts with a colon matches the pseudo-class, so this fill applies
        // only while the pointer is over a row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("folderRow").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dyn("Ink3Brush")),
            }
        });

        // Folder names trim with an ellipsis, so long names stay on one line.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folderName"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg0Brush")),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });

        // Monospace path text at 10.5, trimmed with an ellipsis so long paths cut off at the end.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folderPath"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Dyn("FontMono")),
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg3Brush")),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });

        // The 2px top margin spaces the owner line from the text above it; the line trims like the
        // path.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("ownerLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg2Brush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 0)),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });

        // A corner radius of 999 exceeds half of any realistic badge height, so both ends are
        // drawn fully round and the badge keeps a pill shape at any width.
        Styles.Add(new Style(x => x.OfType<Border>().Class("dirBadge"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Decorator.PaddingProperty, new Thickness(7, 2, 7, 2)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 8, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Only colours are set here, so this class gives a pill look only on a Border that also
        // carries "dirBadge", which supplies the shape, border thickness and padding.
        Styles.Add(new Style(x => x.OfType<Border>().Class("dirOut"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dyn("TetherSurfaceBrush")),
                new Setter(Border.BorderBrushProperty, Dyn("TetherSoftBrush")),
            }
        });

        // This is the colour counterpart to "dirOut". It uses the idle-test brushes and likewise
        // relies on "dirBadge" for shape.
        Styles.Add(new Style(x => x.OfType<Border>().Class("dirIn"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dyn("TestIdleBgBrush")),
                new Setter(Border.BorderBrushProperty, Dyn("TestIdleBorderBrush")),
            }
        });

        // Descendant matches TextBlocks at any depth inside a dirBadge border, so badge text keeps
        // these settings even when it is nested in another panel.
        Styles.Add(new Style(x => x.OfType<Border>().Class("dirBadge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Column values use the same vertical centring and ellipsis trimming as the headings, so
        // the two line up row by row.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("colValue"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg2Brush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });

        // The 26×26 size with radius 13 (half of 26) draws a circle. The -6 left margin makes each
        // avatar in a horizontal row overlap the previous one by 6px, and the 2px border in the
        // card colour draws a ring that separates the overlapping circles.
        Styles.Add(new Style(x => x.OfType<Border>().Class("miniAvatar"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(13)),
                new Setter(Layoutable.MarginProperty, new Thickness(-6, 0, 0, 0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                new Setter(Border.BorderBrushProperty, Dyn("Ink2Brush")),
                new Setter(Border.BackgroundProperty, Dyn("TetherSurfaceBrush")),
            }
        });

        // Child matches only a TextBlock placed directly in the avatar border, not deeper ones.
        // That TextBlock is centred both ways inside the 26px circle.
        Styles.Add(new Style(x => x.OfType<Border>().Class("miniAvatar").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.ForegroundProperty, Dyn("TetherBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Row buttons get their own border, fill and 8px rounding instead of the default button
        // look.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rowAction"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Dyn("LineBrush")),
                new Setter(TemplatedControl.BackgroundProperty, Dyn("Ink2Brush")),
                new Setter(TemplatedControl.ForegroundProperty, Dyn("Fg0Brush")),
            }
        });

        // Hover raises the row button's fill to Ink3, matching the row hover colour.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rowAction").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("Ink3Brush")),
            }
        });

        // A fixed 44×44 size with zero padding gives the toggle a square hit area that does not
        // depend on its content.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("kebab"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 44d),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });

        // ":checked" is the toggle-button pseudo-class, so the tint stays on for as long as the
        // toggle is on.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("kebab").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("TetherSurfaceBrush")),
            }
        });

        // The 52px left margin indents the inline action panel away from the row's left edge. The
        // 10px top margin separates it from the row content.
        Styles.Add(new Style(x => x.OfType<Border>().Class("inlineActions"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dyn("Ink2Brush")),
                new Setter(Border.BorderBrushProperty, Dyn("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Decorator.PaddingProperty, new Thickness(8)),
                new Setter(Layoutable.MarginProperty, new Thickness(52, 10, 0, 0)),
            }
        });

        // The 6px right margin spaces adjacent inline actions in a horizontal row. With no border
        // and a transparent fill, they look like plain text until hovered.
        Styles.Add(new Style(x => x.OfType<Button>().Class("inlineAction"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7, 10, 7)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.ForegroundProperty, Dyn("Fg1Brush")),
            }
        });

        // Hover tint for inline actions, the same Ink3 used elsewhere.
        Styles.Add(new Style(x => x.OfType<Button>().Class("inlineAction").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("Ink3Brush")),
            }
        });

        // Requires both classes and comes after the base inline style, so it overrides that
        // style's margin, padding, border and corners. The left-only 1px border draws a divider
        // before the danger action, zero rounding keeps that divider straight, and the 16px left
        // padding spaces the text from it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("inlineAction").Class("dangerAction"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 7, 10, 7)),
                new Setter(TemplatedControl.BorderBrushProperty, Dyn("Line2Brush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 0, 0, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.ForegroundProperty, Dyn("FailedBrush")),
            }
        });

        // Borderless and transparent, with content aligned left, so the button reads as a block of
        // text until the pointer is over it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("statusDetails"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 6, 4, 6)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            }
        });

        // Hover tint for the status details button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("statusDetails").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("Ink3Brush")),
            }
        });

        // Radius 999 gives a pill as with dirBadge. MinHeight 0 clears any inherited minimum
        // height, so the chip's height comes from its 4px vertical padding and content.
        Styles.Add(new Style(x => x.OfType<Button>().Class("statusChip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("Ink2Brush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Dyn("Line2Brush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            }
        });

        // Hover tint for status chips.
        Styles.Add(new Style(x => x.OfType<Button>().Class("statusChip").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Dyn("Ink3Brush")),
            }
        });

        // Colours only the foreground of menu items marked "danger"; everything else keeps the
        // menu's own look.
        Styles.Add(new Style(x => x.OfType<MenuItem>().Class("danger"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Dyn("FailedBrush")),
            }
        });

        // Card look for the filter notice border that InitializeComponent tags with "filterEmpty".
        Styles.Add(new Style(x => x.OfType<Border>().Class("filterEmpty"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Dyn("Ink2Brush")),
                new Setter(Border.BorderBrushProperty, Dyn("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(13)),
                new Setter(Decorator.PaddingProperty, new Thickness(18, 22, 18, 22)),
            }
        });

        // Matches every TextBlock inside the notice, which covers both message lines. At 16pt,
        // centred and wrapping, a long message breaks into lines within the padded card instead of
        // being cut off.
        Styles.Add(new Style(x => x.OfType<Border>().Class("filterEmpty").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 16d),
                new Setter(TextBlock.ForegroundProperty, Dyn("Fg2Brush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
    }
}
