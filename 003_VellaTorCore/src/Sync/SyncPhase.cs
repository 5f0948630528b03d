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
    /// <summary>Phases the launcher reads, appended after Degraded.</summary>
    ActionNeeded,
    Classifying,
    Complete,
    Conflicted,
    Connecting,
    Current,
    Error,
    Failed,
    ObservingDevices,
    Paused,
    Receiving,
    RetryingTransfer,
    Sending,
    SnapshotInbound,
    Staging,
    Syncing,
    Transferring,
    Unavailable,
    Unknown,
    UploadingChanges,
    /// <summary>Other names the launcher uses for the phases above.</summary>
    Scanning = Scan,
    Downloading = Pull,
    Uploading = Push,
}
