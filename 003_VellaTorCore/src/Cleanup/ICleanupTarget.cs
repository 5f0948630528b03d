namespace VellaTor.Core.Cleanup;

/// <summary>
/// Per-table cleanup driver: lists stale rows in small batches and deletes them one at a time.
/// </summary>
public interface ICleanupTarget
{
    /// <summary>Upload sessions idle for longer than <paramref name="olderThan"/>, at most <paramref name="limit"/> of them.</summary>
    Task<IReadOnlyList<string>> GetAbandonedUploadSessionsAsync(TimeSpan olderThan, int limit, CancellationToken ct);

    /// <summary>Cleanup of one upload session. Returns <c>true</c> when something was removed.</summary>
    Task<bool> DeleteUploadSessionAsync(string sessionId, CancellationToken ct);

    /// <summary>Transfers that expired longer than <paramref name="olderThan"/> ago, at most <paramref name="limit"/> of them.</summary>
    Task<IReadOnlyList<string>> GetExpiredTransfersAsync(TimeSpan olderThan, int limit, CancellationToken ct);

    /// <summary>Deletes a transfer. Returns <c>true</c> when something was removed.</summary>
    Task<bool> DeleteTransferAsync(string transferId, CancellationToken ct);

    /// <summary>Orphan chunks older than <paramref name="olderThan"/>, at most <paramref name="limit"/> of them.</summary>
    Task<IReadOnlyList<string>> GetOrphanChunksAsync(TimeSpan olderThan, int limit, CancellationToken ct);

    /// <summary>
    /// Each key returned by GetOrphanChunksAsync is passed here one at a time, as the interface
    /// summary describes. One batch therefore means at most as many calls as the listing limit
    /// allowed.
    /// </summary>
    Task<bool> DeleteChunkAsync(string chunkKey, CancellationToken ct);
}
