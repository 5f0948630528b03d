namespace VellaTor.Core.Trash;

/// <summary>
/// Per-episode resolver memory for TrashRetentionPolicy.Resolve.
/// Owns _lastValidMaxBytes, _lastKnownTier and _lastProRetentionDays; all are
/// updated together whenever a resolve yields a tier.
/// </summary>
public sealed class TrashRetentionMemory
{
    long? _lastValidMaxBytes;
    string? _lastKnownTier;
    int? _lastProRetentionDays;

    public string? LastKnownTier => _lastKnownTier;

    public TrashRetentionPolicy.Effective Resolve(RetentionPolicyState state)
    {
        var r = TrashRetentionPolicy.Resolve(
            state, _lastValidMaxBytes, _lastKnownTier, _lastProRetentionDays);
        // When no tier resolves, all three remembered values stay as they were and feed the next
        // resolve.
        if (r.Tier != null)
        {
            _lastKnownTier = r.Tier;
            _lastValidMaxBytes = r.MaxBytes;
            // Only "pro" keeps retention days; the cast truncates, so 30.5 days stores 30.
            _lastProRetentionDays = r.Tier == "pro" ? (int)r.Retention.TotalDays : (int?)null;
        }
        return r;
    }
}
