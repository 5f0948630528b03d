/*
 * Immutable records holding admitted manual transfer batches: one ties a batch and its items to a
 * receiving device, the other ties a batch to a contact recipient, and a lookup pairs an outcome
 * string with a contact binding.
 */
using System.Collections.Generic;

namespace VellaTor.Core.Transfers;

public sealed record ManualOwnBatchAdmittedBinding(
    int ApiVersion,
    string Relay,
    string BatchId,
    string ClientBatchId,
    string ReceiverDeviceId,
    ManualTransferRoot Sender,
    ManualTransferRoot Recipient,
    string ReceiverPublicKey,
    long ReceiverKeyRevision,
    string Status,
    string ExpiresAtUtc,
    IReadOnlyList<ManualOwnBatchAdmittedItem> Items);

/// <summary>
/// Binding is nullable, so callers must check it before reading any binding fields.
/// </summary>
public sealed record ManualContactBatchAdmittedLookup(
    string Outcome,
    ManualContactBatchAdmittedBinding? Binding);

public sealed record ManualContactBatchAdmittedBinding(
    int ApiVersion,
    int CryptoVersion,
    string Relay,
    string BatchId,
    string ClientBatchId,
    string RecipientUserId,
    string SelectionIdentity,
    string ManifestIdentity,
    ManualTransferRoot Sender,
    ManualTransferRoot Recipient,
    long RelationshipPermissionGeneration,
    string Status,
    long ManifestRevision,
    string ExpiresAtUtc);
