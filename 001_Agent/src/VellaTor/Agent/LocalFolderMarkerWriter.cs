namespace VellaTor.Agent;

/// <summary>
/// Places the directory marker in every folder of a scan that lacks one and may have it, so empty
/// folders sync like files. The agent's own writes go through the self-write suppression; the
/// returned snapshot lists the markers it wrote beside the scanned files.
/// </summary>
internal static class LocalFolderMarkerWriter
{
    internal static async Task<LocalFolderScanSnapshot> EnsureAsync(
        LocalFolderScanSnapshot snapshot,
        string markerFileName,
        CancellationToken cancellationToken,
        Func<string, bool> exists,
        Func<string, CancellationToken, Task> write,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression,
        Func<string, bool> shouldCreate)
    {
        var root = Path.GetFullPath(snapshot.RootFolder);
        var written = new List<string>();
        foreach (var directory in EnumerateFolders(root))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var markerPath = Path.Combine(directory, markerFileName);
            if (exists(markerPath) || !shouldCreate(directory))
                continue;
            try
            {
                await markerSelfWriteSuppression.WriteAndRegisterAsync(markerPath, cancellationToken, write);
                written.Add(markerPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that vanished or refuses the write is left for the next scan.
            }
        }

        return written.Count == 0
            ? snapshot
            : new LocalFolderScanSnapshot(snapshot.RootFolder, [.. snapshot.Files, .. written], snapshot.State, snapshot.FilesystemGeneration);
    }

    /// <summary>Every folder below the root, skipping the agent's .vellator areas and folders that cannot be listed.</summary>
    private static IEnumerable<string> EnumerateFolders(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            IEnumerable<string> children;
            try
            {
                children = Directory.EnumerateDirectories(current).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var child in children)
            {
                if (string.Equals(Path.GetFileName(child), ".vellator", StringComparison.OrdinalIgnoreCase)
                    || IsLinkOrGone(child))
                    continue;
                yield return child;
                pending.Push(child);
            }
        }
    }

    private static bool IsLinkOrGone(string directory)
    {
        try
        {
            return (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
