namespace VellaTor.Core.Sync;

/// <summary>
/// Pure mapping from a relay acknowledgement to a client reaction (TB-GV3.3).
///
/// a committed non-duplicate rename is applied locally exactly once;
/// a non-applied rename_projection_conflict falls back to an ordinary upsert profile plus
/// delete tail of the remaining SDK effects (missing/blocked prior state commits only upsert);
/// all other failures leave the outbox item queued for bounded retry exactly as the ordinary
/// exchange. Conflict copies are not recognized as rename handling for unresolvable emptied
/// originals; repairing that stranded shape belongs to the B4 preserved-local transaction.
/// </summary>
public enum RenameAcknowledgementDisposition
{
    /// <summary>Drain the item; if not already applied, all projected rename effects happened exactly once.</summary>
    Commit,
    /// <summary>
    /// The relay refused the rename projection but the per-target sub-results show the whole
    /// rename collapsed into plain edits at its source and destination. Commit <c>applied_upserts</c>
    /// instead of projection effects, then publish or ensure the following delete tombstone only
    /// after those upserts succeeded. A SourcePath shadow-write conflict on a verified-moved
    /// source is local-only drift: it is not appliedPaths data loss, and no second tombstone is
    /// published. Conflict copies remain explicit kind records instead of folder-activity signals.
    /// </summary>
    UploadFallback,
    /// <summary>Leave queued for bounded retry; surface a generic authority-coordinated retry issue.</summary>
    Failure,

    /// <summary>The acknowledgement is held until the rename's upload settles.</summary>
    Deferred,

    /// <summary>The agent's name for <see cref="Commit"/>.</summary>
    Committed = Commit,
}

/// <summary>
/// How a received rename announcement is handled by this replica.
/// </summary>
public enum RenameAnnouncementDisposition
{
    /// <summary>
    /// Reject is 0 here, while Commit is 0 in RenameAcknowledgementDisposition. An unset
    /// announcement disposition therefore rejects, but an unset acknowledgement disposition commits
    /// and drains the outbox item.
    /// </summary>
    Reject,
    CompatibleMoveHint,
    IncompatibleSourceResolution,

    // The relay's names: an unusable pair (Invalid, and Noop where nothing moves) is Reject, an
    // announced move is CompatibleMoveHint, and a pair that needs the resolved path is
    // IncompatibleSourceResolution.
    Invalid = Reject,
    Noop = Reject,
    Announce = CompatibleMoveHint,
    CaseOnly = IncompatibleSourceResolution,
}
