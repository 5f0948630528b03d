using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pre-I/O relation between a proposed replacement root and the current one.
/// Only an unrelated path is accepted as a replacement.
/// </summary>
internal static class FolderRebindPathPolicy
{
    /// <summary>
    /// The null third argument is passed as it stands to SyncRootOverlapPolicy.Relate.
    /// </summary>
    public static SyncRootRelation RelateToCurrentRoot(string candidatePath, string currentPath) =>
        SyncRootOverlapPolicy.Relate(candidatePath, currentPath, null);

    /// <summary>
    /// Any relation other than Unrelated, such as the same root or a nested root, counts as a
    /// conflict.
    /// </summary>
    public static bool ConflictsWithCurrentRoot(string candidatePath, string currentPath) =>
        RelateToCurrentRoot(candidatePath, currentPath) != SyncRootRelation.Unrelated;
}
