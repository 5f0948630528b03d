/*
 * Builds the Contact Book page in code. The result is a scrollable, width-capped stack with a
 * header and add-contact button, capacity and seat-holder panels, a stale-data banner with retry,
 * an invitation error panel, incoming and sent invitation panels, the contact card list, an
 * unavailable panel and an empty state. Named controls share one name scope. Localized text goes
 * through BindTr, and colors and radii come from dynamic resources and page-local class styles.
 * Pointer and keyboard handlers on contact cards lead to inline rename, the shared context menu,
 * clipboard copy, or the card's primary invite action on the enclosing LauncherPage.
 */
using System;
using System.Collections.Generic;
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
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Contact Book body: data freshness banner, capacity panel, contact cards, empty state.
/// </summary>
public partial class ContactBookView : UserControl
{
    /// <summary>
    /// The attribute carries a context path string; the method itself only wraps defaultScope
    /// through TrContextScope.WithScope.
    /// </summary>
    [TrContextFactory("Launcher/Cross/Controls/ContactBookView.axaml.cs")]
    private TrContextScope TrContext(TranslationScope defaultScope) => TrContextScope.WithScope(defaultScope);

    public event EventHandler? PrimaryActionRequested;
    public event EventHandler? StaleRetryRequested;
    public event EventHandler? InviteRejected;

    /// <summary>
    /// These fields are all assigned inside InitializeComponent, so they are non-null once the
    /// constructor returns. The null! initializers only suppress nullability warnings until then,
    /// so no member should read them earlier.
    /// </summary>
    internal StackPanel PageContent = null!;
    internal Button AddContactButton = null!;
    internal Border CapacityPanel = null!;
    internal TextBlock CapacityHeadlineText = null!;
    internal TextBlock CapacityBodyText = null!;
    internal Border CapacityHoldersPanel = null!;
    internal ItemsControl CapacityHolders = null!;
    internal Border StaleBanner = null!;
    internal TextBlock StaleBannerText = null!;
    internal Button StaleRetryButton = null!;
    internal Border InvitationActionErrorPanel = null!;
    internal TextBlock InvitationActionErrorText = null!;
    internal Border InvitationsPanel = null!;
    internal Border ContactsListCard = null!;
    internal ItemsControl ContactCards = null!;
    internal Border UnavailablePanel = null!;

    public ContactBookView()
    {
        // The whole visual tree, its styles and its name scope are built synchronously here; no
        // markup file is loaded.
        InitializeComponent();
    }

