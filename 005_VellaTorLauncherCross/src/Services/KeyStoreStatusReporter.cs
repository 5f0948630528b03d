namespace VellaTor.Launcher.Cross.Services;

using System.Diagnostics;
using System.Net;

/// <summary>
/// Keeps this device's key-store answer at the relay current, and nothing more.
///
/// The value is re-sent when it changes, when it is learned, and at a low unconditional
/// cadence after that. An older relay answers 404/405 for the route; that is remembered for an
/// hour rather than retried, and it is the one condition allowed to stop reporting, because
/// there is nowhere to report to. Failed attempts back off exponentially.
/// </summary>
internal sealed class KeyStoreStatusReporter
{
    internal const string Route = "/me/key-store-status";

    /// <summary>
    /// Unconditional re-assertion period while the facility is reported blocked.
    /// </summary>
    internal static readonly TimeSpan RefreshPeriod = TimeSpan.FromMinutes(5);

    internal static readonly TimeSpan RetryBase = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan RetryCap = TimeSpan.FromMinutes(10);

    /// <summary>How long an older relay's refusal is believed before the route is asked again.</summary>
    internal static readonly TimeSpan UnsupportedRecheck = TimeSpan.FromHours(1);

    /// <summary>Performs one attempt; the status code is null when there was no answer at all.</summary>
    internal delegate Task<HttpStatusCode?> Sender(
        string relay, bool blocked, Func<bool> stillCurrent, CancellationToken ct);

    private readonly Sender _send;
    private readonly Action<string, string>? _notice;
    private readonly Func<TimeSpan> _now;
    private readonly Func<DateTimeOffset> _wallNow;

    // Everything below is read and written under _gate. One send loop runs at a time.
    private readonly object _gate = new();
    private string? _scope;
    private string? _relay;
    private bool? _desired;
    private bool? _reported;
    private TimeSpan? _unsupportedUntil;
    private bool _running;
    private bool _failureNoticed;
    private TimeSpan _reportedAt;
    private DateTimeOffset _reportedAtWall;
    private TimeSpan? _retryAt;
    private int _failures;

    /// <summary>
    /// The predicate supplied with the latest observation, handed to the sender so it can tell
    /// whether that observation is still current.
    /// </summary>
    private Func<bool> _stillCurrent = () => true;

    internal KeyStoreStatusReporter(
        Sender send,
        Action<string, string>? notice = null,
        Func<TimeSpan>? now = null,
        Func<DateTimeOffset>? wallNow = null)
    {
        _wallNow = wallNow ?? (() => DateTimeOffset.UtcNow);
        _send = send;
        _notice = notice;
        if (now is null)
        {
            // Per reporter rather than static, so instances do not share a clock.
            var clock = Stopwatch.StartNew();
            // Monotonic elapsed time is immune to wall-clock jumps; the wall clock is still
            // checked separately in RefreshDue.
            now = () => clock.Elapsed;
        }

        _now = now;
    }

    /// <summary>
    /// Whether a send should be attempted at all. Read under the lock.
    /// </summary>
    private bool CanSend(TimeSpan now)
    {
        if (_unsupportedUntil is { } until && now < until)
        {
            return false;
        }

        if (_retryAt is { } at && now < at)
        {
            return false;
        }

        // Sends when the relay's value differs from the desired one, and re-asserts only "blocked"
        // every five minutes; "not blocked" is sent once.
        return _reported != _desired || (_desired == true && RefreshDue(now));
    }

    /// <summary>
    /// The refresh is due once either the monotonic clock or the wall clock says the period has
    /// passed since the last successful report.
    /// </summary>
    private bool RefreshDue(TimeSpan now) =>
        now - _reportedAt >= RefreshPeriod || _wallNow() - _reportedAtWall >= RefreshPeriod;

