/*
 * Declares request and persisted record shapes for folder membership, pending invites and
 * per-device sync progress. It also holds a policy that decides whether an incoming progress
 * report may replace the stored row for a device, based on the stored row's age and on generation
 * and sequence ordering.
 */
namespace VellaTor.Server;

internal sealed record AddFolderMemberRequest(string UserId, string Role);
internal sealed record UpdateFolderMemberRoleRequest(string Role);
internal sealed record PendingInviteRecord(
    string InviteId,
    string Email,
    string ExpiresAtUtc,
    string Status,
    string Scope = "folder");

/// <summary>
/// Per-device upload-progress report. All fields are nullable so a client
/// may omit any of them.
/// </summary>
internal sealed record SyncProgressReportRequest(
    int? PendingUploads,
    int? SyncableCount = null,
    long? SyncableBytes = null,
    int? ExcludedItems = null,
    long? Generation = null,
    long? Sequence = null,
    int? OwnerPendingDecisions = null);

/// <summary>
/// Persisted shape for a per-device upload-progress report.
/// </summary>
internal sealed record DeviceSyncProgress(
    int PendingUploads,
    int SyncableCount,
    long SyncableBytes,
    bool SyncableInventoryKnown,
    int ExcludedItems,
    DateTimeOffset ReportedAtUtc,
    long? Generation = null,
    long? Sequence = null,
    int OwnerPendingDecisions = 0)
{
    /// <summary>
    /// Account user id of the device that reported this row.
    /// </summary>
    public string? ReporterUserId { get; init; }
}

internal static class SyncProgressReplayPolicy
{
    internal static bool ShouldAccept(
        DeviceSyncProgress? existing,
        long? incomingGeneration,
        long? incomingSequence,
        DateTimeOffset nowUtc,
        TimeSpan freshnessWindow)
    {
        // A missing row, or one older than the freshness window, is always replaced.
        if (existing is null || existing.ReportedAtUtc < nowUtc - freshnessWindow)
        {
            return true;
        }

        // A pair counts as ordered only when both values are present and non-negative.
        var incomingComparable = incomingGeneration is >= 0 && incomingSequence is >= 0;
        var existingComparable = existing.Generation is >= 0 && existing.Sequence is >= 0;
        if (!existingComparable)
        {
            return true;
        }

        // A fresh, ordered row is not overwritten by an unordered report.
        if (!incomingComparable)
        {
            return false;
        }

        // Compares generation first, then sequence, and rejects equal pairs: stored (3,7) accepts
        // (3,8) or (4,0) but rejects (3,7) and (2,99).
        return incomingGeneration > existing.Generation
               || (incomingGeneration == existing.Generation
                   && incomingSequence > existing.Sequence);
    }
}
