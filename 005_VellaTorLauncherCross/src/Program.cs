/*
 * Defines one immutable record that pairs a device identifier with its remote port, service
 * profile and viewer kind.
 */
namespace VellaTor.Launcher.Cross;

/// <summary>
/// Record equality compares all four fields, so two entries with identical values count as equal.
/// </summary>
public sealed record RemoteDesktopPreferenceCacheEntry(
    string DeviceId,
    int RemotePort,
    string ServiceProfile,
    string ViewerKind);
