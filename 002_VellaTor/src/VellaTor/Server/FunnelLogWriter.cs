using System.Threading.Channels;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

/// <summary>
/// Serialises funnel-log disk I/O onto one background task over a bounded channel.
///
/// The request path only does a non-blocking bounded-queue enqueue; this pump owns
/// the file writes and gives the roll callback a chance to run before each batch.
///
/// DROP, DON'T BLOCK: the queue is bounded. When it is full the event is dropped and
/// counted, never awaited. Funnel logging is best-effort by design — a full queue
/// means storage already fell badly behind, and backpressuring the request path in
/// the name of preserving a log line is exactly the failure this class avoids.
/// </summary>
internal sealed class FunnelLogWriter
{
    /// <summary>
    /// Default queue depth: large enough to ride out a real write stall (an SD card
    /// rewriting a block, a filesystem dirty-writeback) without losing lines, small
    /// enough that a genuine backlog surfaces as a counted drop within seconds.
    /// </summary>
    internal const int DefaultCapacity = 4096;

    /// <summary>
    /// Caps one append at 256 lines. Draining a full 4096-line queue therefore takes at least 16
    /// appends, each preceded by a roll check.
    /// </summary>
    private const int MaxLinesPerBatch = 256;

    private static readonly TimeSpan DropNoticeWindow = TimeSpan.FromMinutes(5);

    private readonly string _path;
    private readonly Action<string> _rollIfOversize;
    private readonly Channel<string> _queue;
    private readonly Task _pump;
    private long _dropped;
    private long _written;
    /// <summary>
    /// Tick count of the last drop notice. Starting at 0 means the first drop always notifies.
    /// </summary>
    private long _lastDropNoticeTicks;

    /// <param name="path">Final log file.</param>
    /// <param name="rollIfOversize">
    /// Invoked on the pump thread right before each append, so only it can ever touch
    /// the file concurrently with writes. It may roll or do nothing, at its own discretion.
    /// </param>
    internal FunnelLogWriter(string path, Action<string> rollIfOversize, int capacity = DefaultCapacity)
    {
        _path = path;
        _rollIfOversize = rollIfOversize;
        // Single reader (the pump), many writers (any webserver thread). Wait — not
        // DropWrite — because the drop decision must be ours to count, and
        // TryEnqueue's false return is that decision made exactly once, visibly.
        _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(Math.Max(1, capacity))
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
        // The pump starts in the constructor, so lines are written as soon as they are accepted.
        _pump = Task.Run(PumpAsync);
    }

    /// <summary>Lines dropped because the queue was full. The SD-card early warning.</summary>
    internal long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>Lines durably handed to the OS. Lets tests await the pump deterministically.</summary>
    internal long Written => Interlocked.Read(ref _written);

    /// <summary>
    /// Non-blocking. Returns false — and counts the drop — when the queue is full or
    /// the writer has stopped accepting.
    /// </summary>
    internal bool TryEnqueue(string line)
    {
        if (_queue.Writer.TryWrite(line))
        {
            return true;
        }

        // Incremented before the notice, so the reported total includes this line.
        var count = Interlocked.Increment(ref _dropped);
        // Rate-limited so a prolonged stall cannot become a notice storm through
        // exactly the telemetry path the stall is already pressuring.
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastDropNoticeTicks);
        // The compare-exchange lets only one concurrent dropper win a given window. The others
        // skip the notice, but their drops are still counted.
        if (now - last >= DropNoticeWindow.Ticks && Interlocked.CompareExchange(ref _lastDropNoticeTicks, now, last) == last)
        {
            Telemetry.CaptureNotice($"funnel.log writer queue full or stopped; {count} event(s) dropped so far", "server-funnel",
                "funnel-log-queue-drop");
        }

        return false;
    }

    /// <summary>
    /// Stops accepting, then waits up to <paramref name="timeout"/> for the backlog to
    /// drain.
    /// </summary>
    internal async Task StopAsync(TimeSpan timeout)
    {
        // Completing the writer makes later TryEnqueue calls fail and count as drops. It also lets
        // WaitToReadAsync return false once the backlog is empty, which ends the pump.
        _queue.Writer.TryComplete();
        // On timeout, WaitAsync throws TimeoutException while the pump keeps running.
        await _pump.WaitAsync(timeout);
    }

    private async Task PumpAsync()
    {
        var batch = new System.Text.StringBuilder();
        while (await _queue.Reader.WaitToReadAsync())
        {
            batch.Clear();
            var lines = 0;
            // Coalesce the whole backlog into one append, capped so a single batch is
            // not unboundedly large after a long stall.
            while (lines < MaxLinesPerBatch && _queue.Reader.TryRead(out var line))
            {
                // Lines are appended verbatim, so each line must carry its own newline.
                batch.Append(line);
                lines++;
            }

            try
            {
                // The roll check runs before every append, so it sees the size left by all
                // previous batches.
                _rollIfOversize(_path);
                await File.AppendAllTextAsync(_path, batch.ToString());
                // Counted only after a successful append, so a failed batch is never also counted
                // as written.
                Interlocked.Add(ref _written, lines);
            }
            catch (Exception e)
            {
                // Losing a batch is acceptable; killing the pump over transient IO is not.
                // Counted as dropped so SD-card pressure is visible rather than silent.
                Interlocked.Add(ref _dropped, lines);
                Telemetry.CaptureError("funnel.log IO error — event dropped", e);
            }
        }
    }
}
