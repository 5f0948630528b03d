/*
 * Immutable positional records hold upload bookkeeping: totals across upload sessions, one
 * operation's hash, size, state and last error, and one chunked session's layout and completion.
 */
using VellaTor.Server.Services;

namespace VellaTor.Server;

sealed record UploadSessionStats(
    int OpenCount,
    int CompletedCount,
    int AbortedCount,
    int ChunkCount,
    long ChunkBytes);

sealed record UploadOperationRecord(
    string OperationId,
    string RelativePath,
    string ContentHash,
    long SizeBytes,
    UploadOperationState State,
    string FileRecordId,
    string LastError,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// The last four parameters have defaults, so callers may omit them: TransferType "full", no
/// BaseBlobHash, FullSizeBytes 0 and no UserId.
/// </summary>
sealed record UploadSessionRecord(
    string SessionId,
    string OperationId,
    string RelativePath,
    string OriginalFileName,
    string ContentHash,
    long SizeBytes,
    long ChunkSizeBytes,
    int TotalChunks,
    UploadSessionState State,
    string FileRecordId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string FolderId,
    string TransferType = "full",
    string? BaseBlobHash = null,
    long FullSizeBytes = 0,
    string? UserId = null);
