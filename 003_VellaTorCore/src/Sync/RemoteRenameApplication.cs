using System;

namespace VellaTor.Core.Sync;

/// <summary>
/// The decision a device makes when the share says a file was renamed, kept pure so it can be
/// reasoned about without a filesystem or a database.
/// </summary>
public static class RemoteRenameApplication
{
    /// <summary>
    /// A rename is applied only when both of its paths are plain relative paths, as judged by
    /// <see cref="PreservedLocalResolution.IsSafeRelativePath"/>, and names two different paths.
    /// </summary>
    public static bool IsSafeRenamePair(string? sourceRelativePath, string? destinationRelativePath)
    {
        if (!PreservedLocalResolution.IsSafeRelativePath(sourceRelativePath)) return false;
        if (!PreservedLocalResolution.IsSafeRelativePath(destinationRelativePath)) return false;
        // The comparison is ordinal on the raw text, so paths differing only in case or separator
        // style count as two different paths.
        return !string.Equals(sourceRelativePath, destinationRelativePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// <paramref name="announcedSourceHash"/> is the hash the share announced for the content
    /// being renamed; <paramref name="recordedSourceHash"/> is what this device last recorded for
    /// the old path, and <paramref name="currentSourceHash"/> is the local file there now. The
    /// local copy is moved only when all three agree and the destination is free.
    /// </summary>
    public static RemoteRenameOutcome Decide(
        bool sourceExistsLocally,
        bool destinationExistsLocally,
        string? announcedSourceHash,
        string? recordedSourceHash,
        string? currentSourceHash,
        string? currentDestinationHash = null,
        bool isCaseOnlyRename = false,
        string? announcedDestinationHash = null)
    {
        // Nothing at the old path here: the device already has, or will take, what the share says.
        if (!sourceExistsLocally) return RemoteRenameOutcome.Ignore;

        // The destination is never overwritten.
        if (destinationExistsLocally) return RemoteRenameOutcome.KeepBothAndNotify;

        // When the share announced the destination's content, it must be the content being moved.
        if (!string.IsNullOrWhiteSpace(announcedDestinationHash) && !HashEquals(announcedDestinationHash, announcedSourceHash))
            return RemoteRenameOutcome.KeepBothAndNotify;

        // Provenance: an unknown answer means nothing vouches for the bytes being moved.
        if (string.IsNullOrWhiteSpace(announcedSourceHash)
            || string.IsNullOrWhiteSpace(recordedSourceHash)
            || string.IsNullOrWhiteSpace(currentSourceHash))
        {
            return RemoteRenameOutcome.KeepBothAndNotify;
        }

        // Edited after the last publish: the local bytes are newer than anything the share
        // recorded, so moving them would move changes the user made by hand.
        if (!HashEquals(currentSourceHash, recordedSourceHash)) return RemoteRenameOutcome.KeepBothAndNotify;

        // The local bytes must be exactly what the share announced.
        if (!HashEquals(currentSourceHash, announcedSourceHash)) return RemoteRenameOutcome.KeepBothAndNotify;

        // Reaching here means the current, recorded and announced hashes all match, with none
        // blank, and the destination is free.
        return RemoteRenameOutcome.MoveLocalCopy;
    }

    /// <summary>
    /// Lexical only, by design: whether the two paths differ in nothing but letter case. This
    /// never touches the filesystem and answers NOT a case-only rename when either text is blank.
    /// </summary>
    public static bool IsCaseOnlyRename(string? sourceRelativePath, string? destinationRelativePath)
    {
        if (string.IsNullOrWhiteSpace(sourceRelativePath) || string.IsNullOrWhiteSpace(destinationRelativePath)) return false;
        var source = sourceRelativePath.Replace('\\', '/');
        var destination = destinationRelativePath.Replace('\\', '/');
        // Example: "Docs/a.txt" and "docs\\A.TXT" give true, and identical paths give false.
        return !string.Equals(source, destination, StringComparison.Ordinal)
            && string.Equals(source, destination, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-checked immediately before the move, because the local state can change between the
    /// decision and the move. Preserving a file that would otherwise have moved costs one extra
    /// download; moving one that should not have moved loses the user's bytes.
    /// </summary>
    public static bool MayMove(
        RemoteRenameOutcome outcome,
        bool sourceStillExists,
        bool destinationStillAbsent,
        string? hashAtMoveTime,
        string? announcedSourceHash)
    {
        // Only a prior MoveLocalCopy decision can lead to a move, and the state observed now must
        // still show the source present and the destination free.
        if (outcome != RemoteRenameOutcome.MoveLocalCopy || !sourceStillExists || !destinationStillAbsent) return false;
        if (string.IsNullOrWhiteSpace(hashAtMoveTime)) return false;
        // The check is against the announced hash, not the recorded one. A blank announced hash
        // never matches the non-blank hashAtMoveTime, so no move follows.
        return HashEquals(hashAtMoveTime, announcedSourceHash);
    }

    /// <summary>
    /// Two nulls compare equal here. Callers rule out blank values before relying on a match.
    /// </summary>
    private static bool HashEquals(string? left, string? right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
