using System.ComponentModel;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One device chip on a folder card: the device's name and whether it is online. This device is
/// always online; another device's presence is Unknown until the presence snapshot names it.
/// </summary>
public sealed class FolderDeviceChipViewModel : INotifyPropertyChanged
{
    private DevicePresence _presence;
    private string _presenceText = string.Empty;

    public FolderDeviceChipViewModel(string deviceId, string name, bool isThisDevice)
    {
        DeviceId = deviceId ?? string.Empty;
        Name = name ?? string.Empty;
        IsThisDevice = isThisDevice;
        _presence = isThisDevice ? DevicePresence.Online : DevicePresence.Unknown;
        RelocalizeText();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DeviceId { get; }
    public string Name { get; }
    public bool IsThisDevice { get; }

    public DevicePresence Presence => _presence;
    public bool IsOnline => _presence == DevicePresence.Online;
    public bool IsPresenceKnown => _presence != DevicePresence.Unknown;

    /// <summary>The chip's presence caption in the current language.</summary>
    public string PresenceText
    {
        get => _presenceText;
        private set
        {
            if (_presenceText == value) return;
            _presenceText = value;
            Raise(nameof(PresenceText));
        }
    }

    /// <summary>Applies a new presence; this device stays online whatever the snapshot says.</summary>
    public void UpdatePresence(DevicePresence presence)
    {
        var next = IsThisDevice ? DevicePresence.Online : presence;
        if (_presence == next) return;
        _presence = next;
        Raise(nameof(Presence));
        Raise(nameof(IsOnline));
        Raise(nameof(IsPresenceKnown));
        RelocalizeText();
    }

    /// <summary>Re-reads the caption after a language change.</summary>
    public void RelocalizeText()
    {
        PresenceText = IsThisDevice
            ? Loc.T("Folder_Chip_ThisDevice")
            : _presence switch
            {
                DevicePresence.Online => Loc.T("Folder_Chip_Online"),
                DevicePresence.Offline => Loc.T("Folder_Chip_Offline"),
                _ => Loc.T("Folder_Chip_PresenceUnknown"),
            };
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
