/*
 * Immutable records carry upload reservation data: a request with per-user and global byte amounts
 * and limits, user and global byte totals for usage and holds, and expired or snapshot views of a
 * reservation identified by scope and operation id.
 */
using Microsoft.Data.Sqlite;
using VellaTor.Core;

namespace VellaTor.Server;

/// <summary>
/// PayloadBlobName defaults to null, so callers may leave it out.
/// </summary>
public sealed record DurableUploadReservationRequest(
    string Scope,
    string OperationId,
    string UserId,
    string Fingerprint,
    long UserBytes,
    long GlobalBytes,
    long UserLimitBytes,
    long GlobalLimitBytes,
    DateTimeOffset ExpiresAtUtc,
    string? PayloadBlobName = null);

public sealed record DurableUploadCommittedUsage(long UserBytes, long GlobalBytes);
public sealed record DurableUploadHeldBytes(long UserBytes, long GlobalBytes);

public sealed record DurableUploadExpiredReservation(
    string Scope,
    string OperationId,
    string UserId,
    string Status,
    long UserHoldBytes,
    long GlobalHoldBytes);

public sealed record DurableUploadReservationSnapshot(
    string Scope,
    string OperationId,
    string UserId,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc);
