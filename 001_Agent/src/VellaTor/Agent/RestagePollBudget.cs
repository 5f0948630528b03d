namespace VellaTor.Agent;

/// <summary>
/// The restage poll allowance of the sync loop (SyncSession.restagePollBudget): the deadline one poll
/// of the relay's restage listing gets and when the next poll is due. A poll that runs past its
/// deadline doubles it (up to the agent's HTTP timeout), which later polls keep, and holds the next
/// poll back for that long; an answer ends the run of timeouts. The consecutive timeouts are what the
/// "Restage poll unreachable: N consecutive timeouts ..." line counts.
/// </summary>
internal sealed class RestagePollBudget
{
    private static readonly TimeSpan InitialDeadline = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaxDeadline = TimeSpan.FromSeconds(60);
    private DateTimeOffset _nextPollUtc = DateTimeOffset.MinValue;

    public TimeSpan Deadline { get; private set; } = InitialDeadline;

    public int ConsecutiveTimeouts { get; private set; }

    public bool IsDue(DateTimeOffset now) => now >= _nextPollUtc;

    public void RecordAnswer()
    {
        ConsecutiveTimeouts = 0;
        _nextPollUtc = DateTimeOffset.MinValue;
    }

    public void RecordTimeout(DateTimeOffset now)
    {
        ConsecutiveTimeouts++;
        Deadline = Deadline * 2 < MaxDeadline ? Deadline * 2 : MaxDeadline;
        _nextPollUtc = now + Deadline;
    }
}
