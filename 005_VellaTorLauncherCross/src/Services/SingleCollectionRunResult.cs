namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What one <see cref="SingleCollectionController.ContinueAsync"/> run ended with: the collection
/// it ran (its LastOutcome tells why a file failed) and whether every file is now sent.
/// </summary>
internal sealed record SingleCollectionRunResult(
    SingleTransferCollection Collection,
    bool AllSucceeded);
