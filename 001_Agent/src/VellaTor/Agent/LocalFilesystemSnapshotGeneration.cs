namespace VellaTor.Agent;

/// <summary>
/// Counts local filesystem changes seen by the watcher. Each recorded event moves the generation on,
/// so a scan snapshot taken at an earlier generation is known to be out of date.
/// </summary>
internal sealed class LocalFilesystemSnapshotGeneration
{
    private long _generation;

    /// <summary>
    /// Records one watcher event for <paramref name="fullPath"/> and returns the new generation.
    /// </summary>
    internal long Record(WatcherChangeTypes changeType, string fullPath)
    {
        return Interlocked.Increment(ref _generation);
    }
}
