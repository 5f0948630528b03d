namespace VellaTor.Agent;

/// <summary>
/// Decides whether a snapshot/reconcile row may restore a missing local path.
/// Only the incoming deletedness, an existing live path and a quarantined
/// mutation decide whether it may restore that local path.
/// </summary>
internal static class AuthoritativeSnapshotRecovery
{
    /// <summary>
    /// A missing live path is restorable only when the incoming row is not a
    /// deletion and no user mutation of that path is quarantined.
    /// </summary>
    public static bool CanRestoreMissingLivePath(
        bool incomingDeleted, bool localPathExists, bool mutationQuarantined)
        => !incomingDeleted && !localPathExists && !mutationQuarantined;

    /// <summary>
    /// Only an authoritative snapshot may override a newer local row, and only
    /// where the missing live path may be restored.
    /// </summary>
    public static bool CanOverrideNewerLocalVersion(
        bool authoritativeSnapshot, bool canRestoreMissingLivePath)
        => authoritativeSnapshot && canRestoreMissingLivePath;

    /// <summary>A newer local row is kept unless its missing live path may be restored.</summary>
    public static bool ShouldSkipNewerLocalVersion(
        int localVersion, int incomingVersion, bool canRestoreMissingLivePath)
        => localVersion > incomingVersion && !canRestoreMissingLivePath;

    /// <summary>The missing-restore grace applies only where the path may not be restored.</summary>
    public static bool ShouldUseMissingRestoreGrace(bool canRestoreMissingLivePath)
        => !canRestoreMissingLivePath;
}
