using VellaTor.Core.Errors;

namespace VellaTor.Core.Sync;

/// <summary>
/// Explicit user actions for an original whose quarantine transaction is terminal.
/// KeepAndRepublish copies the exact preserved bytes into the current sync root, fsyncs
/// them, and upserts before any relay operation (published-before-operation). AcceptDelete
/// confirms deleting the current local original for the remote tombstone. AcknowledgeUnsharedRemoval
/// removes only a no-longer-authoritative shared replica already parked in Trash and clears
/// appliedPaths. ShareHeldChange stages and uploads the held-change version (never the LocalReplacement snapshot).
/// RestoreSharedCopy is ProbablyFileMissing recovery: it copies only a Restore-eligible trash entry's
/// contentBlobId under the original path and commits appliedPaths. Each action consumes at most one
/// marker handle or one matching legacy transaction-file guard and writes a durable journal before
/// cached snapshots, observers, or local reactions.
/// </summary>
public enum PreservedLocalAction
{
    /// <summary>
    /// Values are implicit and RestoreSharedCopy is 4. Inserting a member before it renumbers it.
    /// </summary>
    KeepAndRepublish,
    AcceptDelete,
    AcknowledgeUnsharedRemoval,
    ShareHeldChange,

    /// <summary>
    /// Restore an already-removed shared original from its Restore-eligible shared-folder trash entry.
    /// </summary>
    RestoreSharedCopy,

    /// <summary>The agent's name for <see cref="AcceptDelete"/>.</summary>
    AcceptRemoteDelete = AcceptDelete,

    /// <summary>The agent's name for <see cref="AcknowledgeUnsharedRemoval"/>.</summary>
    Acknowledge = AcknowledgeUnsharedRemoval,

    /// <summary>The agent's name for <see cref="RestoreSharedCopy"/>.</summary>
    RestoreOriginal = RestoreSharedCopy,
}

/// <summary>
/// Resolved is 0, so an outcome that was never set reads as success. Always assign the outcome
/// explicitly.
/// </summary>
public enum PreservedLocalOutcome
{
    Resolved,
    AlreadyResolved,
    StaleRecord,
    Failed,

    /// <summary>The request was taken and will be carried out.</summary>
    Accepted,

    /// <summary>
    /// The resolver's name for <see cref="Resolved"/>: the resolution was carried out on disk and
    /// in the store (Classify's go-ahead and the resolver's success are one state).
    /// </summary>
    Applied = Resolved,

    /// <summary>The local copy could not be captured before resolving.</summary>
    CaptureFailed,

    /// <summary>The file changed since the entry was listed, so nothing was done.</summary>
    Modified,

    /// <summary>There was nothing to change.</summary>
    NoChange,

    /// <summary>The request is not allowed for this entry.</summary>
    Refused,

    /// <summary>The entry's resolution changed while the request waited.</summary>
    ResolutionChanged,

    /// <summary>The original was put back.</summary>
    Restored,
}
