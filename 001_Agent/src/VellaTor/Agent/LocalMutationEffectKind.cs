namespace VellaTor.Agent;

/// <summary>What a local rename did to its destination, for the reader-mode hold that records it.</summary>
internal enum LocalMutationEffectKind
{
    /// <summary>A tracked file moved to a path nothing was synced at.</summary>
    Renamed,

    /// <summary>The destination already held synced content, which the moved file now replaces.</summary>
    Updated,

    /// <summary>Neither side was tracked: a new file appeared at the destination.</summary>
    Created
}