    /// <summary>
    /// Records the latest observation and, unless a send loop is already running, sends until
    /// the relay holds the desired value. A caller that finds a loop running only records its
    /// observation; the loop checks once more before it exits.
    ///
    /// The scope is part of the identity: if it changed, nothing recorded for the old one
    /// applies, including an older relay's refusal.
    /// </summary>
    internal async Task ObserveAsync(
        string scope,
        string relay,
        bool blocked,
        CancellationToken ct = default,
        Func<bool>? stillCurrent = null,
        Func<bool>? isCurrent = null)
    {
        // isCurrent is the window's name for stillCurrent; both must hold when both are given.
        if (isCurrent is not null)
        {
            var given = stillCurrent;
            stillCurrent = given is null ? isCurrent : () => given() && isCurrent();
        }
        lock (_gate)
        {
            // A new scope forgets the reported value, the backoff and any unsupported-route
            // verdict, since those were facts about the old identity.
            if (!string.Equals(_scope, scope, StringComparison.Ordinal))
            {
                _scope = scope;
                _reported = null;
                _unsupportedUntil = null;
                _failureNoticed = false;
                _retryAt = null;
                _failures = 0;
            }

            _relay = relay;
            _stillCurrent = stillCurrent ?? (() => true);

            _desired = blocked;

            // A running loop re-checks CanSend before exiting, so recording the desired value here
            // is enough for it to be sent.
            if (_running || !CanSend(_now()))
            {
                return;
            }

            _running = true;
        }

        while (true)
        {
            string sendScope;
            bool want;
            string relayUrl;
            Func<bool> current;
            lock (_gate)
            {
                // Every exit from the loop clears _running under the lock, either here or in Fail,
                // so a later observation can start a new loop.
                if (!CanSend(_now()))
                {
                    _running = false;
                    break;
                }

                // Inputs are copied under the lock because the send runs without it and
                // observations may change them meanwhile.
                sendScope = _scope!;
                relayUrl = _relay!;
                current = _stillCurrent;
                want = _desired!.Value;
            }

            HttpStatusCode? status;
            try
            {
                status = await _send(relayUrl, want, current, ct);
            }
            catch (Exception ex)
            {
                if (Fail(sendScope, "exception " + ex.GetType().Name, "key-store-status-report-exception"))
                {
                    continue;
                }

                break;
            }

            lock (_gate)
            {
                // A result for an older scope is discarded, including success, so it never marks
                // the new scope as reported.
                if (!string.Equals(_scope, sendScope, StringComparison.Ordinal))
                {
                    // A different identity's `want` is an unrelated fact; the loop notices on
                    // its next pass and reports the current desired value.
                    continue;
                }

                if (status is null)
                {
                    // No answer stops the loop with no backoff; the next observation retries.
                    _running = false;
                    break;
                }

                int code = (int)status;
                if (code is >= 200 and < 300)
                {
                    // Records what was actually sent, not the current desired value, so a change
                    // made during the send is still sent on the next pass.
                    _reported = want;
                    _reportedAt = _now();
                    _reportedAtWall = _wallNow();
                    _failureNoticed = false;
                    _retryAt = null;
                    _failures = 0;
                    continue;
                }

                if (status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
                {
                    // The relay answered, but has no such route: an older deployment, for which
                    // nothing here is a mistake and was never going to succeed.
                    _unsupportedUntil = _now() + UnsupportedRecheck;
                    _running = false;
                    break;
                }
            }

            if (!Fail(sendScope, $"HTTP {(int)status}", $"key-store-status-report-http-{(int)status}"))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Records a failed attempt: backs off exponentially up to <see cref="RetryCap"/> and raises
    /// the notice once until the next success. Returns true only when the scope changed in the
    /// meantime, so the loop continues with the current one.
    /// </summary>
    private bool Fail(string scope, string cause, string fingerprint)
    {
        bool speak;
        lock (_gate)
        {
            if (!string.Equals(_scope, scope, StringComparison.Ordinal))
            {
                // Returning true lets the loop continue for the new scope without recording a
                // failure against it.
                return true;
            }

            _running = false;
            speak = !_failureNoticed;
            _failureNoticed = true;

            // Capped at 16 so the shift cannot overflow: 30 s << 15 is far above the cap. Example:
            // failures 1, 2, 3, 5 give 30 s, 60 s, 120 s, then 480 s; from the sixth on, 10
            // minutes.
            _failures = Math.Min(_failures + 1, 16);
            var backoff = RetryBase.Ticks << (_failures - 1);
            var after = TimeSpan.FromTicks(Math.Min(RetryCap.Ticks, backoff));
            _retryAt = _now() + after;
        }

        if (speak)
        {
            // Invoked outside the lock, so a notice handler that calls back into the reporter
            // cannot deadlock.
            _notice?.Invoke(
                "Reporting this device's key-store state to the relay did not go through "
                + $"({cause}); a sender's waiting row will not say why its file has not arrived.",
                fingerprint);
        }

        return false;
    }
}
