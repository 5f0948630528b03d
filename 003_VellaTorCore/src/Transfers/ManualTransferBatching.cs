/*
 * Immutable records for manual contact batches: an outgoing payload with its wire path, envelope,
 * logical manifest and preparation time, and the incoming batch.
 */
namespace VellaTor.Core.Transfers;

public sealed record ManualContactBatchPreparedPayload(
    string WirePath,
    ManualContactBatchEnvelope Envelope,
    ManualTransferEncryptedManifest Logical,
    long PreparedAt);

public sealed record ManualContactBatchReceivedItem(
    ManualContactBatchSlot Slot,
    ManualTransferEncryptedManifest Logical);

/// <summary>
/// Pairs the batch manifest with each received slot and that slot's logical manifest.
/// </summary>
public sealed record ManualContactBatchReceivedBatch(
    ManualContactBatchManifest Manifest,
    IReadOnlyList<ManualContactBatchReceivedItem> Items);
