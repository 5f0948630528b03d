namespace VellaTor.Agent;

/// <summary>
/// Plans the removal of a folder the local state tracks only through its contents: the folder
/// itself has no row, so its removal is carried out per tracked descendant.
/// </summary>
internal static class TrackedDirectoryDeletePlanner
{
    /// <summary>
    /// The rows under <paramref name="relativeDirectory" /> (exact case) that still hold synced
    /// content, tombstones left out, in path order.
    /// </summary>
    internal static IReadOnlyList<LocalStateEntry> GetActiveDescendants(LocalStateStore stateStore, string relativeDirectory)
    {
        var trimmed = relativeDirectory.Replace('\\', '/').Trim('/');
        if (trimmed.Length == 0)
            return Array.Empty<LocalStateEntry>();
        var prefix = trimmed + "/";
        return stateStore.ListByPrefix(prefix)
            .Where(entry => entry.RelativePath.StartsWith(prefix, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(entry.LastSyncedHash))
            .OrderBy(entry => entry.RelativePath, StringComparer.Ordinal)
            .ToArray();
    }
}
