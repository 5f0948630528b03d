using System.Collections.Generic;

namespace VellaTor.Server.Models;

// CLI share DTO records.

// ── Share links ───────────────────────────────────────────────────

/// <summary>Metadata for a single share as exposed over the API.</summary>
internal sealed record ShareLinkRecord(
    string Id,
    string OriginalFileName,
    long SizeBytes,
    string ContentHash,
    int? MaxDownloads,
    int DownloadCount,
    string CreatedAtUtc,
    string? ExpiresAtUtc,
    string? RevokedAtUtc,
    int EncryptionVersion = 0
);

// ── Share events / analytics ──────────────────────────────────────

/// <summary>Aggregated interaction counts for a share: total views and
/// downloads plus the number of distinct viewers and downloaders.</summary>
internal readonly record struct ShareEventStats(
    int ViewedCount,
    int DownloadedCount,
    int UniqueViewers,
    int UniqueDownloaders);

// ── Manual transfer recovery ─────────────────────────────────────

internal sealed record ManualTransferRehomeRecoveryRequest(
    IReadOnlyList<string> PreviousDeviceIds);

/// <summary>
/// Reports which of the requested previous device IDs had manual transfers recovered. This can be
/// fewer than were sent in the request, and an empty list means none were recovered.
/// </summary>
internal sealed record ManualTransferRehomeRecoveryResponse(
    IReadOnlyList<string> RecoveredDeviceIds);

/// <summary>One recorded interaction with a share link.</summary>
internal sealed record ShareEventRecord(
    string Type,
    string? RecipientEmail,
    string IpHash,
    string AtUtc);

// ── Folder file events ────────────────────────────────────────────

/// <summary>
/// Describes a single file change in a device's folder backup.
/// </summary>
internal sealed record FolderFileEventRecord(
    string DeviceId,
    string DeviceName,
    string UserId,
    string RelativePath,
    string Type,
    string AtUtc
);
