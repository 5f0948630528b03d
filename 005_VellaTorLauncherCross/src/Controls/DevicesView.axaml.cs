/*
 * Displays this device's status header and a roster of the user's other devices, and turns button
 * clicks into events that the owning code handles. The owner hands over a device collection
 * through LoadDevices; the control keeps that collection, listens for changes to it, and
 * recomputes the summary counts and the empty-roster panel. SetScreenState chooses the banner text
 * and SetThisDeviceCoherence feeds this device's reported state. Both, together with the online
 * flag, decide the status badge's text and colours. While the control is attached, a culture
 * change relocalizes the rows on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Controls;

public partial class DevicesView : UserControl
{
    // ── PR-7: roster state ───────────────────────────────────────────────────
    private ObservableCollection<DeviceViewModel>? _boundDevices;
    /// <summary>
    /// Null until SetThisDeviceCoherence is called. Until then, this device's availability depends
    /// only on the online flag.
    /// </summary>
    private DeviceStatusSummary? _thisDeviceSummary;

    // Key-backup control owned by the Devices screen.
    public event EventHandler? KeyRecoveryRequested;

    /// <summary>Start/finish the backup's busy state on the Devices control.</summary>
    public void SetKeyRecoveryInFlight(bool busy)
    {
        // Disabling the button also makes EncryptionKeysClicked ignore clicks, so only one
        // key-backup request is raised while busy.
        EncryptionKeysButton.IsEnabled = !busy;
        EncryptionKeysProgress.IsVisible = busy;
    }

    public void SetKeyRecoveryStatus(string message)
    {
        EncryptionKeysStatusText.Text = message;
        // An empty or whitespace message hides the status line rather than showing a blank one.
        EncryptionKeysStatusText.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void EncryptionKeysClicked(object? sender, RoutedEventArgs e)
    {
        // Checks IsEnabled again so a click that arrives while the backup is in flight raises no
        // event.
        if (EncryptionKeysButton.IsEnabled)
            KeyRecoveryRequested?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Starts as Populated, so the no-devices panel can show before any SetScreenState call.
    /// </summary>
    private DevicesScreenState _screenState = DevicesScreenState.Populated;
    private string _thisDeviceId = string.Empty;
    /// <summary>
    /// Assumed online until LoadDevices supplies the real value.
    /// </summary>
    private bool _thisDeviceOnlineForSummary = true;

    // ── PR-7: Events ─────────────────────────────────────────────────────────
    // Each row event passes the identifier bound to the button's Tag.

    public event EventHandler<string>? RenameRequested;
    public event EventHandler<string>? RevokeRequested;
    public event EventHandler<string>? RemoteConnectRequested;
    public event EventHandler<string>? RemoteDisconnectRequested;
    public event EventHandler<string>? RemoteCopySshCommandRequested;
    public event EventHandler? JoinRequested;
    public event EventHandler? AddDeviceRequested;

    public DevicesView()
    {
        InitializeComponent();

        // Removing the handler before adding it keeps a single subscription when the control is
        // attached more than once. Otherwise each culture change would relocalize every row
        // several times.
        AttachedToVisualTree += (_, _) =>
        {
            Loc.Instance.CultureChanged -= RelocalizeRows;
            Loc.Instance.CultureChanged += RelocalizeRows;
        };

        // Unsubscribing on detach stops the shared Loc instance from holding a reference to a
        // removed view.
        DetachedFromVisualTree += (_, _) =>
            Loc.Instance.CultureChanged -= RelocalizeRows;
    }

    /// <summary>
    /// Rows are bound once and reused, so language switching cannot rely on
    /// row rebuilds to refresh <see cref="DeviceViewModel"/>'s localized
    /// strings — this hook does it explicitly.
    /// </summary>
    private void RelocalizeRows()
    {
        // Queued on the UI thread, and _boundDevices is read inside the callback, so the rows
        // relocalized are the ones bound when the callback runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (_boundDevices is null)
                return;

            foreach (var device in _boundDevices)
                device.RelocalizeText();
        });
    }

    /// <summary>
    /// True for every state except Loading.
    /// </summary>
    internal bool HasTerminalScreenState => _screenState != DevicesScreenState.Loading;

    public void SetScreenState(DevicesScreenState state)
    {
        _screenState = state;
        var banner = this.FindControl<StateBannerView>("DevicesStateBanner");
        if (banner is not null)
        {
            // Populated, Empty and any other state set the banner's kind, title and subtitle to
            // null.
            var (kind, title, subtitle) = state switch
            {
                DevicesScreenState.Loading => ("loading", Loc.T("Devices_Banner_Loading_Title"), Loc.T("Devices_Banner_Loading_Subtitle")),
                DevicesScreenState.Error => ("error", Loc.T("Devices_Banner_Error_Title"), Loc.T("Devices_Banner_Error_Subtitle")),
                DevicesScreenState.NotSignedIn => ("info", Loc.T("Devices_Banner_SignedOut_Title"), Loc.T("Devices_Banner_SignedOut_Subtitle")),
                DevicesScreenState.Revoked => ("info", Loc.T("Devices_Banner_Revoked_Title"), Loc.T("Devices_Banner_Revoked_Subtitle")),
                _ => ((string?)null, (string?)null, (string?)null),
            };
            banner.BannerKind = kind;
            banner.Title = title;
            banner.Subtitle = subtitle;
        }

        // The no-devices panel depends on the screen state, so the roster-dependent UI is synced
        // again after each state change.
        SyncRosterDependentUi();
    }

    // ── PR-7: Public API ─────────────────────────────────────────────────────
    public void LoadDevices(
        ObservableCollection<DeviceViewModel> devices,
        string thisDeviceId,
        string thisDeviceName,
        string platformInfo,
        bool thisDeviceOnline)
    {
        _thisDeviceId = thisDeviceId;
        _thisDeviceOnlineForSummary = thisDeviceOnline;

        DevicesList.ItemsSource = devices;

        // This device header
        ThisDeviceNameText.Text = thisDeviceName;
        ThisDevicePlatformText.Text = platformInfo;
        // The icon comes from the OS running the launcher, not from platformInfo. Any OS other
        // than Windows or macOS shows the Linux icon.
        ThisDevicePlatformIcon.PlatformKind = OperatingSystem.IsWindows()
            ? Platform.Windows
            : OperatingSystem.IsMacOS()
                ? Platform.Mac
                : Platform.Linux;

        // Resubscribes only when a different collection instance arrives. Passing the same
        // instance again keeps exactly one handler, and the old collection's handler is removed so
        // its changes stop updating this view.
        if (!ReferenceEquals(_boundDevices, devices))
        {
            if (_boundDevices is not null)
                _boundDevices.CollectionChanged -= OnDevicesCollectionChanged;
            _boundDevices = devices;
            _boundDevices.CollectionChanged += OnDevicesCollectionChanged;
        }

        // Runs after _boundDevices is set so the summary below uses the new collection.
        UpdateThisDeviceStatus(IsThisDeviceAvailable);
        SyncRosterDependentUi();
    }

    private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => SyncRosterDependentUi();

    private void SyncRosterDependentUi()
    {
        var devices = _boundDevices;
        if (devices is null)
            return;

        UpdateSummary(devices, IsThisDeviceAvailable);
        // The empty panel shows only when there are no other devices and the screen is Populated
        // or Empty. Loading, Error, NotSignedIn and Revoked leave it hidden.
        NoDevicesPanel.IsVisible = devices.Count == 0
            && _screenState is DevicesScreenState.Populated or DevicesScreenState.Empty;
    }

    public void SetThisDeviceCoherence(DeviceStatusSummary summary)
    {
        _thisDeviceSummary = summary;
        UpdateThisDeviceStatus(IsThisDeviceAvailable);
        SyncRosterDependentUi();
    }

    /// <summary>
    /// This device counts as available only when it is online and its summary is neither
    /// Unavailable nor TimedOut. A null summary counts as available whenever the device is online.
    /// </summary>
    private bool IsThisDeviceAvailable
        => _thisDeviceOnlineForSummary
            && _thisDeviceSummary is not ({ Kind: DeviceCoherenceKind.Unavailable } or
                                          { Kind: DeviceCoherenceKind.TimedOut });

    private void UpdateThisDeviceStatus(bool online)
    {
        // For Unavailable or TimedOut, the summary's own text wins. Otherwise an online device
        // shows its summary text, or the generic online label when there is no summary. For
        // example, a Waiting summary on an online device shows the summary text.
        var isUnavailable = _thisDeviceSummary is
        {
            Kind: DeviceCoherenceKind.Unavailable or DeviceCoherenceKind.TimedOut,
        };
        ThisDeviceStatusText.Text = isUnavailable
            ? _thisDeviceSummary!.Value.ToStatusText()
            : online
                ? _thisDeviceSummary?.ToStatusText() ?? Loc.T("Devices_Status_Online")
                : Loc.T("Devices_Status_Offline");
        // Waiting and Blocked take the waiting colours whatever the online flag says.
        var isWaiting = _thisDeviceSummary is
        {
            Kind: DeviceCoherenceKind.Waiting or DeviceCoherenceKind.Blocked,
        };
        var color = Brush(isWaiting
            ? "WaitingBrush"
            : online ? "DeliveredBrush" : "Fg3Brush");
        var background = Brush(isWaiting
            ? "WaitingSurfaceBrush"
            : online ? "DeliveredSurfaceBrush" : "Ink3Brush");
        // When a resource key is not found, the brushes already set are left unchanged.
        if (color is not null)
        {
            ThisDeviceStatusDot.Fill = color;
            ThisDeviceStatusBadge.BorderBrush = color;
            ThisDeviceStatusText.Foreground = color;
        }
        if (background is not null)
            ThisDeviceStatusBadge.Background = background;
    }

    /// <summary>
    /// Looks up the key under the current theme variant. Returns null when the key is missing or
    /// the value is not a brush.
    /// </summary>
    private IBrush? Brush(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush : null;

    /// <summary>
    /// After <see cref="DeviceViewModel"/> presence changes on shared rows, recompute roster counts
    /// (bindings handle label/dot per row).
    /// </summary>
    internal void RefreshPresenceSummary()
    {
        // Does nothing before LoadDevices has bound a collection.
        if (_boundDevices is { } d)
            UpdateSummary(d, IsThisDeviceAvailable);
    }

    private void UpdateSummary(ObservableCollection<DeviceViewModel> devices, bool thisDeviceOnline)
    {
        // Counts only the other devices; this device is added separately below.
        int online = 0, offline = 0;
        foreach (var d in devices)
        {
            if (d.IsOnline) online++; else offline++;
        }
        // Adds one for this device. With 3 other devices, 2 of them online, and this device
        // available, total is 4, online is 3 and offline is 1, using the plural key. With no other
        // devices, total is 1 and the singular key is used.
        var total = devices.Count + 1;
        int thisOnlineInt = thisDeviceOnline ? 1 : 0;
        // If any row's StatusLabel is exactly "UNKNOWN", a different key is used that shows only
        // the total and online counts, with no offline figure.
        DeviceSummaryText.Text = devices.Any(d => d.StatusLabel == "UNKNOWN")
            ? Loc.TPF("Dash_DeviceSummary_Count", total, online + thisOnlineInt)
            : Loc.TF(total == 1 ? "Devices_Summary_Singular" : "Devices_Summary",
                total, online + thisOnlineInt, offline + (1 - thisOnlineInt));
        // The section title counts only the other devices, excluding this one.
        OtherDevicesTitle.Text = Loc.TF("Devices_OtherDevices_TitleCount", devices.Count);
    }

    // ── PR-7: Event handlers ────────────────────────────────────────────────
    // Do NOT make API calls here. Just raise the event.
    // The owner of this control handles the actual API call.

    private void RenameThisDeviceClicked(object? sender, RoutedEventArgs e)
        => RenameRequested?.Invoke(this, _thisDeviceId);

    private void RenameDeviceClicked(object? sender, RoutedEventArgs e)
    {
        // The row identifier comes from the button's Tag. A missing or blank Tag raises no event.
        var fpr = (sender as Button)?.Tag?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(fpr))
            RenameRequested?.Invoke(this, fpr);
    }

    private void RevokeDeviceClicked(object? sender, RoutedEventArgs e)
    {
        var fpr = (sender as Button)?.Tag?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(fpr))
            RevokeRequested?.Invoke(this, fpr);
    }

    private void ConnectSshClicked(object? sender, RoutedEventArgs e)
    {
        // A single button toggles the tunnel for its row.
        var button = sender as Button;
        var fpr = button?.Tag?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(fpr))
            return;

        // If the row's view model reports an open tunnel, the click asks to disconnect instead of
        // connecting.
        if (button?.DataContext is DeviceViewModel vm && vm.HasOpenTunnel)
        {
            RemoteDisconnectRequested?.Invoke(this, fpr);
            return;
        }

        RemoteConnectRequested?.Invoke(this, fpr);
    }

    private void CopySshCommandClicked(object? sender, RoutedEventArgs e)
    {
        // Same Tag rule as the other row buttons: a blank identifier raises nothing.
        var fpr = (sender as Button)?.Tag?.ToString() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(fpr))
            RemoteCopySshCommandRequested?.Invoke(this, fpr);
    }

    /// <summary>
    /// Join and Add carry no payload because they are not tied to any row.
    /// </summary>
    private void JoinWithLinkClicked(object? sender, RoutedEventArgs e)
        => JoinRequested?.Invoke(this, EventArgs.Empty);

    private void AddDeviceClicked(object? sender, RoutedEventArgs e)
        => AddDeviceRequested?.Invoke(this, EventArgs.Empty);
}
