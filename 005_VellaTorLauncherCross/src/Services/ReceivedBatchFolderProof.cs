namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What proves that a received batch folder on disk is the one this launcher published: the folder,
/// its ownership marker file (name and exact contents) and the receipts of the files it holds.
/// Legacy folders carry no marker; both marker fields are then null.
/// </summary>
internal sealed record ReceivedBatchFolderProof(
    string FolderPath,
    string? MarkerName,
    string? MarkerContents,
    IReadOnlyList<ReceivedTransferRecord> Receipts);
