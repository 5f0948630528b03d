/*
 * Holds one sync coverage check round in memory: the requesting account and device, the folders to
 * check, the depth flag and expiry, plus a concurrent map collecting each device's report, whose
 * folder entries carry digest, counts, phase and donor-wait state.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace VellaTor.Server.Services;

/// <summary>
/// In-memory state of one synchronisation coverage check round.
/// </summary>
internal sealed class SyncCheckRound
{
    public required string Id { get; init; }
    public required string AccountId { get; init; }
    public required string RequestedByDeviceId { get; init; }
    public required DateTimeOffset RequestedAtUtc { get; init; }
    public required IReadOnlyList<string> FolderIds { get; init; }
    public required bool Deep { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>Why this round exists.</summary>
    public string Purpose { get; init; } = "user";

    /// <summary>DeviceId -> latest report.</summary>
    public ConcurrentDictionary<string, SyncCheckDeviceReport> Reports { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// One device's submission for a round; the round's Reports map keys it by DeviceId with ordinal,
/// case-sensitive comparison, so IDs differing only in case count as separate devices.
/// </summary>
internal sealed class SyncCheckDeviceReport
{
    public required string DeviceId { get; init; }
    public required DateTimeOffset ReportedAtUtc { get; init; }
    public required IReadOnlyList<SyncCheckStoredFolder> Folders { get; init; }
}

/// <summary>
/// Counts and flags here are non-nullable, so an unset value reads as 0 or false rather than
/// unknown; only Digest, Phase and ComputedAtUtc can hold null.
/// </summary>
internal sealed class SyncCheckStoredFolder
{
    public required string FolderId { get; init; }
    public string? Digest { get; init; }
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
    public string? Phase { get; init; }
    public bool SubscriptionEnabled { get; init; }
    public bool Deep { get; init; }
    public bool Busy { get; init; }

    public bool WaitingForDonor { get; init; }

    public int WaitingForDonorFiles { get; init; }

    public int DonorWaitHours { get; init; }

    /// <summary>
    /// When the device computed this folder's digest. Null = unknown.
    /// </summary>
    public DateTimeOffset? ComputedAtUtc { get; init; }
}
