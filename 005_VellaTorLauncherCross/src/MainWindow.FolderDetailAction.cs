// Held out of the build: the older folder-detail action handler; nothing calls it (the buttons go to CopyFolderErrorDetailClicked, which handles the actions the diagnosis offers) and it needs GuiExecutor.ExecuteAsync, NameProblemSnapshotCommand, ShowFolderAfterMigration and SyncStatusReport members that exist nowhere, and a _guiExecutor field (its GuiExecutor type is written nowhere either).
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async void FolderDetailActionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (!TryGetFolderDetailAction(button.Tag, out var action)) return;
        // Re-checks enablement because the button may have been disabled after a click was queued.
        if (!button.IsEnabled) return;
        switch (action)
        {
            case VellaTor.Launcher.Cross.State.FolderStatusActionId.RetrySync:
                await RetryFolderSyncClicked(button, new Avalonia.Interactivity.RoutedEventArgs());
                CloseFolderDetailClicked(sender, e);
                break;
            case VellaTor.Launcher.Cross.State.FolderStatusActionId.SeeForNewDevice:
                if (_folderDetailOpenFolderId is { } fid)
                {
                    OpenAddDeviceWizard(fid);
                    CloseFolderDetailClicked(sender, e);
                }
                break;
            case VellaTor.Launcher.Cross.State.FolderStatusActionId.ViewSharingStatus:
                CloseFolderDetailClicked(sender, e);
                NavigateTo(2); // Shared Folders
                break;
            case VellaTor.Launcher.Cross.State.FolderStatusActionId.ReviewNameProblems:
                if (_folderDetailOpenFolderId is not { } nameFolderId)
                    return;
                // The report captured here is compared in the guard below, so the review only
                // proceeds if the status and path are unchanged and no operation started
                // meanwhile.
                if (!_lastStatusByFolder.TryGetValue(nameFolderId, out var nameReport)
                    || VellaTor.Launcher.Cross.State.FolderNameProblem.FromReport(nameReport).Count == 0)
                    return;
                // Disabling the button prevents a second review starting while the first awaits;
                // the finally repopulates the panel, which rebuilds the buttons.
                button.IsEnabled = false;
                try
                {
                    var nameFolderPath = _folderViewModels.FirstOrDefault(folder => folder.FolderId == nameFolderId)?.LocalPath;
                    await _guiExecutor.ExecuteAsync(
                        new VellaTor.Launcher.Cross.State.NameProblemSnapshotCommand(),
                        () => !_folderViewModels.Any(folder => folder.FolderId == nameFolderId && folder.IsOperationBusy)
                              && _lastStatusByFolder.TryGetValue(nameFolderId, out var current)
                              && Equals(current, nameReport)
                              && Equals(_folderViewModels.FirstOrDefault(folder => folder.FolderId == nameFolderId)?.LocalPath, nameFolderPath),
                        currentBacklogWorking: true);
                    ReviewFolderNameProblems(nameFolderId, nameReport, nameFolderPath);
                }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                finally { if (!string.IsNullOrWhiteSpace(_folderDetailOpenFolderId)) PopulateFolderDetail(_folderDetailOpenFolderId); }
                break;
            case VellaTor.Launcher.Cross.State.FolderStatusActionId.AfterMigration:
                if (_folderDetailOpenFolderId is { } afterMigrationFolderId
                    && _lastStatusByFolder.TryGetValue(afterMigrationFolderId, out var afterMigrationReport))
                {
                    ShowFolderAfterMigration(
                        afterMigrationReport.DeviceId,
                        afterMigrationReport.DisplayedCommittedRecoveryProtocol,
                        afterMigrationReport.DisplayedCommittedRecoveryFingerprint?.ConfigVersion);
                    CloseFolderDetailClicked(sender, e);
                }
                break;
            default:
                break;
        }
    }
}
