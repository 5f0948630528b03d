/*
 * Defines two immutable records for System.Text.Json: a full manual transfer entry, and a smaller
 * lookup result whose transfer details are all optional.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Server;

/// <summary>
/// Timestamps are held as strings. The property: target puts JsonIgnore on the generated
/// ReceiverKeyStoreBlocked property, so a null value is left out of serialized JSON; no other
/// member carries this attribute.
/// </summary>
internal sealed record ManualTransferRecord(
    string Id,
    string SenderDeviceId,
    string SenderDeviceName,
    string ReceiverDeviceId,
    string ReceiverDeviceName,
    string OriginalFileName,
    long SizeBytes,
    string ContentHash,
    string Status,
    string CreatedAtUtc,
    string DownloadedAtUtc,
    string ExpiresAtUtc,
    string? SenderDisplayName = null,
    string? RecipientDisplayName = null,
    string? CounterpartUserId = null,
    string? NoteText = null,
    string? BatchId = null,
    int? BatchIndex = null,
    int? BatchItemCount = null,
    VellaTor.Core.Transfers.ManualTransferKeyEnvelope? E2e = null,
    string? E2eDigest = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? ReceiverKeyStoreBlocked = null);

/// <summary>
/// Only OperationId, Fingerprint and Status are required. Every other member defaults to null, so a
/// result can carry just a reason code without any transfer details.
/// </summary>
internal sealed record ManualTransferLookupResponse(
    string OperationId,
    string Fingerprint,
    string Status,
    string? ActivityId = null,
    string? OriginalFileName = null,
    long? SizeBytes = null,
    string? ContentHash = null,
    string? CreatedAtUtc = null,
    string? DownloadedAtUtc = null,
    string? ExpiresAtUtc = null,
    string? ReasonCode = null);
