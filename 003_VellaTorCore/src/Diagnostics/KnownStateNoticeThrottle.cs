namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Gates noise by <em>reporting</em>, never logging. Reality classes that are already observable
/// — because the persisted <c>status_line</c> shows it and a control (Reinstall Node Agent)
/// resolves it — must not cost a log line and a Discord alert per heartbeat, or the real fault on
/// the same machine becomes unreadable. Known states cost a breadcrumb at most every two minutes,
/// and a Warning report at most once per window per class; the <c>ReminderAfter</c> reminder is
/// what keeps "deliberately inert" distinguishable from "dead".
/// </summary>
/// <remarks>
/// One slot per class: the throttle needs only the count and when it began, so a per-node or
/// per-PID key would grow without bound on a host fault plane. The epoch (for example
/// <c>(stampMs, pid)</c> from the Agent) scopes every slot to one process instance; a period whose
/// first observation lands in a quarter already reported stays silent, which is the intent.
/// <para/>
/// Admission and finish are a small critical section. The emitter runs outside it, so the cost of
/// one report is one uncontended acquisition per window per class, while a report that takes
/// seconds (a Sentry delivery attempt) delays nothing and strands no state.
/// </remarks>
internal sealed class KnownStateNoticeThrottle {
    internal static readonly TimeSpan ReminderAfter = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan BreadcrumbAfter = TimeSpan.FromMinutes(2);

    private readonly Func<long> _milliseconds;
    private (long StampMs, long Pid)? _epoch;
    private readonly object _gate = new();
    /// <summary>
    /// Indexed by the enum's integer value, which assumes its values run contiguously from zero.
    /// </summary>
    private readonly Slot?[] _slots = new Slot?[Enum.GetValues<KnownStateNotice>().Length];

    internal KnownStateNoticeThrottle(Func<long> milliseconds) => _milliseconds = milliseconds;

    /// <summary>
    /// Returns true when the capture reported the observation, or when it was counted under a
    /// quarter the sink already reported. False otherwise.
    /// </summary>
    internal bool Observe(
        KnownStateNotice signal,
        (long StampMs, long Pid) epoch,
        Func<KnownStateNoticeReport, bool> capture,
        Action breadcrumb)
    {
        KnownStateNoticeReport? report = null;
        Slot? slot;
        long now;
        bool addBreadcrumb;
        bool quarterAlreadyReported;
        bool suppressedBySiblingCapture;

        lock (_gate)
        {
            if (!AcceptEpoch(epoch))
                return false;
            now = _milliseconds();
            slot = _slots[(int)signal];
            // A clock that runs backwards starts a new slot, since negative elapsed times would
            // otherwise defer reminders indefinitely.
            if (slot is null || now < slot.LastSeen)
                _slots[(int)signal] = slot = new Slot(now);
            slot.LastSeen = now;
            // Saturates rather than wrapping to a negative count.
            if (slot.Observations < long.MaxValue)
                slot.Observations++;

            addBreadcrumb = !slot.LastBreadcrumb.HasValue || (now - slot.LastBreadcrumb.Value) >= BreadcrumbAfter.TotalMilliseconds;
            if (addBreadcrumb)
                slot.LastBreadcrumb = now;
            quarterAlreadyReported = slot.LastReport.HasValue && (now - slot.LastReport.Value) < ReminderAfter.TotalMilliseconds;
            // InFlight keeps a second caller from starting a parallel capture while a slow one is
            // still running, so each class has at most one report in flight.
            if (!slot.InFlight && (!slot.LastReport.HasValue || (now - slot.LastReport.Value) >= ReminderAfter.TotalMilliseconds))
            {
                slot.InFlight = true;
                // The duration runs from FirstSeen, so a slot first seen at 0 and reported at
                // 1,800,000 ms says 30 minutes.
                report = new KnownStateNoticeReport(slot.Observations, TimeSpan.FromMilliseconds(now - slot.FirstSeen));
            }
        }

        if (addBreadcrumb)
        {
            try { breadcrumb(); }
            catch { /* a crumb must never reach the daemon loop */ }
        }

        if (!report.HasValue)
        {
            // The async sink may have just reported a class the synchronous alias also owns.
            // Count this prompt under the quarter's metadata, but do not send another Sentry
            // event or Discord card for the same locator that the sink already notified.
            lock (_gate)
            {
                // Counts as handled only if the quarter was already reported, the epoch is
                // unchanged and the slot was not replaced while outside the lock; any of those
                // changing means this observation was neither reported nor covered.
                suppressedBySiblingCapture = quarterAlreadyReported && _epoch == epoch && ReferenceEquals(_slots[(int)signal], slot);
            }
            return suppressedBySiblingCapture;
        }

        // A capture that throws leaves reported false; finally still clears InFlight so the class
        // can be reported later.
        bool reported = false;
        try { reported = capture(report.Value); }
        finally
        {
            lock (_gate)
            {
                // A slot replaced during the capture (new epoch, or the clock stepping back)
                // belongs to a fresh period, so its state is left alone and the result is reported
                // as false.
                if (ReferenceEquals(_slots[(int)signal], slot))
                {
                    slot.InFlight = false;
                    if (reported)
                        slot.LastReport = now;
                }
                else reported = false;
            }
        }

        return reported;
    }

    /// <summary>
    /// One process instance owns the slots: a new epoch retires the old one wholesale so per-PID
    /// churn (every Agent restart) cannot accumulate, and a strictly older epoch is refused so a
    /// crash-loop's slow tail cannot reopen an already-retired slot.
    /// </summary>
    private bool AcceptEpoch((long StampMs, long Pid) epoch)
    {
        if (_epoch is { } current)
        {
            // Epochs are ordered by stamp and then by PID, so (100, 7) refuses (100, 5) and (99,
            // 9) but accepts (100, 8).
            if (epoch.StampMs < current.StampMs || (epoch.StampMs == current.StampMs && epoch.Pid < current.Pid))
                return false;
            // A newer epoch clears every slot, so counts from a previous process never carry into
            // a report.
            if (epoch != current)
                Array.Clear(_slots);
        }

        _epoch = epoch;
        return true;
    }

    private sealed class Slot(long now)
    {
        internal readonly long FirstSeen = now;
        internal long LastSeen = now;
        internal long Observations;
        internal long? LastReport;
        internal long? LastBreadcrumb;
        internal bool InFlight;
    }
}
