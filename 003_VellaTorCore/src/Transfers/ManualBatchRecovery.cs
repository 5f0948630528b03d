using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Timestamps, State and hashes stay plain strings, so these records never parse or check their
/// format; nullable members mark details a lookup may lack.
/// </summary>
public sealed record ManualBatchRecoverySlot(
    int Index,
    string ClientTransferId,
    string TransferId,
    string? FileName,
    long? SizeBytes,
    string? ContentHash,
    string? EnvelopeDigest,
    string State,
    long StateRevision,
    string? DeliveryEvidence,
    string? VerifiedAtUtc);

/// <summary>
/// Optional members sit at the end with defaults, so positional calls that stop at Slots still
/// compile; new ones belong after them. Record equality compares Slots by list reference, not by
/// the slots it holds.
/// </summary>
public sealed record ManualBatchRecoveryLookup(
    int LookupVersion,
    string Outcome,
    string ClientBatchId,
    string? Route,
    string Reason,
    string? BatchId,
    string? ManifestIdentity,
    int? OriginalItemCount,
    string? CreatedAtUtc,
    string? CommittedAtUtc,
    string? ExpiresAtUtc,
    string? RetainUntilUtc,
    long? Revision,
    string? State,
    IReadOnlyList<ManualBatchRecoverySlot> Slots,
    string? ImmutableFingerprint = null,
    string? ReceiverDeviceId = null,
    string? SenderDeviceId = null,
    // Set when the receiver's private-key store blocked recovery; omitted
    // from JSON when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? ReceiverKeyStoreBlocked = null);

/// <summary>
/// One page of batch recovery lookups, with a cursor for the next page.
/// </summary>
public sealed record ManualBatchRecoveryHistoryPage(
    IReadOnlyList<ManualBatchRecoveryLookup> Batches,
    string? NextCursor);
