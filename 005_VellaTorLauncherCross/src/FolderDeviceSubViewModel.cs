using System.ComponentModel;

namespace VellaTor.Launcher.Cross;

/// <summary>One device row inside a folder's "choose devices" drawer: which of your devices should
/// sync this folder.</summary>
public sealed class FolderDeviceSubViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _enabled;
    private bool _canToggle = true;
    private bool _supportsFullFolderSync = true;

    public string DeviceId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Platform { get; set; } = "";
    public bool IsThisDevice { get; set; }
    public bool IsSource { get; set; }
    /// <summary>The device toggle is stopped for the local parent-folder root. Remote backup-only
    /// devices expose the server member editor instead of projecting a fake full-folder toggle.</summary>
    public bool CanToggle
    {
        // CanToggle is the conjunction of the settable flag and full-folder support, so a row
        // without full-folder sync reads false whatever was assigned to CanToggle.
        get => _canToggle && _supportsFullFolderSync;
        set
        {
            // The early return compares the raw field, but the event below fires only when the
            // combined value flips; setting the flag on an unsupported row raises nothing.
            if (_canToggle == value) return;
            var old = CanToggle;
            _canToggle = value;
            if (CanToggle != old)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanToggle)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleHint)));
            }
        }
    }
    public bool SupportsFullFolderSync
    {
        get => _supportsFullFolderSync;
        set
        {
            // A capability change can alter CanToggle, ToggleHint and both capability-note
            // properties at once, so all of them are raised together.
            if (_supportsFullFolderSync == value) return;
            _supportsFullFolderSync = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SupportsFullFolderSync)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanToggle)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleHint)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CapabilityNote)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCapabilityNote)));
        }
    }
    public string? CapabilityNote => _supportsFullFolderSync
        ? null
        : VellaTor.Core.Localization.Loc.T("Main_ScopeDeviceNoFolderSync");
    public bool HasCapabilityNote => !_supportsFullFolderSync;
    /// <summary>
    /// The capability note outranks the lock hint: an unsupported row always shows the
    /// no-folder-sync text, and the locked hint appears only on a supported row that cannot toggle.
    /// </summary>
    public string? ToggleHint => _supportsFullFolderSync
        ? _canToggle ? null : VellaTor.Core.Localization.Loc.T("Main_ScopeToggleLockedHint")
        : VellaTor.Core.Localization.Loc.T("Main_ScopeDeviceNoFolderSync");

    /// <summary>The drawer always shows every device's toggle.</summary>
    public bool ShowToggle => true;

    /// <summary>Friendly platform name ("Windows", "Linux", "macOS") — falls back to "device".</summary>
    public string PlatformText
        => !string.IsNullOrWhiteSpace(Platform)
            ? VellaTor.Core.Devices.DevicePlatform.DisplayName(Platform)
            : "device";

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Turning on is refused for a row without full-folder sync; turning off is always
            // accepted, so the flag can be cleared on such a row but never set.
            if (value && !_supportsFullFolderSync) return;
            if (_enabled == value) return;
            _enabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
        }
    }

    /// <summary>Set the enabled flag without raising PropertyChanged. Used for same-cloud-type
    /// peers that have local rows (so CanToggle is true and the toggle stays clickable) but
    /// whose rclone names use a different label format and so aren't reflected in StoragePicks.
    /// Without this, the toggle would always default to OFF for those rows even when their data
    /// is actually in the folder's storage — confusing on offline machines.</summary>
    public void SetEnabledSilently(bool value) => _enabled = value;
}
