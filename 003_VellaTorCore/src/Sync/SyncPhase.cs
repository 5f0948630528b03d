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
}
