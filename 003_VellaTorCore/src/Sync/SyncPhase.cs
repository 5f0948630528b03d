namespace VellaTor.Core.Sync;

/// <summary>
/// Idle is 0, so a phase that was never set reads as Idle.
/// </summary>
public enum SyncPhase
{
    Idle,
    Scan,
    Pull,
    Push,
    Blocked,
    /// <summary>Everything known locally and remotely agrees.</summary>
    InSync,
    /// <summary>The agent runs but cannot sync normally (for example its local store is unavailable).</summary>
    Degraded,
    /// <summary>Phases the launcher reads, appended before the aliases below.</summary>
    Conflicted,
    Connecting,
    Failed,
    ObservingDevices,
    RetryingTransfer,
    SnapshotInbound,
    Staging,
    Syncing,
    Transferring,
    Unknown,
    UploadingChanges,

    // The launcher's names for the phases above.
    Scanning = Scan,
    Classifying = Scan,
    Downloading = Pull,
    Receiving = Pull,
    Uploading = Push,
    Sending = Push,
    Current = InSync,
    Complete = InSync,
    Paused = Blocked,
    ActionNeeded = Blocked,
    Error = Degraded,
    Unavailable = Degraded,
}
