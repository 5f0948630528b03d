namespace VellaTor.Core.Sync;

/// <summary>
/// How this replica should make its local copy reflect a remote upsert that applies to the
/// same file entity id at a different path (GV3.3).
/// </summary>
public enum RemoteRenameOutcome
{
    /// <summary>Stale, duplicate, or otherwise a no-op. No local content mutation.</summary>
    Ignore,
    /// <summary>
    /// Record path-keyed GV0.2 states before and after content sync, move the local copy to the
    /// imported path, reuse every still-matching byte locally or through the GV2 donor source
    /// when the new rolling blob is integrity-checkable, and never delete or overwrite an unrelated existing file at either
    /// path. Files-only for response but driven by the client outcome vocabulary.
    /// </summary>
    MoveLocalCopy,
    /// <summary>
    /// Keep both the local path and the remote path: restore live local content back to its LocalReplacement snapshot
    /// when needed, preserve a same-content original via the B4 transaction or a terminal
    /// localizable preserved_local_content_unreadable hold for unequal unreadable content,
    /// pull the remote version at its new path. A notification surface may
    /// observe this from an upsert_if/preserve_replacement outbox entry (TB-GV4.2) once the
    /// paired announcement mandatory membership-affecting publish-before application succeeds.
    /// </summary>
    KeepBothAndNotify,

    /// <summary>A later rename of the same path replaced this one before it was applied.</summary>
    Superseded,
}
