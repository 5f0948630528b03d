namespace VellaTor.Server;

/// <summary>How one dispatch of the deleted-sidecar drain ended.</summary>
internal enum DeletedSidecarDispatchDisposition
{
    /// <summary>Nothing was waiting.</summary>
    Idle,
    /// <summary>Rows were claimed and drained.</summary>
    Drained,
    /// <summary>A barrier stopped the drain; the rows stay queued for a later retry.</summary>
    RetryableBarrier
}
