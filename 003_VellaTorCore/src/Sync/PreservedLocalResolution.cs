using System;

namespace VellaTor.Core.Sync;

/// <summary>
/// The decision behind a per-entry resolution request, kept pure so it can be reasoned about
/// without a filesystem or a database.
/// </summary>
public static class PreservedLocalResolution
{
    /// <summary>
    /// Reject anything that is not a plain relative path: rooted, drive-qualified, or climbing out
    /// through "..". Refusing these up front means no caller can build a path out of it.
    /// </summary>
    public static bool IsSafeRelativePath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return false;
        // Both separators are folded to '/', so the checks below apply to backslash paths too.
        var normalized = relativePath.Replace('\\', '/');
        if (normalized.StartsWith('/')) return false;
        // Any path whose second character is a colon is refused. This covers "C:" and "C:/x", and
        // also names like "a:b".
        if (normalized.Length >= 2 && normalized[1] == ':') return false; // rooted or drive-qualified
        foreach (var segment in normalized.Split('/'))
        {
            // Only an exact ".." segment is refused. ".", "..." and empty segments such as "a//b"
            // pass.
            if (segment == "..") return false;
        }
        return true;
    }

    /// <summary>
    /// Decide whether a requested action can still be carried out, against the database's current
    /// view of the path and the hash recorded when the preserve decision was made.
    /// </summary>
    public static PreservedLocalOutcome Classify(
        bool rowExists,
        bool rowIsPreserved,
        bool fileExistsOnDisk,
        string? recordedHash,
        string? currentHash,
        PreservedLocalAction action)
    {
        // A missing row, or one no longer marked preserved, means there is nothing left to
        // resolve, whatever the action.
        if (!rowExists || !rowIsPreserved) return PreservedLocalOutcome.AlreadyResolved;

        if (!fileExistsOnDisk)
        {
            // The content this device was holding is already gone, so accepting it is what the
            // user asked for and costs nothing further. Any other action cannot be honoured:
            // there is nothing on disk to act on.
            if (action != PreservedLocalAction.AcceptDelete) return PreservedLocalOutcome.StaleRecord;
            return PreservedLocalOutcome.Resolved;
        }

        // A missing hash on either side cannot show that the file is unchanged since the preserve
        // decision, so the record is treated as stale.
        if (string.IsNullOrWhiteSpace(recordedHash) || string.IsNullOrWhiteSpace(currentHash))
            return PreservedLocalOutcome.StaleRecord;
        // The comparison ignores case, so the same hash written in upper- or lower-case hex still
        // matches.
        if (!string.Equals(recordedHash, currentHash, StringComparison.OrdinalIgnoreCase))
            return PreservedLocalOutcome.StaleRecord;

        return PreservedLocalOutcome.Resolved;
    }

    /// <summary>
    /// Whether a delete may go ahead: only once the local copy has been captured in the Trash,
    /// which is shown by a Trash item id.
    /// </summary>
    public static bool MayDeleteAfterTrashCapture(string? trashItemId) => !string.IsNullOrWhiteSpace(trashItemId);

    /// <summary>
    /// Whether the preserved-local flag may be withdrawn after a keep: only when the republish
    /// was durably recorded.
    /// </summary>
    public static bool MayClearPreservedFlagAfterRepublish(bool republishDurablyRecorded) => republishDurablyRecorded;

    /// <summary>
    /// Maps the request string onto an action. An unrecognised or empty value returns false, and
    /// the caller must refuse the request rather than act on it.
    /// </summary>
    public static bool TryParseAction(string? value, out PreservedLocalAction action)
    {
        // Surrounding spaces and letter case are ignored, so " Keep " parses as KeepAndRepublish.
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "keep":
            case "keep-and-republish":
                action = PreservedLocalAction.KeepAndRepublish;
                return true;
            case "accept-delete":
            case "accept":
                action = PreservedLocalAction.AcceptDelete;
                return true;
            case "acknowledge":
            case "acknowledge-unshared-removal":
                action = PreservedLocalAction.AcknowledgeUnsharedRemoval;
                return true;
            case "share-held-change":
                action = PreservedLocalAction.ShareHeldChange;
                return true;
            case "restore-shared-copy":
                action = PreservedLocalAction.RestoreSharedCopy;
                return true;
            default:
                // This value exists only to satisfy the out parameter and must not be acted on
                // when false is returned.
                action = PreservedLocalAction.AcknowledgeUnsharedRemoval;
                return false;
        }
    }
}
