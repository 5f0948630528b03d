/*
 * Hosts the launcher's navigation rail and content area. Pages are registered as lazily built
 * views and shown one at a time as CurrentRoute changes, and the rail can collapse to a narrow
 * width. CurrentRoute and IsCollapsed are styled properties, so OnPropertyChanged is the one path
 * that applies them; NavigateTo, the nav buttons and the collapse toggle only set them. Badges,
 * tooltips, accessible names and the relay-health label are rendered from Loc and re-rendered when
 * the culture changes. The relay dot and theme icon are resolved again when the theme changes, and
 * collapse and theme choices are saved once InitializeFromUiState has supplied a service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class AppShell : UserControl
{
    /// <summary>
    /// Maps a route key to its page view; a view is built only the first time its route is applied,
    /// and registering a key again replaces the entry.
    /// </summary>
    private readonly Dictionary<string, Lazy<Control>> _routes = new();
    private IUiStateService? _uiState;
    /// <summary>
    /// Set while InitializeFromUiState applies stored values, so the collapse change this triggers
    /// does not save those same values back.
    /// </summary>
    private bool _suppressUiStateSave;
    /// <summary>
    /// Routes that carry an attention badge; each row groups the expanded pill, the collapsed
    /// corner badge, their text blocks, the nav label and its localization key.
    /// </summary>
    private readonly Dictionary<string, AttentionRow> _attentionRows;
    /// <summary>
    /// Nav buttons whose Tag is the route key; a button left out here gets no active class,
    /// tooltip, accessible name or focus handling from this shell.
    /// </summary>
    private readonly Button[] _navButtons;
    // Nav badge counts keyed by route (e.g. "transfers").
    private readonly Dictionary<string, int> _attentionCounts = new(StringComparer.Ordinal);

    // Relay-health indicator state; see SetRelayHealthStatus.
    private bool? _relayHealthy;
    /// <summary>
    /// Kept as a function rather than as text, so the detail is read again on each render, for
    /// example after a culture change.
    /// </summary>
    private Func<string>? _relayDetail;

    // Rail widths; the collapse toggle is placed on the rail's edge at either width.
    private const double RailWidthExpanded = 210;
    private const double RailWidthCollapsed = 56;
    /// <summary>
    /// The toggle sits this far inside the rail's edge: 210 - 11 = 199 when expanded and 56 - 11 =
    /// 45 when collapsed.
    /// </summary>
    private const double ToggleOverhang = 11;

    public string? CurrentRoute
    {
        get => GetValue(CurrentRouteProperty);
        set => SetValue(CurrentRouteProperty, value);
    }

    public bool IsCollapsed
    {
        get => GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    /// <summary>
    /// Raised at the end of every ApplyRoute with the applied route, including a re-selected
    /// current route and keys with no registered view.
    /// </summary>
    public event EventHandler<string>? RouteChanged;

    public AppShell()
    {
        InitializeComponent();

        // Contacts is behind a feature flag: hide its nav entry and leave it
        // out of the nav button set.
        if (!FeatureFlags.Contacts)
        {
            NavPeople.IsVisible = false;
        }

        _navButtons = FeatureFlags.Contacts
            ? new[] { NavHome, NavSend, NavTransfers, NavFolders, NavPeople, NavDevices, NavSettings }
            : (new[] { NavHome, NavSend, NavTransfers, NavFolders, NavDevices, NavSettings });

        // The people row is built even when Contacts is off; its button is then absent from
        // _navButtons, so only the badge texts update for that route.
        _attentionRows = new Dictionary<string, AttentionRow>(StringComparer.Ordinal)
        {
            ["transfers"] = new(
                NavTransfersBadge,
                NavTransfersBadgeText,
                NavTransfersBadgeCorner,
                NavTransfersBadgeCornerText,
                NavTransfersLabel,
                "Shell_NavTransfers"),
            ["people"] = new(
                NavPeopleBadge,
                NavPeopleBadgeText,
                NavPeopleBadgeCorner,
                NavPeopleBadgeCornerText,
                NavPeopleLabel,
                "Shell_NavContacts")
        };

        VersionTextBlock.Text = $"v{GetDisplayVersion()}";
        RefreshNavigationLocalization();
        // Removing the handler before adding it keeps a single subscription across repeated
        // attaches, and the immediate refresh catches culture changes made while the shell was
        // detached.
        AttachedToVisualTree += (_, _) =>
        {
            Loc.Instance.CultureChanged -= RelocalizeNavigation;
            Loc.Instance.CultureChanged += RelocalizeNavigation;
            RelocalizeNavigation();
        };
        // Unsubscribing on detach stops the shared Loc instance from holding and calling into a
        // shell that is no longer in the tree.
        DetachedFromVisualTree += (_, _) => Loc.Instance.CultureChanged -= RelocalizeNavigation;
        UpdateThemeIcon();
        // Starts the indicator in the neutral, unknown state until a first health result arrives.
        SetRelayHealthStatus(null);

        // Re-render the theme-dependent chrome whenever the theme variant changes.
        ActualThemeVariantChanged += (_, _) =>
        {
            UpdateThemeIcon();
            // The dot brush is built from a colour snapshot, so it is rebuilt from the stored
            // state to pick up the new theme's colours.
            SetRelayHealthStatus(_relayHealthy, _relayDetail);
        };
    }

    /// <summary>
    /// On a culture change, re-render the nav button names and tooltips.
    /// Nav button Tags are route identities and never change.
    /// The refresh is posted to the UI thread rather than run inline.
    /// </summary>
    private void RelocalizeNavigation()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshNavigationLocalization);
    }

    /// <summary>
    /// Re-render the nav button names/tooltips, the attention badges and the
    /// relay-health label from Loc's current catalog.
    /// </summary>
    private void RefreshNavigationLocalization()
    {
        RenderRelayHealthText();
        foreach (var navButton in _navButtons)
        {
            // A button with no Tag, or with no entry in NavLabelKeys, keeps its current name and
            // tooltip.
            if (navButton.Tag?.ToString() is { } route
                && NavLabelKeys.TryGetValue(route, out var labelKey))
            {
                var label = Loc.T(labelKey);
                AutomationProperties.SetName(navButton, label);
                // Tooltips are set only while the rail is collapsed and are cleared while it is
                // expanded.
                ToolTip.SetTip(navButton, IsCollapsed ? label : null);
            }
        }

        // Runs after the nav loop, so a route with a count has its plain label name replaced by
        // the attention wording.
        foreach (var route in _attentionRows.Keys)
        {
            RefreshAttentionBadge(route);
        }
    }

    /// <summary>
    /// Routes without a badge row are ignored. Negative counts clamp to 0, and an unchanged count
    /// returns early: setting transfers to -3 stores 0, and a second call with 0 does nothing. A
    /// first call with 0 still stores the value and refreshes the badge.
    /// </summary>
    public void SetAttentionCount(string route, int count)
    {
        if (!_attentionRows.ContainsKey(route))
        {
            return;
        }

        count = Math.Max(0, count);
        if (_attentionCounts.TryGetValue(route, out var prior) && prior == count)
        {
            return;
        }

        _attentionCounts[route] = count;
        RefreshAttentionBadge(route);
    }

    private void RefreshAttentionBadge(string route)
    {
        if (!_attentionRows.TryGetValue(route, out var row)) return;
        // A route that was never given a count renders as 0.
        var count = _attentionCounts.TryGetValue(route, out var c) ? c : 0;
        var text = RouteAttentionProjection.FormatBadge(count);
        var visible = count > 0;
        row.PillText.Text = text;
        row.CornerText.Text = text;
        // At most one badge form shows: the pill when expanded, the corner badge when collapsed,
        // and neither when the count is 0.
        row.Pill.IsVisible = visible && !IsCollapsed;
        row.Corner.IsVisible = visible && IsCollapsed;
        if (visible)
        {
            row.Label.FontWeight = FontWeight.SemiBold;
        }
        else
        {
            // Clearing the local value lets the weight fall back to whatever the styles set,
            // rather than forcing a normal weight.
            row.Label.ClearValue(TextBlock.FontWeightProperty);
        }
        var navButton = _navButtons.FirstOrDefault(b => string.Equals(b.Tag?.ToString(), route, StringComparison.Ordinal));
        var label = Loc.T(row.LabelKey);
        if (navButton != null)
        {
            // With a count, the accessible name combines the label with the pluralized item phrase
            // for that count. At 0 it is the plain label, which replaces any earlier attention
            // name.
            AutomationProperties.SetName(
                navButton,
                visible ? Loc.TF("Shell_NavAttentionAccessible", label, Loc.TP("Shell_NavAttentionItems", count)) : label);
        }
    }

    /// <summary>
    /// Drive the relay-health indicator at the bottom of the nav rail:
    ///   true  -> "DeliveredColor" dot
    ///   false -> "FailedColor" dot
    ///   null  -> neutral "Fg2Color" dot (not checked yet)
    /// The label is the detail text when one is supplied, otherwise the
    /// localized healthy / offline / unknown text.
    /// </summary>
    public void SetRelayHealthStatus(bool? healthy, Func<string>? detail = null)
    {
        _relayHealthy = healthy;
        _relayDetail = detail;

        RenderRelayHealthText();

        var brushKey = healthy switch
        {
            true => "DeliveredColor",
            false => "FailedColor",
            null => "Fg2Color",
        };
        var color = ThemeColor(brushKey);
        RelayHealthDot.Fill = new SolidColorBrush(color, 1);

        // The glow follows the dot colour and is dimmer while the state is unknown.
        if (RelayHealthDot.Effect is DropShadowEffect glow)
        {
            glow.Color = color;
            glow.Opacity = healthy == null ? 0.35 : 0.55;
        }
    }

    /// <summary>
    /// The indicator's label, rendered with the current culture each time so a
    /// culture switch is reflected without waiting for the next health probe.
    /// </summary>
    private void RenderRelayHealthText()
    {
        // A missing detail function, or one that returns null, empty or whitespace text, falls
        // back to the localized state text.
        RelayHealthText.Text = _relayDetail?.Invoke() is { } detail && !string.IsNullOrWhiteSpace(detail)
            ? detail
            : _relayHealthy switch
            {
                true => Loc.T("Shell_RelayHealthy"),
                false => Loc.T("Shell_RelayOffline"),
                null => Loc.T("Shell_RelayUnknown"),
            };
    }

    private Color ThemeColor(string key)
    {
        // Resolves the key against the theme variant in effect; a missing key or a resource that
        // is not a Color yields gray.
        return this.TryFindResource(key, ActualThemeVariant, out var res) && res is Color color ? color : Colors.Gray;
    }

    /// <summary>
    /// Keeps the service for later saves and applies the stored sidebar and theme. Any stored theme
    /// other than "light" gives Dark. If the stored collapse value equals the current one, no
    /// property change is raised and ApplyCollapsedState does not run.
    /// </summary>
    public void InitializeFromUiState(IUiStateService uiState)
    {
        _uiState = uiState;
        _suppressUiStateSave = true;
        try
        {
            IsCollapsed = uiState.SidebarCollapsed;
            ApplyTheme(uiState.Theme == "light" ? ThemeVariant.Light : ThemeVariant.Dark);
        }
        finally
        {
            // Reset in finally so that a throwing apply cannot leave saving switched off.
            _suppressUiStateSave = false;
        }
    }

    public void RegisterRoute(string key, Lazy<Control> view)
    {
        _routes[key] = view;
    }

    public void NavigateTo(string route)
    {
        if (route == CurrentRoute)
        {
            // Re-selecting the current route still re-applies it: assigning a
            // StyledProperty its current value raises no property change.
            ApplyRoute(route);
            return;
        }

        CurrentRoute = route;
    }

    /// <summary>
    /// Returns null when the route is unknown, when its view has not been built yet or when the
    /// view is not a T; it never forces the lazy view to be created.
    /// </summary>
    public T? GetRouteView<T>(string route) where T : Control
    {
        return _routes.TryGetValue(route, out var lazy) && lazy.IsValueCreated
            ? lazy.Value as T
            : null;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Each branch handles one property and returns; any other property change gets only the
        // base handling.
        if (change.Property == IsCollapsedProperty)
        {
            ApplyCollapsedState((bool)change.NewValue!);
            return;
        }
        if (change.Property == CurrentRouteProperty)
        {
            ApplyRoute((string?)change.NewValue);
            return;
        }
    }

    private void ApplyCollapsedState(bool collapsed)
    {
        // Resize the rail and move the collapse toggle with it so the toggle
        // stays on the rail's edge at both widths.
        SidebarRail.Width = collapsed ? RailWidthCollapsed : RailWidthExpanded;
        CollapseToggle.Margin = new Thickness((collapsed ? RailWidthCollapsed : RailWidthExpanded) - ToggleOverhang, 22, 0, 0);
        // The collapsed class lets styles select on the shell's collapsed state.
        if (collapsed)
        {
            Classes.Add("collapsed");
        }
        else
        {
            Classes.Remove("collapsed");
        }

        // If the chevron geometry resource is missing, the icon keeps its current shape.
        var geo = FindGeometry(collapsed ? "IconChevronRight" : "IconChevronLeft");
        if (geo != null)
        {
            CollapseIcon.Data = geo;
        }

        foreach (var btn in _navButtons)
        {
            if (btn.Tag?.ToString() is { } route && NavLabelKeys.TryGetValue(route, out var key))
            {
                ToolTip.SetTip(btn, collapsed ? Loc.T(key) : null);
            }
        }

        // Badges switch between pill and corner form as the collapse state changes.
        if (_attentionRows != null)
        {
            foreach (var route in _attentionRows.Keys)
            {
                RefreshAttentionBadge(route);
            }
        }

        // Both layouts use one column and two rows with the theme toggle in the second row.
        // Collapsed uses an auto column with the toggle centred; expanded uses a star column with
        // the toggle right-aligned.
        if (collapsed)
        {
            FooterGrid.ColumnDefinitions.Clear();
            FooterGrid.RowDefinitions.Clear();
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(ThemeToggleButton, 0);
            Grid.SetRow(ThemeToggleButton, 1);
            ThemeToggleButton.HorizontalAlignment = HorizontalAlignment.Center;
            ThemeToggleButton.Margin = new Thickness(0, 6, 0, 0);
        }
        else
        {
            FooterGrid.ColumnDefinitions.Clear();
            FooterGrid.RowDefinitions.Clear();
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(ThemeToggleButton, 0);
            Grid.SetRow(ThemeToggleButton, 1);
            ThemeToggleButton.HorizontalAlignment = HorizontalAlignment.Right;
            ThemeToggleButton.Margin = new Thickness(0, 6, 0, 0);
        }

        // Saves the new collapse state, unless no service has been set yet or
        // InitializeFromUiState is applying stored values.
        PersistUiState();
    }

    private void ThemeToggleClicked(object? sender, RoutedEventArgs e)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // Flips from the variant actually in effect rather than from the requested one.
        var theme = app.ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Light
            : ThemeVariant.Dark;
        ApplyTheme(theme);
        PersistUiState();
    }

    private void ApplyTheme(ThemeVariant theme)
    {
        var app = Application.Current;
        if (app is null) return;
        // Sets the application-wide requested variant, so the change is not limited to this shell.
        app.RequestedThemeVariant = theme;
        UpdateThemeIcon();
    }

    private void UpdateThemeIcon()
    {
        var app = Application.Current;
        if (app is null) return;
        var isDark = app.ActualThemeVariant == ThemeVariant.Dark;
        var geo = FindGeometry(isDark ? "IconSun" : "IconMoon");
        if (geo != null)
        {
            ThemeIcon.Data = geo;
        }
    }

    private Geometry? FindGeometry(string key)
    {
        // Looks up the resource without a specific theme variant; any failed lookup returns null
        // so callers keep their current icon.
        return this.TryFindResource(key, null, out var res) && res is Geometry geo ? geo : null;
    }

    private void PersistUiState()
    {
        if (_uiState == null || _suppressUiStateSave) return;
        _uiState.SidebarCollapsed = IsCollapsed;
        var app = Application.Current;
        // Anything other than Light, including a missing application, is saved as dark.
        _uiState.Theme = app?.ActualThemeVariant == ThemeVariant.Light ? "light" : "dark";
        _uiState.SaveAsync();
    }

    private void ApplyRoute(string? route)
    {
        // Open overflow menus are closed before any page switch.
        OverflowMenuGuard.CloseAll();
        // For an unregistered route the pages stay as they are, but the nav highlight and
        // RouteChanged below still run.
        if (_routes.TryGetValue(route!, out var lazy))
        {
            // Reading Value builds the page on its first visit; later visits reuse the same
            // instance.
            var view = lazy.Value;
            foreach (var child in ContentArea.Children.OfType<Control>())
            {
                // Help hints are closed only in pages that are visible now and are being hidden.
                if (child.IsVisible && !ReferenceEquals(child, view))
                {
                    foreach (var hint in child.GetVisualDescendants().OfType<HelpHint>())
                    {
                        hint.Close();
                    }
                }
                child.IsVisible = ReferenceEquals(child, view);
                if (!child.IsVisible)
                {
                    // Pages being hidden close their inline action panels.
                    if (child is FolderMembersView folderMembers)
                    {
                        folderMembers.CloseInlineActions();
                    }
                    else if (child is SyncDashboardView syncDashboard)
                    {
                        syncDashboard.CloseInlineActions();
                    }
                }
            }
            // A new view is added once and then stays in ContentArea, where later route changes
            // hide and show it.
            if (!ContentArea.Children.Contains(view))
            {
                ContentArea.Children.Add(view);
            }
            view.IsVisible = true;
        }

        foreach (var navButton in _navButtons)
        {
            var isActive = string.Equals(navButton.Tag?.ToString(), route, StringComparison.Ordinal);
            // The active class is added only when it is missing and is removed from every
            // non-matching button, so only buttons whose Tag equals the route stay marked.
            if (isActive && !navButton.Classes.Contains("navItemActive"))
            {
                navButton.Classes.Add("navItemActive");
            }
            else if (!isActive)
            {
                navButton.Classes.Remove("navItemActive");
            }
        }

        // If a nav button currently has focus, move focus to the active
        // route's nav button; focus elsewhere is left alone.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Button focused
            && _navButtons.Contains(focused))
        {
            var activeNav = _navButtons.FirstOrDefault(btn =>
                string.Equals(btn.Tag?.ToString(), route, StringComparison.Ordinal));
            if (activeNav != null && !ReferenceEquals(focused, activeNav))
            {
                activeNav.Focus(NavigationMethod.Tab);
            }
        }

        // Raised after the pages, the highlight and the focus are updated, so handlers see the new
        // state.
        RouteChanged?.Invoke(this, route!);
    }

    private void NavItemClicked(object? sender, RoutedEventArgs e)
    {
        // Sets the property instead of calling NavigateTo, so clicking the item that is already
        // active raises no change and applies nothing again.
        if (sender is Button btn && btn.Tag is string route)
        {
            CurrentRoute = route;
        }
    }

    private void CollapseToggleClicked(object? sender, RoutedEventArgs e)
    {
        // The property change runs ApplyCollapsedState, which resizes the rail, re-renders badges
        // and tooltips and saves the state.
        IsCollapsed = !IsCollapsed;
    }

    internal static string GetDisplayVersion()
    {
        // Prefers the informational version and drops any build metadata after '+', so
        // "1.4.2+abc123" gives "1.4.2".
        var informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational.Split('+', 2)[0];
        }

        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
