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
    bool SupportsFullFolderSync = true,
    string Mode = FolderSubDevice.StoredMode)
{
    /// <summary>The roster's mode for a device that keeps the folder's files on disk.</summary>
    public const string StoredMode = "stored";

    /// <summary>The name a person gave the device, or its platform when it has none.</summary>
    public string DeviceLabel => string.IsNullOrWhiteSpace(DeviceName) ? PlatformHint : DeviceName;

    /// <summary>The platform the roster reports ("windows", "macos", ...), empty when unknown.</summary>
    public string PlatformHint => Platform ?? string.Empty;
}
