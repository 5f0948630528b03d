namespace VellaTor.Agent;

/// <summary>
/// Throttles a file watcher's <c>Error</c> event so a flood of failures triggers a bounded number
/// of reconciles, and so a known-fatal kernel limit is announced exactly once.
///
/// <para>Two clocks. An inotify limit error runs on an escalating backoff, starting at
/// <see cref="InitialBackoff"/> and doubling up to <see cref="MaxBackoff"/>; errors that arrive
/// while the backoff is running are counted and deferred. Any other watcher error is coalesced
/// within <see cref="OverflowCoalesce"/>, and is reported once per exception type until the errors
/// go quiet for <see cref="QuietReset"/>.</para>
///
/// <para>A deferred error is not lost: <see cref="TryTakeDeferred"/> hands the owed reconcile back
/// once its wait has passed.</para>
/// </summary>
internal sealed class SyncWatcherErrorThrottle
{
    /// <summary>First backoff step: the degraded full-scan interval.</summary>
    internal static readonly TimeSpan InitialBackoff = FullScanScheduler.DegradedInterval;
    /// <summary>
    /// Cap for the doubling inotify backoff; the wait never grows past five minutes however often
    /// the limit recurs.
    /// </summary>
    internal static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    /// <summary>No error for this long starts a new run: the inotify backoff returns to its first
    /// step, and each type of other error is reported again.</summary>
    internal static readonly TimeSpan QuietReset = TimeSpan.FromMinutes(10);

    /// <summary>Other watcher errors within this window share one reconcile.</summary>
    internal static readonly TimeSpan OverflowCoalesce = TimeSpan.FromSeconds(1);

    private readonly object _gate = new();
    private DateTimeOffset _nextReconcileUtc = DateTimeOffset.MinValue;
    private DateTimeOffset? _lastErrorUtc;
    /// <summary>
    /// Starts at the first step; the observe and deferred-take paths double it, and only a quiet
    /// reset returns it to InitialBackoff.
    /// </summary>
    private TimeSpan _backoff = InitialBackoff;
    private int _suppressed;
    // Did the most recent error wait rather than run? If not, nothing remains owed.
    private bool _deferred;
    /// <summary>
    /// Set on the first inotify limit error and never cleared, so the limit is reported once for
    /// the throttle's lifetime, even across quiet resets.
    /// </summary>
    private bool _inotifyCaptured;
    private DateTimeOffset? _lastOtherErrorUtc;
    private DateTimeOffset? _lastOtherReconcileUtc;
    private int _otherSuppressed;
    private bool _otherDeferred;
    // Exception type names reported since the last quiet reset of other watcher errors.
    private readonly HashSet<string> _capturedThisStreak = new(StringComparer.Ordinal);

    /// <summary>
    /// Known-fatal kernel resource exhaustion that reconcile cannot cure: an IOException whose
    /// message names inotify, or on Linux one carrying EMFILE or ENOSPC.
    /// </summary>
    internal static bool IsInotifyLimit(Exception ex)
    {
        if (ex is not System.IO.IOException io)
            return false;

        if (io.Message.Contains("inotify", StringComparison.OrdinalIgnoreCase))
            return true;

        // Linux does not always carry the kernel message: the same limit can surface with only
        // the errno in the HResult.
        return OperatingSystem.IsLinux() && io.HResult is 24 or 28; // EMFILE, ENOSPC
    }

