/*
 * Holds lowercase snake_case reason strings for operational conditions, kept apart from the
 * upper-case user-visible codes in ReasonCode.
 */
namespace VellaTor.Core.Operations;

public static class OperationalReasonCodes
{
    public const string StorageNotWritable = "storage_not_writable";
    public const string BlobStorageUnavailable = "blob_storage_unavailable";
    public const string MetadataDatabaseUnavailable = "metadata_db_unavailable";
    /// <summary>
    /// Spelled differently from ReasonCode.UploadQuotaExceeded, so match on this exact string.
    /// </summary>
    public const string RelayQuotaExceeded = "relay_quota_exceeded";
    public const string QuotaReconciliationDriftDetected = "quota_reconciliation_drift_detected";
    public const string DeviceRevoked = "device_revoked";
    public const string WriteLockStorm = "write_lock_storm";
}
