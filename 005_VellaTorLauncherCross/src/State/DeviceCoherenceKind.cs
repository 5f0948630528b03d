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
}
