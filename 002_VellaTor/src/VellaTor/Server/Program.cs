/*
 * Defines small immutable result values returned by storage cleanup and lifecycle drain work.
 * Receipts and drain results are built through static factories, which fix which fields go
 * together. Alive builds a sidecar receipt with no source to move, an idle drain reports zero
 * rows, and an idle lifecycle result nests an idle sidecar result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Threading.RateLimiting;
using VellaTor.Core.Data;
using VellaTor;
using VellaTor.Server;

namespace VellaTor.Server;

internal readonly struct PhysicalContentBlobRemovalResult
{
    public PhysicalContentBlobRemovalResult(int filesRemoved)
    {
        FilesRemoved = filesRemoved;
    }

    public int FilesRemoved { get; }
}

internal readonly struct PhysicalSidecarDeleteReceipt
{
    public static PhysicalSidecarDeleteReceipt Alive(string storedFileName)
        => new(PersistedSidecarDeleteOutcome.Alive, storedFileName, sourceToMove: null);

    public static PhysicalSidecarDeleteReceipt Removed(string storedFileName, PhysicalSidecarDeleteSource sourceToMove)
        => new(PersistedSidecarDeleteOutcome.Removed, storedFileName, sourceToMove);

    /// <summary>
    /// The constructor is private, so receipts are made through Alive or Removed.
    /// </summary>
    private PhysicalSidecarDeleteReceipt(
        PersistedSidecarDeleteOutcome outcome,
        string storedFileName,
        PhysicalSidecarDeleteSource sourceToMove)
    {
        Outcome = outcome;
        StoredFileName = storedFileName;
        SourceToMove = sourceToMove;
    }

    public PersistedSidecarDeleteOutcome Outcome { get; }

    public string StoredFileName { get; }

    public PhysicalSidecarDeleteSource SourceToMove { get; }

    /// <summary>
    /// This is true only when a source was supplied, which happens through Removed when its
    /// argument is not null.
    /// </summary>
    public bool HasSourceToMove => SourceToMove != null;
}

internal readonly struct DeletedSidecarDrainDispatchResult
{
    private DeletedSidecarDrainDispatchResult(DeletedSidecarDispatchDisposition disposition, int rowsClaimed)
    {
        Disposition = disposition;
        RowsClaimed = rowsClaimed;
    }

    public DeletedSidecarDispatchDisposition Disposition { get; }

    public int RowsClaimed { get; }

    public static DeletedSidecarDrainDispatchResult Idle()
        => new(DeletedSidecarDispatchDisposition.Idle, 0);

    public static DeletedSidecarDrainDispatchResult Drained(int rowsClaimed)
        => new(DeletedSidecarDispatchDisposition.Drained, rowsClaimed);

    /// <summary>
    /// For a retryable barrier, RowsClaimed holds the number of rows attempted rather than claimed.
    /// </summary>
    public static DeletedSidecarDrainDispatchResult RetryableBarrier(int rowsAttempted)
        => new(DeletedSidecarDispatchDisposition.RetryableBarrier, rowsAttempted);
}

/// <summary>
/// Neutral receipt for a claimed lifecycle drain tick. Failed startup or
/// retryable barrier waits remain pending-state facts rather than process exits.
/// </summary>
internal readonly struct LifecycleDrainDispatchResult
{
    public LifecycleDrainDispatchResult(string kind, DeletedSidecarDrainDispatchResult sidecar, int contentDroppedAttemptOutcomeRows)
    {
        Kind = kind;
        Sidecar = sidecar;
        ContentDroppedAttemptOutcomeRows = contentDroppedAttemptOutcomeRows;
    }

    public string Kind { get; }

    public DeletedSidecarDrainDispatchResult Sidecar { get; }

    public int ContentDroppedAttemptOutcomeRows { get; }

    /// <summary>
    /// The idle tick uses the literal kind "idle", an idle sidecar result and zero content rows.
    /// </summary>
    public static LifecycleDrainDispatchResult Idle()
        => new(
            "idle",
            DeletedSidecarDrainDispatchResult.Idle(),
            contentDroppedAttemptOutcomeRows: 0);
}
