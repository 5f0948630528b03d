/*
 * Shows the badge only on the device whose id matches a recorded, non-blank source device id,
 * ignoring case.
 */
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

internal static class FolderScopeSourceBadge
{
    public static bool ShouldShow(FolderSubscriptions subscriptions, string deviceId) =>
        subscriptions.SourceDeviceRecorded &&
        !string.IsNullOrWhiteSpace(subscriptions.SourceDeviceId) &&
        string.Equals(subscriptions.SourceDeviceId, deviceId, StringComparison.OrdinalIgnoreCase);
}
