/*
 * Immutable positional record holding one change event for a file path in a folder: its version,
 * operation, deletion and rename state, hashes and sizes.
 */
namespace VellaTor.Server;

/// <summary>
/// The last four parameters default to null, so callers may pass only the first twelve values and
/// leave the logical and wire sizes and hashes unset.
/// </summary>
internal sealed record ChangeEventRecord(
    long EventId,
    string RecordId,
    string RelativePath,
    int Version,
    ChangeOperationType Operation,
    bool IsDeleted,
    string? RenamedToRelativePath,
    string? ContentHash,
    long SizeBytes,
    string? UploadOperationId,
    DateTimeOffset CreatedAtUtc,
    string FolderId,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null);
