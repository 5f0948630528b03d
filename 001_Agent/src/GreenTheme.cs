/*
 * Two immutable records hold file metadata: a server file entry with path, size, hashes, version
 * and optional rename or operation details, and a blocked download keyed by path, item, version,
 * hash and size.
 */
using System.Text.Json.Serialization;

internal sealed record ServerFileRecord(
    string Id,
    string RelativePath,
    string OriginalFileName,
    string StoredFileName,
    long Size,
    string ContentHash,
    int Version,
    DateTimeOffset UploadedAtUtc,
    bool IsDeleted,
    string? RenamedToRelativePath,
    int Operation = 0,
    string? UploadOperationId = null,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null,
    string? FolderId = null)
{
    /// <summary>
    /// System.Text.Json skips this property both ways, so it only holds what code sets through
    /// init.
    /// </summary>
    [JsonIgnore]
    public string? LocalUploadOperationId { get; init; }
}

internal sealed record BlockedDownloadRecord(
    string RelativePath,
    string ItemId,
    int Version,
    string ContentHash,
    long SizeBytes);
