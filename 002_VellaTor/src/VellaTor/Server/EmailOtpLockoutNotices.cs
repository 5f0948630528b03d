using System.Collections.Concurrent;

namespace VellaTor.Server;

/// <summary>
/// Throttles the telemetry notice sent when an e-mail code lockout refuses a verify: at most one
/// notice per purpose (sign-in, device join, ...) in each <see cref="Interval"/>, so a client that
/// keeps retrying a locked-out address cannot flood the telemetry with the same notice.
/// </summary>
internal static class EmailOtpLockoutNotices
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastCapturedAtUtc = new(StringComparer.Ordinal);

    /// <summary>
    /// True when no notice for <paramref name="purpose"/> was captured in the last
    /// <see cref="Interval"/>; the capture time is then recorded, so a racing caller gets false.
    /// </summary>
    internal static bool ShouldCapture(string? purpose, DateTimeOffset nowUtc)
    {
        var key = purpose ?? string.Empty;
        while (true)
        {
            if (!LastCapturedAtUtc.TryGetValue(key, out var last))
            {
                if (LastCapturedAtUtc.TryAdd(key, nowUtc))
                    return true;
                continue;
            }

            if (nowUtc - last < Interval)
                return false;
            if (LastCapturedAtUtc.TryUpdate(key, nowUtc, last))
                return true;
        }
    }
}
