namespace VellaTor.Core.Sync;

/// <summary>
/// Synchronous signal-only outlook for a newly joined replica. It consumes existing
/// connection, planning, engine-phase, and evidence booleans; versions/digests never enter UX.
/// </summary>
public enum InitialSyncOutlook
{
    /// <summary>Ready (connected && !hasMinePending && peerSyncDone), or deferred fast
    /// <see cref="SyncCause.PeerSyncing"/> with an active serving donor that actually needs help.</summary>
    Proven,

    /// <summary>Startup/missing-peer states, PeerSyncing without qualifying needs-help signal,
    /// or local publish work with a first donor session still active elsewhere.</summary>
    Connected,

    /// <summary>Bounded abandonment, insufficient coverage, no progress, hold-behind-local-publish, or donor exhausted.</summary>
    Stalled,

    /// <summary>The launcher's name for <see cref="Connected"/>: under way, nothing to surface.</summary>
    Progressing = Connected,
}
