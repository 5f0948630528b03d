using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A scope flipped while a snapshot was pending must not be undone by
/// importing that snapshot unchanged: the last change per device wins.
/// </summary>
public static class FolderSubscriptionSnapshot
{
    /// <summary>
    /// Only devices already in the snapshot are touched; a change for an unknown device adds
    /// nothing. Device IDs match case-insensitively, so "PC-1" and "pc-1" are one device.
    /// </summary>
    public static FolderSubscriptions Apply(
        FolderSubscriptions snapshot, IEnumerable<FolderScopeChange> changes)
    {
        // Blank device IDs are dropped before grouping. Within a group the last change in sequence
        // order wins, so A=on then A=off gives off.
        var changed = changes
            .Where(change => !string.IsNullOrWhiteSpace(change.DeviceId))
            .GroupBy(change => change.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Enabled, StringComparer.OrdinalIgnoreCase);
        var devices = snapshot.Devices
            .Select(device => changed.TryGetValue(device.DeviceId, out var enabled)
                ? device with { Enabled = enabled }
                : device)
            .ToList();
        return snapshot with { Devices = devices };
    }
}
