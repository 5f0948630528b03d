/*
 * Tracks per-device folder sync toggles. FolderScopeDraft snapshots each device's enabled state,
 * and GetChanges lists the devices that now differ from that snapshot. FindUnapplied then checks
 * those requested changes against a refreshed subscription list and returns the ones that did not
 * take effect. Capture must run before GetChanges, because an empty snapshot makes every device
 * count as changed. Device ids are compared ignoring case throughout.
 */
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public sealed class FolderScopeDraft
{
    private readonly Dictionary<string, bool> _saved = new(StringComparer.OrdinalIgnoreCase);

    public void Capture(IEnumerable<FolderDeviceSubViewModel> devices)
    {
        _saved.Clear();
        foreach (FolderDeviceSubViewModel device in devices)
        {
            _saved[device.DeviceId] = device.Enabled;
        }
    }
    public void EnableAll(IEnumerable<FolderDeviceSubViewModel> devices)
    {
        foreach (FolderDeviceSubViewModel device in devices.Where(device => device.SupportsFullFolderSync))
        {
            device.Enabled = true;
        }
    }

    /// <summary>
    /// A device that is absent from the snapshot always counts as changed, so after Clear every
    /// device is reported.
    /// </summary>
    public IReadOnlyList<FolderScopeChange> GetChanges(IEnumerable<FolderDeviceSubViewModel> devices) =>
        devices
            .Where(device => !_saved.TryGetValue(device.DeviceId, out bool saved) || saved != device.Enabled)
            .Select(device => new FolderScopeChange(device.DeviceId, device.Enabled))
            .ToList();

    public void Clear() => _saved.Clear();
}

public sealed record FolderScopeChange(string DeviceId, bool Enabled);

internal static class FolderScopeOrdering
{
    /// <summary>
    /// Ordering by a descending bool puts the matching device first. The sort is stable, so the
    /// other devices keep their input order.
    /// </summary>
    public static IReadOnlyList<FolderSubDevice> OrderSelfFirst(
        IEnumerable<FolderSubDevice> devices,
        string currentDeviceId) =>
        devices.OrderByDescending(device =>
                string.Equals(device.DeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
}

public static class FolderScopeReadBack
{
    public static IReadOnlyList<FolderScopeUnappliedChange> FindUnapplied(
        IEnumerable<FolderScopeChange> requested,
        FolderSubscriptions refreshed)
    {
        // ToDictionary throws if the refreshed list repeats a device id under case-insensitive
        // comparison.
        Dictionary<string, FolderSubDevice> observed = refreshed.Devices.ToDictionary(
            d => d.DeviceId,
            StringComparer.OrdinalIgnoreCase);
        var unapplied = new List<FolderScopeUnappliedChange>();
        foreach (FolderScopeChange change in requested)
        {
            if (!observed.TryGetValue(change.DeviceId, out FolderSubDevice? row))
            {
                // A requested device missing from the refreshed list is reported with its id as
                // its name and with full-sync support set to false.
                unapplied.Add(new FolderScopeUnappliedChange(change.DeviceId, change.DeviceId, change.Enabled, false));
                continue;
            }

            if (row.Enabled != change.Enabled)
            {
                unapplied.Add(new FolderScopeUnappliedChange(
                    change.DeviceId,
                    string.IsNullOrWhiteSpace(row.DeviceName) ? change.DeviceId : row.DeviceName,
                    change.Enabled,
                    row.SupportsFullFolderSync));
            }
        }

        return unapplied;
    }
}

public sealed record FolderScopeUnappliedChange(
    string DeviceId,
    string DeviceName,
    bool RequestedEnabled,
    bool SupportsFullFolderSync);
