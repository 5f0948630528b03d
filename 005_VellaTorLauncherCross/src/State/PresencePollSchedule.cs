using VellaTor.Core.Devices;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// The retry CADENCE for the roster presence reads. It changes only WHEN a refetch happens
/// after a failure, not what the facts mean. One failure retries almost at once so a single missed
/// read repairs promptly; further consecutive failures back off exponentially to a ceiling, and a
/// success resets to the ordinary cadence. Pure and dependency-free, so the cadence is provable
/// without a window or a timer.
/// </summary>
internal sealed class PresencePollSchedule
{
    /// <summary>How soon to retry after the FIRST consecutive failure.</summary>
    public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>The longest delay the schedule ever backs off to.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(2);

    /// <summary>Consecutive failed refetches since the last success (0 right after a success).</summary>
    public int ConsecutiveFailures { get; private set; }

    /// <summary>
    /// Records one failed read and reports whether this is exactly the SECOND consecutive failure —
    /// the moment the caller acts once, not on every failure.
    /// </summary>
    public bool RecordFailure()
    {
        ConsecutiveFailures++;
        // Equality, not >=, so this reports true once per failure streak; a success or Reset lets
        // a later streak report again.
        return ConsecutiveFailures == 2;
    }

    /// <summary>A successful read: the cadence returns to the ordinary interval.</summary>
    public void RecordSuccess() => ConsecutiveFailures = 0;

    /// <summary>Clears the failures when polling restarts.</summary>
    public void Reset() => ConsecutiveFailures = 0;

    /// <summary>
    /// Exactly <see cref="DevicePresencePolicy.RosterRefreshInterval"/> with no failures, then
    /// <see cref="FirstRetryDelay"/> after the first failure, then the ordinary interval doubled per
    /// additional consecutive failure up to <see cref="MaxBackoff"/>. The shift is capped so the
    /// doubling cannot overflow.
    /// </summary>
    public TimeSpan NextDelay()
    {
        if (ConsecutiveFailures == 0)
        {
            return DevicePresencePolicy.RosterRefreshInterval;
        }
        if (ConsecutiveFailures == 1)
        {
            // The first retry skips the ordinary interval entirely, so a single missed read is
            // repaired about a second later.
            return FirstRetryDelay;
        }

        // Failures 2 and up double the ordinary interval: 2 failures shift by 1 (×2), 3 by 2 (×4).
        // The cap of 6 (×64) keeps the tick shift from overflowing however long the streak runs.
        int shifts = Math.Min(ConsecutiveFailures - 1, 6);
        TimeSpan backoff = TimeSpan.FromTicks(DevicePresencePolicy.RosterRefreshInterval.Ticks << shifts);
        // The ceiling applies whatever the refresh interval is; with a 30s interval, 3 failures
        // give 120s, already at MaxBackoff.
        return backoff < MaxBackoff ? backoff : MaxBackoff;
    }
}
