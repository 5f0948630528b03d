using System.Text.Json.Serialization;

namespace VellaTor.Core.Trash;

/// <summary>
/// Why a shared-folder file was moved to (or permanently deleted from) this device's local
/// trash (TB-GV3.1-FILES adopts the TB-GV5.2 trash store; roster-hydrated GV4). Distinct from
/// the relay's matching TB-GV3.1 remote-trash reason vocabulary so the two trash
/// concepts cannot be conflated.
/// </summary>
[JsonConverter(typeof(TolerantTrashReasonJsonConverter))]
public enum TrashReason
{
    /// <summary>Removed via this device's own explicit local delete action.</summary>
    LocalDelete,

    /// <summary>
    /// A remote tombstone removed the last local replica, or a remote rename moved this
    /// file and there was nothing to keep at the previous path. Reserved for the canonical
    /// tombstone/rename executors; the reconciler emits neither here today.
    /// </summary>
    RemoteDelete,

    /// <summary>
    /// A remote tombstone removed the last local replica from a rolling draft namespace and an
    /// equal or staged local revision was cleared with it. A committed local basis or prepared
    /// original is preserved through conflict-copy creation before this happens.
    /// </summary>
    RemoteDeleteLocalDivergence,

    /// <summary>
    /// A remote rename moved this file on the same device. A unique local-only edit is first
    /// preserved as a separate local-only conflict copy; an unchanged local version is moved
    /// directly to its new path.
    /// </summary>
    RemoteRename,

    /// <summary>
    /// A newer remote version overwrote a local-only edit. The local original is trashed here
    /// with its old filename rather than silently lost.
    /// </summary>
    RemoteOverwriteConflict,

    /// <summary>
    /// Restoring a previously trashed file found the original path now occupied; the current
    /// occupant is trashed (not destroyed) before the restored copy takes its place.
    /// </summary>
    RestoreReplacedExisting,

    /// <summary>An explicit delete whose removal is retained for recovery until it commits.</summary>
    ExplicitDelete,

    /// <summary>A file retained while recovering an interrupted delete finalization.</summary>
    FinalizationRecovery,

    /// <summary>The agent's name for <see cref="RemoteDeleteLocalDivergence"/>.</summary>
    RemoteDeleteWithLocalDivergence = RemoteDeleteLocalDivergence,
}
