/*
 * Opens the per-folder device scope overlay. It checks that no folder operation is busy and that
 * the server URL is valid, resolves a folder access token, then resets the overlay state and loads
 * the device list. It ends with an add-mode hint or a donor-wait status. After each await, a
 * captured transfer context and a generation counter end stale calls, so a later open or a context
 * change wins.
 */
using Avalonia.Automation;
using System;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Controls;
using Task = System.Threading.Tasks.Task;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // ----- Per-folder device scope -----

    private async Task OpenFolderScopeAsync(string folderId, bool addMode)
    {
        // The busy check runs before the empty-id check, so a blank id still goes through the
        // refusal path first.
        if (RefuseWhileFolderOperationBusy(folderId))
            return;
        if (string.IsNullOrWhiteSpace(folderId)) return;
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_FolderScope"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var context = CaptureTransferContext();
        var generation = ++_scopeScenarioGeneration;
        var token = await ResolveFolderAccessTokenAsync(folderId, apiBase);
        // During the token await the context may have changed, another open may have bumped the
        // generation, or a folder operation may have started; any of these ends the call silently.
        if (!IsCurrentTransferContext(context) || generation != _scopeScenarioGeneration || IsFolderOperationBusy(folderId))
            return;
        if (string.IsNullOrWhiteSpace(token))
        {
            ShowToast(Loc.T("Main_ToastTitle_FolderScope"), Loc.T("Main_SignInOrStartSync"));
            return;
        }

        // The scoped folder id is checked again after loading, so if another folder is scoped
        // during the load, the status hints below are skipped.
        _scopeFolderId = folderId;
        FolderScopeDoneButton.IsEnabled = true;
        FolderScopeCloseButton.IsEnabled = true;
        FolderScopeSyncAllButton.IsEnabled = true;
        _scopeRequiresSource = addMode;
        _folderScopeTitleName = ResolveFolderDisplayLabel(folderId, null);
        RenderFolderScopeTitle();
        // Devices are cleared before the overlay becomes visible so the previous folder's list
        // never shows under the new title.
        _scopeDevices.Clear();
        FolderScopeNoDevicesText.IsVisible = false;
        FolderScopeLoadingText.IsVisible = true;
        SetFolderScopeStatus(Loc.T("Main_LoadingDeviceList"), true, false);
        FolderScopeOverlay.IsVisible = true;

        await PopulateScopeAsync(apiBase, token, folderId);
        if (!IsCurrentTransferContext(context) || generation != _scopeScenarioGeneration || _scopeFolderId != folderId)
            return;

        // Add mode always shows its hint. Otherwise a donor-wait message appears only when a last
        // status exists for the folder and its description is non-empty.
        if (addMode)
        {
            SetFolderScopeStatus(Loc.T("Main_FolderScopeAddModeHint"), true, false);
        }
        else if (_lastStatusByFolder.TryGetValue(folderId, out var status))
        {
            var donorWait = DescribeFolderScopeDonorWait(status);
            if (!string.IsNullOrWhiteSpace(donorWait))
                SetFolderScopeStatus(donorWait, true, true);
        }
    }
}
