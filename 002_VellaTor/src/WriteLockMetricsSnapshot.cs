/// <summary>
/// Immutable snapshot of write-lock figures: a mode string, a folder lock count, counters and
/// totals held as longs, and a read-only list of per-key metrics.
/// </summary>
public sealed record WriteLockMetricsSnapshot(
    string Mode,
    int FolderLockCount,
    long Acquisitions,
    long WaitMicrosTotal,
    long BusyTimeouts,
    long GlobalBusyTimeouts,
    long ThrottleDelays,
    long ThrottleDelayMicros,
    IReadOnlyList<WriteLockKeyMetric> TopNoisyTenants);
