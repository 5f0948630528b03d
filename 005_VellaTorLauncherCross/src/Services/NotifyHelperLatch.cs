using System;
using System.Threading;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// After a delivering attempt finds the helper missing, the helper should not be probed
/// again until the back-off window has passed, so an uninstalled helper is not probed on every
/// tick. The deadline is held in memory only.
/// </summary>
internal sealed class NotifyHelperLatch
{
    private readonly TimeSpan _window;
    private long _untilTicks;
    private int _reported;

    public NotifyHelperLatch(TimeSpan window)
    {
        _window = window;
    }

    /// <summary>True once the back-off window has passed and the helper may be probed again; read with this tick's <c>now</c>.</summary>
    internal bool IsOpen(DateTimeOffset now) =>
        now.UtcTicks >= Interlocked.Read(ref _untilTicks);

    /// <summary>
    /// Starts a new back-off window and returns true on the single call that must surface the
    /// helper's absence. No matter how many ticks run concurrently, only one of them reports;
    /// later calls only extend the window.
    /// </summary>
    internal bool MarkMissing(DateTimeOffset now)
    {
        // Each call pushes the deadline to now plus the window, so a window of 5 minutes marked at
        // 10:00 keeps IsOpen false until 10:05.
        Interlocked.Exchange(ref _untilTicks, now.UtcTicks + _window.Ticks);
        // The flag is never reset here, so only the first MarkMissing over the latch's lifetime
        // returns true.
        return Interlocked.Exchange(ref _reported, 1) == 0;
    }
}
