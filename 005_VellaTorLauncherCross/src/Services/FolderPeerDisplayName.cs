using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The name a folder's peer device is shown under in status lines, the sync check and the
/// offline-peer lists: its own device name made safe to display, or its device id when it has no
/// displayable name, so a peer is never left out of a list for lack of a name.
/// </summary>
internal static class FolderPeerDisplayName
{
    /// <summary>Empty only when the device has neither a displayable name nor an id.</summary>
    public static string Resolve(string? deviceName, string? deviceId)
        => DeviceNameDisplay.Sanitize(deviceName)
            ?? (deviceId ?? string.Empty).Trim();
}
