namespace VellaTor.Agent;

/// <summary>
/// Pairs files that vanished from the sync root with files that appeared in it, by content hash and
/// size. Only unambiguous pairs count: a fingerprint shared by two or more vanished files, or by two
/// or more new files, yields no match, since the scan cannot tell which one moved where.
/// </summary>
internal static class RenameScanCorrelator
{
    internal static IReadOnlyList<ScanRenameMatch> Correlate(
        IReadOnlyList<ScanFileFingerprint> deletedFiles,
        IReadOnlyList<ScanFileFingerprint> newFiles)
    {
        var matches = new List<ScanRenameMatch>();
        if (deletedFiles.Count == 0 || newFiles.Count == 0)
            return matches;

        var newByKey = GroupByFingerprint(newFiles);
        var deletedByKey = GroupByFingerprint(deletedFiles);
        foreach (var deleted in deletedFiles)
        {
            if (string.IsNullOrWhiteSpace(deleted.ContentHash))
                continue;
            var key = KeyOf(deleted);
            if (deletedByKey[key].Count != 1)
                continue;
            if (!newByKey.TryGetValue(key, out var candidates) || candidates.Count != 1)
                continue;
            var arrival = candidates[0];
            // A file that is both "vanished" and "new" under the same path did not move.
            if (string.Equals(arrival.RelativePath, deleted.RelativePath, StringComparison.Ordinal))
                continue;
            matches.Add(new ScanRenameMatch(
                deleted.RelativePath,
                arrival.RelativePath,
                deleted.ContentHash,
                deleted.SizeBytes));
        }

        return matches;
    }

    private static Dictionary<(string Hash, long Size), List<ScanFileFingerprint>> GroupByFingerprint(
        IReadOnlyList<ScanFileFingerprint> files)
    {
        var groups = new Dictionary<(string Hash, long Size), List<ScanFileFingerprint>>();
        foreach (var file in files)
        {
            if (string.IsNullOrWhiteSpace(file.ContentHash))
                continue;
            var key = KeyOf(file);
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<ScanFileFingerprint>();
                groups[key] = list;
            }
            list.Add(file);
        }

        return groups;
    }

    // Hex digests may differ only in letter case between the stored and the freshly computed form.
    private static (string Hash, long Size) KeyOf(ScanFileFingerprint file) =>
        (file.ContentHash.Trim().ToLowerInvariant(), file.SizeBytes);
}
