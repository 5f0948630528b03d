using VellaTor.Core.Localization;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// How a sync-check verdict is shown: the dialog's folder chips and banner and the folder list's
/// row state read it from here, so both tell the same story.
/// </summary>
public static class SyncCheckPresentation
{
    /// <summary>A folder row's state and texts taken from one folder's verdict.</summary>
    public sealed record FolderRowPresentation(FolderSyncState State, string StatusText, string? Detail);

    /// <summary>The folder row for a folder of <paramref name="outcome"/>.</summary>
    public static FolderRowPresentation FolderRow(SyncCheckOutcome outcome, SyncCheckFolderResult folder) =>
        FolderRow(folder, ShouldRefusePass(outcome, folder));

    /// <summary>
    /// The folder row for one folder verdict; a refused pass shows as still checking rather than
    /// in sync.
    /// </summary>
    public static FolderRowPresentation FolderRow(SyncCheckFolderResult folder, bool refusePass)
    {
        if (refusePass && IsPass(folder.Status))
            return new FolderRowPresentation(FolderSyncState.Checking, Loc.T("SyncCheck_Folder_Checking"), folder.Detail);
        var state = folder.Status switch
        {
            SyncCheckStatus.Pass or SyncCheckStatus.PassOffline when HasNoSubscribedDevices(folder) => FolderSyncState.NoDevices,
            SyncCheckStatus.Pass or SyncCheckStatus.PassOffline => FolderSyncState.InSync,
            SyncCheckStatus.Divergence => FolderSyncState.Error,
            SyncCheckStatus.Blocked => FolderSyncState.Error,
            SyncCheckStatus.Busy => FolderSyncState.Syncing,
            SyncCheckStatus.WaitingForDonor => FolderSyncState.Pending,
            _ => FolderSyncState.Checking,
        };
        return new FolderRowPresentation(state, FolderStatusText(folder), folder.Detail);
    }

    /// <summary>The folder chip's text.</summary>
    public static string FolderStatusText(SyncCheckFolderResult folder) => folder.Status switch
    {
        SyncCheckStatus.Pass or SyncCheckStatus.PassOffline when HasNoSubscribedDevices(folder) => Loc.T("SyncCheck_Folder_NotCompared"),
        SyncCheckStatus.Pass or SyncCheckStatus.PassOffline when IsSingleDeviceFolder(folder) => Loc.T("SyncCheck_Folder_Single"),
        SyncCheckStatus.Pass or SyncCheckStatus.PassOffline when HasOfflineDevice(folder) => Loc.T("SyncCheck_Folder_MatchOnline"),
        SyncCheckStatus.Pass or SyncCheckStatus.PassOffline => Loc.T("SyncCheck_Folder_Match"),
        SyncCheckStatus.Divergence => Loc.T("SyncCheck_Folder_Differs"),
        SyncCheckStatus.Blocked => Loc.T("SyncCheck_Folder_Blocked"),
        SyncCheckStatus.Busy when HasOnlyComparisonBusy(folder) => Loc.T("SyncCheck_Folder_ComparisonFormat"),
        SyncCheckStatus.Busy => Loc.T("SyncCheck_Folder_Busy"),
        SyncCheckStatus.WaitingForDonor => Loc.T("SyncCheck_Folder_Donor"),
        _ => Loc.T("SyncCheck_Folder_NoResponse"),
    };

    /// <summary>
    /// A passing folder's pass is refused while the round is not complete, or when a device of
    /// the folder answered with a digest form that could not be compared.
    /// </summary>
    public static bool ShouldRefusePass(SyncCheckOutcome outcome, SyncCheckFolderResult folder) =>
        IsPass(folder.Status)
        && (!outcome.Complete || folder.Cells.Any(cell => cell.ComparisonFormatUnverified));

    /// <summary>A green banner needs a complete round in which no folder's pass is refused.</summary>
    public static bool MustRefuseGreenVerdict(SyncCheckOutcome outcome) =>
        IsPass(outcome.Overall)
        && (!outcome.Complete
            || outcome.Folders.Any(folder => !IsPass(folder.Status) || ShouldRefusePass(outcome, folder)));

    /// <summary>A folder compared across no device at all: every listed device is unsubscribed.</summary>
    public static bool HasNoSubscribedDevices(SyncCheckFolderResult folder) =>
        folder.Cells.All(cell => cell.State == SyncCheckCellState.NotSubscribed);

    /// <summary>A folder with at least one subscribed device that is offline or did not answer.</summary>
    public static bool HasOfflineDevice(SyncCheckFolderResult folder) =>
        folder.Cells.Any(cell => cell.State == SyncCheckCellState.Offline);

    /// <summary>A passing folder that only one device holds, so nothing was compared.</summary>
    public static bool IsSingleDeviceFolder(SyncCheckFolderResult folder) =>
        IsPass(folder.Status)
        && folder.Cells.Count(cell => cell.State != SyncCheckCellState.NotSubscribed) == 1;

    /// <summary>A busy folder whose busy devices all wait only on comparison format.</summary>
    public static bool HasOnlyComparisonBusy(SyncCheckFolderResult folder) =>
        SyncCheckEvaluator.IsPureComparisonFormatUnverified(folder);

    private static bool IsPass(SyncCheckStatus status) =>
        status is SyncCheckStatus.Pass or SyncCheckStatus.PassOffline;
}
