namespace VellaTor.Core.Trash;

/// <summary>
/// An in-memory, per-instance occupancy-notice throttle — a log-rate limiter.
///
/// "Throttle" here means "at most one warning log line per cooldown period":
/// after a warning logs, further warning decisions within the interval stay silent.
/// A non-warning decision resets the throttle, so the next warning logs at once.
///
/// Not thread-safe; callers serialize access.
/// </summary>
public sealed class OccupancyNoticeThrottle
{
    private readonly TimeSpan _interval;
    private DateTimeOffset? _lastLoggedAt;
    private string? _lastStateKey;

    /// <summary>
    /// The cooldown between warning logs. Default 24h.
    /// </summary>
    public OccupancyNoticeThrottle(TimeSpan? interval = null)
    {
        // A zero interval never suppresses a warning, unless the clock moves backwards.
        _interval = interval ?? TimeSpan.FromHours(24);
    }

    /// <summary>
    /// The single throttle decision — true ⇔ the caller SHOULD
    /// emit its warning. Three cases: (1) not warning-triggering → return false AND
    /// clear the last logged time, so the next warning can log;
    /// (2) warning-triggering within the cooldown of the last logged warning → false (silent);
    /// (3) warning-triggering past the cooldown, or no prior logged warning → true and the
    /// logged time is stamped.
    /// </summary>
    public bool ShouldLog(bool noticeRecommended, DateTimeOffset nowUtc)
    {
        if (!noticeRecommended)
        {
            // Clearing the stamp lets the next warning log at once, even within the old cooldown.
            _lastLoggedAt = null;
            return false;
        }

        // The check is strict. Logged at 10:00 with 24h, the next day 09:59 stays silent and 10:00
        // logs. A nowUtc earlier than the stamp counts as within the cooldown.
        if (_lastLoggedAt is { } last && nowUtc - last < _interval)
        {
            return false;
        }

        // Only logged warnings restart the cooldown, so suppressed calls never extend it.
        _lastLoggedAt = nowUtc;
        return true;
    }

    /// <summary>
    /// The state-change form: true only when stateKey differs (ordinally) from the key last
    /// logged, so repeated ticks in the same state stay silent and each change logs once.
    /// </summary>
    public bool ShouldLog(string stateKey)
    {
        if (string.Equals(_lastStateKey, stateKey, StringComparison.Ordinal))
        {
            return false;
        }

        _lastStateKey = stateKey;
        return true;
    }
    /// Forgets the last logged warning, the same as a non-warning decision: the next warning logs
    /// at once.
    /// </summary>
    public void Reset() => _lastLoggedAt = null;
}