    /// <summary>
    /// What to do with one watcher error. Thread-safe; called from the pump thread.
    ///
    /// <para><paramref name="now"/> is a parameter rather than <see cref="DateTimeOffset.UtcNow"/>
    /// so a test can place a burst on a clock it controls.</para>
    /// </summary>
    public Decision Observe(Exception ex, DateTimeOffset now)
    {
        bool inotifyLimit = IsInotifyLimit(ex);

        lock (_gate)
        {
            if (!inotifyLimit)
            {
                // A gap of QuietReset or more since the last other error, or no earlier error at
                // all, starts a new streak so each type is reported again.
                if (_lastOtherErrorUtc is not { } lastOther || now - lastOther >= QuietReset)
                    _capturedThisStreak.Clear();
                _lastOtherErrorUtc = now;

                // Add returns false for a name already seen this streak, so Capture is true only
                // for the first error of each type; a null exception counts under one shared name.
                bool capture = _capturedThisStreak.Add(ex?.GetType().Name ?? "unknown");

                // Inside the coalesce window: count the error and owe a reconcile for
                // TryTakeDeferred, instead of running another scan now.
                if (_lastOtherReconcileUtc is { } lastReconcile && now - lastReconcile < OverflowCoalesce)
                {
                    _otherSuppressed++;
                    _otherDeferred = true;
                    return new Decision(
                        ReconcileNow: false, InotifyLimit: false,
                        capture, 0, InitialBackoff);
                }

                _lastOtherReconcileUtc = now;
                // The count of errors folded into this reconcile is handed to the caller and the
                // counter restarts at zero.
                int otherSuppressed = _otherSuppressed;
                _otherSuppressed = 0;
                _otherDeferred = false;
                return new Decision(
                    ReconcileNow: true, InotifyLimit: false,
                    capture, otherSuppressed, InitialBackoff);
            }

            // Quiet for QuietReset or more, or the first inotify error ever: the backoff returns
            // to its first step and the next error runs at once.
            bool inotifyResetReady = _lastErrorUtc is not { } lt || now - lt >= QuietReset;
            if (inotifyResetReady)
            {
                _backoff = InitialBackoff;
                _nextReconcileUtc = DateTimeOffset.MinValue;
            }

            _lastErrorUtc = now;

            // A reset leaves the deadline at MinValue, so the first error of a run always
            // reconciles immediately.
            bool inotifyReconcileNow = now >= _nextReconcileUtc;
            int inotifySuppressed = 0;

            if (inotifyReconcileNow)
            {
                // Not the first error of the run: the last catch-up did not cure it, so this one
                // gets the longer wait.
                if (_nextReconcileUtc != DateTimeOffset.MinValue)
                    _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaxBackoff.Ticks));

                // Set BEFORE the caller starts the scan, so an error the scan itself provokes
                // lands inside this window.
                _nextReconcileUtc = now + _backoff;

                inotifySuppressed = _suppressed;
                _suppressed = 0;
                _deferred = false;
            }
            else
            {
                // Inside the backoff window: counted and marked owed; the deadline is left alone
                // so the wait does not stretch.
                _suppressed++;
                _deferred = true;
            }

            // Captured is true only on the very first inotify error this instance sees.
            bool first = !_inotifyCaptured;
            _inotifyCaptured = true;

            return new Decision(
                ReconcileNow: inotifyReconcileNow, InotifyLimit: true,
                first, inotifySuppressed, _backoff);
        }
    }

    /// <summary>
    /// Takes a reconcile owed by a deferred error once its wait has passed.
    /// </summary>
    /// <param name="announce">True when a deferred error other than an inotify limit is taken.</param>
    public bool TryTakeDeferred(DateTimeOffset now, out bool announce, out int suppressed, out TimeSpan backoff)
    {
        lock (_gate)
        {
            announce = false;
            suppressed = 0;
            // Reports the current backoff even when nothing is due, so callers always get a value.
            backoff = _backoff;

            // An owed inotify reconcile waits for the same deadline an immediate one would.
            bool inotifyDue = _deferred && now >= _nextReconcileUtc;
            bool otherDue = _otherDeferred &&
                (_lastOtherReconcileUtc is not { } lastOther || now - lastOther >= OverflowCoalesce);

            if (!inotifyDue && !otherDue)
                return false;

            if (inotifyDue)
            {
                // Taking an owed reconcile counts as a failed catch-up: e.g. a 5 minute cap
                // reached from a 1 minute step takes 1, 2, 4, then stays at 5.
                _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaxBackoff.Ticks));
                _nextReconcileUtc = now + _backoff;
                backoff = _backoff;
                suppressed += _suppressed;
                _suppressed = 0;
                _deferred = false;
            }

            // When both are due, the suppressed counts add up into one reconcile and the reported
            // backoff is InitialBackoff.
            if (otherDue)
            {
                _lastOtherReconcileUtc = now;
                announce = true;
                backoff = InitialBackoff;
                suppressed += _otherSuppressed;
                _otherSuppressed = 0;
                _otherDeferred = false;
            }

            return true;
        }
    }

    /// <summary>The backoff the next inotify limit error will run under.</summary>
    public TimeSpan CurrentBackoff { get { lock (_gate) return _backoff; } }

    /// Result of observing one error.
    internal readonly record struct Decision(
        bool ReconcileNow, bool InotifyLimit, bool Capture, int Suppressed, TimeSpan Backoff);
}
