/*
 * Handles the buttons that copy logs, remote-access commands and viewer addresses to the
 * clipboard, builds the runtime used for batch sends, and opens the share-link overlay for one
 * file. The copy handlers take a generation or gate token before their first await and show a
 * result only if that token still holds afterwards, so a newer click or an account change hides
 * stale feedback. The batch runtime routes every request through one authenticated executor and
 * passes the operation lease on to the returned lifetime object. The share-link handler finds a
 * file, checks that a server address is set, then resets every overlay field before showing it.
 */
using System;
using System.ComponentModel;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross;
public partial class MainWindow : Window

{
    private async Task CopyLogsButton_Click(object? sender, RoutedEventArgs e)
    {
        // Captured before any await, so the check after the clipboard write can tell whether the
        // account changed meanwhile and drop the result message.
        var generation = _accountGeneration.Capture();
        CopyLogsButton.IsEnabled = false;
        try
        {
            // Materialized once so the empty check and the built text use the same entries.
            var entries = GetLogTextEntries().ToList();
            if (entries.Count == 0)
            {
                ShowCopyLogsResult(false, noRows: true);
                return;
            }

            var text = BuildLogTextFrom(entries, entries.Count);
            bool copied;
            // Read into a local so the null check and the call use the same delegate; when it is
            // set, the system clipboard is never touched.
            var clipboardOverride = CopyLogsClipboardOverride;
            if (clipboardOverride is not null)
            {
                copied = await clipboardOverride(text);
            }
            else
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is null)
                {
                    // Only a notice is recorded; the possibly null clipboard is still passed on,
                    // and the result of that call alone decides the message shown.
                    Core.Diagnostics.Telemetry.CaptureNotice(
                        "Copy logs could not access a system clipboard.",
                        "clipboard",
                        new[] { "logs-copy-clipboard-unavailable" });
                }
                copied = await Services.ClipboardCopy.TrySetTextAsync(clipboard, text);
            }
            if (IsAccountScopedMutationStillCurrent(generation))
                ShowCopyLogsResult(copied, noRows: false);
        }
        catch (Exception ex)
        {
            Core.Diagnostics.Telemetry.CaptureNotice(
                $"Copy logs failed: {ex.GetType().Name}",
                "clipboard",
                new[] { "logs-copy-failed" });
            if (IsAccountScopedMutationStillCurrent(generation))
                ShowCopyLogsResult(false, noRows: false);
        }
        finally
        {
            // While the window is closing, the button is left as it is.
            if (!_isClosing)
                CopyLogsButton.IsEnabled = true;
        }
    }

    private async void RemoteAccessCopyCommandButton_Click(object? sender, RoutedEventArgs e)
    {
        // The label is reset first so that a Copied label from an earlier click does not stay
        // while this one runs.
        RemoteAccessCopyCommandButton.Content = Core.Localization.Loc.T("Main_Copy");
        // The token is taken before the await, and the label changes to Copied only when
        // CompleteAsync returns true for this token.
        var gateToken = _copyCommandGate.Begin();
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (snapshot is null) return;

        // The box is refreshed from the validated snapshot, so the text shown matches what is
        // copied.
        RemoteAccessCommandTextBox.Text = snapshot.SshCommand;
        if (await _copyCommandGate.CompleteAsync(gateToken, () => TryCopyRemoteAccessCommandAsync(snapshot.SshCommand)))
        {
            RemoteAccessCopyCommandButton.Content = Core.Localization.Loc.T("Main_Copied");
        }
    }

    private async void RemoteDesktopCopyCommandButton_Click(object? sender, RoutedEventArgs e)
    {
        RemoteDesktopCopyCommandButton.Content = Core.Localization.Loc.T("Main_Copy");
        var gateToken = _desktopCopyCommandGate.Begin();
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (snapshot is null) return;

        // The text is read from the box after this refresh, so whatever the refresh leaves there
        // is what gets copied; null becomes an empty string.
        RefreshRemoteDesktopBridgeFrom(snapshot);
        if (await _desktopCopyCommandGate.CompleteAsync(
            gateToken,
            () => TryCopyRemoteAccessCommandAsync(RemoteDesktopCommandTextBox.Text ?? string.Empty)))
        {
            RemoteDesktopCopyCommandButton.Content = Core.Localization.Loc.T("Main_Copied");
        }
    }

    private async void RemoteDesktopCopyViewerAddressButton_Click(object? sender, RoutedEventArgs e)
    {
        RemoteDesktopCopyViewerAddressButton.Content = Core.Localization.Loc.T("Main_CopyAddress");
        // This button has its own gate, separate from the desktop command button's, so each
        // button's Copied feedback is tracked on its own.
        var gateToken = _desktopCopyAddressGate.Begin();
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (snapshot is null) return;

        RefreshRemoteDesktopBridgeFrom(snapshot);
        if (await _desktopCopyAddressGate.CompleteAsync(
            gateToken,
            () => TryCopyRemoteAccessCommandAsync(RemoteDesktopViewerAddressTextBox.Text ?? string.Empty)))
        {
            RemoteDesktopCopyViewerAddressButton.Content = Core.Localization.Loc.T("Main_Copied");
        }
    }

    private async Task<Services.BatchSendRuntime> CreateBatchSendRuntimeAsync(
        State.BatchSendOperationSnapshot operation,
        Action<CancellationToken> leaseCheck,
        CancellationToken ct)
    {
        // Wraps the lease check so the clients and the runtime all call through the same
        // caller-supplied check.
        void CheckLease(CancellationToken token) => leaseCheck(token);

        // The lease is checked before anything is acquired, so a lapsed lease fails without
        // creating an operation.
        leaseCheck(ct);
        // The lease from this call is owned here until it is handed to the lifetime object; the
        // catch block disposes it if construction fails first.
        var service = GetManualTransferE2eClient().CreateVerifiedOperation(out IDisposable operationLease);
        try
        {
            // A contact client exists only for the "contact-account" route; a null here selects
            // the own-account client below.
            var contact = operation.RouteKind == "contact-account" ? service.CreateContactBatchClient() : null;
            var bearer = CreateManualTransferBearerProviders(service.BaseUrl, ct, false);
            var createdExecutor = await Core.Resilience.AuthenticatedRequestExecutor.CreateAsync(
                bearer.Item1,
                token => bearer.Item3(token, TimeSpan.FromSeconds(100)),
                bearer.Item2);
            // A null executor becomes a sign-in-required error; that throw also goes through the
            // catch, which releases the lease.
            if (createdExecutor is null)
                throw new Core.Transfers.ManualTransferE2eException("manual_e2e_sign_in_required", null, false, null, null);
            var executor = createdExecutor;

            // This parameter hides the method's ct, so each request uses the token its caller
            // passes in rather than the one used at creation.
            Task<HttpResponseMessage> CurrentExecutor(Func<HttpRequestMessage> request, CancellationToken ct) =>
                executor.SendAsync(request, ct);

            Services.IBatchTransferClient client = contact is null
                ? new Services.OwnBatchTransferClient(
                    service.BaseUrl,
                    new Core.Transfers.ManualTransferControl(CurrentExecutor),
                    CheckLease)
                : new Services.ContactBatchTransferClient(
                    contact,
                    new Core.Transfers.ManualTransferControl(CurrentExecutor),
                    CheckLease);
            // From here on the lifetime object holds both the executor and the lease.
            return new Services.BatchSendRuntime(
                client,
                new Services.BatchPayloadProvider(
                    service,
                    new Core.Transfers.ManualTransferControl(CurrentExecutor),
                    contact),
                CheckLease,
                new BatchRuntimeLifetime(executor, operationLease));
        }
        catch
        {
            operationLease.Dispose();
            // Rethrowing after disposal keeps the original exception for the caller.
            throw;
        }
    }

    private async void ShareLinkButton_Click(object? sender, RoutedEventArgs e)
    {
        // While an upload runs, the click opens the existing upload pill instead of starting a new
        // link.
        if (_uploadInProgress)
        {
            UploadPillOpenClicked(sender, e);
            return;
        }
        // A share link covers only one file, so a multi-file selection is refused.
        if (_manualSendView.SelectedFiles.Count > 1)
        {
            ShowToast(Core.Localization.Loc.T("Send_Title"), Core.Localization.Loc.T("Send_BatchLinkUnavailable"));
            return;
        }

        (string FilePath, string FileName)? picked;
        // The source order is: an existing selected file, then a queued QA path, then the system
        // picker.
        var selectedPath = _manualSendView.SelectedFilePath;
        if (!string.IsNullOrWhiteSpace(selectedPath) && File.Exists(selectedPath))
        {
            picked = (selectedPath, Path.GetFileName(selectedPath));
        }
        else if (Diagnostics.QaPickerBridge.TryDequeue(Diagnostics.QaPickerBridge.PickKind.File, out var qaPath))
        {
            picked = (qaPath, Path.GetFileName(qaPath));
        }
        else
        {
            try
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Core.Localization.Loc.T("Main_Picker_ChooseFileToShare"),
                    AllowMultiple = false,
                });
                var file = files.FirstOrDefault();
                var localPath = file is not null ? file.TryGetLocalPath() : null;
                Diagnostics.DiagLog.Step(
                    "SHARE",
                    $"file picker: count={files.Count} name={file?.Name ?? "(none)"} "
                    + $"path={(string.IsNullOrEmpty(localPath) ? "(empty)" : localPath)}");
                // A cancelled picker returns silently, after the log line above.
                if (file is null)
                    return;

                NoteRelayForTransferLimits();
                // Only picker results go through this policy; a selected path or a QA path skips
                // it.
                var verdict = Services.PickedFilePolicy.Evaluate(localPath, file.Name);
                if (!verdict.Accepted)
                {
                    Diagnostics.DiagLog.Warn(
                        "SHARE",
                        $"picked file rejected reason={verdict.Rejection} name={verdict.DisplayName}");
                    Core.Diagnostics.Telemetry.CaptureNotice(
                        $"Share-link creation refused a picked item ({verdict.Rejection}).",
                        TransfersRoute,
                        new[] { verdict.Fingerprint });
                    ShowToast(
                        Core.Localization.Loc.T("Main_ToastTitle_Link"),
                        Core.Localization.Loc.TF(verdict.MessageKey, verdict.FormatArgs));
                    return;
                }

                // Once the verdict accepts the item, its local path becomes the path used for the
                // upload.
                picked = (localPath!, file.Name);
            }
            catch (Exception ex)
            {
                Diagnostics.DiagLog.Fail("SHARELINK", "pick", "exception", ex);
                ShowToast(
                    Core.Localization.Loc.T("Main_ToastTitle_Link"),
                    Core.Localization.Loc.TF("Main_CouldntOpenFile", Core.Transfers.TransferFileAccess.DescribeFailure(ex)));
                return;
            }
        }

        // The address is trimmed of whitespace and trailing slashes, so a value such as "  /"
        // counts as missing.
        if (string.IsNullOrWhiteSpace((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')))
        {
            ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Link"), Core.Localization.Loc.T("Main_NoServerAddress"));
            AppendUserLog("Couldn't create link: no Server URL set.");
            return;
        }
        // Checked again because the picker await may have let an upload start.
        if (_uploadInProgress)
        {
            UploadPillOpenClicked(sender, e);
            return;
        }

        HideUploadPill();
        _shareUploadRequest = null;
        ShareLinkFileNameText.Text = picked.Value.FileName;
        ShareLinkRecipientEmailTextBox.Text = string.Empty;
        // If the default is not one of the options, IndexOf gives -1, which leaves no entry
        // selected.
        ShareLinkExpiryComboBox.SelectedIndex = Array.IndexOf(ShareLinkExpiryHourOptions, ShareLinkDefaultExpiryHours);
        ShareLinkResultPanel.IsVisible = false;
        ShareLinkStatusText.Text = string.Empty;
        ShareLinkStatusText.IsVisible = false;
        ShareLinkEventsPanel.IsVisible = false;
        ShareLinkEventsList.ItemsSource = null;
        _shareLinkId = null;
        ShareLinkCreateButton.IsEnabled = true;
        // The create button carries the chosen path in its Tag.
        ShareLinkCreateButton.Tag = picked.Value.FilePath;
        SetShareLinkStage(false);
        ShareLinkOverlay.IsVisible = true;
    }

}
