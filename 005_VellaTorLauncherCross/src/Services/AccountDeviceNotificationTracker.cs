namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Observes each account/session's running-device read model behind the replaceable
/// notification seam. The first response for an account is only a baseline.
/// </summary>
public sealed class AccountDeviceNotificationTracker
{
    private readonly Dictionary<string, HashSet<string>> _baselines = new(StringComparer.Ordinal);

    public IReadOnlyList<string> Observe(string accountId, IEnumerable<string> deviceIds, string? selfDeviceId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return Array.Empty<string>();
        // Device ids compare case-insensitively, so a change only in letter case is not reported
        // as a new device.
        var current = deviceIds.Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!_baselines.TryGetValue(accountId, out var baseline))
        {
            // The first observation of an account sets the baseline and reports nothing.
            _baselines[accountId] = current;
            return Array.Empty<string>();
        }

        var added = current.Where(id => !baseline.Contains(id)
            && !string.Equals(id, selfDeviceId, StringComparison.OrdinalIgnoreCase)).ToList();
        // The baseline becomes the latest set, so a device that leaves and comes back is reported
        // again.
        _baselines[accountId] = current;
        return added;
    }
}
