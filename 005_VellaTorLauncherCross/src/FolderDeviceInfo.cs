namespace VellaTor.Launcher.Cross;

/// <summary>
/// One device of a folder's device list from the server: the device, its platform, when it was
/// last seen, and whether it is a server-run agent rather than a person's computer.
/// </summary>
public sealed record FolderDeviceInfo(
    string DeviceId,
    string DeviceName,
    string Platform,
    DateTimeOffset LastSeenAtUtc,
    bool IsServerAgent = false);
