namespace VellaTor.Core.Transfers;

/// <summary>
/// One item of a server-side batch manifest. The wire fields describe the encrypted body and
/// are null when they equal the plain ones; <see cref="StateRevision"/> is the manifest revision
/// at which <see cref="State"/> last changed.
/// </summary>
public sealed record ManualTransferBatchSlotV2(
    int Index,
    string State,
    long StateRevision,
    string? TransferId,
    string? FileName,
    long? SizeBytes,
    string? ContentHash,
    string? NoteText = null,
    string? WireFileName = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null,
    string? E2eDigest = null,
    ManualTransferKeyEnvelope? E2e = null);
