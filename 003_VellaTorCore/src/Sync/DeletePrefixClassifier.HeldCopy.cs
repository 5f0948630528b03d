namespace VellaTor.Core.Sync;

/// <summary>
/// Decides whether a deletion applies to a path prefix: a deleted entry that is not a directory marker but has
/// descendant paths.
/// </summary>
public static class DeletePrefixClassifier
{
    /// <summary>
    /// A deleted directory marker is not a prefix delete, nor is a deleted entry with no
    /// descendants.
    /// </summary>
    public static bool IsPrefixDelete(bool isDeleted, bool isDirectoryMarker, bool hasDescendantPaths)
        => isDeleted && !isDirectoryMarker && hasDescendantPaths;
}
