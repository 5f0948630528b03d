/*
 * Immutable positional records for manual transfers, send-operation lookups and rehome recovery;
 * timestamps are held as strings, and trailing parameters default to null.
 */
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Only the first twelve parameters are required; when batch data is absent, BatchIndex and
/// BatchItemCount are null rather than zero.
/// </summary>
public sealed record ManualTransferDto(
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
    string? E2eRefusal = null,
    bool? ReceiverKeyStoreBlocked = null);

/// <summary>
/// Only OperationId, Fingerprint and Status are required; every other field, including SizeBytes,
/// may be null.
/// </summary>
public sealed record SendOperationLookupDto(
    string OperationId,
    string Fingerprint,
    string Status,
    string? Route = null,
    string? ActivityId = null,
    string? OriginalFileName = null,
    long? SizeBytes = null,
    string? ContentHash = null,
    string? CreatedAtUtc = null,
    string? DownloadedAtUtc = null,
    string? ExpiresAtUtc = null,
    string? ReasonCode = null);

/// <summary>
/// Record equality compares this list through its own Equals, which for arrays and List&lt;T&gt; is
/// reference identity, not matching ids.
/// </summary>
public sealed record ManualTransferRehomeRecoveryRequest(
    IReadOnlyList<string> PreviousDeviceIds);
