/*
 * Grades relay storage health in three levels, numbered zero to two.
 */
namespace VellaTor.Core.Quota;

public enum RelayStorageHealthStatus
{
    Healthy,
    NearQuota,
    QuotaExceeded,
}
