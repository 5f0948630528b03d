/*
 * Immutable, value-compared record of one stored file's metadata; changed copies are made with
 * with-expressions.
 */
namespace VellaTor.Server.Services;

/// <summary>
/// Trailing parameters are optional, defaulting TransferType to "full" and the rest to null.
/// </summary>
internal sealed record FileRecord(
    string Id,
    string RelativePath,
    string OriginalFileName,
    string StoredFileName,
    long Size,
    string ContentHash,
    int Version,
    DateTimeOffset UploadedAtUtc,
    bool IsDeleted,
    string RenamedToRelativePath,
    string FolderId,
    string TransferType = "full",
    string? BaseBlobHash = null,
    string? DeltaStoredFileName = null,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null);
