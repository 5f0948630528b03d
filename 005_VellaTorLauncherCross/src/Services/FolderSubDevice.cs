namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One sub-device of the folder's owner, as listed on the folder's membership roster.
/// <c>SupportsFullFolderSync</c> defaults to <c>true</c>.
/// </summary>
public sealed record FolderSubDevice(
    string DeviceId,
    string DeviceName,
    string Platform,
    bool Enabled,
    bool SupportsFullFolderSync = true);
