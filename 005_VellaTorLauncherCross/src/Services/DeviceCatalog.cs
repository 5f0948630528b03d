namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Ok is the zero default; separates transient from lasting unreachability.
/// </summary>
public enum DeviceCatalogRefreshResult
{
    Ok,
    NoServer,
    NoToken,
    AuthRejected,
    Unreachable,
    TransientUnreachable,
    FolderAccessDenied,
    OfflineTransient,
}

/// <summary>
/// NotRequired is the zero default.
/// </summary>
internal enum DeviceIdentityReadiness
{
    NotRequired,
    Deferred,
    Validate,
}

public enum DeviceLinkOutcome
{
    Ok,
    EmailRequired,
    Unauthorized,
    ServerUnreachable,
    ServerBusy,
    NotSupported,
    Error,
}

/// <summary>
/// Devices is read-only to callers; only the catalog changes it.
/// </summary>
public interface IDeviceCatalog
{
    System.Collections.ObjectModel.ReadOnlyObservableCollection<DeviceViewModel> Devices { get; }
    string LocalDeviceId { get; }
    Task RefreshAsync();

    /// <summary>
    /// Re-reads the cached device roster from the account's local stores, after those stores moved to
    /// another owner (a park, switch or merge), so the list never shows the previous owner's devices.
    /// </summary>
    void ReloadRosterCache();
}
