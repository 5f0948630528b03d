using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // --- ThisDeviceHeader connection badge ---
    //
    // The badge starts from the telemetry connection state and is forced to
    // Offline while sync is unavailable or the device's server is unreachable;
    // otherwise it reads Online. The same rule drives the status dot colour.
    private void UpdateConnectionBadge()
    {
        var (websocketState, _) = _telemetry.GetConnectionState(
            _folderRunner is not null && _folderRunner.IsRunning);
        websocketState = ResolveThisDeviceHeaderStatus(
            websocketState, IsSyncUiUnavailable, CurrentDeviceServerUnreachable());

        ConnectionBadge.Status = websocketState;
        var dotKey = ResolveThisDeviceHeaderDotResource(websocketState);
        if (this.TryFindResource(dotKey, ActualThemeVariant, out var dotRes) &&
            dotRes is IBrush dotBrush)
        {
            ThisDeviceHeaderStatusDot.Fill = dotBrush;
        }
        // Only the Offline state stops the pulsing animation.
        ThisDeviceHeaderStatusDot.Classes.Set(
            "pulsingDot", websocketState != StatusKind.Offline);
        // During first-run setup (no confirmed account session and no identity
        // block) the badge says "Setting up…". Without any session evidence the
        // state is unknown; otherwise it reads Online or Offline.
        var inSetupWindow = IsFirstRunSetupActive &&
            AccountSessionForUi != true &&
            !IsDeviceIdentityBlocked;
        // Any banner or known session value counts as evidence. With none of them, the badge reads
        // Unknown instead of guessing Online or Offline.
        var hasActiveSessionEvidence = AccountSessionForUi.HasValue ||
            IsDeviceIdentityBlocked ||
            SessionExpiredBanner.IsVisible ||
            SignedOutBanner.IsVisible;
        // Setup text takes precedence over Online or Offline text, but the dot colour and pulsing
        // above still follow websocketState.
        var statusText = inSetupWindow
            ? Loc.T("Main_BadgeSettingUp")
            : hasActiveSessionEvidence
                ? websocketState == StatusKind.Offline
                    ? Loc.T("Main_Offline")
                    : Loc.T("Main_Online")
                : Loc.T("Main_SyncDetail_Unknown");
        ConnectionBadge.Text = Loc.TF("Main_BadgeThisDevice", statusText);
        ConnectionBadge.CompactText = statusText;
    }

    /// <summary>
    /// Returns Offline when either flag is set and Online otherwise. For example, (Online, false,
    /// true) gives Offline.
    /// </summary>
    internal static StatusKind ResolveThisDeviceHeaderStatus(
        StatusKind telemetryStatus,
        bool syncUiUnavailable,
        bool serverUnreachable = false)
        => syncUiUnavailable || serverUnreachable ? StatusKind.Offline : StatusKind.Online;

    internal static string ResolveThisDeviceHeaderDotResource(StatusKind status)
        => status == StatusKind.Offline ? "Fg3Brush" : "DeliveredBrush";

    // Re-renders every sync status surface from the same inputs: the connection
    // badge, the SyncStatusTextBlock header line, and the Start/Stop button.
    // Call after any change to the state they read. Keep this method cheap.
    private void RefreshSyncUiTruth()
    {
        if (ConnectionBadge is not null) UpdateConnectionBadge();
        if (SyncStatusTextBlock is not null) RenderSyncStatusLine();
        if (StartButtonText is not null)
        {
            // The Start button text depends on the identity block as well as the running state, so
            // it is refreshed with the other status surfaces.
            StartButtonText.Text = ResolveStartButtonText(_syncRunningVisual, IsDeviceIdentityBlocked);
        }
    }

    internal static string SessionExpiredBannerKey(
        bool deviceRevoked,
        bool isEmailBound,
        bool sessionRecoverable,
        bool continueWithoutEmailBlocked = false)
    {
        if (deviceRevoked)
        {
            return "Main_DeviceRevokedBanner";
        }

        if (isEmailBound || sessionRecoverable)
        {
            return "Main_SessionExpiredBanner";
        }

        return continueWithoutEmailBlocked
            ? "Main_AnonymousSessionEndedFoldersBanner"
            : "Main_AnonymousSessionEndedBanner";
    }

    // The one writer for SessionExpiredBanner.IsVisible. Showing the banner
    // picks its text and marks the account session as expired; hiding it
    // resets _continueWithoutEmailRefusedByFolders, so a recovered session
    // cannot keep stale anonymous-folders banner copy.
    private void SetSessionExpiredBannerVisible(bool visible)
    {
        SessionExpiredBanner.IsVisible = visible;
        if (visible)
        {
            var revokedByRelay =
                !_revokedDeviceSessionHandled && _auth.AccountRefreshRefusedAsDeviceRevoked();
            if (revokedByRelay)
            {
                // The relay refused the account refresh as a revoked device.
                DiagLog.Warn(
                    "AUTH",
                    "relay refused the account refresh with device_revoked; " +
                    "applying the removed-device state");
                var generation = _accountGeneration.Capture();
                // Applying the revoked state is posted rather than run inline because this method
                // itself changes banner state. The generation check drops the work if the account
                // changed before it runs, and the refusal is checked again at that point.
                Dispatcher.UIThread.Post(() =>
                {
                    if (!_accountGeneration.IsCurrent(generation))
                    {
                        return;
                    }

                    if (_auth.AccountRefreshRefusedAsDeviceRevoked())
                    {
                        ApplyRevokedDeviceSessionState();
                    }
                });
            }

            // The revoked key wins over all other keys. Passing revokedByRelay covers the window
            // before the posted handler sets _revokedDeviceSessionHandled.
            _sessionExpiredBannerKey = SessionExpiredBannerKey(
                _revokedDeviceSessionHandled || revokedByRelay,
                IsEmailBound,
                HasRecoverableAccountSession(),
                ContinueWithoutEmailBlockedByFolders());
            SessionExpiredBannerText.Bind(
                TextBlock.TextProperty,
                TrExtension.Binding(_sessionExpiredBannerKey));
            // The expired flag is set before RefreshAccountStatus so the account line renders the
            // expired state.
            _accountSessionExpiredForUi = true;
            RefreshAccountStatus();
        }
        else
        {
            _continueWithoutEmailRefusedByFolders = false;
        }
        // This runs for both show and hide, because the badge reads SessionExpiredBanner.IsVisible
        // as session evidence.
        RefreshSyncUiTruth();
    }

    private void SetDevicesAuthFailureState(DevicesScreenState fallback) =>
        _devicesView.SetScreenState(
            _revokedDeviceSessionHandled ? DevicesScreenState.Revoked : fallback);

    // Clears the account session-expired flag and re-renders the account and
    // sync status.
    private void MarkAccountSessionRecovered()
    {
        _accountSessionExpiredForUi = false;
        // Only a live account session clears the revoked-device state and
        // resumes account work.
        if (_auth.HasLiveAccountSession())
        {
            // The revoked flag is cleared only on a live session, so a recovery signal without one
            // still leaves Devices showing Revoked.
            _revokedDeviceSessionHandled = false;
            _syncCheck?.ResumeAccountWork(_verifiedUserId);
            _ = _syncCheck?.SetDiagnosticConsentAsync(_errorReportingEnabled);
            EnsureManagedRemoteDesktopServices();
        }
        RefreshAccountStatus();
        RefreshSyncUiTruth();
    }

    private void ToggleLogsClicked(object? sender, RoutedEventArgs e)
    {
        LogBodyBorder.IsVisible = !LogBodyBorder.IsVisible;
        ToggleLogsButton.Content = LogBodyBorder.IsVisible
            ? Loc.T("Main_HideLogs")
            : Loc.T("Main_ShowLogs");
        if (LogBodyBorder.IsVisible && !_rawLogView)
        {
            // user-visible panel: show any pending drain instead of an empty list
            ApplyLogFilter();
        }
    }

    private IEnumerable<LogEntryViewModel> GetLogTextEntries() =>
        _rawLogView
            ? _logEntries
                .Concat(_diagnosticLogEntries)
                .Where(ShouldShowLogEntry)
                .OrderBy(entry => entry.Timestamp)
            : _logEntries.Where(ShouldShowLogEntry);

    private static string BuildLogTextFrom(IEnumerable<LogEntryViewModel> entries, int capacityHint)
    {
        // capacityHint times 80 assumes roughly 80 chars per line. For example, 100 entries
        // reserve 8000 chars.
        var sb = new System.Text.StringBuilder(capacityHint * 80);
        foreach (var e in entries)
        {
            sb.Append('[').Append(e.Timestamp.ToString("HH:mm:ss")).Append("]  ")
              .Append(e.Level).Append("  ").AppendLine(e.RawText);
        }
        return sb.ToString();
    }

    // Helper to build LastLogText raw string from technical items (used by RawLogs TextBox + helper)
    private string BuildLogText()
    {
        // In raw view the hint counts both collections, matching what GetLogTextEntries yields
        // before filtering.
        var raw = _rawLogView
            ? _logEntries.Count + _diagnosticLogEntries.Count
            : _logEntries.Count;
        return BuildLogTextFrom(GetLogTextEntries(), raw);
    }

    private void CopyLogsClicked(object? sender, RoutedEventArgs e)
    {
        // Repeated clicks while a copy is running are ignored, so only one copy task exists at a
        // time.
        if (PendingCopyLogs is { IsCompleted: false })
        {
            return;
        }
        PendingCopyLogs = CopyLogsCoreAsync();
    }

    // Switches between the filtered log list and the raw log text box.
    private void RawLogsClicked(object? sender, RoutedEventArgs e)
    {
        // The ratio is read from the pane being left, before _rawLogView flips, and is then
        // applied to the pane being shown.
        var scrollRatio = GetLogScrollRatio(_rawLogView);
        _rawLogView = !_rawLogView;
        LogsList.IsVisible = !_rawLogView;
        LogRawTextBox.IsVisible = _rawLogView;
        RawLogsButton.Content = Loc.T(_rawLogView ? "Dash_LogPretty" : "Dash_LogRaw");
        if (!_rawLogView)
        {
            ApplyLogFilter();
        }

        // Refresh the count text so its content agrees with the visible pane
        // (Pretty pane shows the filtered tab count; Raw pane shows the full
        // capture tally). Without this, switching views left the line stale.
        UpdateLogCountText();

        // Force-refresh the TextBox content so its raw view is always up-to-date after toggle
        if (_rawLogView)
        {
            // The raw text is rebuilt on every switch into raw view, so it reflects entries that
            // arrived while the list view was shown.
            LogRawTextBox.Text = BuildLogText();
        }

        // Keep the user's scroll position across the pane swap.
        RestoreLogScrollRatio(_rawLogView, scrollRatio);
    }

    // Captures the current scroll position as a 0..1 ratio so it can be
    // restored after toggling between the pretty list and raw TextBox.
    private double GetLogScrollRatio(bool rawView)
    {
        var viewer = GetLogScrollViewer(rawView);
        if (viewer is null)
        {
            return 0;
        }

        var maxY = viewer.Extent.Height - viewer.Viewport.Height;
        // When content fits in the viewport, maxY is 0 or less and the ratio is 0. This avoids
        // dividing by zero.
        return maxY <= 0 ? 0 : Math.Clamp(viewer.Offset.Y / maxY, 0, 1);
    }

    private ScrollViewer? GetLogScrollViewer(bool rawView)
    {
        return rawView
            ? LogRawTextBox.FindDescendantOfType<ScrollViewer>()
            : LogsList.FindDescendantOfType<ScrollViewer>();
    }

    // Re-applies a 0..1 scroll ratio once the new content has laid out
    // (posted to the UI dispatcher so Extent is up to date).
    private void RestoreLogScrollRatio(bool rawView, double ratio)
    {
        // Background priority runs this after layout, so Extent reflects the new content. The
        // _isClosing check skips work on a window being torn down.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (_isClosing)
                {
                    return;
                }

                var viewer = GetLogScrollViewer(rawView);
                if (viewer is null)
                {
                    return;
                }
                var maxY = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
                // Example: a ratio of 0.5 with Extent 1000 and Viewport 200 gives an offset of
                // 400.
                viewer.Offset = new Vector(viewer.Offset.X, maxY * Math.Clamp(ratio, 0, 1));
            },
            DispatcherPriority.Background);
    }

    private void ClearLogsClicked(object? sender, RoutedEventArgs e)
    {
        _logRefreshRequestedByUser = true;
        _logStickToBottom = true;
        // requestDrain is false so clearing does not schedule a drain that would repopulate the
        // list just emptied.
        _pendingLogEntries.Clear(requestDrain: false);
        _pendingDiagnosticLogEntries.Clear(requestDrain: false);
        _logEntries.Clear();
        _diagnosticLogEntries.Clear();
        _visibleLogEntries.Clear();
        _connectivityNoticeGate.NoteHealthy();
        LogRawTextBox.Text = string.Empty;
        ResetCopyLogsFeedback();
        UpdateLogCountText();
    }

    private async void SendFileClicked(object? sender, RoutedEventArgs e)
    {
        if (SendTargetDeviceComboBox.SelectedItem is not ComboBoxItem { Tag: string receiverDeviceId })
        {
            SendStatusText.Text = Loc.T("Main_SelectTargetDevice");
            SendProgressPanel.IsVisible = true;
            return;
        }

        var files = await PickCollectionForManualSendAsync();
        if (files is null || files.Count == 0)
        {
            return;
        }

        // A single valid file is sent directly. Several files, or one invalid file, go to the send
        // screen instead.
        if (files.Count == 1 && files[0].IsValid)
        {
            await SendFileToTargetAsync(
                files[0].SourcePath,
                files[0].FileName,
                ManualSendTarget.Device(receiverDeviceId, receiverDeviceId));
            return;
        }

        await _manualSendView.AcquireFilesAsync(
            files.Select(file => (file.SourcePath, file.FileName)).ToArray());
        Shell.NavigateTo(SendRoute);
    }

    private async Task SendManualFileAsync(ManualSendTarget target)
    {
        if (_manualSendView.RetainsSingleCollectionFailure)
        {
            return;
        }
        if (_manualSendView.RecheckSelectedSources())
        {
            return;
        }

        var files = _manualSendView.SelectedFiles.ToArray();
        // One invalid file fails the whole batch before anything is sent.
        if (files.Length == 0 || files.Any(file => !file.IsValid))
        {
            ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Send_BatchPreparationFailed"));
            return;
        }

        if (files.Length > 1)
        {
            await SendDesktopCollectionWithFallbackAsync(
                files,
                target,
                _manualSendView.Draft.Note.Text);
            return;
        }

        var file = files[0];
        await SendFileToTargetAsync(
            file.SourcePath,
            file.FileName,
            target,
            null,
            _manualSendView.Draft.Note.Text);
    }

    // Returns a usable account bearer for the relay: the cached relay access
    // token when present, otherwise a fresh refresh-token exchange
    // (ResolveFreshAccountAccessTokenAsync).
    private async Task<string> ResolveAccountBearerAsync(string apiServerUrl)
    {
        var accountToken = _auth.GetAccountAccessTokenForRelay(apiServerUrl);
        // A blank or whitespace-only cached token counts as absent and triggers a refresh
        // exchange.
        return string.IsNullOrWhiteSpace(accountToken)
            ? await _auth.ResolveFreshAccountAccessTokenAsync(
                apiServerUrl,
                BuildSessionCandidateFolders())
            : accountToken;
    }

    private HttpClient BuildManualTransferClient(string token, TimeSpan timeout)
        => BuildManualTransferClient(token, timeout, _deviceId);

    /// <summary>
    /// Builds the relay client for manual transfers, bound to an explicit device id.
    /// </summary>
    private HttpClient BuildManualTransferClient(string token, TimeSpan timeout, string deviceId)
        => CreateEncryptedManualTransferClient(token, timeout, deviceId);

    // A plain relay client: pooled strict relay client with the given timeout
    // and the access token as bearer.
    private static HttpClient CreateRelayClient(string? accessToken, TimeSpan timeout)
    {
        var client = ClientVersionInfo.CreateStrictPooledRelayClient();
        client.Timeout = timeout;
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>
    /// Relay client for manual transfers, bound to this device's id.
    /// </summary>
    private HttpClient CreateManualTransferClient(string accessToken, TimeSpan timeout)
        => CreateEncryptedManualTransferClient(accessToken, timeout, _deviceId);

    private string GetDevicePublicKey() => BuildDevicePublicKey(_deviceId);

    /// <summary>
    /// The per-device public key string: a base64 SHA-256 of the device id
    /// (or "unknown-device" when the id is empty).
    /// </summary>
    internal static string BuildDevicePublicKey(string deviceId) =>
        Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                "vellator-device:" + (string.IsNullOrWhiteSpace(deviceId) ? "unknown-device" : deviceId.Trim()))));

    // Logs a transfers source that could not be refreshed; only a Failed
    // outcome is reported to telemetry.
    private void ReportTransfersSourceUnavailable(
        string source,
        HttpStatusCode? statusCode,
        TransferSourceRefreshState state)
    {
        // A null status, as when an exception is thrown, is logged as "none".
        var code = statusCode is { } httpStatus ? ((int)httpStatus).ToString() : "none";
        AppendUserLog("Could not refresh " + source + " transfers: HTTP " + code);
        if (state != TransferSourceRefreshState.Failed)
        {
            return;
        }

        Core.Diagnostics.Telemetry.CaptureNotice(
            "transfers source unavailable: " + source + " answered HTTP " + code,
            category: "transfers-refresh",
            fingerprint: ["transfers-source-" + source + "-" + code]);
    }

    private void ReportTransfersSourceUnavailable(
        string source, HttpStatusCode? statusCode, Exception ex)
    {
        var code = statusCode is { } httpStatus ? ((int)httpStatus).ToString() : "none";
        AppendUserLog("Could not refresh " + source + " transfers: " + ex.GetType().Name);
        Core.Diagnostics.Telemetry.CaptureError(
            $"transfers source threw while refreshing: {source} (HTTP {code})", ex);
    }

    // Loads one page of sent or received manual transfers. 401 and 409 are
    // reported as poll refusals.
    private async Task<TransferSourceRefreshState> LoadManualTransfersAsync(
        Func<Task<HttpResponseMessage>> send,
        bool isIncoming,
        List<(DateTimeOffset Timestamp, TransferViewModel Row)> loaded,
        List<ManualTransferDto>? page = null)
    {
        var context = CaptureTransferContext();
        var source = isIncoming
            ? ManualTransferPollSource.ReceivedQueue
            : ManualTransferPollSource.SentHistory;
        try
        {
            using var resp = await send();
            // The context is checked after each await. A refresh that a newer one has replaced
            // returns Superseded and reports nothing, so a stale answer never overwrites or logs
            // over current state.
            if (!IsCurrentTransferContext(context))
            {
                return TransferSourceRefreshState.Superseded;
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                return ReportManualPollRefusal(
                    context,
                    source,
                    new ManualTransferPollRefusal("manual_e2e_sign_in_required"));
            }
            if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                // Use the server's structured refusal when present.
                var conflict = await ManualTransferPollRefusal.ReadAsync(resp)
                    ?? new ManualTransferPollRefusal("manual-transfer-http-409");
                return ReportManualPollRefusal(context, source, conflict);
            }
            var parsed = await TransferSourceReader.ReadAsync<List<ManualTransferDto>>(
                resp,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
            // Checked again because reading the body is a second await during which the context
            // can change.
            if (!IsCurrentTransferContext(context))
            {
                return TransferSourceRefreshState.Superseded;
            }
            // Any non-success state is passed back unchanged to the caller after logging; only
            // Failed also reaches telemetry.
            if (parsed.State != TransferSourceRefreshState.Succeeded)
            {
                ReportTransfersSourceUnavailable(
                    isIncoming ? "received" : "sent", resp.StatusCode, parsed.State);
                return parsed.State;
            }
            if (parsed.Payload is null)
            {
                // A success body with no payload is treated as an empty poll answer.
                ManualPollHealthy(context, source);
                return TransferSourceRefreshState.Succeeded;
            }

            var transferRows = parsed.Payload;
            // A payload that parses but fails validation is reported as Failed, the same as an
            // unreadable body, and adds no rows.
            if (!TransferSourcePayloadValidator.IsValidManualHistory(transferRows))
            {
                ReportTransfersSourceUnavailable(
                    isIncoming ? "received" : "sent",
                    resp.StatusCode,
                    TransferSourceRefreshState.Failed);
                return TransferSourceRefreshState.Failed;
            }
            // A repeated Id within one page is dropped after the first copy. Ordinal comparison
            // means ids that differ only in case are kept as distinct rows.
            var seenTransferIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var transfer in transferRows)
            {
                if (!seenTransferIds.Add(transfer.Id))
                {
                    continue;
                }
                // page receives the same de-duplicated DTOs as loaded, so both lists stay in step.
                page?.Add(transfer);
                loaded.Add(BuildManualTransferRow(
                    transfer,
                    isIncoming,
                    context.DeviceId,
                    LookupContactNickname,
                    id => ResolveExistingLocalPath(SentFileLocalStore.TryGet(id))));
            }
            ManualPollHealthy(context, source);
            return TransferSourceRefreshState.Succeeded;
        }
        catch (Exception ex)
        {
            // The context is checked before classifying the exception, so a failure from an
            // outdated refresh is not reported as a source outage.
            if (!IsCurrentTransferContext(context))
            {
                return TransferSourceRefreshState.Superseded;
            }

            // Exceptions that map to a poll refusal are reported as refusals. Only the remaining
            // ones go to telemetry as errors.
            var refusal = ManualTransferPollRefusal.FromException(ex);
            if (refusal is not null)
            {
                return ReportManualPollRefusal(context, source, refusal);
            }
            ReportTransfersSourceUnavailable(isIncoming ? "received" : "sent", null, ex);
            return TransferSourceRefreshState.Failed;
        }
    }

    internal static string ManualSentHistoryUrl(string serverUrl, string deviceId) =>
        serverUrl + "/manual-transfers/sent" +
        "?deviceId=" + Uri.EscapeDataString(deviceId) +
        "&limit=50" +
        "&scope=account";

    internal static IEnumerable<(string Id, string Status)> OwnDevicePendingSentRows(
        IEnumerable<TransferViewModel> rows)
    {
        // Rows sent from sibling devices are excluded, leaving only this device's own sends.
        return rows
            .Where(row => !row.IsFromOtherDevice)
            .Select(row => (row.Id, row.Status));
    }

    /// <summary>
    /// Converts one manual transfer DTO (sent or received) into a
    /// TransferViewModel row plus the timestamp the caller merges by — a pure
    /// mapping with no state of its own.
    /// </summary>
    internal static (DateTimeOffset Timestamp, TransferViewModel Row) BuildManualTransferRow(
        ManualTransferDto transfer,
        bool isIncoming,
        string thisDeviceId,
        Func<string, string> lookupNickname,
        Func<string, string> resolveSentLocalPath)
    {
        // An unparsable or missing CreatedAtUtc becomes DateTimeOffset.MinValue rather than
        // failing the row, so such rows sort as the oldest when the caller merges by timestamp.
        var timestamp = DateTimeOffset.TryParse(transfer.CreatedAtUtc, out var parsedCreatedAt)
            ? parsedCreatedAt
            : DateTimeOffset.MinValue;
        // A sent row whose sender device is not this device was sent from
        // another device of the account.
        var fromOtherDevice = !isIncoming &&
            !string.IsNullOrWhiteSpace(transfer.SenderDeviceId) &&
            !string.IsNullOrWhiteSpace(thisDeviceId) &&
            !string.Equals(
                transfer.SenderDeviceId.Trim(),
                thisDeviceId.Trim(),
                StringComparison.Ordinal);
        // Such a row with no counterpart user that names this device as the
        // receiver is shown as incoming.
        if (fromOtherDevice &&
            string.IsNullOrWhiteSpace(transfer.CounterpartUserId) &&
            string.Equals(
                transfer.ReceiverDeviceId?.Trim(),
                thisDeviceId.Trim(),
                StringComparison.Ordinal))
        {
            // isIncoming is reassigned here on purpose, so every later field (Direction,
            // DeviceName, Status, LocalPath, ReceiverKeyStoreBlocked) follows the corrected
            // direction.
            isIncoming = true;
        }
        var row = new TransferViewModel
        {
            Id = transfer.Id,
            Direction = isIncoming ? TransferDirection.Incoming : TransferDirection.Outgoing,
            ContentKind = TransferContentKind.File,
            FileName = transfer.OriginalFileName,
            // Contact name first, falling back to the display and device names.
            DeviceName = TransferCounterpartName.ResolveForContact(
                transfer.CounterpartUserId,
                lookupNickname,
                isIncoming ? transfer.SenderDisplayName : transfer.RecipientDisplayName,
                isIncoming ? transfer.SenderDeviceName : transfer.ReceiverDeviceName,
                string.Empty),
            Status = isIncoming && !fromOtherDevice ? string.Empty : transfer.Status ?? string.Empty,
            ExpiresAtUtc = transfer.ExpiresAtUtc,
            CounterpartUserId = transfer.CounterpartUserId ?? string.Empty,
            SizeText = ContactOfferPresentation.FormatOfferSize(transfer.SizeBytes),
            SizeBytes = transfer.SizeBytes,
            TimeAgo = LauncherHelpers.FormatTimeAgo(timestamp),
            CreatedAtUtc = timestamp,
            // Only files THIS device sent still have a usable source path — a
            // received file lives in the downloads folder, never here.
            LocalPath = isIncoming || fromOtherDevice
                ? null
                : resolveSentLocalPath(transfer.Id),
            IsFromOtherDevice = fromOtherDevice,
            SentFromDeviceName = fromOtherDevice ? (transfer.SenderDeviceName ?? string.Empty) : string.Empty,
            NoteText = transfer.NoteText,
            ReceiverKeyStoreBlocked = !isIncoming && transfer.ReceiverKeyStoreBlocked == true,
        };
        // The timestamp is returned beside the row so callers can merge sent, received and
        // clipboard rows into one ordered list.
        return (timestamp, row);
    }

    private async Task<TransferSourceRefreshState> LoadClipboardTransfersAsync(
        Func<Task<HttpResponseMessage>> send,
        List<(DateTimeOffset Timestamp, TransferViewModel Row)> loaded)
    {
        try
        {
            using var response = await send();
            var parsed = await TransferSourceReader.ReadAsync<ClipboardRecentResponse>(
                response,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
            if (parsed.State != TransferSourceRefreshState.Succeeded)
            {
                ReportTransfersSourceUnavailable(
                    "clipboard", response.StatusCode, parsed.State);
                return parsed.State;
            }
            var result = parsed.Payload;
            // Unlike the manual loaders, no context check is made here, so a clipboard answer is
            // applied even after the context has changed.
            if (result is null)
            {
                // A success body with no payload is an empty history; the
                // refresh was still reached, so it counts as a network recovery.
                Core.Diagnostics.Telemetry.RecordNetworkRecovery("clipboard-history");
                return TransferSourceRefreshState.Succeeded;
            }
            if (!TransferSourcePayloadValidator.IsValidClipboardHistory(result))
            {
                ReportTransfersSourceUnavailable(
                    "clipboard",
                    response.StatusCode,
                    TransferSourceRefreshState.Failed);
                return TransferSourceRefreshState.Failed;
            }
            Core.Diagnostics.Telemetry.RecordNetworkRecovery("clipboard-history");
            // A missing Date header is reported once per session.
            if (!response.Headers.Date.HasValue &&
                Interlocked.Exchange(ref _clipboardHistoryNoDateReported, 1) == 0)
            {
                DiagLog.Notice(
                    "TRANSFERS",
                    "clipboard history answered without a Date header; "
                    + "delivery window uses server timestamps only",
                    "clipboard-history-no-date-header");
            }
            // The local clock and the optional server Date header are both passed along; when Date
            // is absent, only server timestamps are available to the projection.
            var transferRows = TransferActivityProjection.BuildClipboardRows(
                result,
                _deviceId,
                ResolveClipboardDeviceLabel,
                DateTimeOffset.UtcNow,
                response.Headers.Date,
                _clipboardHistoryObservation.Observe(
                    result.Events.Select(item => item.Id)));
            foreach (var transferRow in transferRows)
            {
                loaded.Add((transferRow.CreatedAtUtc, transferRow));
            }
            return TransferSourceRefreshState.Succeeded;
        }
        catch (Exception ex)
        {
            ReportTransfersSourceUnavailable("clipboard", null, ex);
            return TransferSourceRefreshState.Failed;
        }
    }
}
