namespace VellaTor.Core.Folders;

/// <summary>
/// Detects a join that would land on a local path already mapped to another folder, and names the
/// alternative location shown to the user.
/// </summary>
public static class DuplicateJoinResolution
{
    private const int MaxLeafLength = 40;

    /// <summary>
    /// The mapped folder (other than <paramref name="folderId"/>) whose local path is
    /// <paramref name="basePath"/>, or null. Paths compare after normalization, ignoring case where
    /// the file system does.
    /// </summary>
    public static MappedFolder? FindOccupant(string basePath, string folderId, IEnumerable<MappedFolder> mappedFolders)
    {
        var target = Normalize(basePath);
        if (target is null) return null;
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return mappedFolders.FirstOrDefault(folder =>
            !string.Equals(folder.FolderId, folderId, StringComparison.Ordinal)
            && Normalize(folder.LocalPath) is { } mapped
            && string.Equals(mapped, target, comparison));
    }

    /// <summary>The last segment of <paramref name="path"/>, shortened with an ellipsis past 40 characters.</summary>
    public static string ShortLeaf(string? path)
    {
        var trimmed = (path ?? string.Empty).Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var leaf = Path.GetFileName(trimmed);
        if (string.IsNullOrEmpty(leaf)) leaf = trimmed;
        return leaf.Length <= MaxLeafLength ? leaf : leaf[..(MaxLeafLength - 1)] + "…";
    }

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
