internal static class ConvergenceManifest
{
    /// <summary>
    /// The folder digest may be published only when the cycle performed no work
    /// that could make the exact live state differ from that state: peers must
    /// be at rest, and a cursor-API cycle must have received no changes (the
    /// non-cursor fallback enumerates everything and needs no such guard).
    /// </summary>
    public static VellaTor.Core.Sync.FolderDigestResult? ComputeDigestWhenSettled(
        bool atRest, bool usedCursorApi, int receivedChanges,
        Func<VellaTor.Core.Sync.FolderDigestResult> compute)
    {
        // A changed file still uploading, or downloads already committed by a
        // quiescent continuation page, put the page's flags and live tree
        // momentarily out of step. A non-cursor fallback enumerates the whole
        // tree and has no continuation token, hence its exemption below.
        if (!atRest || usedCursorApi && receivedChanges > 0) return null;
        return compute();
    }

    /// <summary>
    /// The complete set of known-good live files that would pass upload
    /// eligibility this instant: confirmed (stated hash), not preserved-local,
    /// not excluded. A row without a stored size takes the resolved on-disk
    /// size, or zero when none is known. This is the one definition behind the
    /// convergence digest's content half.
    /// </summary>
    public static List<VellaTor.Core.Sync.FolderManifestEntry> Build(
        IEnumerable<LocalStateEntry> rows,
        Func<string, bool> isExcluded,
        Func<string, long?> resolveOnDiskSize)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(isExcluded);
        ArgumentNullException.ThrowIfNull(resolveOnDiskSize);
        var result = new List<VellaTor.Core.Sync.FolderManifestEntry>();
        foreach (var row in rows)
        {
            // Rows with no confirmed hash, or rows kept as preserved-local, never enter the
            // manifest.
            if (row.LastSyncedHash is null || row.PreservedLocal) continue;
            // Separators are normalized before the exclusion check, so Windows and forward-slash
            // spellings of a path match the same rule.
            var path = row.RelativePath.Replace('\\', '/');
            if (isExcluded(path)) continue;
            // When there is no stored size and the resolver returns null, the size is 0, e.g.
            // (null, null) gives 0 and (null, 42) gives 42.
            var disk = row.SizeBytes ?? resolveOnDiskSize(path).GetValueOrDefault();
            result.Add(new(path, disk, row.LastSyncedHash));
        }
        return result;
    }
}
