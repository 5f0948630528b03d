namespace VellaTor.Agent;

/// <summary>The durable projection fields of one relay tombstone, without its content hash.</summary>
/// <param name="RelativePath">The logical relay path the tombstone names.</param>
/// <param name="Version">The folder version already settled as deleted.</param>
/// <param name="IsDeleted">The item projection is soft-deleted.</param>
/// <param name="HasRenameTarget">The projection still carries rename-target continuity (an edited rename).</param>
/// <param name="IsDeletePrefix">The tombstone is an atomic folder delete.</param>
/// <param name="IsDirectoryMarker">The intent is an empty directory.</param>
internal sealed record ManifestTombstoneCandidate(
    string RelativePath,
    int Version,
    bool IsDeleted,
    bool HasRenameTarget,
    bool IsDeletePrefix,
    bool IsDirectoryMarker);

/// <summary>Scan-side recovery rules for a non-current manifest tombstone a bootstrap page discarded.</summary>
internal static class ManifestTombstoneRecovery
{
    /// <summary>
    /// The narrow predicate for treating a discarded non-current tombstone as local truth: it is a plain
    /// (non-rename, non-folder) delete whose version already matches the device's synced state for an
    /// item not yet preserved, and whose file is still present. Such an item may be marked preserved so
    /// the operator can see and resolve it.
    /// </summary>
    public static bool ShouldMarkPreserved(
        ManifestTombstoneCandidate candidate,
        LocalStateEntry? localState,
        bool localFileExists) =>
        candidate.IsDeleted
        && !candidate.HasRenameTarget
        && !candidate.IsDeletePrefix
        && !candidate.IsDirectoryMarker
        && localFileExists
        && localState is not null
        && !localState.PreservedLocal
        && localState.Version == candidate.Version
        && !string.IsNullOrWhiteSpace(localState.LastSyncedHash);
}
