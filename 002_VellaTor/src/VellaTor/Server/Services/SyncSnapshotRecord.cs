/*
 * Immutable, value-compared record describing one file entry in a sync snapshot.
 */
namespace VellaTor.Server.Services;

/// <summary>
/// IsDeleted defaults to false, Operation to 0, and the logical and wire fields to null.
/// </summary>
internal sealed record SyncSnapshotRecord(
    string Id,
    string RelativePath,
    string OriginalFileName,
    string StoredFileName,
    long Size,
    string ContentHash,
    int Version,
    DateTimeOffset UploadedAtUtc,
    bool IsDeleted = false,
    string RenamedToRelativePath = "",
    int Operation = 0,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null);
