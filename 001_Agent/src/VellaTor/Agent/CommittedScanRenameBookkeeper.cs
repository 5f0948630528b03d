namespace VellaTor.Agent;

/// <summary>
/// Local-state bookkeeping after a rename was sent to the relay. A committed rename moves the
/// baseline from the old path to the new one at the relay's committed version; an unconfirmed one
/// (the relay answered without a committed version) only retires the old path's row, and the new
/// path is then uploaded as a file of its own. Each row is written only while it still matches the
/// snapshot the caller took, so a concurrent update wins; the result tells which rows were written.
/// </summary>
internal static class CommittedScanRenameBookkeeper
{
    /// <summary>
    /// Records the committed rename of <paramref name="oldSnapshotEntry"/> to
    /// <paramref name="newRelativePath"/> at <paramref name="committedVersion"/>. Size and write time
    /// default to the source's, since a rename keeps the content.
    /// </summary>
    internal static CommittedRenameBookkeepingResult Apply(
        LocalStateStore stateStore,
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath,
        int committedVersion,
        string contentHash,
        long? sizeBytes = null,
        long? lastWriteTicks = null,
        bool sourceNotFound = false)
    {
        return stateStore.ApplyCommittedRenameAtomically(
            oldSnapshotEntry,
            newRelativePath,
            committedVersion,
            contentHash,
            sizeBytes ?? oldSnapshotEntry.SizeBytes,
            lastWriteTicks ?? oldSnapshotEntry.LastWriteTicks,
            sourceNotFound);
    }

    /// <summary>
    /// The relay did not confirm the rename: the old path's row becomes a tombstone at the version
    /// the caller saw (the file left that path here), when it is still unchanged. The new path's
    /// row is not written, so its content goes up as a normal upload.
    /// </summary>
    internal static CommittedRenameBookkeepingResult ApplyUnconfirmed(
        LocalStateStore stateStore,
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath)
    {
        if (string.Equals(oldSnapshotEntry.RelativePath, newRelativePath, StringComparison.Ordinal))
            return new CommittedRenameBookkeepingResult(false, false);

        var currentSource = stateStore.Get(oldSnapshotEntry.RelativePath);
        var sourceCaptured = currentSource is not null
            && currentSource.Version == oldSnapshotEntry.Version
            && string.Equals(currentSource.LastSyncedHash, oldSnapshotEntry.LastSyncedHash, StringComparison.Ordinal);
        if (sourceCaptured)
        {
            stateStore.Upsert(oldSnapshotEntry.RelativePath, oldSnapshotEntry.Version, null);
        }

        return new CommittedRenameBookkeepingResult(sourceCaptured, false);
    }
}
