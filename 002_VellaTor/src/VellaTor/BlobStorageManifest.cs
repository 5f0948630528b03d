using System.Security.Cryptography;

namespace VellaTor;

internal sealed record AssembledUploadTempFile(string Path, long SizeBytes, string? ContentHash);
/// <summary>
/// Outcome of one deep storage probe. Ok is true only through Success, whose message is always
/// "ok"; the two capacity flags default to false and are set only through Failed.
/// </summary>
internal sealed record BlobStorageDeepProbeResult(
    bool Ok,
    string ObjectName,
    int Bytes,
    long ElapsedMs,
    string Message,
    bool GlobalCapacityRejected = false,
    bool PhysicalCapacityRejected = false)
{
    public static BlobStorageDeepProbeResult Success(string objectName, int bytes, long elapsedMs) =>
        new(true, objectName, bytes, elapsedMs, "ok");

    /// <summary>
    /// Failure keeps the object name, byte count and elapsed time, so a rejected probe still
    /// reports how far it got.
    /// </summary>
    public static BlobStorageDeepProbeResult Failed(
        string objectName,
        int bytes,
        long elapsedMs,
        string message,
        bool globalCapacityRejected = false,
        bool physicalCapacityRejected = false) =>
        new(false, objectName, bytes, elapsedMs, message, globalCapacityRejected, physicalCapacityRejected);

    /// <summary>
    /// Whether the probe object was confirmed gone after the probe; null when the probe stopped
    /// before writing it.
    /// </summary>
    public bool? CleanupVerified { get; init; }

    /// <summary>A passed probe whose own object cleanup was (or was not) verified.</summary>
    public static BlobStorageDeepProbeResult Passed(string objectName, int bytes, long elapsedMs, bool cleanupVerified) =>
        Success(objectName, bytes, elapsedMs) with { CleanupVerified = cleanupVerified };

    /// <summary>
    /// A failed probe, in the terms the newer probe reports: a full global staged cap
    /// (<paramref name="insufficientDurableQuota"/>) or local disk that could not be reserved
    /// (<paramref name="localDiskReservationFailed"/>), and whether its object cleanup was verified.
    /// </summary>
    public static BlobStorageDeepProbeResult Failed(
        string objectName,
        int bytes,
        long elapsedMs,
        string message,
        bool insufficientDurableQuota,
        bool localDiskReservationFailed,
        bool? cleanupVerified = null) =>
        Failed(objectName, bytes, elapsedMs, message, insufficientDurableQuota, localDiskReservationFailed)
            with { CleanupVerified = cleanupVerified };
}
/// <summary>
/// Repaired counts a subset of Inspected.
/// </summary>
internal sealed record StagedRepairResult(int Inspected, int Repaired);
internal sealed record RestageNeededItem(
    string Id,
    string RelativePath,
    string ContentHash,
    long Size,
    string OriginDeviceId,
    string OriginDeviceName,
    bool OriginHasFolderAccess,
    string FolderId,
    int Version);
internal sealed record QuotaPressureReliefResult(
    int EvictedCount,
    int GeneratedEvictedCount,
    long ReclaimedBytes);
internal sealed record UploadOperationStats(
    int StagedCount,
    int AckedCount,
    int ExpiredCount,
    int FailedCount);
