namespace VellaTor.Launcher.Cross.State;

public enum DeviceCoherenceKind
{
    /// <summary>
    /// Attention is the default value, so an unset device reads as needing attention.
    /// </summary>
    Attention,
    Syncing,
    UpToDate,
    Connected,
    Blocked,
    Unreachable,
    /// <summary>The device's status could not be read.</summary>
    Unavailable,
    /// <summary>The status read did not answer in time.</summary>
    TimedOut,
    /// <summary>The device waits on another device before it can sync.</summary>
    Waiting,
}
