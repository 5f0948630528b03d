namespace VellaTor.Agent;

/// <summary>
/// Guards mutations derived from a scan snapshot: they run only while the snapshot still matches
/// the live filesystem generation and the file_state rows it was read with.
/// </summary>
internal static class LocalSnapshotReconcileGuard
{
    /// <summary>
    /// True when no watcher event and no file_state write of another flow happened since
    /// <paramref name="snapshot" /> was taken.
    /// </summary>
    internal static bool CanReconcile(
        LocalFolderScanSnapshot snapshot,
        LocalStateStore stateStore,
        long currentFilesystemGeneration)
    {
        return snapshot.FilesystemGeneration == currentFilesystemGeneration
            && stateStore.IsFileStateRevisionCurrentIgnoringOwnWrites(snapshot.State.Revision);
    }

    /// <summary>Throws <see cref="LocalScanSnapshotStaleException" /> when the snapshot is no longer current.</summary>
    internal static void EnsureCurrent(Func<bool> isCurrent)
    {
        if (!isCurrent())
            throw new LocalScanSnapshotStaleException();
    }

    /// <summary>
    /// Runs <paramref name="mutation" /> only if <paramref name="isCurrent" /> holds right before it;
    /// Performed is false (and the payload default) when the check failed and nothing ran.
    /// </summary>
    internal static async Task<(bool Performed, T Payload)> RunMutationIfCurrentAsync<T>(
        Func<bool> isCurrent,
        Func<Task<T>> mutation)
    {
        if (!isCurrent())
            return (false, default!);
        var payload = await mutation();
        return (true, payload);
    }
}
