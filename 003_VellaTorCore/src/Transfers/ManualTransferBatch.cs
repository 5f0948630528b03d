namespace VellaTor.Core.Transfers;

/// <summary>
/// Server-side view of a batch. ManifestIdentity plus ManifestRevision name the exact manifest
/// state that an acknowledgement refers to. OriginalItemCount and AvailableCount are kept as
/// separate fields from Slots.
/// </summary>
public sealed record ManualTransferBatchManifestV2(
    int ProtocolVersion,
    string BatchId,
    string ClientBatchId,
    string ManifestIdentity,
    long ManifestRevision,
    int OriginalItemCount,
    int AvailableCount,
    string OwnerAccountId,
    string SenderDeviceId,
    string SenderDeviceName,
    string ReceiverDeviceId,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    string Status,
    IReadOnlyList<ManualTransferBatchSlotV2> Slots);

/// <summary>
/// NextAfterBatchId is null when there is no further page.
/// </summary>
public sealed record ManualTransferBatchPageV2(
    IReadOnlyList<ManualTransferBatchManifestV2> Batches,
    string? NextAfterBatchId);

/// <summary>
/// A decryptable receiver proof for one ManualTransfer2 object. Senders cannot
/// create this from a transport ACK.
/// </summary>
public sealed record ManualTransferBatchReceiptV2(
    int Index,
    string TransferId,
    ManualTransferE2eReceipt Receipt);

/// <summary>
/// Cumulative sender-signed only; receiver proof authority is each
/// <see cref="ManualTransferBatchReceiptV2"/>.
/// </summary>
public sealed record ManualTransferBatchAckV2(
    string ManifestIdentity,
    long ManifestRevision,
    IReadOnlyList<int> DeliveredIndices,
    IReadOnlyList<ManualTransferBatchReceiptV2>? Receipts = null);

/// <summary>
/// Returns the manifest the server holds together with the delivered indices, so the sender can
/// compare them against what it sent.
/// </summary>
public sealed record ManualTransferBatchAckResultV2(
    string Code,
    ManualTransferBatchManifestV2 Manifest,
    IReadOnlyList<int> DeliveredIndices);
