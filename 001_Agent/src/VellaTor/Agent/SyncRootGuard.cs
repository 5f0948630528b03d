namespace VellaTor.Agent;

/// <summary>
/// Keeps the agent from recreating a sync folder that the user deleted. The agent's databases live
/// under the root's ".vellator" tree (or beside it as ".vellator-state.db"); creating a database's
/// directory would silently bring a removed root back, so these helpers find the root a database
/// belongs to and refuse once that root is gone.
/// </summary>
internal static class SyncRootGuard
{
    private const string ServiceDirectoryName = ".vellator";
    private const string RootStateDbName = ".vellator-state.db";

    /// <summary>True when the sync folder no longer exists (a blank path counts as gone).</summary>
    internal static bool RootIsGone(string folderPath)
    {
        return string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath);
    }

    /// <summary>
    /// The sync root owning <paramref name="dbPath" />: the parent of the nearest ".vellator"
    /// ancestor, or the directory of a root-level ".vellator-state.db". Null for a database
    /// outside any sync root's service tree.
    /// </summary>
    internal static string? SyncRootForDb(string dbPath)
    {
        if (string.IsNullOrWhiteSpace(dbPath))
            return null;
        var fullPath = Path.GetFullPath(dbPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (string.Equals(Path.GetFileName(fullPath), RootStateDbName, StringComparison.Ordinal))
            return directory;
        while (!string.IsNullOrEmpty(directory))
        {
            if (string.Equals(Path.GetFileName(directory), ServiceDirectoryName, StringComparison.Ordinal))
                return Path.GetDirectoryName(directory);
            directory = Path.GetDirectoryName(directory);
        }
        return null;
    }

    /// <summary>True when the database belongs to a sync root and that root has been removed.</summary>
    internal static bool RootLostWithStateDb(string dbPath)
    {
        var root = SyncRootForDb(dbPath);
        return root is not null && !Directory.Exists(root);
    }

    /// <summary>
    /// Creates the directory that holds <paramref name="dbPath" />, unless the database belongs to
    /// a sync root that was removed: then <see cref="SyncRootRemovedException" /> is thrown and
    /// nothing is created.
    /// </summary>
    internal static void CreateDirectoryForDb(string dbPath)
    {
        var root = SyncRootForDb(dbPath);
        if (root is not null && !Directory.Exists(root))
            throw new SyncRootRemovedException(root);
        var directory = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
    }
}
