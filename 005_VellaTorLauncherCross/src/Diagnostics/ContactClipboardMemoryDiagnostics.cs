/*
 * Logs contact-clipboard send memory counters at most once every 60 seconds, with at most one
 * write in flight. Poll takes the snapshot on the calling thread and hands formatting and the
 * DiagLog write to the thread pool. A 0/1 flag claimed by compare-exchange blocks overlapping
 * writes and is cleared on every path that ends a write or abandons one.
 */
using System.Diagnostics;
using System.Threading;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Owns only bounded high-water diagnostics. File I/O runs on the ThreadPool,
/// so diagnostics never executes model or renderer projections.
/// </summary>
internal static class ContactClipboardMemoryDiagnostics
{
    private static long _nextTimestamp;
    private static int _writing;

    internal static void Poll()
    {
        long now = Stopwatch.GetTimestamp();
        // Returns early when the interval has not elapsed or another write still holds the flag.
        if (now < Volatile.Read(ref _nextTimestamp)
            || Interlocked.CompareExchange(ref _writing, 1, 0) != 0)
            return;

        // Stopwatch.Frequency is ticks per second, so this schedules the next poll 60 seconds
        // ahead.
        Volatile.Write(ref _nextTimestamp, now + (60L * Stopwatch.Frequency));
        try
        {
            ContactClipboardSendMemorySnapshot snapshot = ContactClipboardSendLease.MemorySnapshot;
            if (!ThreadPool.QueueUserWorkItem(value =>
                {
                    try { DiagLog.Write(Format(value)); }
                    finally { Volatile.Write(ref _writing, 0); }
                }, snapshot, preferLocal: false))
            {
                // If queueing is refused, the flag is cleared here, since the work item will never
                // run to clear it.
                Volatile.Write(ref _writing, 0);
            }
        }
        catch
        {
            Volatile.Write(ref _writing, 0);
        }
    }

    internal static string Format(ContactClipboardSendMemorySnapshot value)
        => $"[MEMORY][CONTACT-SEND] retained_offers={value.RetainedOffers} "
           + $"retained_ciphertext_bytes={value.RetainedCiphertextBytes} "
           + $"inflight_offers={value.InFlightOffers} inflight_ciphertext_bytes={value.InFlightCiphertextBytes} "
           + $"reserved_offers={value.ReservedOffers} reserved_bytes={value.ReservedBytes}";
}
