namespace VellaTor.Core.Sync;

/// <summary>
/// Unrelated is 0, so default(SyncRootRelation) reports no overlap between the roots.
/// </summary>
public enum SyncRootRelation
{
    Unrelated,
    Same,
    Ancestor,
    Descendant,
}
