namespace VellaTor.Core.Sync;

/// <summary>
/// The verdict a sync root's reported error code produces: whether it was
/// <see cref="Verified"/>, together with its <see cref="Cause"/>.
/// </summary>
public readonly record struct SyncStatusConflictVerdict(
    bool Verified,
    SyncCause Cause);
