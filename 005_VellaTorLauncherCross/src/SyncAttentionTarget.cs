namespace VellaTor.Launcher.Cross;

/// <summary>
/// What the home sync line's "Review" action points at: the first folder needing attention, the
/// reason shown for it, the summary appended to the status line, and — when several folders are
/// affected — how many and which (null means every folder with an attention diagnosis).
/// </summary>
internal sealed record SyncAttentionTarget(
    string FolderId,
    string DisplayName,
    string Reason,
    string Summary,
    int AffectedFolderCount,
    IReadOnlyList<string>? FolderIds);
