namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Per-send bounds for a batch transfer: the maximum number of items, the maximum wire size of a
/// single item, and the maximum wire size of the whole batch.
/// </summary>
internal sealed record BatchSendLimits(
    int MaxItems,
    long MaxItemWireBytes,
    long MaxBatchWireBytes);
