using System.Collections.ObjectModel;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The launcher window's device roster seen as the catalog: the rows the Devices page shows, this
/// device's id as the window currently holds it, a refresh through the window's device-list fetch,
/// and a reload of the cached roster after the account's local stores moved to another owner.
/// </summary>
internal sealed class WindowDeviceCatalog : IDeviceCatalog
{
    private readonly Func<string> _localDeviceId;
    private readonly Func<Task> _refresh;
    private readonly Action _reloadRosterCache;

    public WindowDeviceCatalog(
        ObservableCollection<DeviceViewModel> devices,
        Func<string> localDeviceId,
        Func<Task> refresh,
        Action reloadRosterCache)
    {
        Devices = new ReadOnlyObservableCollection<DeviceViewModel>(devices ?? throw new ArgumentNullException(nameof(devices)));
        _localDeviceId = localDeviceId ?? throw new ArgumentNullException(nameof(localDeviceId));
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        _reloadRosterCache = reloadRosterCache ?? throw new ArgumentNullException(nameof(reloadRosterCache));
    }

    public ReadOnlyObservableCollection<DeviceViewModel> Devices { get; }

    public string LocalDeviceId => _localDeviceId() ?? string.Empty;

    public Task RefreshAsync() => _refresh();

    public void ReloadRosterCache() => _reloadRosterCache();
}