    /// <summary>
    /// Sections are built top to bottom, and the order of PageContent.Children.Add calls fixes
    /// their vertical order on the page. Every section except the header and the contact list card
    /// starts with IsVisible = false, so something else must show it. Each ItemsControl gets a
    /// FuncDataTemplate that calls a Build*Template method per item. The ScrollViewer disables
    /// horizontal scrolling, so text wraps within the 1180 MaxWidth. The name scope is attached to
    /// this control and completed only after every Named call, so all names are registered before
    /// any lookup.
    /// </summary>
    private void InitializeComponent()
    {
        AddPageStyles();

        var nameScope = new NameScope();

        PageContent = Named(nameScope, new StackPanel
        {
            Margin = new Thickness(28, 20, 28, 48),
            Spacing = 0,
            MaxWidth = 1180,
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, "PageContent");

        // Header: eyebrow, title, subtitle and the add-contact button.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18,
            Margin = new Thickness(0, 0, 0, 20)
        };
        var headerText = new StackPanel { MinWidth = 0 };
        var eyebrow = new TextBlock();
        BindTr(eyebrow, TextBlock.TextProperty, "Contacts_Book_Anchor");
        eyebrow.Classes.Add("pageEyebrow");
        headerText.Children.Add(eyebrow);
        var title = new TextBlock();
        BindTr(title, TextBlock.TextProperty, "Contacts_Book_Title");
        title.Classes.Add("pageTitle");
        headerText.Children.Add(title);
        var subtitle = new TextBlock();
        BindTr(subtitle, TextBlock.TextProperty, "Contacts_Book_Subtitle");
        subtitle.Classes.Add("pageSubtitle");
        headerText.Children.Add(subtitle);
        header.Children.Add(headerText);

        AddContactButton = Named(nameScope, new Button
        {
            FontSize = 13,
            Padding = new Thickness(14, 8, 14, 8),
            VerticalAlignment = VerticalAlignment.Top
        }, "AddContactButton");
        Grid.SetColumn(AddContactButton, 1);
        AutomationProperties.SetAutomationId(AddContactButton, "AddContactButton");
        BindTr(AddContactButton, ContentControl.ContentProperty, "Main_InviteAddContactTitle");
        AddContactButton.Classes.Add("primary");
        AddContactButton.Click += AddContactClicked;
        header.Children.Add(AddContactButton);
        PageContent.Children.Add(header);

        // Seat capacity summary.
        CapacityPanel = Named(nameScope, new Border { IsVisible = false }, "CapacityPanel");
        CapacityPanel.Classes.Add("capacityPanel");
        AutomationProperties.SetAutomationId(CapacityPanel, "ContactsCapacityPanel");
        var capacityStack = new StackPanel { Spacing = 3 };
        CapacityHeadlineText = Named(nameScope, new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        }, "CapacityHeadlineText");
        AutomationProperties.SetAutomationId(CapacityHeadlineText, "ContactsCapacityHeadline");
        CapacityHeadlineText.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        capacityStack.Children.Add(CapacityHeadlineText);
        CapacityBodyText = Named(nameScope, new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        }, "CapacityBodyText");
        AutomationProperties.SetAutomationId(CapacityBodyText, "ContactsCapacityBody");
        CapacityBodyText.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        capacityStack.Children.Add(CapacityBodyText);
        CapacityPanel.Child = capacityStack;
        PageContent.Children.Add(CapacityPanel);

        // Current seat holders.
        CapacityHoldersPanel = Named(nameScope, new Border { IsVisible = false }, "CapacityHoldersPanel");
        CapacityHoldersPanel.Classes.Add("capacityPanel");
        AutomationProperties.SetAutomationId(CapacityHoldersPanel, "ContactsCapacityHoldersPanel");
        var holdersStack = new StackPanel { Spacing = 8 };
        var holdersTitle = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold };
        BindTr(holdersTitle, TextBlock.TextProperty, "Contacts_Capacity_HoldersTitle");
        holdersTitle.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        holdersStack.Children.Add(holdersTitle);
        var holdersBody = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        BindTr(holdersBody, TextBlock.TextProperty, "Contacts_Capacity_HoldersBody");
        holdersBody.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        holdersStack.Children.Add(holdersBody);
        CapacityHolders = Named(nameScope, new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ParticipantSeatHolderViewModel>((_, _) => BuildSeatHolderTemplate())
        }, "CapacityHolders");
        holdersStack.Children.Add(CapacityHolders);
        CapacityHoldersPanel.Child = holdersStack;
        PageContent.Children.Add(CapacityHoldersPanel);

        // Stale data banner with retry.
        StaleBanner = Named(nameScope, new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 14)
        }, "StaleBanner");
        StaleBanner.Bind(Border.BackgroundProperty, Resource("WaitingSurfaceBrush"));
        StaleBanner.Bind(Border.BorderBrushProperty, Resource("WaitingBrush"));
        StaleBanner.Bind(Border.CornerRadiusProperty, Resource("RadiusCard"));
        var staleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        StaleBannerText = Named(nameScope, new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        }, "StaleBannerText");
        BindTr(StaleBannerText, TextBlock.TextProperty, "Contacts_Stale_Banner");
        StaleBannerText.Bind(TextBlock.ForegroundProperty, Resource("WaitingBrush"));
        staleGrid.Children.Add(StaleBannerText);
        StaleRetryButton = Named(nameScope, new Button
        {
            IsVisible = false,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        }, "StaleRetryButton");
        Grid.SetColumn(StaleRetryButton, 1);
        StaleRetryButton.Classes.Add("ghost");
        StaleRetryButton.Classes.Add("sm");
        AutomationProperties.SetAutomationId(StaleRetryButton, "ContactsStaleRetryButton");
        BindTr(StaleRetryButton, ContentControl.ContentProperty, "Main_Retry");
        StaleRetryButton.Click += StaleRetryClicked;
        staleGrid.Children.Add(StaleRetryButton);
        StaleBanner.Child = staleGrid;
        PageContent.Children.Add(StaleBanner);

        // Invitation action error.
        InvitationActionErrorPanel = Named(nameScope, new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 14)
        }, "InvitationActionErrorPanel");
        InvitationActionErrorPanel.Bind(Border.BackgroundProperty, Resource("DangerSurfaceBrush"));
        InvitationActionErrorPanel.Bind(Border.BorderBrushProperty, Resource("FailedBrush"));
        InvitationActionErrorPanel.Bind(Border.CornerRadiusProperty, Resource("RadiusCard"));
        InvitationActionErrorText = Named(nameScope, new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        }, "InvitationActionErrorText");
        AutomationProperties.SetAutomationId(InvitationActionErrorText, "InvitationActionErrorText");
        InvitationActionErrorText.Bind(TextBlock.ForegroundProperty, Resource("DangerTextBrush"));
        InvitationActionErrorPanel.Child = InvitationActionErrorText;
        PageContent.Children.Add(InvitationActionErrorPanel);

        // Incoming folder invitations.
        InvitationsPanel = Named(nameScope, new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 15, 18, 15),
            Margin = new Thickness(0, 0, 0, 20)
        }, "InvitationsPanel");
        AutomationProperties.SetAutomationId(InvitationsPanel, "IncomingFolderInvitations");
        InvitationsPanel.Bind(Border.BackgroundProperty, Resource("WaitingSurfaceBrush"));
        InvitationsPanel.Bind(Border.BorderBrushProperty, Resource("WaitingBrush"));
        InvitationsPanel.Bind(Border.CornerRadiusProperty, Resource("RadiusCard"));
        var invitationsStack = new StackPanel { Spacing = 12 };
        var invitationsHeader = new StackPanel { Spacing = 3 };
        InvitationsTitle = Named(nameScope, new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold
        }, "InvitationsTitle");
        InvitationsTitle.Bind(TextBlock.ForegroundProperty, Resource("WaitingBrush"));
        invitationsHeader.Children.Add(InvitationsTitle);
        var invitationsBody = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        BindTr(invitationsBody, TextBlock.TextProperty, "Contacts_Invitations_Body");
        invitationsBody.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        invitationsHeader.Children.Add(invitationsBody);
        invitationsStack.Children.Add(invitationsHeader);
        InvitationRows = Named(nameScope, new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<IncomingFolderInvitationViewModel>((_, _) => BuildIncomingInvitationTemplate())
        }, "InvitationRows");
        invitationsStack.Children.Add(InvitationRows);
        InvitationsPanel.Child = invitationsStack;
        PageContent.Children.Add(InvitationsPanel);

        // Sent folder invitations.
        SentInvitationsPanel = Named(nameScope, new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 15, 18, 15),
            Margin = new Thickness(0, 0, 0, 20)
        }, "SentInvitationsPanel");
        AutomationProperties.SetAutomationId(SentInvitationsPanel, "OutgoingFolderInvitations");
        SentInvitationsPanel.Bind(Border.BackgroundProperty, Resource("WaitingSurfaceBrush"));
        SentInvitationsPanel.Bind(Border.BorderBrushProperty, Resource("WaitingBrush"));
        SentInvitationsPanel.Bind(Border.CornerRadiusProperty, Resource("RadiusCard"));
        var sentStack = new StackPanel { Spacing = 10 };
        SentInvitationsTitle = Named(nameScope, new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        }, "SentInvitationsTitle");
        SentInvitationsTitle.Bind(TextBlock.ForegroundProperty, Resource("WaitingBrush"));
        sentStack.Children.Add(SentInvitationsTitle);
        var sentBody = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        BindTr(sentBody, TextBlock.TextProperty, "Contacts_SentInvitations_Body");
        sentBody.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        sentStack.Children.Add(sentBody);
        SentInvitationsWarning = Named(nameScope, new TextBlock
        {
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        }, "SentInvitationsWarning");
        BindTr(SentInvitationsWarning, TextBlock.TextProperty, "Invitations_Unavailable");
        SentInvitationsWarning.Bind(TextBlock.ForegroundProperty, Resource("WaitingBrush"));
        sentStack.Children.Add(SentInvitationsWarning);
        SentInvitationRows = Named(nameScope, new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OutgoingFolderInvitationViewModel>((_, _) => BuildOutgoingInvitationTemplate())
        }, "SentInvitationRows");
        sentStack.Children.Add(SentInvitationRows);
        SentInvitationsPanel.Child = sentStack;
        PageContent.Children.Add(SentInvitationsPanel);

        // Contact cards.
        ContactsListCard = Named(nameScope, new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true
        }, "ContactsListCard");
        ContactsListCard.Bind(Border.BackgroundProperty, Resource("Ink1Brush"));
        ContactsListCard.Bind(Border.BorderBrushProperty, Resource("Line2Brush"));
        ContactCards = Named(nameScope, new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildContactCardsPanel()),
            ItemTemplate = new FuncDataTemplate<ContactCardViewModel>((_, _) => BuildContactCardTemplate())
        }, "ContactCards");
        AutomationProperties.SetAutomationId(ContactCards, "ContactCards");
        ContactsListCard.Child = ContactCards;
        PageContent.Children.Add(ContactsListCard);

        // Contacts unavailable.
        UnavailablePanel = Named(nameScope, new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 18, 20, 18)
        }, "UnavailablePanel");
        UnavailablePanel.Bind(Border.BackgroundProperty, Resource("Ink2Brush"));
        UnavailablePanel.Bind(Border.BorderBrushProperty, Resource("LineBrush"));
        UnavailablePanel.Bind(Border.CornerRadiusProperty, Resource("RadiusCard"));
        var unavailableStack = new StackPanel { Spacing = 6 };
        var unavailableHeadline = new TextBlock { FontSize = 13, FontWeight = FontWeight.Medium };
        BindTr(unavailableHeadline, TextBlock.TextProperty, "Contacts_Unavailable_Headline");
        unavailableHeadline.Bind(TextBlock.ForegroundProperty, Resource("Fg0Brush"));
        unavailableStack.Children.Add(unavailableHeadline);
        var unavailableBody = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        BindTr(unavailableBody, TextBlock.TextProperty, "Contacts_Unavailable_Body");
        unavailableBody.Bind(TextBlock.ForegroundProperty, Resource("Fg2Brush"));
        unavailableStack.Children.Add(unavailableBody);
        UnavailablePanel.Child = unavailableStack;
        PageContent.Children.Add(UnavailablePanel);

        // Empty state.
        ContactsEmptyState = Named(nameScope, new EmptyStateView
        {
            IconKind = "contacts",
            IsVisible = false,
            Margin = new Thickness(0, 14, 0, 0)
        }, "ContactsEmptyState");
        BindTr(ContactsEmptyState, EmptyStateView.HeadlineProperty, "Contacts_Empty_Headline");
        BindTr(ContactsEmptyState, EmptyStateView.BodyProperty, "Contacts_Empty_Body");
        BindTr(ContactsEmptyState, EmptyStateView.PrimaryCtaTextProperty, "Contacts_Empty_Cta");
        PageContent.Children.Add(ContactsEmptyState);

        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = PageContent
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// These styles are registered on this control only, so their class names apply within this
    /// page's subtree. Compound selectors such as "accessChip pending" or "capacityPanel
    /// atCapacity" override only the setters they list and inherit the rest from the base class
    /// style. Entries with ":pointerover" are hover pseudo-classes. Values from Resource stay
    /// dynamic, so a resource change repaints without rebuilding the tree.
    /// </summary>
    private void AddPageStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pageEyebrow"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 1.35),
                new Setter(TextBlock.ForegroundProperty, Resource("Fg3Brush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 5))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pageTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 26d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, -0.45),
                new Setter(TextBlock.ForegroundProperty, Resource("Fg0Brush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("pageSubtitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.ForegroundProperty, Resource("Fg2Brush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 5, 0, 0)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("contactRow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderBrushProperty, Resource("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Border.PaddingProperty, new Thickness(14, 12, 14, 12)),
                new Setter(Layoutable.MinHeightProperty, 64d)
            }
        });
        // On hover only the background changes; border, padding and the 64 minimum height still
        // come from the base contactRow style.
        Styles.Add(new Style(x => x.OfType<Border>().Class("contactRow").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Ink2Brush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("accessSummary"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Fg2Brush"))
            }
        });
        // A summary carrying both "accessSummary" and "empty" switches from Fg2Brush to
        // WaitingBrush; nothing else changes.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("accessSummary").Class("empty"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("WaitingBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("avatar"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 38d),
                new Setter(Layoutable.HeightProperty, 38d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("accessChip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("LineBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 3, 7, 3)),
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ink3Brush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Fg2Brush"))
            }
        });
        // Plain chips fill with the tether colors on hover. The "incommon" hover style below keeps
        // the background transparent instead.
        Styles.Add(new Style(x => x.OfType<Button>().Class("accessChip").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("TetherSurfaceBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TetherBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("accessChip").Class("pending"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("WaitingSurfaceBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("WaitingBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("WaitingBrush"))
            }
        });
        // "incommon" chips drop the Ink3Brush fill and keep only the outline.
        Styles.Add(new Style(x => x.OfType<Button>().Class("accessChip").Class("incommon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("LineBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Fg2Brush"))
            }
        });
        // This selector has three parts, so it is more specific than the plain accessChip hover
        // and keeps the chip unfilled. Only the border and text turn to TetherBrush.
        Styles.Add(new Style(x => x.OfType<Button>().Class("accessChip").Class("incommon").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("TetherBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TetherBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("contactPrimaryAction"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 7, 11, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Line2Brush")),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ink2Brush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Fg0Brush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("contactPrimaryAction").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ink3Brush"))
            }
        });
        // "rowDanger" recolors only the text of a primary action; background and hover still
        // follow the contactPrimaryAction styles.
        Styles.Add(new Style(x => x.OfType<Button>().Class("contactPrimaryAction").Class("rowDanger"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("FailedBrush"))
            }
        });
        // The kebab is a fixed 44 by 44 square with zero padding. Its border stays transparent
        // until hover, so the row layout does not shift when the border appears.
        Styles.Add(new Style(x => x.OfType<Button>().Class("contactKebab"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 44d),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("contactKebab").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Line2Brush")),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ink3Brush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<MenuItem>().Class("danger"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("FailedBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("capacityPanel"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Ink1Brush")),
                new Setter(Border.BorderBrushProperty, Resource("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("RadiusCard")),
                new Setter(Border.PaddingProperty, new Thickness(14, 11, 14, 11)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 14))
            }
        });
        // At capacity the panel keeps its padding and margin but takes the waiting surface and
        // border colors.
        Styles.Add(new Style(x => x.OfType<Border>().Class("capacityPanel").Class("atCapacity"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("WaitingSurfaceBrush")),
                new Setter(Border.BorderBrushProperty, Resource("WaitingBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("seatBadge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Ink2Brush")),
                new Setter(Border.BorderBrushProperty, Resource("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Border.PaddingProperty, new Thickness(7, 2, 7, 2)),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
    }

    /// <summary>
    /// A fresh DynamicResourceExtension is created per call. It is used both in Bind and as a
    /// Setter value, so the property follows the resource if the resource changes later.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// The control gets both its Name and a registration in the shared scope under the same string.
    /// Names must therefore be unique across the page. The control is returned so construction and
    /// registration fit in one expression.
    /// </summary>
    private static T Named<T>(INameScope scope, T control, string name) where T : Control
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// A TrExtension is asked for its value through a provider that reports only the target object
    /// and property. If it returns a binding, the property is bound so the text can follow later
    /// updates. Any other result, including null, is set once as a fixed value.
    /// </summary>
    private static void BindTr(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object? value = new TrExtension(key).ProvideValue(new TrTargetProvider(target, property));
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// This is a minimal service provider for markup-extension calls made from code.
    /// </summary>
    private sealed class TrTargetProvider : IServiceProvider, IProvideValueTarget
    {
        public TrTargetProvider(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }
        public object TargetProperty { get; }

        /// <summary>
        /// Only IProvideValueTarget is answered, with this instance. Any other service type yields
        /// null, so an extension that needs other services gets nothing here.
        /// </summary>
        public object? GetService(Type serviceType)
            => serviceType == typeof(IProvideValueTarget) ? this : null;
    }

    /// <summary>
    /// Right-click (secondary button) on a contact card surfaces
    /// its row context menu at the pointer position. Left-click is
    /// unaffected.
    /// </summary>
    private void ContactCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses whose sender is not a Border, or whose border has no card data context, are
        // ignored and left unhandled.
        if (sender is not Border border) return;
        if (border.DataContext is not ContactCardViewModel card) return;

        var point = e.GetCurrentPoint(border);
        // A left press is never marked handled, so selection and other handlers still see it. Only
        // a double-click (ClickCount 2) on a card that allows renaming starts the inline editor.
        if (point.Properties.IsLeftButtonPressed)
        {
            if (e.ClickCount == 2 && HasRenameCommand(card))
                StartInlineRename(border);
            return;
        }
        // Both tests are accepted: the right button currently held, or this update being the
        // right-button press itself.
        if (!(point.Properties.IsRightButtonPressed
              || point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed))
            return;
        OpenContextMenu(border);
        // Marking the press handled stops it reaching ordinary handlers further along the route
        // once the menu is open.
        e.Handled = true;
    }

    /// <summary>
    /// More-actions trigger (kebab) opens the same context menu.
    /// Bound to both the explicit ⋮ button and the row context menu so the
    /// operator has one mental model.
    /// </summary>
    private void ContactCardMoreClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control) return;
        // The menu opens on the nearest Border found by walking Parent links upward from the
        // clicked control. That is the card surface only if no other Border sits between the
        // button and the card.
        var border = FindAncestor<Border>(control);
        if (border is null) return;
        OpenContextMenu(border);
        e.Handled = true;
    }

    private void ContactCardKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not Border border) return;
        if (border.DataContext is not ContactCardViewModel card) return;
        // Empty cards ignore every key, including rename and menu keys.
        if (card.IsEmpty) return;

        // F2 with no modifiers works on every platform. Alt+Return counts as rename only on Linux.
        bool renameShortcut =
            (e.Key == Key.F2 && e.KeyModifiers == KeyModifiers.None)
            || (e.Key == Key.Return
                && e.KeyModifiers == KeyModifiers.Alt
                && OperatingSystem.IsLinux());
        // Rename is checked first. A rename key on a card that cannot be renamed falls through to
        // the checks below but matches none of them, so nothing happens.
        if (renameShortcut && HasRenameCommand(card))
        {
            StartInlineRename(border);
            e.Handled = true;
            return;
        }

        // Enter with no modifiers triggers the primary action on every platform. Space with no
        // modifiers also triggers it, but only on Linux.
        bool shortcut =
            (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            || (e.Key == Key.Space && OperatingSystem.IsLinux() && e.KeyModifiers == KeyModifiers.None);
        // The Apps (context menu) key opens the menu only on Windows. It is tested before the
        // primary shortcut, although the two key sets do not overlap.
        if (OperatingSystem.IsWindows()
            && e.Key == Key.Apps
            && e.KeyModifiers == KeyModifiers.None)
        {
            OpenContextMenu(border);
            e.Handled = true;
            return;
        }

        if (shortcut)
        {
            ApplyPrimary(card);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The card is found through the DataContext of the nearest Border ancestor, not through the
    /// button's own DataContext.
    /// </summary>
    private void ContactCardInviteClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control) return;
        var border = FindAncestor<Border>(control);
        if (border is null) return;
        if (border.DataContext is not ContactCardViewModel card) return;
        ApplyPrimary(card);
        e.Handled = true;
    }

    /// <summary>
    /// Double-tap and the ClickCount 2 press path can both fire. Calling StartInlineRename twice
    /// only refocuses and reselects the same editor.
    /// </summary>
    private void ContactCardDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border border) return;
        if (border.DataContext is not ContactCardViewModel card) return;
        if (!HasRenameCommand(card)) return;
        StartInlineRename(border);
        e.Handled = true;
    }

    private void ContactCardSecondaryTextAction(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control) return;
        var border = FindAncestor<Border>(control);
        if (border is null) return;
        if (border.DataContext is not ContactCardViewModel card) return;

        // The text is the first non-null of SecondaryClickTarget, InvitePhone and InviteEmail. For
        // example, with no click target and no phone, the email is copied; with all three null,
        // the string is empty.
        string text = card.SecondaryClickTarget
            ?? card.InvitePhone
            ?? card.InviteEmail
            ?? "";
        // Nothing is copied unless ContactChannelValidator.CanCopy approves the text and it is
        // non-empty and not only whitespace.
        if (!ContactChannelValidator.CanCopy(text) || text.Length == 0)
            return;
        if (string.IsNullOrWhiteSpace(text)) return;
        control.CopyApprovedText(text);

        // The page lookup follows visual ancestors. Outside a LauncherPage the copy still happens,
        // but no anchor or notification is shown.
        var page = this.FindAncestorOfType<LauncherPage>();
        page?.SetActiveAnchor($"Copied {text} to the clipboard");
        page?.SetSuccessNotification(Tr("Inspect_CopiedToClipboard", text));
        e.Handled = true;
    }

    /// <summary>
    /// Double-click, double-tap and the keyboard shortcut all use this one check. A card must pass
    /// all five conditions to be renamed.
    /// </summary>
    private static bool HasRenameCommand(ContactCardViewModel card)
    {
        // Rename only over already-acknowledged folders, only for active
        // contacts.
        return !card.IsEmpty
            && !card.IsSelf
            && !card.IsWarning
            && card.AcceptedFolder is not null
            && card.InviteSent;
    }

    private void StartInlineRename(Control cardControl)
    {
        // The editor is looked up by name in the card's visual subtree. If no TextBox named
        // ContactCardNameEditor exists, nothing happens. Its text is trimmed, then the editor is
        // focused and selected, and the caret goes to the end of the trimmed text (0 when the text
        // is null).
        if (FindDescendant<TextBox>(cardControl, "ContactCardNameEditor") is { } editor)
        {
            editor.Text = editor.Text?.Trim();
            editor.Focus();
            editor.SelectAll();
            editor.CaretIndex = editor.Text?.Length ?? 0;
        }
    }

    /// <summary>
    /// This is a depth-first search over visual children using an explicit stack, so it does not
    /// recurse. Because children are pushed in order, the last child is visited first. It returns
    /// the first control matching both name and type, or null when none matches.
    /// </summary>
    private static T? FindDescendant<T>(Control root, string name) where T : Control
    {
        var stack = new Stack<Control>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current.Name == name && current is T match)
                return match;
            foreach (var child in current.GetVisualChildren())
            {
                if (child is Control control)
                    stack.Push(control);
            }
        }
        return null;
    }

    private void OpenContextMenu(Control contextSurface)
    {
        // Single coordinator opener: same lifecycle as the card surface.
        ContactCardMenus.OpenContext(contextSurface);
    }

    /// <summary>
    /// The card is made active without being selected, then the action is chosen by InviteAction.
    /// Async page calls are discarded with "_ =", so this returns at once and their exceptions are
    /// not observed here. Without a LauncherPage ancestor every branch does nothing, because each
    /// page call is null-conditional.
    /// </summary>
    private void ApplyPrimary(ContactCardViewModel card)
    {
        var page = this.FindAncestorOfType<LauncherPage>();
        page?.SetActiveCard(card, selected: false);

        switch (card.InviteAction)
        {
            case ContactInviteActionKind.Invite:
                page?.SetActiveAnchor($"Opening invite flow for {card.DisplayName}");
                OpenInviteForCard(page, card);
                break;
            case ContactInviteActionKind.RestoreSend:
                page?.SetActiveAnchor($"Restoring invite artifacts for {card.DisplayName}");
                // A missing WorkItemId is passed as an empty string rather than skipping the call;
                // Retry below does the same.
                _ = page?.RestoreInviteByIdAsync(card.WorkItemId ?? "");
                break;
            case ContactInviteActionKind.Rotate:
                page?.SetActiveAnchor($"Preparing rotation invite for {card.DisplayName}");
                OpenInviteForCard(page, card);
                break;
            case ContactInviteActionKind.Retry:
                page?.SetActiveAnchor($"Retrying invite for {card.DisplayName}");
                _ = page?.RetryInviteByIdAsync(card.WorkItemId ?? "");
                break;
            case ContactInviteActionKind.Cancel:
                page?.SetActiveAnchor($"Cancelling invite for {card.DisplayName}");
                // A temporary row is built from the card's invite fields for the cancel call. A
                // null AcceptedFolder becomes an empty string.
                _ = page?.CancelInviteAsync(new InviteRowViewModel
                {
                    WorkItemId = card.WorkItemId,
                    Profile = card.InviteProfile,
                    PeerLabel = card.InvitePeerLabel,
                    Folder = card.AcceptedFolder ?? ""
                });
                break;
            case ContactInviteActionKind.Dismiss:
                page?.SetActiveAnchor($"Dismissing invite for {card.DisplayName}");
                // Dismiss hides the invite only when the card has a WorkItemId; otherwise only the
                // anchor text is set.
                if (card.WorkItemId is { } workItemId)
                    page?.HideInviteById(workItemId);
                break;
            default:
                // Any other action opens the invite flow only when the card names a requested
                // folder; otherwise the key or click has no effect.
                if (!string.IsNullOrWhiteSpace(card.InviteRequestedFolder))
                    OpenInviteForCard(page, card);
                break;
        }
    }

    /// <summary>
    /// Cards of onboarded peers start the invite flow from this card with the FolderCreation
    /// intent. For other peers the conductor is opened and the in-flight invite is marked
    /// acknowledged, without passing the card.
    /// </summary>
    private static void OpenInviteForCard(LauncherPage? page, ContactCardViewModel card)
    {
        if (page is null) return;
        if (card.IsPeerOnboarded)
        {
            page.BeginInviteFromContactCard(card, ConductorInitialIntent.FolderCreation);
            return;
        }

        page.SetConductorOpen(true);
        page.SetInviteInFlightAcknowledged(true);
    }

    /// <summary>
    /// The walk starts at source itself, so a source that already is T is returned. It follows
    /// Parent links and stops at null or at a parent that is not a Control.
    /// </summary>
    private static T? FindAncestor<T>(Control? source) where T : class
    {
        var current = source;
        while (current is not null)
        {
            if (current is T match)
                return match;
            current = current.Parent as Control;
        }
        return null;
    }
}
