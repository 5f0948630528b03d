namespace VellaTor.Core.Sync;

/// <summary>How long one folder has been actively syncing on the agent.
/// Sync-diagnostic capture fires from one live condition - this folder
/// syncing longer than a large upload could plausibly take - using the
/// close-capable candidates already gathered.</summary>
public sealed class StalledFolderTracker
{
    private readonly TimeSpan _threshold;
    private readonly TimeSpan _repeatInterval;
    private DateTimeOffset? _activeSinceUtc;
    private DateTimeOffset? _lastCapturedUtc;

    /// <summary>
    /// Neither span is validated. A zero threshold fires on the second active observation, and a
    /// zero repeat interval fires on every one after that.
    /// </summary>
    public StalledFolderTracker(TimeSpan threshold, TimeSpan repeatInterval)
    {
        _threshold = threshold;
        _repeatInterval = repeatInterval;
    }

    /// <summary>
    /// Zero when idle, or when the clock reads earlier than the start.
    /// </summary>
    public TimeSpan HeldFor(DateTimeOffset nowUtc) =>
        _activeSinceUtc is { } since && nowUtc > since ? nowUtc - since : TimeSpan.Zero;

    public bool Observe(bool active, DateTimeOffset nowUtc)
    {
        if (!active)
        {
            // Went idle (or vanished from the decision, e.g. unsubscribed):
            // the next stretch is a fresh episode, not a continuation.
            _activeSinceUtc = null;
            _lastCapturedUtc = null;
            return false;
        }

        // The first active observation only starts the clock and never fires.
        if (_activeSinceUtc is null)
        {
            _activeSinceUtc = nowUtc;
            return false;
        }

        if (nowUtc - _activeSinceUtc.Value < _threshold)
            return false;

        // Threshold 2h and repeat 1h: active from 0, fires at 2h, then again no sooner than 3h.
        if (_lastCapturedUtc is { } last && nowUtc - last < _repeatInterval)
            return false;

        _lastCapturedUtc = nowUtc;
        return true;
    }
}
