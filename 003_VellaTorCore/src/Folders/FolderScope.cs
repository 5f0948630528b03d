namespace VellaTor.Core.Folders;

/// <summary>
/// A folder's default device scope: <see cref="AllDevices"/> syncs it to every device of a member
/// unless a device opted out; <see cref="Selected"/> syncs it only to devices that opted in.
/// </summary>
public static class FolderScope
{
    public const string AllDevices = "all_devices";
    public const string Selected = "selected";

    /// <summary>True for exactly "all_devices" or "selected" (callers trim and lowercase first).</summary>
    public static bool IsValid(string? scope) => scope is AllDevices or Selected;

    /// <summary>The stored form of <paramref name="scope"/>: trimmed and lowercased; anything unknown becomes <see cref="AllDevices"/>.</summary>
    public static string Normalize(string? scope)
    {
        var value = (scope ?? string.Empty).Trim().ToLowerInvariant();
        return IsValid(value) ? value : AllDevices;
    }

    /// <summary>
    /// Whether a device syncs the folder: its own choice when it made one, otherwise the folder's
    /// default scope decides.
    /// </summary>
    public static bool IsDeviceEnabled(string? defaultScope, bool? deviceEnabled) =>
        deviceEnabled ?? Normalize(defaultScope) == AllDevices;
}
