using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Remembers which environment keys were already reported as unusable, so each is reported once
/// per process.
/// </summary>
internal static class EnvOverrideReportLatch
{
    private static readonly ConcurrentDictionary<string, byte> Reported = new(StringComparer.Ordinal);

    /// <summary>True the first time a key is seen, false after.</summary>
    internal static bool ShouldReport(string key) => Reported.TryAdd(key, 0);
}
