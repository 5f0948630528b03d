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

    /// <summary>One root is inside the other, either way round.</summary>
    Nested,

    /// <summary>The agent's name for <see cref="Same"/>.</summary>
    Duplicate = Same,

    /// <summary>Another name for <see cref="Same"/>.</summary>
    SameFolder = Same,

    /// <summary>The agent's name for <see cref="Unrelated"/>.</summary>
    Independent = Unrelated,

    /// <summary>The candidate lies inside the other root (<see cref="Descendant"/>).</summary>
    Inside = Descendant,
}
