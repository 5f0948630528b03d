using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One of the account's other devices in the dashboard's clipboard panel: its name, platform,
/// presence and whether clipboard sharing is on for it. The window reconciles rows in place
/// (<see cref="UpdateFrom"/>) and listens for user changes of <see cref="IsOn"/>.
/// </summary>
public sealed class ClipboardDeviceViewModel : INotifyPropertyChanged
{
    /// <summary>The placeholder the window stores when the relay names no platform.</summary>
    private const string GenericPlatform = "device";

    private string _deviceId = string.Empty;
    private string _deviceName = string.Empty;
    private string _platformText = string.Empty;
    private bool _isOn;
    private bool _isOnline;
    private string _statusText = string.Empty;
    private IBrush _statusColor = Brushes.Gray;
    private long _lastSeenUtcMs;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DeviceId { get => _deviceId; set => SetField(ref _deviceId, value); }
    public string DeviceName { get => _deviceName; set => SetField(ref _deviceName, value); }

    /// <summary>The platform's display name, or "device" when unknown (see <see cref="PlatformBadge"/>).</summary>
    public string PlatformText
    {
        get => _platformText;
        set
        {
            if (SetField(ref _platformText, value))
                OnPropertyChanged(nameof(PlatformBadge));
        }
    }

    /// <summary>The platform caption shown on the row, in the current language for an unknown platform.</summary>
    public string PlatformBadge
        => string.IsNullOrWhiteSpace(_platformText) || string.Equals(_platformText, GenericPlatform, StringComparison.Ordinal)
            ? Loc.T("Dash_ClipboardPlatformUnknown")
            : _platformText;

    public bool IsOn { get => _isOn; set => SetField(ref _isOn, value); }
    public bool IsOnline { get => _isOnline; set => SetField(ref _isOnline, value); }
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    public IBrush StatusColor { get => _statusColor; set => SetField(ref _statusColor, value); }
    public long LastSeenUtcMs { get => _lastSeenUtcMs; set => SetField(ref _lastSeenUtcMs, value); }

    // The names the dashboard's clipboard row template binds to.
    public string Key => DeviceId;
    public string Title => DeviceName;
    public string Value => StatusText;
    public IBrush DotFill => StatusColor;
    public string Badge => PlatformBadge;
    public bool IsClipboardToLocal { get => IsOn; set => IsOn = value; }

    /// <summary>Takes a fresh roster row's values; the device id stays this row's.</summary>
    internal void UpdateFrom(ClipboardDeviceViewModel source)
    {
        DeviceName = source.DeviceName;
        PlatformText = source.PlatformText;
        IsOn = source.IsOn;
        IsOnline = source.IsOnline;
        StatusText = source.StatusText;
        StatusColor = source.StatusColor;
        LastSeenUtcMs = source.LastSeenUtcMs;
    }

    /// <summary>Re-reads the platform caption after a language switch.</summary>
    internal void RefreshLocalizedPlatformBadge() => OnPropertyChanged(nameof(PlatformBadge));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        var alias = name switch
        {
            nameof(DeviceId) => nameof(Key),
            nameof(DeviceName) => nameof(Title),
            nameof(StatusText) => nameof(Value),
            nameof(StatusColor) => nameof(DotFill),
            nameof(PlatformBadge) => nameof(Badge),
            nameof(IsOn) => nameof(IsClipboardToLocal),
            _ => null,
        };
        if (alias is not null)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(alias));
    }
}
