/*
 * Immutable records hold the fields of requests to open an upload session, begin a share-link
 * upload, or create a manual transfer batch with a per-file manifest.
 */
using System.Collections.Generic;
using VellaTor.Core.Transfers;

/// <summary>
/// ChunkSizeBytes is nullable but has no default, so callers must pass it, even as null.
/// </summary>
internal sealed record CreateUploadSessionRequest(
    string RelativePath,
    string OriginalFileName,
    string ContentHash,
    long SizeBytes,
    long? ChunkSizeBytes,
    string OperationId,
    string? TransferType = null,
    string? BaseBlobHash = null,
    long? FullSizeBytes = null
);

/// <summary>
/// EncryptionVersion defaults to 0, not null.
/// </summary>
internal sealed record ShareLinkUploadBeginRequest(
    string FileName,
    long SizeBytes,
    int? ExpiresInHours = null,
    int? MaxDownloads = null,
    string? RecipientEmail = null,
    long? ChunkSizeBytes = null,
    string? OperationId = null,
    string? ContentHash = null,
    string? NoteText = null,
    int EncryptionVersion = 0);

/// <summary>
/// ItemCount is kept apart from Items; nothing here ties it to the list's length.
/// </summary>
internal sealed record ManualTransferBatchCreateRequest(
    string ClientBatchId,
    string ReceiverDeviceId,
    int ItemCount,
    IReadOnlyList<ManualTransferBatchManifestItem> Items,
    string? SenderDeviceId = null,
    string? IdempotencyKey = null);

internal sealed record ManualTransferBatchManifestItem(
    int Index,
    string FileName,
    long SizeBytes,
    string ContentHash,
    ManualTransferAdmission? E2e = null,
    string? EnvelopeDigest = null);
