/*
 * Declares immutable records for upload sessions, session creation requests, relay byte figures
 * and per-file batch upload results; they hold data only.
 */
using System;

namespace VellaTor.Agent.Services;

/// <summary>
/// Omitted trailing fields default to a "full" transfer type, a null base blob hash and zero full
/// size.
/// </summary>
internal sealed record UploadSessionDto(
    string SessionId,
    string OperationId,
    string RelativePath,
    string OriginalFileName,
    string ContentHash,
    long SizeBytes,
    long ChunkSizeBytes,
    int TotalChunks,
    int UploadedChunks,
    int[] UploadedChunkIndexes,
    string State,
    string FileRecordId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string TransferType = "full",
    string? BaseBlobHash = null,
    long FullSizeBytes = 0);

/// <summary>
/// Here those trailing transfer fields default to null, so an omitted value stays distinct from
/// "full" or zero.
/// </summary>
internal sealed record CreateUploadSessionRequest(
    string OperationId,
    string RelativePath,
    string OriginalFileName,
    string ContentHash,
    long SizeBytes,
    long ChunkSizeBytes,
    string? TransferType = null,
    string? BaseBlobHash = null,
    long? FullSizeBytes = null);

internal sealed record RelayStats(long RelayQuotaBytes, long StagedBytes);

internal sealed record BatchUploadResultEntry(
    string RelativePath,
    string Id,
    string Status,
    string Error,
    int Version,
    string? ResultKind = null);
