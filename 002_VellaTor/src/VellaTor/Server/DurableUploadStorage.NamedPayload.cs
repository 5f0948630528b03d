/*
 * Declares immutable record types that carry the data for named-payload commits, hold requests,
 * promotion and writer results, and upload finalization outcomes, with value-based equality.
 */
using System.Runtime.CompilerServices;
using Npgsql;

namespace VellaTor.Server;

/// <summary>
/// WriterId defaults to null when omitted.
/// </summary>
public sealed record DurableNamedPayloadCommit(string Scope, string OperationId, string? WriterId = null);

/// <summary>
/// Pairs the user and global byte amounts with their matching limits, plus an absolute UTC expiry.
/// </summary>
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

public sealed record DurableNamedPayloadPromotionResult(
    DurableUploadReservationDisposition Disposition,
    string Scope,
    string OperationId,
    string PayloadBlobName,
    DurableUploadWriterLease WriterLease,
    DurableUploadHeldBytes? HeldAtAdmission = null);

/// <summary>
/// Same members as the promotion result, but records of different types never compare equal.
/// </summary>
public sealed record DurableNamedPayloadWriterResult(
    DurableUploadReservationDisposition Disposition,
    string Scope,
    string OperationId,
    string PayloadBlobName,
    DurableUploadWriterLease WriterLease,
    DurableUploadHeldBytes? HeldAtAdmission = null);

public sealed record DurableUploadFinalizationResult(
    DurableUploadFinalizationDisposition Disposition,
    string WriterScope,
    DurableUploadWriterLease WriterLease);
