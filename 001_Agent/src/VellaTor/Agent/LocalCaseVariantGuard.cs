namespace VellaTor.Agent;

/// <summary>
/// Finds another spelling of a path (same letters, other case) that already syncs, so a second
/// file that differs only by case is held back instead of colliding with it on the relay.
/// </summary>
internal static class LocalCaseVariantGuard
{
    /// <summary>
    /// The relative path of an existing sibling spelled like <paramref name="relativePath" /> in
    /// another case that has synced state, or null. With <paramref name="freshAfter" />, a sibling
    /// written after that moment is left for the next pass.
    /// </summary>
    internal static string? FindSyncingVariant(
        string rootFolder,
        string relativePath,
        Func<string, bool> hasSyncedStateAtOrUnder,
        DateTime? freshAfter)
    {
        var fullPath = Path.Combine(rootFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
        var directory = Path.GetDirectoryName(fullPath);
        var name = Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(name) || !Directory.Exists(directory))
            return null;
        IEnumerable<string> entries;
        try
        {
            entries = Directory.EnumerateFileSystemEntries(directory).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        var parent = relativePath.Contains('/') ? relativePath[..(relativePath.LastIndexOf('/') + 1)] : string.Empty;
        foreach (var entry in entries)
        {
            var entryName = Path.GetFileName(entry);
            if (!string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(entryName, name, StringComparison.Ordinal))
                continue;
            if (freshAfter is { } cutoff && File.GetLastWriteTimeUtc(entry) > cutoff)
                continue;
            var variant = parent + entryName;
            if (hasSyncedStateAtOrUnder(variant))
                return variant;
        }
        return null;
    }
}
