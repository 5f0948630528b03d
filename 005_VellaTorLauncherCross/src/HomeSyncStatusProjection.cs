using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// What the home sync line shows, as MainWindow.ProjectHomeSyncStatus derives it from the folders
/// and their status reports: the aggregate state/details token, and the folder the "Review" action
/// points at (null when nothing needs attention).
/// </summary>
internal sealed record HomeSyncStatusProjection(
    StructuredSyncStatusToken Status,
    SyncAttentionTarget? Attention);
