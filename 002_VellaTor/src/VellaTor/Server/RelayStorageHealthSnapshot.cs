using VellaTor.Core.Quota;

namespace VellaTor.Server;

/// <summary>
/// How full relay storage is: staged bytes against the relay quota, or against the control
/// plane's quota when one is given and smaller. Near quota from 80% of it (proactive eviction
/// starts there), exceeded at 100%. A non-positive quota reports healthy with nothing used.
/// </summary>
internal sealed record RelayStorageHealthSnapshot(
    long QuotaBytes,
    long UsedBytes,
    long RemainingBytes,
    double UtilizationPercent,
    RelayStorageHealthStatus Status)
{
    internal const double NearQuotaPercent = 80d;

    internal static RelayStorageHealthSnapshot Create(long relayQuotaBytes, long stagedBytes, long controlPlaneQuotaBytes)
    {
        var quota = controlPlaneQuotaBytes > 0 && (relayQuotaBytes <= 0 || controlPlaneQuotaBytes < relayQuotaBytes)
            ? controlPlaneQuotaBytes
            : relayQuotaBytes;
        var used = Math.Max(0, stagedBytes);
        if (quota <= 0)
        {
            return new RelayStorageHealthSnapshot(0, used, 0, 0d, RelayStorageHealthStatus.Healthy);
        }

        var percent = used * 100d / quota;
        var status = percent >= 100d
            ? RelayStorageHealthStatus.QuotaExceeded
            : percent >= NearQuotaPercent
                ? RelayStorageHealthStatus.NearQuota
                : RelayStorageHealthStatus.Healthy;
        return new RelayStorageHealthSnapshot(quota, used, Math.Max(0, quota - used), percent, status);
    }
}
