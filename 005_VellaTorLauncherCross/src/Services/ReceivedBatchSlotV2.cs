namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Per-slot state for the newer batch format; EverPublished defaults to false until set.
/// </summary>
internal sealed record ReceivedBatchSlotV2(
    int Index,
    string LocalFileName,
    ReceivedTransferRecord? MaterializedReceipt = null,
    string? LocalError = null,
    bool EverPublished = false)
{
    /// <summary>Settable: a refresh rebuilds the slot and then sets its error.</summary>
    public string? LocalError { get; set; } = LocalError;

    /// <summary>Settable: a refresh sets it once any receipt of the slot was materialized.</summary>
    public bool EverPublished { get; set; } = EverPublished;
}
