namespace VellaTor.Agent;

/// <summary>
/// Resolves a relative path under a sync root for reading, refusing any path that leaves the root:
/// a rooted or drive-qualified form, a ".." segment, or a link (symlink, junction) anywhere along
/// the way whose target lies outside the root.
/// </summary>
internal static class RootedPathGuard
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// The full path of the existing entry <paramref name="relativePath" /> names under
    /// <paramref name="root" />, or null with the reason in <paramref name="failure" />.
    /// </summary>
    internal static string? ResolveExistingPath(string root, string relativePath, out RootedPathResolutionFailure failure)
    {
        failure = RootedPathResolutionFailure.Invalid;
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relativePath))
            return null;
        var normalized = relativePath.Replace('\\', '/');
        if (normalized.StartsWith('/') || Path.IsPathRooted(relativePath)
            || normalized.Length >= 2 && normalized[1] == ':')
            return null;
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".."))
            return null;

        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(fullRoot))
        {
            failure = RootedPathResolutionFailure.Missing;
            return null;
        }
        var resolvedRoot = ResolveFinal(new DirectoryInfo(fullRoot)) ?? fullRoot;
        var current = fullRoot;
        foreach (var segment in segments)
        {
            current = Path.Combine(current, segment);
            FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (!entry.Exists && entry.LinkTarget is null)
            {
                failure = RootedPathResolutionFailure.Missing;
                return null;
            }
            if (entry.LinkTarget is not null)
            {
                // A link is followed only while its final target stays inside the root.
                var target = ResolveFinal(entry);
                if (target is null)
                {
                    failure = RootedPathResolutionFailure.Missing;
                    return null;
                }
                if (!IsSameOrInside(target, fullRoot) && !IsSameOrInside(target, resolvedRoot))
                    return null;
            }
        }
        failure = RootedPathResolutionFailure.None;
        return current;
    }

    /// <summary>Opens a resolved file for shared reading; null when it vanished meanwhile.</summary>
    internal static FileStream? OpenExistingFile(string localPath)
    {
        try
        {
            return new FileStream(localPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    private static string? ResolveFinal(FileSystemInfo entry)
    {
        try
        {
            var target = entry.LinkTarget is null ? entry : entry.ResolveLinkTarget(returnFinalTarget: true);
            return target is null || !target.Exists
                ? null
                : Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.FullName));
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static bool IsSameOrInside(string path, string folder)
    {
        if (string.Equals(path, folder, PathComparison))
            return true;
        var prefix = folder.EndsWith(Path.DirectorySeparatorChar) ? folder : folder + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, PathComparison);
    }
}
