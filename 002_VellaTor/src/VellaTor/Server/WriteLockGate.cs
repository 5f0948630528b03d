using System.Diagnostics;
using Serilog;

namespace VellaTor.Server;

/// <summary>
/// Raised when a write lock cannot be acquired in the configured window. The handler maps it to a
/// <c>503 Service Unavailable</c>: the cause is server-side (lock contention or a wedged holder),
/// never an attacker-controlled condition, and the client can retry.
/// </summary>
public sealed class WriteLockBusyException : Exception
{
    public WriteLockBusyException(string label, TimeSpan waited, bool holderWedged)
        : base(Describe(label, waited, holderWedged))
    {
        Label = label;
        Waited = waited;
        HolderWedged = holderWedged;
    }

    public string Label { get; }

    public TimeSpan Waited { get; }

    /// <summary>
    /// True when no other request completed an acquisition while this one waited: the lock is
    /// genuinely stuck. False when the lock kept turning over — the server is busy, not stuck.
    /// </summary>
    public bool HolderWedged { get; }

    private static string Describe(string label, TimeSpan waited, bool holderWedged)
    {
        // Selects the message text only; HolderWedged carries the same flag for the handler.
        if (holderWedged)
        {
            return $"Write lock '{label}' not acquired within {waited.TotalSeconds:0.#}s; no other request "
                + "completed an acquisition during the wait, so a holder is wedged.";
        }

        return $"Write lock '{label}' not acquired within {waited.TotalSeconds:0.#}s; the lock kept "
            + "turning over during the wait, so this is write contention, not a wedged holder.";
    }
}

/// <summary>
/// The file service's global write lock (or the device registry's), with a bounded acquisition
/// wait.
///
/// An unbounded <c>semaphore.Wait()</c> wedges every mutation server-wide if one holder stalls—and
/// a request with no cancellation token can never give up waiting. This waits at most
/// <see cref="ServerLimits.ServerWriteLockTimeout" />, then fails the request rather than the
/// server.
///
/// When the wait runs out, whether the lock turned over during the wait decides how the failure
/// is reported: as a wedged holder if no other acquisition completed, otherwise as write
/// contention.
/// </summary>
public sealed class TimedSemaphore
{
    // Process uptime, not wall time: a wall-clock step adjustment must not read as lock progress.
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();

    private readonly SemaphoreSlim _sem;
    private readonly TimeSpan _timeout;
    private readonly string _label;

    // Monotonic tick stamp of the last lock acquisition; -1 before the first.
    private long _lastAcquiredMonotonicTicks = -1L;

    public TimedSemaphore(int initialCount, TimeSpan timeout, string label)
    {
        // Max count equals the initial count, so a surplus Release throws SemaphoreFullException
        // instead of admitting an extra holder.
        _sem = new SemaphoreSlim(initialCount, initialCount);
        _timeout = timeout;
        _label = label;
    }

    /// <summary>
    /// Waits up to the configured timeout for the lock. Throws <see cref="WriteLockBusyException" />, not
    /// <see cref="OperationCanceledException" />: this wait has no caller cancellation token, so a timeout
    /// here is server-side lock trouble — and it must never be mistaken for a client disconnect.
    /// </summary>
    public async Task WaitAsync()
    {
        // Compared against acquisition stamps from the same uptime clock; the local Stopwatch only
        // measures the reported wait.
        var waitStartTicks = s_clock.Elapsed.Ticks;
        var waited = Stopwatch.StartNew();

        // A false result means the full timeout elapsed with no permit; the stamp is written only
        // on success, so a failed wait never counts as progress.
        var acquired = await _sem.WaitAsync(_timeout).ConfigureAwait(false);
        if (acquired)
        {
            Interlocked.Exchange(ref _lastAcquiredMonotonicTicks, s_clock.Elapsed.Ticks);
            return;
        }

        waited.Stop();

        // No other request completed an acquisition since this wait began: the holder is wedged.
        // Otherwise the lock changed hands during the wait and this is contention.
        var holderWedged = Interlocked.Read(ref _lastAcquiredMonotonicTicks) < waitStartTicks;

        Log.Error(
            "Write lock {Label} acquisition timed out after {Seconds:0.#}s — {Cause}; failing the request with 503.",
            _label,
            waited.Elapsed.TotalSeconds,
            holderWedged ? "a holder is wedged" : "write contention, the lock kept turning over");
        // Thrown only after logging, so every 503 from this lock has a matching error entry naming
        // its cause.
        throw new WriteLockBusyException(_label, waited.Elapsed, holderWedged);
    }

    /// <summary>
    /// Must be called once per successful WaitAsync and never after a timeout, which acquired
    /// nothing.
    /// </summary>
    public void Release() => _sem.Release();
}
