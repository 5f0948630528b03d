/*
 * Lets at most one notice per key through in each ten-minute window and counts the rest. Two
 * concurrent maps hold each key's last entry time and its running suppressed count. A
 * compare-and-swap retry loop means concurrent callers for one key see a single winner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Ten-minute reminder windows for paused transfers. The first occurrence in
/// a window is the only operator-visible notice; later occurrences are
/// suppressed and counted.
/// </summary>
internal static class TransferNoticeGate
{
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private static readonly ConcurrentDictionary<string, long> LastByKey =
        new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, long> SuppressedByKey =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Milliseconds, in the same units as Window.TotalMilliseconds.
    /// </summary>
    internal static Func<long> Clock { get; set; } = () => Environment.TickCount64;

    internal static bool TryEnter(string key)
    {
        long now = Clock();
        while (true)
        {
            if (!LastByKey.TryGetValue(key, out long previous))
            {
                // Lost the race to add, so loop and read the winner's time.
                if (!LastByKey.TryAdd(key, now)) continue;
                return true;
            }
            // Example: an entry at 1,000 ms suppresses a call at 600,999 ms (gap 599,999), while a
            // call at 601,000 ms passes.
            if (now - previous < (long)Window.TotalMilliseconds)
            {
                SuppressedByKey.AddOrUpdate(key, 1L, (_, n) => n + 1);
                return false;
            }
            // Succeeds only if no other thread reopened the window first; otherwise loop, and the
            // call is then suppressed.
            if (LastByKey.TryUpdate(key, now, previous)) return true;
        }
    }

    internal static long Suppressed(string key)
        => SuppressedByKey.TryGetValue(key, out long n) ? n : 0;
}
