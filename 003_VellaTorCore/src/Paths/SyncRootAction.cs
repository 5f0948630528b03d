namespace VellaTor.Core.Paths;

/// <summary>
/// What a sync planner should do about the stored service namespace after comparing it
/// against the observed sync root made by <see cref="SyncRootNamespaceResolver.Check"/>.
/// </summary>
public enum SyncRootAction
{
    /// <summary>Namespace and root agree; apply the queued plan as usual.</summary>
    Proceed,
    /// <summary>
    /// The service tree is missing or weaker than its anchor implies. Apply no file changes.
    /// The caller must record a localized Folder issue, count it per child, and never
    /// advance a local watermark - the plan is recomputed once the tree is rebuilt.
    /// </summary>
    Pause,
    /// <summary>
    /// The observed root is a fresh, empty replacement. Discard the queued plan and rebuild
    /// the service tree from the store before planning anything.
    /// </summary>
    RecreateServiceTree,
}
