namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What the launcher does with a folder's local root before it starts or seeds the folder's
/// agent. A root that exists is used; a root that was never established (a first-run default)
/// may be created; an established root that disappeared is never recreated (that could sync an
/// empty folder over the others' files): it is parked once it stays gone past a grace window.
/// </summary>
internal static class RootMaterializationPolicy
{
    /// <summary>How long an established root must stay missing before it is parked.</summary>
    internal static readonly TimeSpan MissingRootGrace = TimeSpan.FromMinutes(1);

    public static RootSpawnDecision Decide(bool rootExists, bool rootEstablished, bool rootMissingParked)
    {
        if (rootExists) return RootSpawnDecision.Spawn;
        if (rootMissingParked) return RootSpawnDecision.SkipMissingParked;
        return rootEstablished ? RootSpawnDecision.SkipConfirmedMissing : RootSpawnDecision.Materialize;
    }

    /// <summary>
    /// A confirmed-missing root leaves the agent without a session each time it is met; a parked
    /// root was already reported when it was parked.
    /// </summary>
    public static bool SkipLeavesAgentUnseeded(RootSpawnDecision decision)
        => decision == RootSpawnDecision.SkipConfirmedMissing;

    /// <summary>
    /// Park an established root only once it has stayed missing for the grace window (an elapsed
    /// time that clock skew made negative counts as not elapsed), and never a folder whose access
    /// was removed or that this device is excluded from: those have their own rows.
    /// </summary>
    public static bool ShouldParkMissingRoot(
        RootSpawnDecision decision,
        TimeSpan skewTolerantElapsed,
        bool accessRemoved,
        bool excludedFromThisDevice)
        => decision == RootSpawnDecision.SkipConfirmedMissing
            && skewTolerantElapsed >= MissingRootGrace
            && !accessRemoved
            && !excludedFromThisDevice;

    /// <summary>The "local folder missing" row is painted for a folder still shared here and not paused.</summary>
    public static bool ShouldPaintRootMissingRow(bool hasActiveAccess, bool folderPaused)
        => hasActiveAccess && !folderPaused;
}
