namespace VellaTor.Agent;

/// <summary>
/// Chooses which mutation kind a content write under a live hold is recorded as.
/// </summary>
internal static class HeldMutationKind
{
    /// <summary>
    /// The authorized mutation behind a content change arriving under a live hold,
    /// inherited from the hold it updates. A first copy does not yet own the
    /// shared bytes, and a later save then arrives as `content` and would
    /// otherwise apply straight through the hold. Carrying `create` forward keeps
    /// the later-edit model: Restore and Recover deleted files can still own those
    /// bytes, and the deletion stays detectable once those actions clear the hold.
    /// </summary>
    internal static string ForContentWrite(string existingKind, LocalStateEntry? state)
        => (existingKind == "create"
            || existingKind == "watcher-create")
            && !HeldRemovalRestore.HasSharedCopy(state)
            ? "create"
            : "content";
}
