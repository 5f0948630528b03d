namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Observations is the count in the current episode; ObservedFor is the time from its first to its
/// latest observation.
/// </summary>
internal readonly record struct TransientNetworkReport(
    TransientNetworkOperation Operation,
    long Observations,
    TimeSpan ObservedFor);

/// <summary>
/// Monotonic, bounded aggregation for transport-shaped poll/probe failures.
/// </summary>
internal sealed class TransientNetworkEpisodes
{
    /// <summary>
    /// Reporting starts 10 minutes into an episode and repeats at most every 30 minutes;
    /// breadcrumbs are sent at most every 2 minutes.
    /// </summary>
    internal static readonly TimeSpan PersistentAfter = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan QuietResetAfter = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan ReminderAfter = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan BreadcrumbAfter = TimeSpan.FromMinutes(2);

    private sealed class Episode
    {
        internal readonly long FirstSeen;
        internal long LastSeen;
        internal long Observations;
        internal long? LastBreadcrumb;
        internal long? LastReport;
        internal bool InFlight;
        public Episode(long now) { FirstSeen = now; LastSeen = now; }
    }

    private readonly object _gate = new();
    /// <summary>
    /// One slot per operation, indexed by the enum value, so the enum values must be 0 to Count-1.
    /// </summary>
    private readonly Episode?[] _episodes =
        new Episode?[Enum.GetValues<TransientNetworkOperation>().Length];
    /// <summary>
    /// The clock is expected to be monotonic in milliseconds; a value that goes backward starts a
    /// new episode.
    /// </summary>
    private readonly Func<long> _milliseconds;
    private (long Configuration, long Registration)? _epoch;

    internal TransientNetworkEpisodes(Func<long> milliseconds) => _milliseconds = milliseconds;

    internal void Observe(
        TransientNetworkOperation operation,
        (long Configuration, long Registration) epoch,
        Func<TransientNetworkReport, bool> capture,
        Action<string> breadcrumb)
    {
        Episode episode;
        TransientNetworkReport report;
        long now;
        var emitBreadcrumb = false;
        TransientNetworkReport? reportToCapture = null;
        lock (_gate)
        {
            // Observations from an older configuration or registration epoch are ignored.
            if (!AcceptEpoch(epoch)) return;
            now = _milliseconds();

            var operationIndex = (int)operation;
            var existing = _episodes[operationIndex];
            // Restage and change-wait observations are already aggregated by their callers,
            // so they do not use the quiet-period reset.
            if (existing is null || now < existing.LastSeen
                || (operation is not TransientNetworkOperation.RestagePoll
                    and not TransientNetworkOperation.ChangeWait
                    && now - existing.LastSeen >= QuietResetAfter.TotalMilliseconds))
                _episodes[operationIndex] = existing = new(now);

            episode = existing;
            episode.LastSeen = now;
            // The count saturates at long.MaxValue instead of overflowing.
            if (episode.Observations < long.MaxValue) episode.Observations++;
            emitBreadcrumb = episode.LastBreadcrumb is not { } breadcrumbAt
                || now - episode.LastBreadcrumb!.Value >= BreadcrumbAfter.TotalMilliseconds;
            if (emitBreadcrumb) episode.LastBreadcrumb = now;

            // InFlight keeps a second report from starting while a capture is still running
            // outside the lock.
            if (!episode.InFlight
                && now - episode.FirstSeen >= PersistentAfter.TotalMilliseconds
                && (episode.LastReport is not { } lastReport
                    || now - episode.LastReport.Value >= ReminderAfter.TotalMilliseconds))
            {
                episode.InFlight = true;
                report = new(operation, episode.Observations,
                    TimeSpan.FromMilliseconds(now - episode.FirstSeen));
                reportToCapture = report;
            }
        }

        // Callbacks run outside the lock so they cannot block other observers; breadcrumb failures
        // are ignored.
        if (emitBreadcrumb)
            try { breadcrumb(TransientNetworkClassifier.Key(operation)); } catch { }

        if (reportToCapture is null) return;

        var captured = false;
        try
        {
            captured = capture(reportToCapture.Value);
        }
        finally
        {
            lock (_gate)
                if (ReferenceEquals(_episodes[(int)operation], episode))
                {
                    // Failed delivery remains an active retryable episode instead of leaking InFlight.
                    episode.InFlight = false;
                    // Only a successful capture starts the 30-minute reminder interval; a failed
                    // one can retry on the next observation.
                    if (captured) episode.LastReport = now;
                }
        }
    }

    internal void Recover(
        TransientNetworkOperation operation,
        (long Configuration, long Registration) epoch)
    {
        lock (_gate)
            if (AcceptEpoch(epoch)) _episodes[(int)operation] = null;
    }

    // Must be called under _gate. An observer can be delayed between its snapshot and this lock,
    // so old same-scope callbacks are equally ineligible to recover or mutate the newer scope.
    private bool AcceptEpoch((long Configuration, long Registration) epoch)
    {
        if (_epoch is { } current)
        {
            // Either dimension moving backward marks a stale observer.
            if (epoch.Configuration < current.Configuration || epoch.Registration < current.Registration)
                return false;
            // Registration and configuration are independent monotonic dimensions.
            if (epoch != current) Array.Clear(_episodes);
        }
        _epoch = epoch;
        return true;
    }
}
