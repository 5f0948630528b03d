/*
 * Builds the shell's whole visual tree in code: a two-column root grid with a collapsible sidebar
 * rail on the left and an empty content grid on the right. The rail holds a logo, a version pill,
 * the navigation buttons and a footer with health and public-IP status. InitializeComponent first
 * calls AddShellStyles, then creates each element, registers the named ones in a single NameScope,
 * and attaches and completes that scope at the end. The styles are keyed on classes such as
 * navItem, navItemActive, navBadge and the shell-level "collapsed" class, so the rail collapses
 * when that class is toggled rather than by editing each element. Small static helpers bind
 * dynamic resources, read static resources once and apply localized values.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// App chrome shell — collapsible sidebar rail with navigation and footer status,
/// next to the content area.
/// </summary>
public partial class AppShell : UserControl
{
    /// <summary>
    /// Each field is assigned exactly once inside InitializeComponent and holds null! until then,
    /// so reading one before that call yields null.
    /// </summary>
    internal Border SidebarRail = null!;
    internal TextBlock VersionTextBlock = null!;
    internal Button NavHome = null!;
    internal Button NavSend = null!;
    internal Button NavTransfers = null!;
    /// <summary>
    /// The five badge fields for each badged button are filled through the out parameters of
    /// CreateBadgedNavButton, not by direct assignment.
    /// </summary>
    internal Border NavTransfersBadgeCorner = null!;
    internal TextBlock NavTransfersBadgeCornerText = null!;
    internal TextBlock NavTransfersLabel = null!;
    internal Border NavTransfersBadge = null!;
    internal TextBlock NavTransfersBadgeText = null!;
    internal Button NavFolders = null!;
    internal Button NavPeople = null!;
    internal Border NavPeopleBadgeCorner = null!;
    internal TextBlock NavPeopleBadgeCornerText = null!;
    internal TextBlock NavPeopleLabel = null!;
    internal Border NavPeopleBadge = null!;
    internal TextBlock NavPeopleBadgeText = null!;
    internal Button NavDevices = null!;
    internal Button NavSettings = null!;
    internal Grid FooterGrid = null!;
    internal Ellipse RelayHealthDot = null!;
    internal TextBlock RelayHealthText = null!;
    internal Border PublicIpHost = null!;
    internal Button PublicIpFooterButton = null!;
    internal TextBlock PublicIpFooterText = null!;
    internal Button ThemeToggleButton = null!;
    internal StrokeIcon ThemeIcon = null!;
    internal Grid ContentArea = null!;
    internal Button CollapseToggle = null!;
    internal StrokeIcon CollapseIcon = null!;

    /// <summary>
    /// Sets the rail to RailWidthExpanded with a 220 ms Width transition, and gives the collapse
    /// toggle a Margin transition on the same duration and easing so both move together. The toggle
    /// spans both columns with ZIndex 10 so it can sit over the rail edge. Every registered name
    /// equals its field name. NavHome starts with navItemActive, making Home the initial highlight.
    /// In the footer, the public-IP host and the right-aligned 24-wide theme button share row 1,
    /// and the host's right margin of 30 keeps its text clear of the button. The relay text's
    /// tooltip is bound to its own Text, so text shortened by the ellipsis can be read in full. The
    /// name scope is attached and completed only after every Register call.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        AddShellStyles();

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Content = root;

        // Sidebar rail
        SidebarRail = Register(nameScope, new Border(), "SidebarRail");
        Grid.SetColumn(SidebarRail, 0);
        SidebarRail.Width = RailWidthExpanded;
        BindResource(SidebarRail, Border.BackgroundProperty, "Ink1Brush");
        BindResource(SidebarRail, Border.BorderBrushProperty, "LineBrush");
        SidebarRail.BorderThickness = new Thickness(0, 0, 1, 0);
        SidebarRail.ClipToBounds = false;
        SidebarRail.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Layoutable.WidthProperty,
                Duration = TimeSpan.FromMilliseconds(220),
                Easing = new CubicEaseInOut()
            }
        };
        root.Children.Add(SidebarRail);

        var railGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        SidebarRail.Child = railGrid;

        // Logo and version
        var header = new StackPanel { Margin = new Thickness(14, 14, 14, 6) };
        Grid.SetRow(header, 0);
        railGrid.Children.Add(header);

        var logoArea = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(4, 0, 0, 0)
        };
        logoArea.Classes.Add("logoArea");
        header.Children.Add(logoArea);

        logoArea.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://VellaTor.Launcher.Cross/Assets/Brand/AppIcon-macos.png"))),
            Width = 26,
            Height = 26,
            VerticalAlignment = VerticalAlignment.Center
        });

        var wordmark = new TextBlock
        {
            Text = "vellator",
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        wordmark.Classes.Add("logoWordmark");
        BindResource(wordmark, TextBlock.ForegroundProperty, "Fg0Brush");
        logoArea.Children.Add(wordmark);

        var versionPill = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            Margin = new Thickness(4, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        versionPill.Classes.Add("versionPill");
        BindResource(versionPill, Border.BackgroundProperty, "Ink3Brush");
        BindResource(versionPill, Border.BorderBrushProperty, "Line2Brush");
        header.Children.Add(versionPill);

        VersionTextBlock = Register(nameScope, new TextBlock { Text = "v" }, "VersionTextBlock");
        AutomationProperties.SetAutomationId(VersionTextBlock, "VersionTextBlock");
        BindResource(VersionTextBlock, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(VersionTextBlock, TextBlock.FontSizeProperty, "FontSizeXs");
        BindResource(VersionTextBlock, TextBlock.ForegroundProperty, "Fg3Brush");
        versionPill.Child = VersionTextBlock;

        // Navigation
        var navList = new StackPanel { Spacing = 1, Margin = new Thickness(8) };
        Grid.SetRow(navList, 1);
        railGrid.Children.Add(navList);

        NavHome = CreateNavButton(nameScope, "NavHome", "home", "IconHome", "Shell_NavHome");
        NavHome.Classes.Add("navItemActive");
        navList.Children.Add(NavHome);

        NavSend = CreateNavButton(nameScope, "NavSend", "send", "IconSend", "Shell_NavSend");
        navList.Children.Add(NavSend);

        NavTransfers = CreateBadgedNavButton(nameScope, "NavTransfers", "transfers", "IconTransfers", "Shell_NavTransfers",
            out NavTransfersBadgeCorner, out NavTransfersBadgeCornerText, out NavTransfersLabel,
            out NavTransfersBadge, out NavTransfersBadgeText);
        navList.Children.Add(NavTransfers);

        NavFolders = CreateNavButton(nameScope, "NavFolders", "folders", "IconFolder", "Shell_NavFolders");
        navList.Children.Add(NavFolders);

        NavPeople = CreateBadgedNavButton(nameScope, "NavPeople", "people", "IconPeople", "Shell_NavContacts",
            out NavPeopleBadgeCorner, out NavPeopleBadgeCornerText, out NavPeopleLabel,
            out NavPeopleBadge, out NavPeopleBadgeText);
        navList.Children.Add(NavPeople);

        NavDevices = CreateNavButton(nameScope, "NavDevices", "devices", "IconDevices", "Shell_NavDevices");
        navList.Children.Add(NavDevices);

        var divider = new Border { Height = 1, Margin = new Thickness(4, 6, 4, 6) };
        divider.Classes.Add("navDivider");
        BindResource(divider, Border.BackgroundProperty, "LineBrush");
        navList.Children.Add(divider);

        NavSettings = CreateNavButton(nameScope, "NavSettings", "settings", "IconSettings", "Shell_NavSettings");
        navList.Children.Add(NavSettings);

        // Footer
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(8, 0, 8, 10),
            Padding = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(footer, 2);
        BindResource(footer, Border.BorderBrushProperty, "LineBrush");
        railGrid.Children.Add(footer);

        FooterGrid = Register(nameScope, new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        }, "FooterGrid");
        footer.Child = FooterGrid;

        var health = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(health, 0);
        Grid.SetRow(health, 0);
        FooterGrid.Children.Add(health);

        RelayHealthDot = Register(nameScope, new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect
            {
                OffsetX = 0,
                OffsetY = 0,
                BlurRadius = 8,
                Opacity = 0.35
            }
        }, "RelayHealthDot");
        health.Children.Add(RelayHealthDot);

        RelayHealthText = Register(nameScope, new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        }, "RelayHealthText");
        Grid.SetColumn(RelayHealthText, 1);
        RelayHealthText.Classes.Add("healthText");
        RelayHealthText.Bind(ToolTip.TipProperty, RelayHealthText.GetObservable(TextBlock.TextProperty));
        BindResource(RelayHealthText, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(RelayHealthText, TextBlock.FontSizeProperty, "FontSizeXs");
        BindResource(RelayHealthText, TextBlock.ForegroundProperty, "Fg3Brush");
        health.Children.Add(RelayHealthText);

        PublicIpHost = Register(nameScope, new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 30, 0)
        }, "PublicIpHost");
        PublicIpHost.Classes.Add("publicIpHost");
        Grid.SetColumn(PublicIpHost, 0);
        Grid.SetRow(PublicIpHost, 1);
        FooterGrid.Children.Add(PublicIpHost);

        PublicIpFooterButton = Register(nameScope, new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 2),
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = false
        }, "PublicIpFooterButton");
        AutomationProperties.SetAutomationId(PublicIpFooterButton, "PublicIpFooterButton");
        PublicIpFooterButton.Classes.Add("ghost");
        PublicIpHost.Child = PublicIpFooterButton;

        PublicIpFooterText = Register(nameScope, new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "PublicIpFooterText");
        BindResource(PublicIpFooterText, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(PublicIpFooterText, TextBlock.FontSizeProperty, "FontSizeXs");
        BindResource(PublicIpFooterText, TextBlock.ForegroundProperty, "Fg3Brush");
        PublicIpFooterButton.Content = PublicIpFooterText;

        ThemeToggleButton = Register(nameScope, new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        }, "ThemeToggleButton");
        AutomationProperties.SetAutomationId(ThemeToggleButton, "ThemeToggleButton");
        Grid.SetColumn(ThemeToggleButton, 0);
        Grid.SetRow(ThemeToggleButton, 1);
        ThemeToggleButton.Classes.Add("themeToggle");
        ThemeToggleButton.Click += ThemeToggleClicked;
        SetLocalized(ThemeToggleButton, ToolTip.TipProperty, "Shell_ToggleTheme");
        FooterGrid.Children.Add(ThemeToggleButton);

        ThemeIcon = Register(nameScope, new StrokeIcon { Width = 13, Height = 13 }, "ThemeIcon");
        SetStaticResource(ThemeIcon, StrokeIcon.DataProperty, "IconSun");
        BindResource(ThemeIcon, TemplatedControl.ForegroundProperty, "Fg2Brush");
        ThemeToggleButton.Content = ThemeIcon;

        // Content area
        ContentArea = Register(nameScope, new Grid(), "ContentArea");
        Grid.SetColumn(ContentArea, 1);
        root.Children.Add(ContentArea);

        // Collapse toggle
        CollapseToggle = Register(nameScope, new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(199, 22, 0, 0),
            ZIndex = 10
        }, "CollapseToggle");
        AutomationProperties.SetAutomationId(CollapseToggle, "CollapseToggle");
        Grid.SetColumn(CollapseToggle, 0);
        Grid.SetColumnSpan(CollapseToggle, 2);
        CollapseToggle.Classes.Add("collapseToggle");
        CollapseToggle.Click += CollapseToggleClicked;
        SetLocalized(CollapseToggle, ToolTip.TipProperty, "Shell_ToggleSidebar");
        CollapseToggle.Transitions = new Transitions
        {
            new ThicknessTransition
            {
                Property = Layoutable.MarginProperty,
                Duration = TimeSpan.FromMilliseconds(220),
                Easing = new CubicEaseInOut()
            }
        };
        root.Children.Add(CollapseToggle);

        CollapseIcon = Register(nameScope, new StrokeIcon
        {
            Width = 12,
            Height = 12,
            StrokeThickness = 1.6
        }, "CollapseIcon");
        SetStaticResource(CollapseIcon, StrokeIcon.DataProperty, "IconChevronLeft");
        BindResource(CollapseIcon, TemplatedControl.ForegroundProperty, "Fg2Brush");
        CollapseToggle.Content = CollapseIcon;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds these styles to this control's own Styles, so they match only inside the shell. When
    /// two matching styles set the same property, the one added later wins; the ordering below
    /// depends on that.
    /// </summary>
    private void AddShellStyles()
    {
        // Base look of every nav button: transparent, borderless, full width with left-aligned
        // content, and a corner radius that follows the RadiusSm resource.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("RadiusSm")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // The hover tint is set on the template's ContentPresenter rather than on the Button
        // itself.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Ink2Brush")) }
        });
        // Idle icons use Fg3Brush; the next style brightens them to Fg1Brush while the button is
        // hovered.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Descendant().OfType<StrokeIcon>())
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Fg3Brush")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Class(":pointerover").Descendant().OfType<StrokeIcon>())
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Fg1Brush")) }
        });
        // Labels are matched by the navLabel class that CreateNavLabel adds.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush")) }
        });
        // The active button also carries navItem, so these navItemActive styles are added after
        // the navItem ones to override them.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Ink3Brush")) }
        });
        // When the active button is hovered, both this style and the navItem hover style match its
        // presenter; this one is added later, so the active button keeps Ink3Brush instead of
        // switching to the hover tint.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Ink3Brush")) }
        });
        // Active icons use TetherBrush, overriding both the idle and the hover icon colours
        // because this style comes after them.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Descendant().OfType<StrokeIcon>())
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TetherBrush")) }
        });
        // The active label is brighter (Fg0Brush) and Medium weight.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium)
            }
        });

        // Count badges
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AttentionBadgeBgBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.MinWidthProperty, 17.0),
                new Setter(Layoutable.HeightProperty, 16.0),
                new Setter(Decorator.PaddingProperty, new Thickness(5, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Child() matches only the TextBlock directly inside a badge border, so badge text is
        // white-listed to this styling without touching labels.
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadge").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AttentionBadgeFgBrush")),
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // The corner badge has both the navBadge and navBadgeCorner classes. It keeps navBadge's
        // colours but is resized to 14 high with radius 7, still a full pill. The negative margin
        // (0,-6,-9,0) lifts it above the icon and past its right edge; this works because iconHost
        // does not clip.
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadgeCorner"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.HeightProperty, 14.0),
                new Setter(Layoutable.MinWidthProperty, 15.0),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Decorator.PaddingProperty, new Thickness(4, 0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, -6, -9, 0))
            }
        });
        // Both badge-text styles match the corner text; this later one wins, so the size is 9
        // instead of 10.5.
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadgeCorner").Child().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.FontSizeProperty, 9.0) }
        });

        // Collapsed rail
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // Labels are hidden in the collapsed rail, so the 10 px spacing is dropped so the lone
        // icon is not offset. Badged buttons use a grid instead, and their label margin disappears
        // with the hidden label.
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<StackPanel>().Class("navItemContent"))
        {
            Setters = { new Setter(StackPanel.SpacingProperty, 0.0) }
        });
        // Hides the wordmark and version pill when collapsed; the next rule centres the remaining
        // logo image.
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<TextBlock>().Class("logoWordmark"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<Border>().Class("versionPill"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<StackPanel>().Class("logoArea"))
        {
            Setters = { new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center) }
        });
        // Only the health text is hidden when collapsed; the dot stays, so status remains visible
        // in the narrow rail.
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<TextBlock>().Class("healthText"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // Hides the whole IP host, button included, regardless of the button's own IsVisible.
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<Border>().Class("publicIpHost"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // When collapsed, the divider loses its side margin so it spans the narrow rail.
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<Border>().Class("navDivider"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 6)) }
        });

        // Collapse and theme toggles
        Styles.Add(new Style(x => x.OfType<Button>().Class("collapseToggle"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Ink2Brush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Line2Brush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 22.0),
                new Setter(Layoutable.HeightProperty, 22.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(ToggleOverhang)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Hover tint for the collapse toggle, applied to the template presenter as for the nav
        // items. Its corner radius comes from ToggleOverhang.
        Styles.Add(new Style(x => x.OfType<Button>().Class("collapseToggle").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Ink3Brush")) }
        });
        // A 24×24 theme button with zero padding, so the 13 px icon is centred.
        Styles.Add(new Style(x => x.OfType<Button>().Class("themeToggle"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Ink2Brush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Line2Brush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.WidthProperty, 24.0),
                new Setter(Layoutable.HeightProperty, 24.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("themeToggle").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Ink3Brush")) }
        });
    }

    /// <summary>
    /// Plain nav item: icon and label in a horizontal StackPanel. The navItemContent class lets the
    /// collapsed style zero its spacing. Unlike the badged variant, the label here is not
    /// registered.
    /// </summary>
    private Button CreateNavButton(INameScope nameScope, string name, string tag, string iconKey, string labelKey)
    {
        Button button = CreateNavButtonShell(nameScope, name, tag);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        content.Classes.Add("navItemContent");
        content.Children.Add(CreateNavIcon(iconKey));
        content.Children.Add(CreateNavLabel(labelKey));
        button.Content = content;

        return button;
    }

    /// <summary>
    /// Three-column grid: icon host, label, then an inline count badge. Names are derived from
    /// name, e.g. "NavTransfers" gives "NavTransfersBadgeCorner", "NavTransfersBadgeCornerText",
    /// "NavTransfersLabel", "NavTransfersBadge" and "NavTransfersBadgeText". Both badges start
    /// hidden with empty text.
    /// </summary>
    private Button CreateBadgedNavButton(
        INameScope nameScope,
        string name,
        string tag,
        string iconKey,
        string labelKey,
        out Border badgeCorner,
        out TextBlock badgeCornerText,
        out TextBlock label,
        out Border badge,
        out TextBlock badgeText)
    {
        Button button = CreateNavButtonShell(nameScope, name, tag);

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        button.Content = content;

        // ClipToBounds is false so the corner badge, pushed outward by its negative margin, can
        // draw beyond the icon's bounds.
        var iconHost = new Panel { ClipToBounds = false, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(iconHost, 0);
        iconHost.Children.Add(CreateNavIcon(iconKey));
        content.Children.Add(iconHost);

        badgeCorner = Register(nameScope, new Border { IsVisible = false }, name + "BadgeCorner");
        badgeCorner.Classes.Add("navBadge");
        badgeCorner.Classes.Add("navBadgeCorner");
        badgeCornerText = Register(nameScope, new TextBlock { Text = "" }, name + "BadgeCornerText");
        badgeCorner.Child = badgeCornerText;
        iconHost.Children.Add(badgeCorner);

        // The label's left margin of 10 matches the spacing the plain StackPanel variant uses.
        label = Register(nameScope, CreateNavLabel(labelKey), name + "Label");
        Grid.SetColumn(label, 1);
        label.Margin = new Thickness(10, 0, 0, 0);
        content.Children.Add(label);

        badge = Register(nameScope, new Border { Margin = new Thickness(6, 0, 0, 0), IsVisible = false }, name + "Badge");
        Grid.SetColumn(badge, 2);
        badge.Classes.Add("navBadge");
        badgeText = Register(nameScope, new TextBlock { Text = "" }, name + "BadgeText");
        badge.Child = badgeText;
        content.Children.Add(badge);

        return button;
    }

    /// <summary>
    /// Common part of every nav button: registered name, navItem class and automation id equal to
    /// name, plus the shared NavItemClicked handler. The Tag string (e.g. "home") is what tells the
    /// buttons apart on the button itself.
    /// </summary>
    private Button CreateNavButtonShell(INameScope nameScope, string name, string tag)
    {
        Button button = Register(nameScope, new Button { Tag = tag }, name);
        button.Classes.Add("navItem");
        button.Click += NavItemClicked;
        AutomationProperties.SetAutomationId(button, name);
        return button;
    }

    /// <summary>
    /// 18×18 icon whose geometry is looked up once from application resources by key.
    /// </summary>
    private static StrokeIcon CreateNavIcon(string iconKey)
    {
        var icon = new StrokeIcon { Width = 18, Height = 18 };
        SetStaticResource(icon, StrokeIcon.DataProperty, iconKey);
        return icon;
    }

    /// <summary>
    /// The navLabel class links the label to the foreground and collapsed-visibility styles.
    /// </summary>
    private static TextBlock CreateNavLabel(string labelKey)
    {
        var label = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("navLabel");
        SetLocalized(label, TextBlock.TextProperty, labelKey);
        return label;
    }

    /// <summary>
    /// Sets Name as well as registering in the scope, so style selectors by name and scope lookups
    /// agree.
    /// </summary>
    private static T Register<T>(INameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Uses a dynamic resource binding, so the value is re-resolved when the resource changes, such
    /// as on a theme switch.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// Reads the value once, from application resources only. If Application.Current is null the
    /// property is set to null, and later changes to the resource are not picked up.
    /// </summary>
    private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.SetValue(property, Application.Current?.FindResource(key));
    }

    /// <summary>
    /// Calls ProvideValue with a null service provider.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object? value = new TrExtension(key).ProvideValue(null!);
        // A binding result is bound so the text can follow it. Any other value is set once as a
        // plain value.
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
