using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Turns a downloaded candidate into the local file. Integrity failures found on the way are
/// reported as poison, once per object and reason per process, so a bad object that is retried
/// every cycle does not flood the log and telemetry.
/// </summary>
internal static class DownloadCandidateFinalizer
{
    private static readonly ConcurrentDictionary<string, byte> PoisonNoticed = new(StringComparer.Ordinal);

    /// <summary>Logs <paramref name="message" /> and raises one telemetry notice, the first time this object and reason are seen.</summary>
    internal static void CapturePoisonNoticeOnce(string id, string reason, string message)
    {
        if (!PoisonNoticed.TryAdd(id + "\n" + reason, 0))
            return;
        Console.WriteLine(message);
        Telemetry.CaptureNotice(message, "agent-download-poison", "agent-download-poison-" + reason);
    }
}
