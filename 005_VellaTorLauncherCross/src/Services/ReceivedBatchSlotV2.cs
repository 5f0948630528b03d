namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Per-slot state for the newer batch format; EverPublished defaults to false until set.
/// </summary>
internal sealed record ReceivedBatchSlotV2(
    int Index,
    string LocalFileName,
    ReceivedTransferRecord? MaterializedReceipt = null,
    string? LocalError = null,
    bool EverPublished = false);
