namespace VellaTor.Core.Folders;

/// <summary>
/// Choices offered when a folder is added under a name the account already uses: connect to one of
/// the existing folders or create a new one, and optionally remove the empty strays.
/// </summary>
public static class DuplicateFolderResolution
{
    /// <summary>The user is asked whenever at least one same-named folder exists.</summary>
    public static bool ShouldPromptForExistingName(int existingSameNameCount) => existingSameNameCount > 0;

    /// <summary>
    /// The order rows are shown in: the folder connected here first, then the one holding the most
    /// files (unknown counts last), then the oldest, then by id so the order is stable.
    /// </summary>
    public static IReadOnlyList<SameNamedFolder> Ordered(IEnumerable<SameNamedFolder> candidates) =>
        candidates
            .OrderByDescending(candidate => candidate.ConnectedOnThisDevice)
            .ThenByDescending(candidate => candidate.LiveFileCount)
            .ThenBy(candidate => candidate.CreatedAtUtc)
            .ThenBy(candidate => candidate.FolderId, StringComparer.Ordinal)
            .ToList();

    /// <summary>How many candidates may be removed as empty strays.</summary>
    public static int EmptyStrayCount(IEnumerable<SameNamedFolder> candidates) =>
        candidates.Count(candidate => candidate.CanRemoveAsEmptyStray);

    /// <summary>
    /// The ids to delete: none unless <paramref name="deleteEmptyStrays"/>, and never the folder the
    /// user is connecting to.
    /// </summary>
    public static IReadOnlyList<string> FoldersToDelete(
        IEnumerable<SameNamedFolder> candidates,
        bool deleteEmptyStrays,
        string? selectedFolderId)
    {
        if (!deleteEmptyStrays) return [];
        return candidates
            .Where(candidate => candidate.CanRemoveAsEmptyStray
                && !string.Equals(candidate.FolderId, selectedFolderId, StringComparison.Ordinal))
            .Select(candidate => candidate.FolderId)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
