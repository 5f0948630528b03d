namespace VellaTor.Core.Paths;

/// <summary>Containment rules for paths inside a sync folder.</summary>
public static class SyncPathSafety
{
    /// <summary>The folder's own service directory, which holds the agent's state.</summary>
    public const string ServiceDirectoryName = ".vellator";

    public static string ResolveServiceDirectoryPath(string folderRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderRoot);
        return Path.Combine(folderRoot, ServiceDirectoryName);
    }

    /// <summary>
    /// True when <paramref name="relativePath"/> names the folder root itself or resolves outside
    /// it (an absolute path, "..", or a drive or UNC prefix). Such a path must never be written,
    /// moved or deleted on the folder's behalf.
    /// </summary>
    public static bool IsRootOrEscapes(string rootPath, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(relativePath)) return true;
        var relative = relativePath.Replace('\\', '/');
        if (Path.IsPathRooted(relative) || relative.StartsWith('/') || relative.Contains(':')) return true;
        try
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, relative)));
            var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (string.Equals(full, root, comparison)) return true;
            return !full.StartsWith(root + Path.DirectorySeparatorChar, comparison);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return true;
        }
    }
}
