namespace VellaTor.Launcher.Cross;

/// <summary>
/// The name shown for a peer device of a folder: its own name when it has one, otherwise the
/// short fingerprint of its id, so an unnamed device is still told apart. Blank when both are
/// blank.
/// </summary>
public static class FolderPeerDisplayName
{
    public static string Resolve(string? deviceName, string? deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceName))
            return deviceName.Trim();
        return string.IsNullOrWhiteSpace(deviceId)
            ? string.Empty
            : DeviceViewModel.ShortDeviceFingerprint(deviceId);
    }
}
