/*
 * Decides whether an update for a file held as the source of a remote rename brings content that
 * is both newer and different from the local record.
 */
namespace VellaTor.Agent;

internal static class HeldOldNameUpdate
{
    /// <summary>
    /// It is true only for a live update when the local path is gone. A null local version or a
    /// blank hash gives false, and hashes compare case-insensitively: local 3 with "ab" against
    /// incoming 4 with "AB" is false.
    /// </summary>
    public static bool ShouldReportNewerContent(
        string holdKind,
        bool incomingDeleted,
        string? incomingRenamedTo,
        bool localPathExists,
        int? localVersion,
        string? localHash,
        int incomingVersion,
        string? incomingHash)
        => string.Equals(holdKind, "remote-rename-source", StringComparison.Ordinal)
            && !incomingDeleted
            && string.IsNullOrWhiteSpace(incomingRenamedTo)
            && !localPathExists
            && localVersion is { } localVersionValue
            && incomingVersion > localVersionValue
            && !string.IsNullOrWhiteSpace(localHash)
            && !string.IsNullOrWhiteSpace(incomingHash)
            && !string.Equals(localHash, incomingHash, StringComparison.OrdinalIgnoreCase);
}
