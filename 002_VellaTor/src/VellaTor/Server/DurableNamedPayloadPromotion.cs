/*
 * Records describing a request to hold a named payload against user and global byte limits until
 * an expiry time, and the result of promoting that hold.
 */
namespace VellaTor.Server;

public sealed record DurableNamedPayloadHoldRequest(
    string Scope,
    string OperationId,
    string UserId,
    string Fingerprint,
    string PayloadBlobName,
    long UserQuotaBytes,
    long GlobalBytes,
    long UserLimitBytes,
    long GlobalLimitBytes,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Scope, OperationId, PayloadBlobName and WriterLease may be null.
/// </summary>
public sealed record DurableNamedPayloadPromotionResult(
    DurableUploadReservationDisposition Disposition,
    string? Scope,
    string? OperationId,
    string? PayloadBlobName,
    DurableUploadWriterLease? WriterLease,
    DurableUploadHeldBytes? HeldAtAdmission = null);
