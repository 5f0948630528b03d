/*
 * Immutable records for three kinds of stored contact-security state (a key recovery reset, a
 * device-grant approval and a device-grant import), each paired with a load result that carries a
 * ContactSecurityLoadStatus.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

internal sealed record ContactKeyRecoveryRecord(
    Guid ResetId,
    long ExpectedDirectoryRevision,
    long ExpectedGrantEpoch,
    Guid LocalKeySetId,
    bool PublishExistingRekey = false);

/// <summary>
/// Record is nullable, so a load result can report a status without carrying any record.
/// </summary>
internal sealed record ContactKeyRecoveryLoadResult(
    ContactSecurityLoadStatus Status,
    ContactKeyRecoveryRecord? Record);

internal sealed record ContactDeviceGrantApprovalRecord(
    long ExpectedDirectoryRevision,
    ContactClipboardDeviceGrantEnvelope Envelope,
    bool IsMembershipApproval = false);

internal sealed record ContactDeviceGrantApprovalLoadResult(
    ContactSecurityLoadStatus Status,
    ContactDeviceGrantApprovalRecord? Record);

/// <summary>
/// Confirmed has no default, so every import record states it explicitly.
/// </summary>
internal sealed record ContactDeviceGrantImportRecord(
    ContactClipboardDeviceGrantEnvelope Envelope,
    bool Confirmed);

internal sealed record ContactDeviceGrantImportLoadResult(
    ContactSecurityLoadStatus Status,
    ContactDeviceGrantImportRecord? Record);
