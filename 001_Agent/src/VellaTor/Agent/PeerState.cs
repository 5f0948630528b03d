namespace VellaTor.Agent;

/// <summary>Process-wide record of whether this device has sync work to do: whether its folder
/// has any other active device to sync with (probed by <see cref="SyncRunner.RefreshPeerStateAsync"/>),
/// and when that probe last ran so <see cref="RelayApiClient"/> can keep it fresh. A device that
/// has never answered the probe is assumed to have peers (fail open), so a transient error can
/// delay an upload but never block one.</summary>
internal static class PeerState
{
    /// <summary>
    /// MinValue makes the first DueForRefresh true and any verdict before RecordVerdict stale.
    /// </summary>
    private static long _lastVerdictUtcTicks = DateTimeOffset.MinValue.UtcTicks;
    private static long _lastAttemptUtcTicks = DateTimeOffset.MinValue.UtcTicks;
    private static bool _suppressionAnnounced;

    /// <summary>Whether the last refresh attempt is older than <see cref="RefreshInterval"/> (or
    /// none has been made). The attempt clock is separate from the verdict clock so an unanswered
    /// refresh just retries on the next interval instead of being re-fired by every queued upload.</summary>
    public static bool DueForRefresh(DateTimeOffset nowUtc) =>
        nowUtc - new DateTimeOffset(_lastAttemptUtcTicks, TimeSpan.Zero) >= RefreshInterval;

    /// <summary>Records that a refresh attempt was made at the given time.</summary>
    public static void MarkAttempt(DateTimeOffset nowUtc) =>
        _lastAttemptUtcTicks = nowUtc.UtcTicks;

    public static void RecordVerdict(bool hasEnabledPeers, DateTimeOffset nowUtc)
    {
        // HasEnabledPeers is written before the fresh flag so a reader seeing the flag set also
        // sees this answer.
        HasEnabledPeers = hasEnabledPeers;
        HasFreshVerdict = true;
        _lastVerdictUtcTicks = nowUtc.UtcTicks;
    }

    /// <summary>
    /// Fresh verdict and zero peers: the folder has no one to sync with, so uploads are withheld.
    /// Read costs nothing beyond the value.
    /// </summary>
    public static bool ShouldSuppressUpload(DateTimeOffset nowUtc) =>
        PeerUploadGate.ShouldSuppressUpload(
            HasFreshVerdict,
            HasEnabledPeers,
            new DateTimeOffset(_lastVerdictUtcTicks, TimeSpan.Zero),
            nowUtc,
            FreshWindow);

    /// <summary>
    /// The operator's one line per suppression transition: true once when suppression begins,
    /// false while it continues (re-arming when it lifts). Extended suppression must look like
    /// "paused by design", never like a stuck app, but per-round noise would be worse, so the
    /// transition is the whole signal; peers syncing again uploads as before with no restart.
    /// </summary>
    public static bool ShouldAnnounceSuppression(bool suppressing)
    {
        if (!suppressing)
        {
            // Lifting suppression re-arms the announcement so the next suppression prints one line
            // again.
            _suppressionAnnounced = false;
            return false;
        }

        if (_suppressionAnnounced)
        {
            return false;
        }

        _suppressionAnnounced = true;
        return true;
    }

    /// <summary>How often disk-changed work may ask whether its folder gained or lost peers.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    /// <summary>A verdict at most this old still gates uploads: a transient probe failure under a
    /// currently-true verdict must never resume uploads on a stale answer, and must not stall them
    /// for longer than this either.</summary>
    public static readonly TimeSpan FreshWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Whether this run has been told whether the folder has anyone to sync with. False means the
    /// engine's fail-open default is in force (probe not answered yet), so no suppression notice
    /// claims "no other enrolled device" on a transient probe failure.
    /// </summary>
    public static volatile bool HasFreshVerdict;

    /// <summary>Latest answer from the active-device probe. Optimistically true
    /// until the probe succeeds, so an unanswered probe (or a missing
    /// value in the scan snapshot) fails open rather than blocking the first
    /// upload of a new folder.</summary>
    public static volatile bool HasEnabledPeers = true;
}
