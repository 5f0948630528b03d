namespace VellaTor.Agent;

/// <summary>
/// Bounds replay of sync items the OS will not let us read, with an escalating delay.
///
/// This schedule lets the first replay through, then suppresses replays until the delay elapses.
/// </summary>
internal sealed class UnreadableFileRetrySchedule
{
    /// <summary>
    /// First step of the replay delay; NextDelaySeconds is given 300 as the cap.
    /// </summary>
    private const int BaseDelaySeconds = 30;

    private int _completedScans;
    private DateTimeOffset? _nextDueUtc;

    /// <summary>
    /// Called once per trigger with whether the folder has unreadable files and whether this
    /// trigger is a completed full scan. Returns the time the next replay is due, or <c>null</c>
    /// when nothing is unreadable.
    ///
    /// A completed scan always re-arms the gate and counts as an attempt, as does any trigger
    /// once the gate has elapsed; the delay grows with each attempt until a trigger finds no
    /// unreadable files.
    /// </summary>
    public DateTimeOffset? Observe(bool hasUnreadableFiles, bool scanCompleted, DateTimeOffset nowUtc)
    {
        if (!hasUnreadableFiles)
        {
            // Any trigger with nothing unreadable ends the run, so the next unreadable file starts
            // again at the first step.
            _completedScans = 0;
            _nextDueUtc = null;
            return null;
        }

        // The first unreadable trigger always arms the gate, and a completed scan re-arms it even
        // before the delay has passed.
        if (_nextDueUtc is null || scanCompleted || nowUtc >= _nextDueUtc.Value)
        {
            // Each re-arm counts as an attempt, so the delay comes from a larger attempt number
            // every time.
            _completedScans++;
            _nextDueUtc = nowUtc + TimeSpan.FromSeconds(
                SyncStallBackoff.NextDelaySeconds(BaseDelaySeconds, _completedScans, 300));
        }

        return _nextDueUtc;
    }
}
