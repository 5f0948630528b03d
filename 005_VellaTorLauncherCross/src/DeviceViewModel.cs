/*
 * Builds and keeps current the per-device display model for the launcher's device lists: presence
 * status, platform text, clipboard flags, SSH tunnel state and target selection. Bound views
 * refresh through property-change notifications. FromServerDevice and FromAccountDevice turn a
 * device record into a model, getting status from FormatStatus and FormatPresence, and store a
 * closure that can rebuild the same model later. RelocalizeText uses that closure to redo text
 * after a language change, and UpdateFrom copies a freshly built model onto an existing instance.
 * Computed properties have no backing field, so each setter whose value feeds one also raises that
 * property's change notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Implements INotifyPropertyChanged by hand; most setters go through SetField and then raise the
/// computed properties that depend on them.
/// </summary>
public sealed class DeviceViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Static immutable brushes shared by every instance; FormatPresence returns one of the first
    /// three, and the eight-digit selection colour carries an alpha byte ahead of the same RGB as
    /// OnlineBrush.
    /// </summary>
    private static readonly IBrush OnlineBrush     = new ImmutableSolidColorBrush(Color.Parse("#55E49A"));
    private static readonly IBrush OfflineBrush    = new ImmutableSolidColorBrush(Color.Parse("#697684"));
    private static readonly IBrush UnknownBrush    = new ImmutableSolidColorBrush(Color.Parse("#9CA3AF"));
    private static readonly IBrush SelectedTargetBrush = new ImmutableSolidColorBrush(Color.Parse("#3355E49A"));

    private string _deviceId      = string.Empty;
    private string _deviceName    = string.Empty;
    private string _platform      = string.Empty;
    private string _platformText  = string.Empty;
    private string _statusText    = string.Empty;
    private string _statusLabel   = string.Empty;
    private bool   _isOnline;
    private bool   _isThisDevice;
    private bool   _clipboardEnabled;
    private bool   _clipboardE2eReady;
    private bool?  _clipboardE2eSupported;
    /// <summary>
    /// Stays Gray until a factory or UpdateFrom assigns a status colour.
    /// </summary>
    private IBrush _statusColor   = Brushes.Gray;
    private bool   _isServerAgent;
    private bool   _hasOpenTunnel;
    private int _tunnelPort;
    private int _activeTunnelConnections;
    private bool _lastTunnelSessionDisconnected;
    /// <summary>
    /// Has no initializer, so it starts null; TunnelConnectionDetailsText treats null or whitespace
    /// as having no username.
    /// </summary>
    private string _tunnelSshUsername;
    private RemoteTargetAvailability _tunnelAvailability;
    private string _tunnelSshCommand = string.Empty;

    public string DeviceId
    {
        get => _deviceId;
        set => SetField(ref _deviceId, value);
    }

    /// <summary>The device's id (<see cref="DeviceId"/>), as catalog lookups name it.</summary>
    public string Id => _deviceId;

    public string DeviceName
    {
        get => _deviceName;
        set => SetField(ref _deviceName, value);
    }

    public string Platform
    {
        get => _platform;
        set
        {
            // CanRemoteConnect is derived from Platform through SupportsSsh, so its binding must
            // be told when the platform changes.
            if (!SetField(ref _platform, value)) return;
            OnPropertyChanged(nameof(CanRemoteConnect));
        }
    }

    public string PlatformText
    {
        get => _platformText;
        set => SetField(ref _platformText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (SetField(ref _statusText, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    /// <summary>
    /// The backing field _keyStoreBlocked is declared further down, next to SupportsSsh.
    /// </summary>
    public bool KeyStoreBlocked
    {
        get => _keyStoreBlocked;
        set
        {
            if (SetField(ref _keyStoreBlocked, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    /// <summary>
    /// The key-store message replaces the status only when the device is online or its presence is
    /// unknown. For example, a blocked device that is offline still shows its last-seen text.
    /// StatusText, KeyStoreBlocked, StatusLabel and IsOnline all raise this property because each
    /// feeds the condition.
    /// </summary>
    public string SendStatusText =>
        KeyStoreBlocked && (IsOnline || StatusLabel == "UNKNOWN")
            ? Loc.T("Send_DeviceKeysBlocked")
            : StatusText;

    public string StatusLabel
    {
        get => _statusLabel;
        set
        {
            if (SetField(ref _statusLabel, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    public bool IsOnline
    {
        get => _isOnline;
        set
        {
            if (SetField(ref _isOnline, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    public bool IsThisDevice
    {
        get => _isThisDevice;
        set
        {
            if (!SetField(ref _isThisDevice, value)) return;
            OnPropertyChanged(nameof(CanRemoteConnect));
        }
    }

    public bool ClipboardEnabled
    {
        get => _clipboardEnabled;
        set => SetField(ref _clipboardEnabled, value);
    }

    public bool ClipboardE2eReady
    {
        get => _clipboardE2eReady;
        set => SetField(ref _clipboardE2eReady, value);
    }

    public bool? ClipboardE2eSupported
    {
        get => _clipboardE2eSupported;
        set => SetField(ref _clipboardE2eSupported, value);
    }

    public IBrush StatusColor
    {
        get => _statusColor;
        set => SetField(ref _statusColor, value);
    }

    public bool IsServerAgent
    {
        get => _isServerAgent;
        set => SetField(ref _isServerAgent, value);
    }

    /// <summary>
    /// False for the local device, and true only for platforms that DevicePlatform.Normalize maps
    /// to macos, windows or linux.
    /// </summary>
    public bool CanRemoteConnect =>
        !IsThisDevice && SupportsSsh(Platform);

    /// <summary>
    /// Opening or closing the tunnel changes six computed properties, so all six are raised, but
    /// only when the value actually changed.
    /// </summary>
    public bool HasOpenTunnel
    {
        get => _hasOpenTunnel;
        set
        {
            if (!SetField(ref _hasOpenTunnel, value)) return;
            OnPropertyChanged(nameof(RemoteConnectLabel));
            OnPropertyChanged(nameof(TunnelHint));
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(IsTunnelStatusVisible));
            OnPropertyChanged(nameof(CanCopySshCommand));
            OnPropertyChanged(nameof(TunnelConnectionDetailsText));
        }
    }

    public int TunnelPort
    {
        get => _tunnelPort;
        set
        {
            if (!SetField(ref _tunnelPort, value)) return;
            OnPropertyChanged(nameof(TunnelHint));
            OnPropertyChanged(nameof(CanCopySshCommand));
            OnPropertyChanged(nameof(TunnelConnectionDetailsText));
        }
    }

    public string TunnelSshUsername
    {
        get => _tunnelSshUsername;
        set
        {
            if (!SetField(ref _tunnelSshUsername, value)) return;
            OnPropertyChanged(nameof(TunnelConnectionDetailsText));
            OnPropertyChanged(nameof(CanCopySshCommand));
        }
    }

    public RemoteTargetAvailability TunnelAvailability
    {
        get => _tunnelAvailability;
        set
        {
            if (!SetField(ref _tunnelAvailability, value)) return;
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(TunnelHint));
            OnPropertyChanged(nameof(TunnelConnectionDetailsText));
            OnPropertyChanged(nameof(CanCopySshCommand));
        }
    }

    public string TunnelSshCommand
    {
        get => _tunnelSshCommand;
        set
        {
            // Null is stored as an empty string, which keeps the IsNullOrWhiteSpace checks below
            // simple.
            if (!SetField(ref _tunnelSshCommand, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(CanCopySshCommand));
        }
    }

    public int ActiveTunnelConnections
    {
        get => _activeTunnelConnections;
        set
        {
            // Negative counts are clamped to 0 before comparing. Setting -1 while the count is
            // already 0 is therefore no change and raises nothing.
            if (!SetField(ref _activeTunnelConnections, Math.Max(0, value))) return;
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(TunnelHint));
        }
    }

    public bool LastTunnelSessionDisconnected
    {
        get => _lastTunnelSessionDisconnected;
        set
        {
            if (!SetField(ref _lastTunnelSessionDisconnected, value)) return;
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(TunnelHint));
        }
    }

    public string RemoteConnectLabel =>
        HasOpenTunnel ? Loc.T("Devices_DisconnectSsh") : Loc.T("Devices_ConnectSsh");

    /// <summary>
    /// The order of the arms matters: the Offline, UsernameUnavailable and Unverified states win
    /// over the connection count. For example, Offline with 3 active connections shows the offline
    /// text. With no tunnel the text is empty.
    /// </summary>
    public string TunnelStatusText =>
        !HasOpenTunnel
            ? string.Empty
            : _tunnelAvailability switch
            {
                RemoteTargetAvailability.Offline => Loc.T("Devices_TunnelTargetOffline"),
                RemoteTargetAvailability.UsernameUnavailable => Loc.T("Devices_TunnelUsernameUnavailable"),
                RemoteTargetAvailability.Unverified => Loc.T("Devices_TunnelCheckingTarget"),
                _ when _activeTunnelConnections > 0 =>
                    Loc.TF("Devices_TunnelActiveConnections", _activeTunnelConnections),
                _ when _lastTunnelSessionDisconnected => Loc.T("Devices_TunnelLastSessionDisconnected"),
                _ => Loc.T("Devices_TunnelReadyWaiting"),
            };

    public bool IsTunnelStatusVisible => HasOpenTunnel;

    /// <summary>
    /// All four conditions must hold: an open tunnel, a target not known to be offline, a positive
    /// port and a non-blank command.
    /// </summary>
    public bool CanCopySshCommand =>
        HasOpenTunnel && _tunnelAvailability != RemoteTargetAvailability.Offline &&
        _tunnelPort > 0 && !string.IsNullOrWhiteSpace(_tunnelSshCommand);

    public string TunnelConnectionDetailsText
    {
        get
        {
            // Needs everything CanCopySshCommand needs plus a non-blank username; the port is
            // formatted with the invariant culture.
            if (!CanCopySshCommand || string.IsNullOrWhiteSpace(_tunnelSshUsername))
                return string.Empty;
            return Loc.T("Devices_SshCommandRunsHere") + " · "
                + Loc.TF("Devices_SshConnectionDetails", _tunnelPort.ToString(CultureInfo.InvariantCulture), _tunnelSshUsername);
        }
    }

    public string TunnelHint
    {
        get
        {
            // Without an open tunnel on a positive port, the generic connect hint is shown instead
            // of tunnel details.
            if (!HasOpenTunnel || _tunnelPort <= 0)
            {
                return Loc.T("Devices_ConnectSshHint");
            }

            // Joins the current status sentence to the open-port hint, so a status change also
            // changes this property, which is why the tunnel setters raise TunnelHint.
            return TunnelStatusText + " "
                   + Loc.TF("Devices_TunnelOpenHint", _tunnelPort.ToString(CultureInfo.InvariantCulture));
        }
    }

    private bool _keyStoreBlocked;

    /// <summary>
    /// Normalizes the platform string first, so callers may pass it in any form that
    /// DevicePlatform.Normalize accepts.
    /// </summary>
    internal static bool SupportsSsh(string platform) =>
        DevicePlatform.Normalize(platform) is "macos" or "windows" or "linux";

    private bool _isSelectedTarget;
    /// <summary>
    /// Set only by the two factories and inherited through UpdateFrom; it stays null on instances
    /// built any other way, and then RelocalizeText only raises notifications.
    /// </summary>
    private Func<DeviceViewModel>? _rebuild;

    public bool IsSelectedTarget
    {
        get => _isSelectedTarget;
        set
        {
            // Compares by hand instead of calling SetField, then raises its own name along with
            // the glyph and background that derive from it.
            if (_isSelectedTarget == value) return;
            _isSelectedTarget = value;
            OnPropertyChanged(nameof(IsSelectedTarget));
            OnPropertyChanged(nameof(SelectionGlyph));
            OnPropertyChanged(nameof(SelectionBackground));
        }
    }

    public string SelectionGlyph => _isSelectedTarget ? "✓" : string.Empty;

    /// <summary>
    /// A plain auto-property that raises no notification; DateTimeOffset.MinValue marks a device
    /// never seen.
    /// </summary>
    public DateTimeOffset LastSeenAtUtc { get; set; } = DateTimeOffset.MinValue;

    public IBrush SelectionBackground => _isSelectedTarget ? SelectedTargetBrush : Brushes.Transparent;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns true only when the value really changed, so setters raise dependent notifications
    /// only then. propertyName comes from CallerMemberName, meaning the calling property's name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName!);
        return true;
    }

    public void RelocalizeText()
    {
        // The rebuild closure builds a new model with the current time and the current language.
        // Only the name and platform text are copied over directly.
        var rebuilt = _rebuild?.Invoke();
        if (rebuilt != null)
        {
            DeviceName = rebuilt.DeviceName;
            PlatformText = rebuilt.PlatformText;
            // ONLINE and UNKNOWN texts come from fixed keys. Other texts are taken from the
            // rebuilt model only if its label still matches this one. For example, OFFLINE "5
            // minutes" to OFFLINE "12 minutes" is taken, but a rebuilt ONLINE over a stored
            // OFFLINE keeps the old text. StatusLabel itself is not changed here.
            StatusText = StatusLabel switch
            {
                "UNKNOWN" => Loc.T("Devices_Status_Unknown"),
                "ONLINE" => Loc.T("Devices_Status_Connected"),
                _ when rebuilt.StatusLabel == StatusLabel => rebuilt.StatusText,
                _ => StatusText,
            };
        }

        // An empty property name tells bindings that every property changed, so computed Loc-based
        // texts such as SendStatusText and TunnelHint are read again too.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Copies identity-independent display fields only. DeviceId, all tunnel state and the
    /// selection on this instance are kept.
    /// </summary>
    internal void UpdateFrom(DeviceViewModel source)
    {
        // Keeps the existing rebuild closure when the source has none.
        _rebuild = source._rebuild ?? _rebuild;
        DeviceName = source.DeviceName;
        Platform = source.Platform;
        PlatformText = source.PlatformText;
        StatusText = source.StatusText;
        StatusLabel = source.StatusLabel;
        IsOnline = source.IsOnline;
        IsThisDevice = source.IsThisDevice;
        ClipboardEnabled = source.ClipboardEnabled;
        ClipboardE2eReady = source.ClipboardE2eReady;
        ClipboardE2eSupported = source.ClipboardE2eSupported;
        KeyStoreBlocked = source.KeyStoreBlocked;
        StatusColor = source.StatusColor;
        IsServerAgent = source.IsServerAgent;
        LastSeenAtUtc = source.LastSeenAtUtc;
    }

    /// <summary>
    /// When presenceKnown is false, MinValue is passed as the known-as-of time, and the decision is
    /// left to DevicePresencePolicy inside FormatPresence.
    /// </summary>
    public static (bool IsOnline, string StatusText, string StatusLabel, IBrush StatusColor) FormatStatus(
        DateTimeOffset lastSeenUtc,
        DateTimeOffset now,
        TimeSpan onlineThreshold,
        bool presenceKnown = true)
    {
        return FormatPresence(lastSeenUtc, presenceKnown ? now : DateTimeOffset.MinValue, now);
    }

    public static (bool IsOnline, string StatusText, string StatusLabel, IBrush StatusColor) FormatPresence(
        DateTimeOffset lastSeenUtc,
        DateTimeOffset knownAsOfUtc,
        DateTimeOffset now)
    {
        var state = DevicePresencePolicy.Resolve(lastSeenUtc, knownAsOfUtc, now);
        // Unknown presence is reported as not online, with its own label and grey brush.
        if (state == DevicePresence.Unknown)
        {
            return (
                false,
                Loc.T("Devices_Status_Unknown"),
                "UNKNOWN",
                UnknownBrush);
        }

        var isOnline = state == DevicePresence.Online;
        var statusLabel = isOnline ? "ONLINE" : "OFFLINE";
        var statusColor = isOnline ? OnlineBrush : OfflineBrush;
        var age = now - lastSeenUtc;
        // Offline text is bucketed by age, with each bucket truncated: 59.9 minutes shows 59
        // minutes; 150 minutes shows 2 hours; 24 hours or more shows lastSeenUtc as a date and
        // time.
        var text = isOnline
            ? Loc.T("Devices_Status_Connected")
            : age.TotalMinutes < 60
                ? Loc.TF("Devices_LastSeen_Minutes", (int)age.TotalMinutes)
                : age.TotalHours < 24
                    ? Loc.TF("Devices_LastSeen_Hours", (int)age.TotalHours)
                    : Loc.TF("Devices_LastSeen_Date", lastSeenUtc.ToString("yyyy-MM-dd HH:mm"));

        return (isOnline, text, statusLabel, statusColor);
    }

    /// <summary>
    /// Overload for FolderDeviceInfo that supplies its id and name selectors.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ResolveDistinctNames(IEnumerable<FolderDeviceInfo> devices) =>
        ResolveDistinctNames(
            devices,
            static d => d.DeviceId,
            static d => d.DeviceName);

    public static IReadOnlyDictionary<string, string> ResolveDistinctNames<T>(
        IEnumerable<T> devices,
        Func<T, string> deviceId,
        Func<T, string> deviceName)
    {
        // Materialized once because the sequence is walked twice.
        var list = devices.ToList();
        // Names are counted trimmed and case-insensitively, so "Laptop" and " laptop " count as
        // the same name.
        var countsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in list)
        {
            var name = (deviceName(d) ?? string.Empty).Trim();
            countsByName[name] = countsByName.TryGetValue(name, out var c) ? c + 1 : 1;
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in list)
        {
            var id = deviceId(d);
            var name = deviceName(d) ?? string.Empty;
            var trimmed = name.Trim();
            // A shared name gets the trimmed name plus the id prefix: two devices named "Laptop"
            // become "Laptop · a1b2c3" and "Laptop · ffee99". Blank names that repeat also count
            // as shared.
            if (countsByName.TryGetValue(trimmed, out var n) && n > 1)
            {
                result[id] = $"{trimmed} · {ShortDeviceFingerprint(id)}";
                continue;
            }

            // A unique name is kept exactly as given, untrimmed. If an id repeats, the later
            // device's entry replaces the earlier one.
            result[id] = name;
        }

        return result;
    }

    public static string ShortDeviceFingerprint(string deviceId)
    {
        // The id is trimmed first; a null or blank id becomes "?", and ids of six characters or
        // fewer are returned whole.
        var id = (deviceId ?? string.Empty).Trim();
        if (id.Length == 0) return "?";
        return id.Length <= 6 ? id : id[..6];
    }

    public static DeviceViewModel FromServerDevice(
        FolderDeviceInfo device,
        string localDeviceId,
        DateTimeOffset now,
        TimeSpan onlineThreshold,
        string? resolvedDisplayName = null)
    {
        // The device is matched against the local id case-insensitively.
        var isThisDevice = string.Equals(device.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase);
        var (isOnline, statusText, statusLabel, statusColor) = FormatStatus(
            device.LastSeenAtUtc, now, onlineThreshold);
        var platformText = string.IsNullOrWhiteSpace(device.Platform)
            ? Loc.T("Devices_Platform_Unknown")
            : Loc.TF("Devices_Platform", DevicePlatform.DisplayName(device.Platform));
        // A non-blank resolved name, such as one disambiguated by ResolveDistinctNames, is used in
        // preference to the raw device name.
        var baseName = string.IsNullOrWhiteSpace(resolvedDisplayName)
            ? device.DeviceName
            : resolvedDisplayName!;
        var displayName = isThisDevice
            ? Loc.TF("Devices_ThisDeviceSuffix", baseName)
            : baseName;
        // The server variant leaves the clipboard and key-store flags at their defaults.
        return new DeviceViewModel
        {
            DeviceId = device.DeviceId,
            DeviceName = displayName,
            Platform = device.Platform,
            PlatformText = platformText,
            StatusText = statusText,
            StatusLabel = statusLabel,
            IsOnline = isOnline,
            IsThisDevice = isThisDevice,
            StatusColor = statusColor,
            IsServerAgent = device.IsServerAgent,
            LastSeenAtUtc = device.LastSeenAtUtc,
            _rebuild = () => FromServerDevice(device, localDeviceId, DateTimeOffset.UtcNow,
                onlineThreshold, resolvedDisplayName),
        };
    }

    public static DeviceViewModel FromAccountDevice(
        AccountDeviceInfo device,
        string fallbackLocalDeviceId,
        DateTimeOffset now,
        TimeSpan onlineThreshold,
        string? resolvedDisplayName = null)
    {
        // A device counts as local either because the record says so or because its id matches the
        // fallback local id.
        var isThisDevice = device.IsThisDevice ||
                           string.Equals(device.DeviceId, fallbackLocalDeviceId, StringComparison.OrdinalIgnoreCase);
        var (isOnline, statusText, statusLabel, statusColor) = FormatStatus(
            device.LastSeenAtUtc, now, onlineThreshold);
        var platformText = string.IsNullOrWhiteSpace(device.Platform)
            ? Loc.T("Devices_Platform_Unknown")
            : Loc.TF("Devices_Platform", DevicePlatform.DisplayName(device.Platform));
        var baseName = string.IsNullOrWhiteSpace(resolvedDisplayName)
            ? device.DeviceName
            : resolvedDisplayName!;
        var displayName = isThisDevice
            ? Loc.TF("Devices_ThisDeviceSuffix", baseName)
            : baseName;
        return new DeviceViewModel
        {
            DeviceId = device.DeviceId,
            DeviceName = displayName,
            Platform = device.Platform,
            PlatformText = platformText,
            StatusText = statusText,
            StatusLabel = statusLabel,
            IsOnline = isOnline,
            IsThisDevice = isThisDevice,
            ClipboardEnabled = device.ClipboardEnabled,
            ClipboardE2eReady = device.ClipboardE2eReady,
            ClipboardE2eSupported = device.ClipboardE2eSupported,
            KeyStoreBlocked = device.KeyStoreBlocked && !device.IsRevoked,
            StatusColor = statusColor,
            _rebuild = () => FromAccountDevice(device, fallbackLocalDeviceId, DateTimeOffset.UtcNow,
                onlineThreshold, resolvedDisplayName),
            IsServerAgent = device.IsServerAgent,
            LastSeenAtUtc = device.LastSeenAtUtc,
        };
    }
}
