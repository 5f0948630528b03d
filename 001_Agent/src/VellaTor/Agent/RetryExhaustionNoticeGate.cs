using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Lets one retry-exhaustion notice a message through to telemetry per window; repeats inside the
/// window become breadcrumbs, so an outage does not flood telemetry.
/// </summary>
internal static class RetryExhaustionNoticeGate
{
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(30);

    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastCaptured = new(StringComparer.Ordinal);

    internal static bool ShouldCapture(string message) => ShouldCapture(message, DateTimeOffset.UtcNow);

    internal static bool ShouldCapture(string message, DateTimeOffset now)
    {
        while (true)
        {
            if (!LastCaptured.TryGetValue(message, out var last))
            {
                if (LastCaptured.TryAdd(message, now)) return true;
                continue;
            }
            if (now - last < Window) return false;
            if (LastCaptured.TryUpdate(message, now, last)) return true;
        }
    }
}
