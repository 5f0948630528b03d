using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Keeps, per sync root, the local filesystem generation of the latest folder scan. Maintenance
/// reconciliation that works from that scan (rename correction) may act only while the root is
/// still there and no watcher event has moved the generation since the scan.
/// </summary>
internal static class MaintenanceReconcileGate
{
    private static readonly ConcurrentDictionary<string, long> ScanGenerations = new(StringComparer.Ordinal);

    internal static void RecordSnapshot(string rootFolder, long filesystemGeneration)
    {
        ScanGenerations[Key(rootFolder)] = filesystemGeneration;
    }

    /// <summary>
    /// True while <paramref name="rootFolder" /> exists and its generation still equals the one
    /// recorded by its latest scan. A root with no recorded scan is never current.
    /// </summary>
    internal static bool RenameCandidateStillCurrent(string rootFolder, Func<long> currentFilesystemGeneration)
    {
        if (!ScanGenerations.TryGetValue(Key(rootFolder), out var scanned))
            return false;
        if (!Directory.Exists(rootFolder))
            return false;
        return currentFilesystemGeneration() == scanned;
    }

    private static string Key(string rootFolder) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder));
}
