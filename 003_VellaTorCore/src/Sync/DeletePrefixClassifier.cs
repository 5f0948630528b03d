namespace VellaTor.Core.Sync;

/// <summary>
/// Classifies remote delete rows for safe final application. This is deliberately client-side
/// because S4 is already deployed and must remain wire-compatible. A tombstone whose name is not
/// a known directory marker but whose join-free path prefix has descendant rows in the effective
/// delta is a corrupted or legacy directory delete and must decay to unknown-delete hold.
/// </summary>
public static class DeletePrefixClassifier
{
    /// <summary>
    /// True only for a deleted row that is not a directory marker yet has descendant paths. Any
    /// such row goes to the unknown-delete hold rather than being applied.
    /// </summary>
    public static bool IsPrefixDelete(bool isDeleted, bool isDirectoryMarker, bool hasDescendantPaths)
        => isDeleted && !isDirectoryMarker && hasDescendantPaths;
}
