using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SyncDashboardView : UserControl
{
    private bool _logsExpanded;

    // The Clipboard card's master switch is a TetherSwitch kept in step with the
    // ClipboardSyncCheckBox. Both are cached on first Loaded and bridged both ways.
    private bool _clipBridgeWired;
    private TetherSwitch _clipSwitch;
    private CheckBox _clipCheck;
    // ON / OFF state word beside the switch, bound to a localized key.
    private TextBlock _clipStateLabel;
    private IDisposable _clipStateBinding;
    private string _clipStateBindingKey;
    private IDisposable _clipStateTipBinding;
    private IDisposable _clipStateBrushBinding;
    private bool _clipRegistrationStopped;
    private bool _clipMasterOn;
    private bool _clipboardLocalizationAttached;
    private bool _logsUserToggled;

    /// <summary>
    /// Live updater for the clipboard switch and the small ON/OFF word beside it.
    /// </summary>
    public void SetClipboardMasterVisual(bool on)
    {
        // The switch is looked up lazily because this can run before OnLoaded has cached it.
        var sw = _clipSwitch ?? (_clipSwitch = this.FindControl<TetherSwitch>("ClipboardSwitch"));
        if (sw != null && sw.IsOn != on) sw.IsOn = on;
        UpdateClipboardMasterStateLabel(on);
    }

    /// <summary>
    /// ON / OFF word for the clipboard master switch, driven by a localized binding.
    /// A repeated call with the same key keeps the existing binding. When the
    /// switch is on but clipboard registration has stopped, the word shows the
    /// stopped state in the danger brush with an explanatory tooltip.
    /// </summary>
    private void UpdateClipboardMasterStateLabel(bool on)
    {
        var lbl = _clipStateLabel ?? (_clipStateLabel = this.FindControl<TextBlock>("ClipboardMasterStateLabel"));
        _clipMasterOn = on;
        // The stopped state shows only while the switch is on. With the switch off, the word stays
        // OFF even if registration stopped.
        bool registrationStopped = on && _clipRegistrationStopped;
        string key = registrationStopped ? "Dash_ClipboardStopped" : (on ? "Dash_On" : "Dash_Off");
        // Rebinding with the same key is skipped. The brush and tooltip depend only on the key, so
        // they stay valid as well.
        if (lbl == null || (_clipStateBinding != null && _clipStateBindingKey == key)) return;
        _clipStateBinding?.Dispose();
        _clipStateBinding = lbl.Bind(TextBlock.TextProperty,
            VellaTor.Launcher.Cross.Localization.TrExtension.Binding(key));
        _clipStateBindingKey = key;
        _clipStateBrushBinding?.Dispose();
        string role = registrationStopped ? "DangerTextBrush" : "TetherBrush";
        _clipStateBrushBinding = lbl.Bind(TextBlock.ForegroundProperty,
            lbl.GetResourceObservable(role),
            BindingPriority.LocalValue);
        _clipStateTipBinding?.Dispose();
        _clipStateTipBinding = null;
        if (registrationStopped)
        {
            _clipStateTipBinding = lbl.Bind(ToolTip.TipProperty,
                VellaTor.Launcher.Cross.Localization.TrExtension.Binding("ClipboardSync_RegistrationStopped"));
        }
        else
        {
            lbl.ClearValue(ToolTip.TipProperty);
        }
    }

    public void SetClipboardRegistrationStopped(bool stopped)
    {
        // Repeats are ignored, so the label is rebound only on a real change. The last on/off
        // state is reused because the switch itself is not touched here.
        if (_clipRegistrationStopped == stopped) return;
        _clipRegistrationStopped = stopped;
        UpdateClipboardMasterStateLabel(_clipMasterOn);
    }

    internal string ClipboardMasterStateKeyForTests => _clipStateBindingKey;


    // Open/close state of each folder row's "..." inline action tray.
    private readonly InlineActionTrayController _inlineActions = new InlineActionTrayController();

    public SyncDashboardView()
    {
        InitializeComponent();

        // The label starts with the OFF key.
        UpdateClipboardMasterStateLabel(false);

        var nameRow = this.FindControl<Grid>("ThisDeviceNameRow");
        var badge = this.FindControl<StatusBadge>("ConnectionBadge");
        Control rename = this.FindControl<Control>("RenameThisDeviceButton");

        if (nameRow != null && badge != null && rename != null)
        {
            // The name width depends on the row, badge and button widths, so a size change in any
            // of them refits it.
            nameRow.SizeChanged += (_, _) => FitDeviceNameToRow(nameRow, badge, rename);
            badge.SizeChanged += (_, _) => FitDeviceNameToRow(nameRow, badge, rename);
            rename.SizeChanged += (_, _) => FitDeviceNameToRow(nameRow, badge, rename);

            // Badge text or status changes alter the width the badge needs.
            badge.PropertyChanged += (_, e) =>
            {
                if (e.Property == StatusBadge.TextProperty
                    || e.Property == StatusBadge.StatusProperty
                    || e.Property == StatusBadge.CompactTextProperty)
                    FitDeviceNameToRow(nameRow, badge, rename);
            };
        }
    }

    internal const double DeviceNameMinWidth = 80.0;

    private void FitDeviceNameToRow(Grid nameRow, StatusBadge badge, Control rename)
    {
        var nameText = this.FindControl<TextBlock>("ThisDeviceNameTextBlock");
        if (nameText == null || nameRow.Bounds.Width <= 0) return;
        // Width left for the name plus the badge: the row width minus the rename button and three
        // column gaps. For example, a 400 px row with a 32 px button and 8 px spacing leaves 400 −
        // 32 − 24 = 344.
        double capWidth = nameRow.Bounds.Width - rename.Bounds.Width - 3 * nameRow.ColumnSpacing;
        double natural = badge.NaturalWidth();
        double compact = badge.CompactNaturalWidth();
        bool useCompact, useStack;
        double maxWidth;
        // Try the full badge first, then the compact badge, and stack the badge under the name
        // only when neither leaves DeviceNameMinWidth for the name. With a cap of 344 and a 300 px
        // natural badge, 44 < 80, so the compact width is tried next.
        if (capWidth - natural >= DeviceNameMinWidth)
        {
            maxWidth = Math.Floor(capWidth - natural);
            useStack = false;
            useCompact = false;
        }
        else if (capWidth - compact >= DeviceNameMinWidth)
        {
            maxWidth = Math.Floor(capWidth - compact);
            useStack = false;
            useCompact = true;
        }
        else
        {
            // When stacked, the name gets the whole cap. The Max guards against a negative width
            // when the button and gaps are wider than the row.
            maxWidth = Math.Max(0, Math.Floor(capWidth));
            useStack = true;
            // Even when stacked on its own row, the badge only turns compact if its full text is
            // wider than the entire row.
            useCompact = natural > nameRow.Bounds.Width;
        }

        // Each property is written only when it differs, so a layout pass raising SizeChanged
        // again does not keep re-triggering this method.
        if (!nameText.MaxWidth.Equals(maxWidth))
            nameText.MaxWidth = maxWidth;
        if (badge.Compact != useCompact)
            badge.Compact = useCompact;
        int wantRow = useStack ? 1 : 0;
        // Grid placement is moved only when the row changes. Spanning all four columns in row 1
        // lets the stacked badge use the full width.
        if (Grid.GetRow(badge) != wantRow)
        {
            Grid.SetRow(badge, wantRow);
            Grid.SetColumn(badge, useStack ? 0 : 1);
            Grid.SetColumnSpan(badge, useStack ? 4 : 1);
            badge.HorizontalAlignment = useStack ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            badge.Margin = useStack ? new Thickness(0, 4, 0, 0) : new Thickness(0);
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Clicking the log header toggles the log body; a user toggle wins over
        // later ApplyLogsExpanded calls.
        var logHeader = this.FindControl<Border>("LogHeaderBorder");
        if (logHeader != null) logHeader.PointerPressed += OnLogHeaderPressed;

        // Double-click on a folder row opens the folder. The handler sits on the
        // ItemsControl so it sees presses from every row, handled ones included.
        this.FindControl<ItemsControl>("FoldersList")?.AddHandler(
            Avalonia.Input.InputElement.PointerPressedEvent, OnFolderListPointerPressed,
            RoutingStrategies.Bubble, handledEventsToo: true);

        // Cache the TetherSwitch and the CheckBox, sync the switch to the current
        // CheckBox value, and wire the two-way bridge once per view instance.
        {
            var sw = _clipSwitch ?? (_clipSwitch = this.FindControl<TetherSwitch>("ClipboardSwitch"));
            var cb = _clipCheck   ?? (_clipCheck   = this.FindControl<CheckBox>("ClipboardSyncCheckBox"));
            if (sw != null && cb != null)
            {
                // Reapplied on every Loaded, so a view that is re-attached picks up a CheckBox
                // value that changed while it was detached.
                sw.IsOn = cb.IsChecked == true;
                UpdateClipboardMasterStateLabel(sw.IsOn);
                // The handlers are hooked only once, even though OnLoaded can run again after an
                // unload. Hooking them again would stack duplicate handlers.
                if (!_clipBridgeWired)
                {
                    _clipBridgeWired = true;
                    sw.PropertyChanged += (_, args) =>
                    {
                        if (args.Property == TetherSwitch.IsOnProperty)
                        {
                            // The CheckBox's IsCheckedChanged handler writes the switch back. This
                            // does not loop, because it writes the same value, and the switch
                            // raises PropertyChanged only when a value changes.
                            cb.IsChecked = sw.IsOn;
                            UpdateClipboardMasterStateLabel(sw.IsOn);
                        }
                    };

                    // CheckBox → TetherSwitch, so any other write to
                    // CheckBox.IsChecked keeps the switch in step.
                    cb.IsCheckedChanged += (_, _) =>
                    {
                        sw.IsOn = cb.IsChecked == true;
                    };
                }
            }
        }

        // The per-device platform badges are computed strings held in the
        // clipboard device row view models, so they are refreshed on culture change.
        _clipboardLocalizationAttached = true;
        // Removing the handler before adding it keeps a single subscription across repeated Loaded
        // events.
        VellaTor.Core.Localization.Loc.Instance.CultureChanged -= RefreshClipboardPlatformBadges;
        VellaTor.Core.Localization.Loc.Instance.CultureChanged += RefreshClipboardPlatformBadges;
        RefreshClipboardPlatformBadges();
    }

    /// <summary>
    /// Re-point each clipboard row's platform badge caption at the current
    /// culture. Hops to the UI thread when called from elsewhere. No-op when
    /// this view is not attached or the row list has no items source.
    /// </summary>
    private void RefreshClipboardPlatformBadges()
    {
        // The flag is cleared on unload, so a culture event already posted to the dispatcher does
        // nothing after detach.
        if (!_clipboardLocalizationAttached) return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshClipboardPlatformBadges);
            return;
        }
        var list = this.FindControl<ItemsControl>("ClipboardDevicesList");
        if (list?.ItemsSource is not { } items) return;
        foreach (var item in items)
            if (item is ClipboardDeviceViewModel vm) vm.RefreshLocalizedPlatformBadge();
    }

    

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // The flag is cleared first, so a refresh still queued on the dispatcher exits early.
        _clipboardLocalizationAttached = false;
        VellaTor.Core.Localization.Loc.Instance.CultureChanged -= RefreshClipboardPlatformBadges;
        // Binding handles are disposed and the key is cleared, so the next
        // UpdateClipboardMasterStateLabel rebinds instead of skipping on a matching key.
        _clipStateBinding?.Dispose();
        _clipStateBinding = null;
        _clipStateBindingKey = null;
        _clipStateBrushBinding?.Dispose();
        _clipStateBrushBinding = null;
        _clipStateTipBinding?.Dispose();
        _clipStateTipBinding = null;
        CloseInlineActions();
        var logHeader = this.FindControl<Border>("LogHeaderBorder");
        if (logHeader != null) logHeader.PointerPressed -= OnLogHeaderPressed;
        this.FindControl<ItemsControl>("FoldersList")?.RemoveHandler(
            Avalonia.Input.InputElement.PointerPressedEvent, OnFolderListPointerPressed);
        base.OnUnloaded(e);
    }

    public event System.EventHandler<bool>? LogsExpandedChanged;

    public void ApplyLogsExpanded(bool expanded)
    {
        // Once the user has clicked the header, outside calls never override the panel state again
        // for the life of this view.
        if (_logsUserToggled || _logsExpanded == expanded) return;
        _logsExpanded = expanded;
        ApplyLogsVisual();
    }

    private void ApplyLogsVisual()
    {
        var body = this.FindControl<Border>("LogBodyBorder");
        if (body != null) body.IsVisible = _logsExpanded;
        var chev = this.FindControl<StrokeIcon>("LogChevron");
        if (chev?.RenderTransform is RotateTransform rt)
            rt.Angle = _logsExpanded ? 0 : -90;
        var btn = this.FindControl<Button>("ToggleLogsButton");
        if (btn != null)
            btn.Content = VellaTor.Core.Localization.Loc.T(_logsExpanded ? "Dash_HideLogs" : "Dash_ShowLogs");
    }

    private void OnLogHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        _logsExpanded = !_logsExpanded;
        _logsUserToggled = true;
        ApplyLogsVisual();
        LogsExpandedChanged?.Invoke(this, _logsExpanded);
        // The press is marked handled so ancestors do not also act on the header click.
        e.Handled = true;
    }

    /// <summary>
    /// Double-click on a folder row opens that folder. Presses on buttons
    /// inside the row are left to those buttons.
    /// </summary>
    private void OnFolderListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Because the handler also sees handled events, presses on buttons inside a row have to be
        // filtered out here.
        if (FindAncestorButton(e.Source) != null)
            return; // let Toggle "…", Remove, and row action controls own their own click

        // Opening is double-click only.
        if (e.ClickCount < 2) return;
        OpenFolderFromContext(e.Source, e);
    }

    /// <summary>
    /// Closes the open inline action tray, if any.
    /// </summary>
    internal bool CloseInlineActions() => _inlineActions.Close(true);

    /// <summary>
    /// Closes the open inline action tray when a press lands outside it.
    /// Returns whether anything actually closed.
    /// </summary>
    internal bool CloseInlineActionsOnPointerPressed(object? source)
    {
        return _inlineActions.CloseOnPointerPressed(source);
    }

    // Locates the panel belonging to the row whose "…" is being opened: the nearest
    // ancestor Border of class "folderRow" → its descendant with class
    // "folderInlineActions". ItemsControl data templates don't reliably name-scope,
    // so resolve it from the visual tree rather than GetTemplateChild.
    private static Border? FindInlineActionsPanel(ToggleButton toggle)
    {
        // The nearest folderRow ancestor scopes the search to this row, so a panel from another
        // row is never returned.
        var row = toggle.GetVisualAncestors().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("folderRow"));
        if (row == null) return null;
        return row.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("folderInlineActions"));
    }

    public event EventHandler<string>? FolderOpenFailed;
    public event EventHandler<RoutedEventArgs>? FolderRemoveClicked;
    public event EventHandler<RoutedEventArgs>? FolderShareClicked;
    public event EventHandler<RoutedEventArgs>? FolderScopeClicked;
    public event EventHandler<RoutedEventArgs>? FolderPauseClicked;
    public event EventHandler<RoutedEventArgs>? FolderResumeClicked;
    public event EventHandler<RoutedEventArgs>? FolderRenameClicked;
    // Menu-entry routing: these menu clicks close the inline panel before
    // raising the event.
    public event EventHandler<RoutedEventArgs>? FolderRecoverDeletedClicked;
    public event EventHandler<RoutedEventArgs>? FolderUseExistingLocalCopyClicked;
    public event EventHandler<RoutedEventArgs>? FolderEnableHereClicked;
    public event EventHandler<RoutedEventArgs>? IncomingSaveClicked;
    public event EventHandler<RoutedEventArgs>? FolderDetailsClicked;

    private void RemoveFolderClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderRemoveClicked?.Invoke(sender, e);
    }

    // The row's "..." toggle opens and closes its inline action panel.
    private void InlineActionsOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle) return;
        // A null panel is passed through when the row template lacks one.
        _inlineActions.Open(toggle, FindInlineActionsPanel(toggle));
    }

    private void InlineActionsClosed(object? sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton toggle) _inlineActions.Closed(toggle);
    }

    private void ShareFolderClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderShareClicked?.Invoke(sender, e);
    }

    private void ScopeFolderClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderScopeClicked?.Invoke(sender, e);
    }

    /// <summary>
    /// Pause and Resume leave the tray open, unlike the other menu entries.
    /// </summary>
    private void PauseFolderClicked(object? sender, RoutedEventArgs e)
    {
        FolderPauseClicked?.Invoke(sender, e);
    }

    private void ResumeFolderClicked(object? sender, RoutedEventArgs e)
    {
        FolderResumeClicked?.Invoke(sender, e);
    }

    private void RenameFolderMenuClicked(object? sender, RoutedEventArgs e)
    {
        // Rename is dropped when the row's view model is missing or cannot be renamed, and in that
        // case the tray stays open.
        var vm = (sender as Control)?.DataContext as FolderViewModel;
        if (vm == null || !vm.CanRename) return;
        CloseInlineActions();
        FolderRenameClicked?.Invoke(sender, e);
    }

    private void RecoverDeletedFilesMenuClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderRecoverDeletedClicked?.Invoke(sender, e);
    }

    private void UseExistingLocalCopyMenuClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderUseExistingLocalCopyClicked?.Invoke(sender, e);
    }

    private void EnableHereMenuClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderEnableHereClicked?.Invoke(sender, e);
    }

    private void OpenFolderClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        OpenFolderFromContext(sender, e);
    }
}
