namespace VellaTor.Agent;

using System.Collections.Generic;

// Presentation deduplication for the direct agent-local
// UploadRefusal[Unattributed] path: each relative path is reported at
// most once in any 30-minute period.
internal static class UnattributedUploadRefusalNotices
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(30);
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateTimeOffset> LastReported =
        new(StringComparer.Ordinal);

    internal static bool ShouldReport(string relativePath, DateTimeOffset now)
    {
        lock (Gate)
        {
            // A repeat inside the window is suppressed. For example, a path reported at 10:00 is
            // suppressed at 10:29 and reported again at 10:30.
            if (LastReported.TryGetValue(relativePath, out var previous)
                && now - previous < Window)
                return false;

            // Cardinality cap: never grow unbounded under many distinct
            // refusals, preferring a rare repeated bounded notice over
            // unbounded memory.
            if (LastReported.Count >= 1024)
                LastReported.Clear();
            // The timestamp moves only when a notice is reported, so the window runs from the last
            // notice, not from the last refusal.
            LastReported[relativePath] = now;
            return true;
        }
    }
}
