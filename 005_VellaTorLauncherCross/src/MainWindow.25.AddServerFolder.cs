// Held out of the build: the add-server-folder flow; nothing calls it (AddServerFolderClicked is wired to no button, and AddServerFolderAsync is called only from it) and it needs LocalFolderPicker and AddServerFolderDialog.Configure's browseFields/browseLocal/createLocalFolder, which exist nowhere.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using QRCoder;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Errors;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private async void AddServerFolderClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await AddServerFolderAsync();
    }

    /// <summary>
    /// "Add a server folder": ask the user for a server + virtual path,
    /// then create that folder's server copy DIRECTLY (cloud-first).
    /// No device has to be online and no local folder has to exist
    /// first. Filtered to server agents that are still active.
    /// </summary>
    private async Task AddServerFolderAsync()
    {
        // The account generation and lifecycle token are captured before any await. Each await
        // below is followed by a currency check, so a sign-out or account switch mid-flow abandons
        // the rest without writing settings or sending commands.
        long generation = _accountGeneration.Capture();
        var lifecycleCancellationToken = CaptureFolderE2eLifecycleToken();
        if (!IsFolderBindingCurrent(generation)) return;
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawServerUrl) || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }
        var session = await EnsureBootstrapSessionAsync(rawServerUrl);
        if (!IsFolderBindingCurrent(generation)) return;
        if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntReachServerSetup"));
            return;
        }
        // Service calls go to the resolved API base. The raw URL is kept only for the session
        // bootstrap and for the log.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var accessToken = session.AccessToken;

        // Live devices, filtered to server-class agents that are not
        // revoked. A user without any is sent to connect a server first.
        var inviteService = new InviteService(serverUrl, string.Empty, AppendLog);
        var devices = await inviteService.GetMyDevicesAsync(accessToken);
        if (!IsFolderBindingCurrent(generation)) return;
        // A failed device listing is treated the same as having no agents, so the user is routed
        // to connecting a server rather than shown an empty picker.
        var agents = devices.IsSuccess && devices.Value != null
            ? devices.Value.Devices
                .Where(d => d.IsServerAgent && !d.IsRevoked)
                .Select(d => new AddServerFolderDialog.AgentChoice(d.DeviceId, d.DeviceName))
                .ToList()
            : new List<AddServerFolderDialog.AgentChoice>();

        if (agents.Count == 0)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T("AddServerFolder_NoAgentsConnectFirst"));
            // ConnectServerAsync mints an invite, so it is not started for an account that is no
            // longer current.
            if (!IsFolderBindingCurrent(generation)) return;
            await ConnectServerAsync();
            return;
        }

        var serverFolders = new ServerFolderService(serverUrl, AppendLog);
        var dialog = new AddServerFolderDialog();
        dialog.Configure(
            agents,
            browseFields: (deviceId, path) =>
            {
                // The dialog's browse callbacks can run long after this flow started. Once the
                // account has changed, they return a fault instead of browsing with the old access
                // token.
                if (!IsFolderBindingCurrent(generation))
                {
                    return Task.FromResult(RemoteBrowseResult.Fault("Folder setup is no longer current."));
                }
                return serverFolders.BrowseFieldsAsync(accessToken, deviceId, path, lifecycleCancellationToken);
            },
            browseLocal: (deviceId, localPath, virtualPath) =>
            {
                if (!IsFolderBindingCurrent(generation))
                {
                    return Task.FromResult(RemoteBrowseResult.Fault("Folder setup is no longer current."));
                }
                return serverFolders.BrowseLocalFieldsAsync(
                    accessToken,
                    deviceId,
                    localPath ?? string.Empty,
                    virtualPath,
                    lifecycleCancellationToken);
            },
            createLocalFolder: LocalFolderPicker.CreateFolder);
        await dialog.ShowDialog(this);
        if (!IsFolderBindingCurrent(generation)) return;
        if (!dialog.Confirmed || string.IsNullOrWhiteSpace(dialog.SelectedDeviceId)
            || string.IsNullOrWhiteSpace(dialog.VirtualPath))
            return;

        // A blank local path means a server-only folder. Everything below that binds a local
        // folder is skipped.
        var localPath = string.IsNullOrWhiteSpace(dialog.LocalPath) ? null : dialog.LocalPath.Trim();
        if (localPath != null && IsInternalVellatorPath(localPath))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_InternalControlFolder"));
            return;
        }
        // The name comes from the typed display name first, then the local folder leaf, then the
        // virtual path leaf. For example, "/home/me/Docs/" trims to "/home/me/Docs" and gives
        // "Docs".
        var displayName = !string.IsNullOrWhiteSpace(dialog.DisplayName)
            ? dialog.DisplayName.Trim()
            : localPath != null ? Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) : DeriveServerFolderName(dialog.VirtualPath);

        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_Working"));

        // If this (device, virtual path) already points at a server folder, only
        // bind the local path to it instead of creating a duplicate folder.
        var existing = FindServerBinding(dialog.SelectedDeviceId, dialog.VirtualPath);
        if (!IsFolderBindingCurrent(generation)) return;
        string folderId;
        string effectiveName;
        if (existing != null)
        {
            folderId = existing.FolderId;
            // A reused folder keeps its stored name unless the user typed a new one.
            effectiveName = !string.IsNullOrWhiteSpace(dialog.DisplayName) ? displayName : existing.DisplayName;
            AppendUserLog($"Server folder already bound at '{dialog.VirtualPath}' on agent {dialog.SelectedDeviceId} -> reusing folder {folderId} (no duplicate created).");
        }
        else
        {
            // Create the folder's server copy up front; no device needed.
            var created = await CreateServerFolderAsync(serverUrl, accessToken,
                displayName,
                JsonSerializer.Serialize(new[] { "server-folder", dialog.SelectedDeviceId, dialog.VirtualPath }),
                lifecycleCancellationToken);
            if (!IsFolderBindingCurrent(generation)) return;
            if (created == null || string.IsNullOrWhiteSpace(created.FolderId))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                return;
            }
            folderId = created.FolderId;
            effectiveName = string.IsNullOrWhiteSpace(created.DisplayName) ? displayName : created.DisplayName;
        }
        if (!IsFolderBindingCurrent(generation)) return;
        // The binding is recorded before the mount command is sent. A repeat attempt for the same
        // agent and path then reuses this folder instead of creating another one, even if the
        // mount fails.
        RecordServerBinding(dialog.SelectedDeviceId, dialog.VirtualPath, folderId, effectiveName);

        // Optional machine target: bind the local path too.
        if (localPath != null)
        {
            if (!await UpsertAndActivateFolderWithCancellationAsync(
                    localPath, folderId, effectiveName, lifecycleCancellationToken, false))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                return;
            }
            if (!IsFolderBindingCurrent(generation)) return;
            _auth.WriteAgentAuthSession(
                session.AccessToken,
                session.AccessTokenExpiresAtUtc,
                session.RefreshToken,
                session.RefreshTokenExpiresAtUtc,
                localPath,
                session.DeviceId ?? _deviceId,
                session.OwnerUserId ?? _verifiedUserId,
                true,
                true,
                session.ServerUrl);
            SaveSettings();
            if (!IsFolderBindingCurrent(generation)) return;
        }

        // A server-only folder passes an empty local path here.
        var keyResult = EnsureFolderEncryptionKey(folderId, localPath ?? string.Empty);
        if (!IsFolderBindingCurrent(generation)) return;
        await TryEnableFolderE2eAsync(
            serverUrl, accessToken, folderId,
            true,
            keyResult,
            lifecycleCancellationToken,
            new Func<bool>(() => IsFolderBindingCurrent(generation)),
            CaptureDeviceE2ePublicationBinding().EnabledStateKey(folderId));
        if (!IsFolderBindingCurrent(generation)) return;

        var deviceName = EnsureLocalDeviceName();
        InviteResult<CreateInviteResponse> inviteResult;
        try
        {
            // 60 * 24 * 7 = 10080 minutes, so the invite stays valid for seven days.
            inviteResult = await inviteService.CreateInviteAsync(
                folderId, _deviceId, deviceName,
                expiresAtMinutes: 60 * 24 * 7, accessToken: accessToken,
                cancellationToken: lifecycleCancellationToken);
        }
        catch (OperationCanceledException)
            when (lifecycleCancellationToken.IsCancellationRequested)
        {
            return;
        }
        if (!IsFolderBindingCurrent(generation)) return;
        // The secret travels only in the join URL's fragment. An invite whose URL has no secret is
        // treated as a failed invite.
        var inviteSecret = inviteResult.IsSuccess && inviteResult.Value != null
            ? ExtractInviteSecret(inviteResult.Value.JoinUrl) : null;
        if (!inviteResult.IsSuccess || inviteResult.Value == null || string.IsNullOrWhiteSpace(inviteSecret))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_InviteFailed"));
            return;
        }

        // A null wrap secret does not stop the mount. The folder is then mounted without the
        // sealed key.
        var wrapSecret = await TryUploadServerFolderInviteEnvelopeAsync(
            inviteService, folderId, inviteResult.Value, accessToken,
            lifecycleCancellationToken, () => IsFolderBindingCurrent(generation));
        if (!IsFolderBindingCurrent(generation)) return;
        // Submit the mount command to the chosen agent and wait for its result.
        var commandId = await serverFolders.EnqueueAddFolderAsync(
            accessToken, dialog.SelectedDeviceId,
            inviteResult.Value.InviteId,
            inviteSecret,
            dialog.VirtualPath,
            folderId,
            wrapSecret,
            lifecycleCancellationToken);
        if (!IsFolderBindingCurrent(generation)) return;
        if (string.IsNullOrWhiteSpace(commandId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_CommandFailed"));
            return;
        }

        AgentCommandResult result;
        try
        {
            // The agent is given up to 90 seconds to report a result before polling stops.
            result = await serverFolders.PollCommandAsync(
                accessToken,
                commandId,
                TimeSpan.FromSeconds(90),
                lifecycleCancellationToken);
        }
        catch (OperationCanceledException)
            when (lifecycleCancellationToken.IsCancellationRequested)
        {
            return;
        }
        if (!IsFolderBindingCurrent(generation)) return;
        if (result.Ok)
        {
            if (!IsFolderBindingCurrent(generation)) return;
            // The binding is recorded again after success, which moves it to the front of the
            // list.
            RecordServerBinding(dialog.SelectedDeviceId, dialog.VirtualPath, folderId, effectiveName);
            if (!IsFolderBindingCurrent(generation)) return;
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.TF("AddServerFolder_Success", displayName));
            AppendUserLog($"Added server folder '{displayName}' at '{dialog.VirtualPath}' on agent {dialog.SelectedDeviceId}.");
        }
        else
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.TF("AddServerFolder_Failed", result.ErrorCode ?? result.Error ?? result.Status));
            AppendUserLog($"Server folder add failed: status={result.Status} code={result.ErrorCode} error={result.Error}");
        }
    }
}
