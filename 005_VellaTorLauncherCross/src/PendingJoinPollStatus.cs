namespace VellaTor.Launcher.Cross;

/// <summary>
/// The state a polled join request is in, as the relay reports it. Invalid is zero: a status that is
/// missing or not one of the known ones is never taken for a decision.
/// </summary>
internal enum PendingJoinPollStatus
{
    Invalid,
    Pending,
    Approved,
    Denied,
}
