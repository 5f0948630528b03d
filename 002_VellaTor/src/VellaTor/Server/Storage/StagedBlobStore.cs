/*
 * Declares immutable record types holding counts for staged, acked and expired blobs and for
 * upload-session cleanup, plus a plan listing each stale session's chunk blob names.
 */
using System.Collections.Generic;

namespace VellaTor.Server.Storage;

internal sealed record StagedBlobStats(
    long StagedBytes,
    int StagedCount,
    int AckedCount,
    int ExpiredCount);

internal sealed record AckedBlobCleanupResult(int Inspected, int Deleted);

internal sealed record TerminalBlobCleanupResult(
    int AckedInspected,
    int AckedDeleted,
    int ExpiredInspected,
    int ExpiredDeleted);

internal sealed record MaintenanceSweepResult(
    int AckedCleanupInspected,
    int AckedCleanupDeleted,
    int UploadSessionsAborted,
    int UploadSessionChunksDeleted);

/// <summary>
/// CleanupComplete is true unless a caller passes false explicitly.
/// </summary>
internal sealed record UploadSessionCleanupResult(
    int AbortedSessions,
    int DeletedChunks,
    bool CleanupComplete = true);

/// <summary>
/// Record equality compares the List by reference, not by its contents, and the list itself stays
/// mutable.
/// </summary>
internal sealed record StaleUploadSessionCleanupItem(
    string SessionId,
    string OperationId,
    List<string> ChunkBlobNames);

internal sealed record StaleUploadSessionSweepPlan(
    int AbortedSessions,
    List<StaleUploadSessionCleanupItem> CleanupItems);
