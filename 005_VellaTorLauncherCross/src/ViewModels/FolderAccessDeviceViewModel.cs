using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One of the owner's own devices in the folder access drawer. <see cref="IsEnabled"/> is the
/// folder subscription as the server holds it; <see cref="IsSelected"/> is the staged choice the
/// row's checkbox edits, and starts equal to it.
/// </summary>
public sealed partial class FolderAccessDeviceViewModel : ObservableObject
{
    private readonly bool _isEnabled;

    public FolderAccessDeviceViewModel()
    {
    }

    /// <summary>
    /// A row of the folder-access drawer for one of the owner's devices: the roster's subscription
    /// state is the initial staged choice, and the detail names the device's mode (the given
    /// localized text for a device that stores the files, the roster's own word otherwise).
    /// </summary>
    public FolderAccessDeviceViewModel(
        string deviceId,
        string displayName,
        bool isEnabled,
        string mode,
        string storedModeText)
    {
        DeviceId = deviceId;
        DisplayName = displayName;
        Initials = FolderStackAvatarViewModel.For(deviceId, displayName).Initials;
        IsEnabled = isEnabled;
        var stored = string.IsNullOrWhiteSpace(mode)
            || string.Equals(mode, Services.FolderSubDevice.StoredMode, StringComparison.OrdinalIgnoreCase);
        DetailText = stored ? storedModeText : mode;
        DetailTextKey = stored ? "Access_Mode_Stored" : null;
    }

    public string DeviceId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Initials { get; init; } = string.Empty;

    [ObservableProperty]
    private string _detailText = string.Empty;

    /// <summary>Resource key of <see cref="DetailText"/>, when it is a localized text that must follow
    /// the app language; null when the detail is literal (a platform name).</summary>
    public string? DetailTextKey { get; init; }

    /// <summary>The server's current subscription state; also the initial staged choice.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        init
        {
            _isEnabled = value;
            _isSelected = value;
        }
    }

    private bool _isSelected;

    /// <summary>The staged choice the row's checkbox edits.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
                OnPropertyChanged(nameof(HasChange));
        }
    }

    /// <summary>True when the staged choice differs from the server's state.</summary>
    public bool HasChange => IsSelected != IsEnabled;

    /// <summary>Re-reads a localized detail text after a language change.</summary>
    public void RelocalizeText()
    {
        if (!string.IsNullOrEmpty(DetailTextKey))
            DetailText = Loc.T(DetailTextKey);
    }
}
