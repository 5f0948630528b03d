namespace VellaTor.Agent;

/// <summary>Guards around paths that differ from another only by letter case.</summary>
internal static class ConflictCopyGuard
{
    /// <summary>
    /// Another file in the same folder whose name equals <paramref name="fullPath" />'s ignoring
    /// case but not exactly (a respelling), or null. <paramref name="enumerateFiles" /> lists a
    /// folder's files; a folder that cannot be listed has no sibling.
    /// </summary>
    internal static string? FindCaseOnlySibling(string fullPath, Func<string, IEnumerable<string>> enumerateFiles)
    {
        var directory = Path.GetDirectoryName(fullPath);
        var name = Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(name))
            return null;
        try
        {
            return enumerateFiles(directory).FirstOrDefault(candidate =>
            {
                var candidateName = Path.GetFileName(candidate);
                return string.Equals(candidateName, name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(candidateName, name, StringComparison.Ordinal);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
