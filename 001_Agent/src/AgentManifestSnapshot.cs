/*
 * Reduces server file records to the highest version per path, compared case-insensitively. It
 * finds deleted records that DeletePrefixClassifier treats as prefix deletes, using whether the
 * path is a folder marker and whether any latest record lies beneath it. Records beneath such a
 * prefix that were uploaded no later than the delete are dropped. The prefix records are rewritten
 * with operation 4, and the output is sorted by path.
 */
using System.Collections.Concurrent;

/// <summary>Latest-version view of server file records, with paths under folder deletes pruned.</summary>
internal static class AgentManifestSnapshot
{
    private const int DeletePrefixOperation = 4;

    /// <returns>Latest files, with directory trees pruned to one delete-prefix per path.</returns>
    public static IReadOnlyList<ServerFileRecord> Build(IEnumerable<ServerFileRecord> records)
    {
        var latestByPath = new Dictionary<string, ServerFileRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            if (string.IsNullOrWhiteSpace(record.RelativePath))
                continue;
            // When versions are equal, the first record seen for a path is kept.
            if (!latestByPath.TryGetValue(record.RelativePath, out var existing) || record.Version > existing.Version)
                latestByPath[record.RelativePath] = record;
        }

        var latest = latestByPath.Values.ToList();
        // The nested Any scans every latest record for each record, so this step grows
        // quadratically with the number of paths.
        var prefixDeletes = latest.Where(record => VellaTor.Core.Sync.DeletePrefixClassifier.IsPrefixDelete(
            record.IsDeleted,
            IsDirectoryMarkerPath(record.RelativePath),
            latest.Any(candidate => IsPathUnderPrefix(candidate.RelativePath, record.RelativePath)))).ToList();
        var prefixDeletePaths = prefixDeletes.Select(record => record.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The prefix record itself is always kept. For a prefix "docs" uploaded at time 5,
        // "docs/a.txt" uploaded at time 5 is dropped, while one uploaded at time 6 survives.
        return latest
            .Where(record => prefixDeletePaths.Contains(record.RelativePath) ||
                             !prefixDeletes.Any(prefix => record.UploadedAtUtc <= prefix.UploadedAtUtc &&
                                 IsPathUnderPrefix(record.RelativePath, prefix.RelativePath)))
            .Select(record => prefixDeletePaths.Contains(record.RelativePath) ? record with { Operation = DeletePrefixOperation } : record)
            .OrderBy(record => record.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The check is strict and segment-based. "docs/a" is under "docs", but "docs" itself and
    /// "docsx/a" are not. Backslashes count as slashes, and any "." or ".." segment makes the
    /// result false.
    /// </summary>
    private static bool IsPathUnderPrefix(string relativePath, string prefix)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(prefix))
            return false;
        var path = relativePath.Replace('\\', '/').Trim('/');
        var normalizedPrefix = prefix.Replace('\\', '/').Trim('/');
        if (ContainsDotSegment(path) || ContainsDotSegment(normalizedPrefix))
            return false;
        return path.Length > normalizedPrefix.Length &&
               path.StartsWith(normalizedPrefix + "/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsDotSegment(string path) =>
        path.Split('/').Any(segment => segment is "." or "..");

    /// <returns>True when one relative path designates a folder marker rather than file content.</returns>
    private static bool IsDirectoryMarkerPath(string relativePath) =>
        relativePath.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase) ||
        relativePath.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase);
}
