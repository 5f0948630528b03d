using System.Collections.Generic;

namespace VellaTor.Core.Sync;

/// <summary>
/// One device's outcome for one folder.
/// </summary>
public sealed record SyncCheckCell(
    string DeviceId,
    string DeviceName,
    SyncCheckCellState State,
    string? Digest,
    int FileCount,
    long TotalBytes,
    int WaitingForDonorFiles = 0,
    int DonorWaitHours = 0,
    bool ComparisonFormatUnverified = false,
    bool IsThisDevice = false);

/// <summary>
/// One folder's row in the sync check report, with every device's cell for that
/// folder.
/// </summary>
public sealed record SyncCheckFolderResult(
    string FolderId,
    SyncCheckStatus Status,
    IReadOnlyList<SyncCheckCell> Cells,
    string? Detail,
    bool MembershipKnown = false);

/// <summary>
/// Result for one completed sync check run.
/// </summary>
public sealed record SyncCheckOutcome(
    SyncCheckStatus Overall,
    bool Complete,
    IReadOnlyList<SyncCheckFolderResult> Folders,
    IReadOnlyList<string> SilentDeviceNames,
    IReadOnlyList<string> OfflineDeviceNames);
