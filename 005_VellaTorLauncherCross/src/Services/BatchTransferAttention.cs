namespace VellaTor.Launcher.Cross.Services;

internal enum BatchTransferAttentionStage
{
    IncomingSnapshot,
    /// <summary>The attention ledger's name for <see cref="IncomingSnapshot"/>.</summary>
    Snapshot = IncomingSnapshot,
    SavedLocally,
    /// <summary>The poll's name for <see cref="SavedLocally"/>: a batch's items were materialized.</summary>
    Materialized = SavedLocally,
    LocalCopyChanged,
    V2Outcome,
}

/// <summary>
/// Keyed by stableId, so repeated calls with the same id update one notification rather than adding
/// another.
/// </summary>
internal interface IKeyedBatchNotificationSink
{
    Task ShowOrUpdateAsync(string stableId, BatchNotificationEntry entry, CancellationToken cancellationToken);
}
