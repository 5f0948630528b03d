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
    /// <summary>
    /// Own the manual UI as one attempt. The token cannot cancel the
    /// provider's running storage I/O; it stops late reports and old
    /// completions touching a newer attempt or a disabled destination.
    /// </summary>
    internal long BeginManualUploadProgress(string fileName)
    {
        long attempt = _manualUploads.Begin(fileName);
        RenderTransferReadout();
        return attempt;
    }

    private IProgress<UploadByteProgress> ManualUploadProgress(
        Func<long> attempt, long accountGeneration, string fileName)
        => new DispatchProgress<UploadByteProgress>(value =>
        {
            // The attempt is read through a delegate when each report arrives, not captured when
            // the sink is built. A report that arrives after a sign-out or account switch is
            // dropped before it can paint.
            if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration)) return;
            ApplyManualUploadProgress(attempt(), value, fileName);
        });

    /// <summary>
    /// Count and present true entity bytes. The widget never
    /// treats a progress report as composer-send completion.
    /// </summary>
    internal bool ApplyManualUploadProgress(
        long attempt, UploadByteProgress value, string fileName)
    {
        // Report returns false for an attempt that is no longer current. A stale report then
        // paints neither the send view nor the progress bar.
        if (!_manualUploads.Report(attempt, value)) return false;
        _manualSendView.SetFileUploadProgress(value, fileName);
        // A real byte report replaces any indeterminate animation shown before the first report.
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = value.Percent;
        return true;
    }

    internal void EndManualUploadProgress(long attempt)
    {
        _manualUploads.End(attempt);
        RenderTransferReadout();
    }

    private void ResetManualUploadProgress()
    {
        _manualUploads.Reset();
        RenderTransferReadout();
    }

    private void SetFolderTransferReadout(TransferSnapshot snapshot)
    {
        _folderTransferReadout = snapshot;
        RenderTransferReadout();
    }

    internal void RenderTransferReadout()
    {
        // The named controls can be null before the window content is loaded, and a render after
        // closing would touch controls that are being torn down.
        if (_isClosing || SyncProgressPanel == null) return;
        // Compose merges the manual upload attempt with the last folder sync snapshot, so a manual
        // upload and folder sync share one readout panel.
        TransferSnapshot snapshot = _manualUploads.Compose(_folderTransferReadout);
        SpeedTextBlock.Text = snapshot.SpeedText;
        ProgressTextBlock.Text = snapshot.ProgressText;
        TotalTextBlock.Text = snapshot.TotalText;
        SyncProgressBar.Value = snapshot.ProgressPercent;
        SyncProgressPanel.IsVisible = snapshot.IsActive;
    }

    /// <summary>
    /// The Send destination lists are otherwise loaded on navigation.
    /// While the user stays on Send, keep them current so a peer that
    /// comes online and a newly visible share link appear
    /// without a manual refresh.
    /// </summary>
    private void InitializeSendRecipientRefresh()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += async (_, _) =>
        {
            // The handler is async and the timer keeps ticking during its awaits. The busy flag
            // stops a second tick from starting overlapping refreshes. Ticks are also skipped off
            // the Send route, when nothing needing refresh is visible, and without a live session.
            if (_isClosing || _sendRecipientRefreshBusy
                || Shell.CurrentRoute != SendRoute
                || (!_manualSendView.IsClipboardDestination
                    && !_manualSendView.HasVisibleShareLinkDetails)
                || !_auth.HasLiveAccountSession()) return;
            _sendRecipientRefreshBusy = true;
            try
            {
                if (_manualSendView.IsClipboardDestination)
                    await RefreshDevicesAsync();
                // This is checked again after the device refresh because the user may have left
                // Send, or the share details may have been hidden, during that await.
                if (!_isClosing && Shell.CurrentRoute == SendRoute
                    && _manualSendView.HasVisibleShareLinkDetails)
                    await RefreshShareLinksAsync();
            }
            finally
            {
                _sendRecipientRefreshBusy = false;
            }
        };
        // Stopping on close keeps ticks from firing against a closed window.
        Closed += (_, _) => timer.Stop();
        timer.Start();
    }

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

    /// <summary>
    /// Generate this folder's key, persist the global handoff, and seal
    /// it into the invite so the server agent can mount an encrypted
    /// store (it only ever holds the sealed envelope, never the key).
    /// Returns the wrap secret to pass inside the mount command, or
    /// null if it could not be prepared (the folder is then created
    /// but not encrypted).
    /// </summary>
    private async Task<string?> TryUploadServerFolderInviteEnvelopeAsync(
        InviteService service, string folderId, CreateInviteResponse created,
        string accessToken, CancellationToken cancellationToken,
        Func<bool> isCurrent)
    {
        try
        {
            if (!isCurrent() || string.IsNullOrWhiteSpace(folderId)
                || string.IsNullOrWhiteSpace(created.JoinUrl))
                return null;
            // 32 random bytes become a 64-character hex wrap secret. Only the mount command
            // carries it, and the uploaded envelope is useless without it.
            var wrapSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            if (!isCurrent()) return null;
            // The key store is created on first use and kept for later calls.
            _folderKeyStore ??= FolderKeyStore.Create();
            var key = RunOwnKeyOperation<VellaTor.Core.Crypto.FolderKey>(
                $"folder-key.{folderId}",
                () => _folderKeyStore.GetOrCreateFolderKey(folderId));
            if (!isCurrent()) return null;
            // The handoff is written before the envelope is sealed and uploaded, so the local copy
            // exists even if the upload fails.
            WriteGlobalFolderKeyHandoff(folderId, key);
            if (!isCurrent()) return null;
            var sealed_ = VellaTor.Core.Crypto.InviteEnvelope.Wrap(key, wrapSecret, folderId);
            var upload = await service.SetInviteEnvelopeAsync(
                created.InviteId, sealed_.CiphertextBase64, sealed_.NonceBase64,
                accessToken, cancellationToken);
            // A successful upload whose result arrives after the flow became stale still returns
            // null, so no secret reaches a mount command for the wrong account.
            if (!isCurrent()) return null;
            if (upload.IsSuccess)
            {
                DiagLog.Ok("E2E", $"server-folder invite envelope uploaded invite={created.InviteId}");
                return wrapSecret;
            }
            DiagLog.Warn("E2E", $"server-folder envelope upload failed invite={created.InviteId}: {upload.FailureReason}");
            return null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", "server-folder envelope upload error: " + ex.Message);
            return null;
        }
    }

    private async void ConnectServerClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ConnectServerAsync();
    }

    /// <summary>
    /// "Connect a server" (Settings, distinct from "Add a server folder"). Mints a
    /// fresh single-use install link and shows it in a small dialog with
    /// one-line installer commands for the common platforms.
    /// We deliberately do NOT change the active local folder binding from a
    /// setup link.
    /// </summary>
    private async Task ConnectServerAsync()
    {
        // A second click while minting must not create duplicate invites
        // and dueling installers.
        if (_connectServerMintInFlight) return;
        // The flag is set synchronously on the UI thread before the first await, so a second click
        // always sees it.
        _connectServerMintInFlight = true;
        try { await ConnectServerCoreAsync(); }
        finally { _connectServerMintInFlight = false; }
    }

    private async Task ConnectServerCoreAsync()
    {
        var generation = _accountGeneration.Capture();
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawServerUrl) || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }

        // Use the active folder as the anchor: it must exist, but it is
        // never switched to.
        var folderId = GetActiveFolderId();
        if (string.IsNullOrWhiteSpace(folderId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("ConnectServer_NeedFolder"));
            return;
        }

        var session = await EnsureBootstrapSessionAsync(rawServerUrl);
        if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntReachServerSetup"));
            return;
        }
        // The currency check comes after the session call, so no invite is minted for an account
        // replaced during sign-in.
        if (!IsFolderBindingCurrent(generation)) return;

        await RefreshRelayUsageAsync();
        if (!IsFolderBindingCurrent(generation)) return;
        // The device cap is checked after a fresh usage refresh, because an enrolling machine
        // would count as another device.
        if (IsAtDeviceCap(_planState))
        {
            ShowToast(Loc.T("ConnectServer_Title"),
                Loc.TF("Moment_DeviceCapAtLimitFmt", _planState!.Limits.Devices));
            return;
        }

        var inviteService = new InviteService(RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl), string.Empty, AppendLog);
        // Generic "account" role rather than "desktop"/"server": this invite can
        // be redeemed by any kind of machine and must not pre-decide its role.
        var create = await inviteService.CreateInviteAsync(
            folderId, _deviceId, EnsureLocalDeviceName(),
            expiresAtMinutes: 60, accessToken: session.AccessToken, deviceRole: "account");
        if (!IsFolderBindingCurrent(generation)) return;
        var inviteSecret = create.IsSuccess && create.Value != null ? ExtractInviteSecret(create.Value.JoinUrl) : null;
        if (!create.IsSuccess || create.Value == null || string.IsNullOrWhiteSpace(inviteSecret))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_InviteFailed"));
            return;
        }

        // Two ready-to-run installers plus the manual enroll command.
        var linuxInstall = $"curl -fsSL {rawServerUrl}/downloads/install.sh | sudo sh";
        var windowsInstall = $"irm {rawServerUrl}/downloads/install.ps1 | iex";
        var manual = $"vellator enroll {create.Value.InviteId} {inviteSecret} {rawServerUrl}";

        // Only one connect dialog is kept open. A new mint replaces the previous dialog's
        // commands.
        _connectServerDialog?.Close();
        var dialog = new ConnectServerDialog();
        var quotaNote = _planState == null
            ? Loc.T("ConnectServer_QuotaUnknown")
            : _planState.SalesLive
                ? FormatDeviceAllowance(_planState)
                : Loc.TF("ConnectServer_QuotaInactive", FormatDeviceAllowance(_planState));
        dialog.Configure(linuxInstall, windowsInstall, manual, quotaNote);
        dialog.Closed += (_, _) =>
        {
            // This compares identity so an older dialog closing late cannot clear the reference to
            // a newer one.
            if (!Equals(_connectServerDialog, dialog)) return;
            _connectServerDialog = null;
        };
        _connectServerDialog = dialog;
        dialog.Show(this);
    }

    /// <summary>
    /// For example, " /data/photos/ " becomes "data/photos", so a leading or trailing slash does
    /// not create a distinct binding.
    /// </summary>
    internal static string NormalizeServerPath(string? path)
        => (path ?? string.Empty).Trim().Trim('/');

    /// <summary>Matches on the (agent, path) pair so a re-add of the same
    /// place is recognized.
    /// </summary>
    internal static ServerFolderBinding? MatchServerBinding(
        IEnumerable<ServerFolderBinding> bindings, string deviceId, string virtualPath)
    {
        if (bindings == null || string.IsNullOrWhiteSpace(deviceId)
            || string.IsNullOrWhiteSpace(virtualPath))
            return null;
        var path = NormalizeServerPath(virtualPath);
        // Scope by agent+path. FolderId/DisplayName are not part of the key.
        return bindings.FirstOrDefault(b =>
            string.Equals(b.DeviceId, deviceId, StringComparison.Ordinal)
            && string.Equals(NormalizeServerPath(b.VirtualPath), path, StringComparison.Ordinal));
    }

    private ServerFolderBinding? FindServerBinding(string deviceId, string virtualPath)
        => MatchServerBinding(_serverBindings, deviceId, virtualPath);

    private void RecordServerBinding(string deviceId, string virtualPath, string folderId, string displayName)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(virtualPath) || string.IsNullOrWhiteSpace(folderId))
            return;
        var path = NormalizeServerPath(virtualPath);
        // Any entry for the same agent and path is removed before inserting. This keeps at most
        // one entry per pair, newest first.
        _serverBindings.RemoveAll(b =>
            string.Equals(b.DeviceId, deviceId, StringComparison.Ordinal)
            && string.Equals(NormalizeServerPath(b.VirtualPath), path, StringComparison.Ordinal));
        _serverBindings.Insert(0, new ServerFolderBinding(deviceId, path, folderId, displayName));
        SaveSettings();
    }

    private static string DeriveServerFolderName(string virtualPath)
    {
        var last = (virtualPath ?? string.Empty).Trim().Trim('/').Split('/').LastOrDefault();
        // "/srv/photos" gives "photos". A purely numeric leaf such as "/media/7", or an empty
        // path, falls back to "Server folder".
        return !string.IsNullOrWhiteSpace(last) && !int.TryParse(last, out _) ? last : "Server folder";
    }

    private static string? ExtractInviteSecret(string joinUrl)
    {
        if (string.IsNullOrWhiteSpace(joinUrl)) return null;
        const string key = "#secret=";
        var pos = joinUrl.IndexOf(key, StringComparison.Ordinal);
        if (pos < 0) return null;
        var value = joinUrl[(pos + key.Length)..].Trim();
        var amp = value.IndexOf('&');
        return amp >= 0 ? value[..amp] : value;
    }

    internal void ApplyConfirmedShareLinkRevocation(string linkId)
        => ApplyConfirmedShareLinkUnavailable(linkId, revoked: true);

    internal void ApplyConfirmedShareLinkUnavailable(string linkId, bool revoked)
    {
        if (_isClosing || string.IsNullOrWhiteSpace(linkId)) return;
        var state = Loc.T(revoked ? "Main_LinkRevoked" : "Main_ShareLinkExpired");
        // Clear the live share panel only when it shows this very link.
        RetractUploadPillIfLinkRevoked(linkId);
        // Link ids are compared case-insensitively here, unlike the ordinal binding matches above.
        if (string.Equals(_shareLinkId, linkId, StringComparison.OrdinalIgnoreCase))
        {
            ApplyShareLinkRevokedUi();
            _shareLinkId = null;
            ShareLinkUrlTextBox.Text = string.Empty;
            ShareLinkEventsList.ItemsSource = null;
            ShareLinkStatusText.Text = state;
        }
        // A stored Send result that still advertises this link is retired
        // so it cannot be rendered again as available.
        if (_manualSendView.RetireShareLinkResult(linkId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), state);
        }
    }

    internal void ShowShareLinkRecoveryWarning(long attempt)
    {
        // A warning for a stale attempt is dropped. Recording the attempt ties the warning text to
        // that one upload.
        if (!IsCurrentShareUpload(attempt)) return;
        _shareRecoveryWarningAttempt = attempt;
        _shareRecoveryWarningText = Loc.T("Main_ShareLinkRecoveryNotSaved");
        ShareLinkStatusText.Text = _shareRecoveryWarningText;
        ShareLinkStatusText.IsVisible = true;
    }

    /// <summary>
    /// The composer may be edited while its old share upload remains
    /// running in the background. Only a file/recipient/expiry/note
    /// combination still visibly present matches.
    /// </summary>
    private bool MatchesShareUploadDraft(ShareUploadRequest request)
        => !_manualSendView.IsSendInFlight
           && _manualSendView.IsLinkDestination
           && string.Equals(request.FilePath, _manualSendView.SelectedFilePath, StringComparison.Ordinal)
           && string.Equals(request.RecipientEmail, _manualSendView.SelectedLinkEmail, StringComparison.Ordinal)
           && request.ExpiryHours == _manualSendView.SelectedLinkExpiryHours
           && string.Equals(request.NoteText, _manualSendView.Draft.Note.Text, StringComparison.Ordinal);

    /// <summary>Start a new share upload attempt on the share panel, the pill and,
    /// when asked, the composer. A newer attempt makes an older one stale, so
    /// its late reports and completion are skipped.
    /// </summary>
    internal long BeginShareUpload(ShareUploadRequest request, bool paintComposer = false)
    {
        // An attempt of 0 is never current, so callers that get 0 see all later reports and
        // completions ignored.
        if (_isClosing) return 0;
        // Only one share upload runs at a time. The composer is also refused while its own send is
        // in flight.
        if (_uploadInProgress || (paintComposer && _manualSendView.IsSendInFlight))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Send_UploadAlreadyRunning"));
            return 0;
        }

        // Incrementing the generation makes every earlier attempt stale at once.
        var attempt = ++_shareUploadGeneration;
        _shareRecoveryWarningAttempt = 0;
        _shareRecoveryWarningText = null;
        // Capture the exact account operation ONCE. Every progress
        // report and completion consult it.
        _shareUploadAccountGeneration = _accountGeneration.Capture();
        _shareUploadRequest = request;
        _shareUploadOwnsComposer = paintComposer;
        _uploadFilePath = request.FilePath;
        _uploadFileName = Path.GetFileName(request.FilePath);
        _uploadServerUrl = request.ServerUrl;
        _uploadRecipientEmail = request.RecipientEmail;
        _uploadExpiryHours = request.ExpiryHours;
        ShareLinkFileNameText.Text = _uploadFileName;
        ShareLinkRecipientEmailTextBox.Text = request.RecipientEmail ?? string.Empty;
        // IndexOf returns -1 for an expiry that is not among the options. Math.Max then selects
        // the first option instead of an invalid index.
        ShareLinkExpiryComboBox.SelectedIndex = Math.Max(0, Array.IndexOf(ShareLinkExpiryHourOptions, request.ExpiryHours));
        ShareLinkCreateButton.Tag = request.FilePath;
        _uploadInProgress = true;
        _uploadLastPct = 0;
        _shareLinkId = null;
        ShareLinkUrlTextBox.Text = string.Empty;
        ShareLinkEventsPanel.IsVisible = false;
        SyncShareLinkOverlayToCurrentState(immediate: true);
        if (paintComposer)
        {
            // The retry is owned only when this attempt paints the composer. Otherwise an
            // in-progress composer send keeps its own retry state.
            OwnInlineShareRetry(request);
            _manualSendView.SetLinkUploadPending(Loc.TF("Main_UploadingPercent", 0));
            _manualSendView.SetLinkUploadProgress(0);
        }
        ShowUploadPill(UploadPillState.Uploading, 0);
        return attempt;
    }

    private void OwnInlineShareRetry(ShareUploadRequest request)
    {
        _sendPanelTransferId = null;
        // This request object, not the mutable source path, is kept for retry.
        _inlineShareRetryRequest = request;
        _manualSendOperation = ManualSendOperation.ShareLink;
    }

    internal void ReportShareLinkPreflightFailure(
        ShareUploadRequest request,
        bool paintComposer,
        string message)
    {
        // The composer shows the error only when it is idle and this attempt owns it. Otherwise
        // the error goes to a toast so it does not overwrite another send.
        if (!_manualSendView.IsSendInFlight && paintComposer)
        {
            OwnInlineShareRetry(request);
            _manualSendView.SetLinkResultError(message);
        }
        else
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), message);
        }
    }

    private bool IsCurrentShareUpload(long attempt)
        => attempt != 0
           && attempt == _shareUploadGeneration
           && !_isClosing
           && _accountGeneration.IsCurrent(_shareUploadAccountGeneration);

    /// <summary>
    /// Progress sink bound to one attempt. Account and current-attempt
    /// identity are both gates: a report that arrives after a new share
    /// or sign-out is ignored entirely.
    /// </summary>
    private IProgress<int> ShareUploadProgress(long attempt)
        => new ShareUploadProgressSink(this, attempt);

    /// <summary>
    /// Tell the user that the current share upload is starting over.
    /// </summary>
    private void ShowShareUploadStartingOver(long attempt)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress) return;
        ShowLocalizedToast("Main_ToastTitle_Link", "Main_ShareLinkStartingOver");
    }

    /// <summary>
    /// Apply a percent (clamped to 0 .. 99). The displayed value never
    /// moves backwards within an attempt.
    /// </summary>
    internal bool ApplyShareUploadProgress(long attempt, int percent)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress) return false;
        // Progress never moves backwards and tops out at 99 until completion. For example, reports
        // of 40 then 30 keep 40, and a report of 100 shows 99. Only CompleteShareUploadUi sets
        // 100.
        _uploadLastPct = Math.Max(_uploadLastPct, Math.Clamp(percent, 0, 99));
        ShareLinkStatusText.Text = Loc.TF("Main_UploadingPercent", _uploadLastPct);
        if (_shareUploadOwnsComposer) _manualSendView.SetLinkUploadProgress(_uploadLastPct);
        UpdateUploadPillProgress(_uploadLastPct);
        return true;
    }

    /// <summary>Complete only the pill for the current attempt.</summary>
    internal void CompleteShareUploadUi(long attempt, string linkId)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress) return;
        // Clearing the flag means any later fail or progress call for this same attempt is a
        // no-op.
        _uploadInProgress = false;
        _uploadLastPct = 100;
        _uploadPillLinkId = linkId;
        ShowUploadPill(UploadPillState.Done, 100);
    }

    /// <summary>
    /// Called when the active route is not Send. A finished link stays
    /// reachable through the pill on the other route. Never revokes or
    /// otherwise changes that completed upload result.
    /// </summary>
    internal bool AdvertiseFinishedLinkOnPill()
    {
        // Nothing is advertised on the Send route itself, where the link is already shown in the
        // panel.
        if (_uploadPillState != UploadPillState.Done
            || string.IsNullOrWhiteSpace(_uploadPillLinkId)
            || Shell.CurrentRoute == SendRoute)
            return false;

        _uploadPillAdvertisesLink = true;
        UpdateUploadPillVisibility();
        return true;
    }

    /// <summary>
    /// Same gate as CompleteShareUploadUi, but shows the Failed state.
    /// </summary>
    internal void FailShareUploadUi(long attempt, string message, bool allowRetry = true)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress) return;
        _uploadInProgress = false;
        ShareLinkStatusText.Text = message;
        ShareLinkStatusText.IsVisible = true;
        // The create button is enabled again so the user can start a new attempt after a failure.
        ShareLinkCreateButton.IsEnabled = true;
        if (_shareUploadOwnsComposer) _manualSendView.SetLinkUploadFailed(message, allowRetry);
        ShowUploadPill(UploadPillState.Failed, 0);
    }
}
