/*
 * Polls the relay's sent-history for manual file sends, turns each terminal result into send-panel
 * text, toasts and log lines, and also maps relay refusal bodies to localized messages and picks
 * the folder received files go to. RefreshPendingDeliveryReceiptAsync follows the single send
 * tracked by the _pendingDeliveryReceipt* fields, while RefreshOutstandingDeliveryReceiptsAsync
 * reads earlier sends as one batch. Both compare a scope string built from the verified user id
 * and device id, so a result read under one account or device is never applied after a switch. A
 * terminal outcome goes through ClearPendingDeliveryReceipt, which untracks the transfer and
 * refreshes the Transfers list. The send panel is written only while SendPanelOwnedBy confirms
 * that the transfer id and status revision still match. Two separate failure counters each file at
 * most one telemetry notice per streak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Path = System.IO.Path;
using Telemetry = VellaTor.Core.Diagnostics.Telemetry;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>Friendly label for a device id: its name when known, else a generic label.</summary>
    private string ResolveClipboardDeviceLabel(string deviceId)
    {
        // A match on this device's own id, compared case-insensitively, returns the local display
        // name without searching the device list.
        if (string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
            return DisplayDeviceName;
        var peer = _devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        // A peer that is not found, or whose name is null or blank, gets the localized
        // unknown-platform label.
        return string.IsNullOrWhiteSpace(peer?.DeviceName) ? Loc.T("Devices_Platform_Unknown") : peer.DeviceName!;
    }

    /// <summary>
    /// Returns null for a blank path or one with no file on disk. Otherwise the path comes back
    /// exactly as given.
    /// </summary>
    private static string? ResolveExistingLocalPath(string? path)
        => string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;

    private async Task RetryManualSendAsync()
    {
        // With no stored request there is nothing to resend, so the panel shows the
        // file-no-longer-available failure.
        if (_lastManualSendRequest is not { } request)
        {
            _manualSendView.SetSendFailed(Loc.T("Main_FileNoLongerAvailable"), false, true);
            return;
        }

        // Replays the stored request with its original ClientTransferId, so the retry reuses that
        // id rather than creating a new one.
        await SendFileToTargetAsync(
            request.FilePath,
            request.FileName,
            request.Target,
            request.ClientTransferId,
            request.NoteText);
    }

    private DeviceViewModel? FindManualTransferTarget(string? deviceId)
        => string.IsNullOrWhiteSpace(deviceId)
            ? null
            : _manualTransferTargets.FirstOrDefault(device => string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

    private async Task RefreshOutstandingDeliveryReceiptsAsync()
    {
        var scope = DeliveryReceiptScope();
        // Snapshot takes the current scope and the pending id. Nothing is polled when it yields no
        // ids or this device has no id yet.
        IReadOnlyList<string> polled = _outstandingDeliveryReceipts.Snapshot(scope, _pendingDeliveryReceiptId);
        if (polled.Count == 0 || string.IsNullOrWhiteSpace(_deviceId)) return;
        // The server box text is trimmed and stripped of trailing slashes before resolving. A
        // result that is not an absolute URI ends the poll silently, with no failure counted.
        var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _)) return;
        try
        {
            var (bearer, refreshBearer, createClient) = CreateManualTransferBearerProviders(baseUrl, default, true);
            // All ids go in one request as a comma-joined list, e.g. "t1,t2".
            var outcome = await ManualTransferReceiver.FetchSentAsync(
                baseUrl, _deviceId, string.Join(',', polled), bearer,
                token => createClient(token, RelayRequestTimeout),
                CancellationToken.None, null, refreshBearer);
            if (!outcome.Ok)
            {
                // The cause is "no-session", the transport error type, or the numeric status such
                // as "HTTP 503". It also forms the tag of any telemetry notice.
                NoteOutstandingReceiptPollFailed(outcome.NoSession
                    ? "no-session"
                    : outcome.TransportErrorType ?? $"HTTP {(int)outcome.Status}");
                return;
            }

            // A successful read resets the streak even when the scope check below discards the
            // result, because the relay itself was reachable.
            _outstandingReceiptPollFailures = 0;
            if (!string.Equals(scope, DeliveryReceiptScope(), StringComparison.Ordinal))
                return; // the account or device changed while the read was in flight
            // Conclude applies the sent-history JSON under the captured scope and returns the ids
            // that reached a terminal state.
            var concluded = _outstandingDeliveryReceipts.Conclude(scope, outcome.Json);
            if (concluded.Count == 0) return;
            DiagLog.Ok("SEND", "earlier send(s) reached a terminal state transfers=" + string.Join(',', concluded));
            // Only the first concluded id is passed. The refresh reloads the whole Transfers list,
            // and the id only appears in a failure log.
            RefreshTransfersAfterTerminalOutcome(concluded[0]);
        }
        catch (Exception ex)
        {
            // Any exception, including a failure in building the bearer providers, counts as a
            // failed poll under the exception type name.
            NoteOutstandingReceiptPollFailed(ex.GetType().Name);
        }
    }

    /// <summary>Every failed poll is logged, and once the failures reach the threshold a notice is filed once per
    /// streak, because otherwise the <c>Transfers</c> row keeps offering Recall on a transfer that ended long ago
    /// and nothing says why.</summary>
    private void NoteOutstandingReceiptPollFailed(string cause)
    {
        DiagLog.Warn("SEND", "earlier-send receipt poll failed cause=" + cause);
        // The counter is pre-incremented and compared with equality, so the notice fires only on
        // the failure that reaches ProactiveRefreshLeadMinutes. Later failures in the same streak
        // log only, until a successful read or an account change sets the counter back to zero.
        if (++_outstandingReceiptPollFailures != ProactiveRefreshLeadMinutes) return;
        Telemetry.CaptureNotice(
            "Earlier sends' delivery state could not be read for about five minutes, so their Transfers rows may keep offering Recall on transfers that already ended.",
            TransfersRoute, new[] { "outstanding-receipt-poll-failed-" + cause });
    }

    private async Task RefreshPendingDeliveryReceiptAsync()
    {
        // Runs before and regardless of the pending-receipt checks below, so single-collection
        // receipts are refreshed even when no send is tracked.
        RefreshSingleCollectionReceiptsAsync();

        var transferId = _pendingDeliveryReceiptId;
        if (string.IsNullOrWhiteSpace(transferId)) return;
        // The pending send stores the scope it was made under. A mismatch means the user or device
        // changed since then.
        if (!string.Equals(_pendingDeliveryReceiptScope, DeliveryReceiptScope(), StringComparison.Ordinal))
        {
            // The tracked send belongs to another account or device, so nothing on it is read under this scope.
            DiagLog.Step("SEND", "delivery receipt belongs to an earlier account or device; dropped");
            // Drops every pending field and keeps only outstanding receipts of the current scope,
            // so the stale id is never sent under the new identity.
            ForgetDeliveryReceiptsForAccountChange();
            return;
        }
        var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        // The checks run in order: URL first, then device id, and either one ends the poll without
        // counting a failure.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _) || string.IsNullOrWhiteSpace(_deviceId)) return;
        try
        {
            var (bearer, refreshBearer, createClient) = CreateManualTransferBearerProviders(baseUrl, default, true);
            var outcome = await ManualTransferReceiver.FetchSentAsync(
                baseUrl, _deviceId, transferId, bearer,
                token => createClient(token, RelayRequestTimeout),
                CancellationToken.None, null, refreshBearer);
            if (!outcome.Ok)
            {
                NoteDeliveryReceiptPollFailed(transferId, outcome.NoSession
                    ? "no-session"
                    : outcome.TransportErrorType ?? $"HTTP {(int)outcome.Status}");
                return;
            }

            ClearDeliveryReceiptPollFailure();
            // A null body is read as an empty history, so the status comes out as not terminal and
            // the send stays tracked.
            var terminal = ManualTransferDeliveryReceipt.FromSentHistory(outcome.Json ?? "[]", transferId);
            // Another path may have cleared or replaced the pending send during the await. Writing
            // the result would then touch the wrong send.
            if (!string.Equals(_pendingDeliveryReceiptId, transferId, StringComparison.Ordinal)) return; // resolved while the read was in flight

            // Falls back to the transfer id when no file name was recorded, so the messages still
            // name something.
            var fileName = _pendingDeliveryReceiptFileName ?? transferId;
            // Each terminal branch updates the panel only if it still owns this send, but always
            // shows a toast and logs, so the outcome is seen even after the panel has moved on.
            if (terminal == ManualTransferDeliveryStatus.Declined)
            {
                var message = ManualSendDeliveryMessage.Declined(fileName, _pendingDeliveryReceiptTarget.DisplayName);
                if (SendPanelOwnedBy(transferId))
                {
                    SendStatusText.Text = message;
                    _manualSendView.SetSendStatusFailure(message, false);
                }
                ShowToast(Loc.T("Main_ToastTitle_Send"), message);
                DiagLog.Warn("SEND", "contact declined the offer file=" + fileName + " transfer=" + transferId);
                ClearPendingDeliveryReceipt();
                return;
            }
            if (terminal == ManualTransferDeliveryStatus.Withdrawn)
            {
                ApplyWithdrawnDeliveryReceipt(transferId, fileName);
                return;
            }
            if (terminal == ManualTransferDeliveryStatus.Expired)
            {
                // The recipient may no longer be in the target list. The expired message is then
                // built with a null device name.
                DeviceViewModel? recipient = FindManualTransferTarget(_pendingDeliveryReceiptReceiverId);
                var message = ManualSendDeliveryMessage.Expired(fileName, recipient?.DeviceName);
                if (SendPanelOwnedBy(transferId))
                {
                    SendStatusText.Text = message;
                    _manualSendView.SetSendStatusFailure(message, true);
                }
                ShowToast(Loc.T("Main_ToastTitle_Send"), message);
                DiagLog.Warn("SEND", "transfer expired unfetched file=" + fileName + " transfer=" + transferId);
                // Expiry before the recipient fetched the file is also sent to telemetry, unlike a
                // decline.
                Telemetry.CaptureNotice("Manual transfer expired before the recipient fetched it", SendRoute,
                    new[] { "manual-transfer-expired-unfetched" });
                ClearPendingDeliveryReceipt();
                return;
            }
            // Any status other than the four handled here counts as still in transit. The send
            // stays pending, and the next poll reads it again.
            if (terminal != ManualTransferDeliveryStatus.Delivered)
            {
                // Still travelling: refresh the waiting text only when it changed.
                DeviceViewModel? addressed = FindManualTransferTarget(_pendingDeliveryReceiptReceiverId);
                // Contacts get the offered-to-contact text. Devices get text built from their live
                // state, assuming online and not key-store-blocked when the device is not found.
                var waiting = _pendingDeliveryReceiptTarget.IsContact
                    ? ManualSendDeliveryMessage.OfferedToContact(fileName, _pendingDeliveryReceiptTarget.DisplayName)
                    : ManualSendDeliveryMessage.Waiting(fileName, addressed?.DeviceName, addressed?.IsOnline ?? true,
                        addressed?.StatusText, addressed?.StatusLabel, addressed?.KeyStoreBlocked ?? false);
                // Comparing with the current text avoids rewriting the panel on every poll when
                // nothing changed.
                if (SendPanelOwnedBy(transferId) && !string.Equals(SendStatusText.Text, waiting, StringComparison.Ordinal))
                {
                    // The text and revision are recorded only when the view accepts the message.
                    // Adopting the new revision keeps SendPanelOwnedBy true for this send.
                    if (_manualSendView.SetSendStatusMessage(waiting))
                    {
                        SendStatusText.Text = waiting;
                        _sendPanelRevision = _manualSendView.StatusRevision;
                    }
                }
                return;
            }

            // Delivered is the only remaining case. It is shown as the localized event label plus
            // the file name.
            var deliveredText = Loc.T("Main_EventDelivered") + ": " + fileName;
            if (SendPanelOwnedBy(transferId))
            {
                SendStatusText.Text = deliveredText;
                _manualSendView.SetSendStatusMessage(deliveredText);
            }
            ShowToast(Loc.T("Main_ToastTitle_Send"), deliveredText);
            DiagLog.Ok("SEND", "delivery confirmed file=" + fileName + " transfer=" + transferId);
            ClearPendingDeliveryReceipt();
        }
        catch (Exception ex)
        {
            NoteDeliveryReceiptPollFailed(transferId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Withdrawal marks the panel as failed. The toast is skipped when a local recall claims the
    /// transfer, and the message is handed to that recall tracker instead, so the user does not get
    /// a second notice for their own recall.
    /// </summary>
    private void ApplyWithdrawnDeliveryReceipt(string transferId, string fileName)
    {
        var message = ManualSendDeliveryMessage.Withdrawn(fileName, _pendingDeliveryReceiptTarget.DisplayName);
        if (SendPanelOwnedBy(transferId))
        {
            SendStatusText.Text = message;
            _manualSendView.SetSendFailed(message, false, true);
        }
        if (!_localContactOfferRecalls.Claims(transferId))
            ShowToast(Loc.T("Main_ToastTitle_Send"), message);
        else
            _localContactOfferRecalls.NotePollObservedWithdrawal(transferId, message);
        DiagLog.Warn("SEND", "offer withdrawn file=" + fileName + " transfer=" + transferId);
        ClearPendingDeliveryReceipt();
    }

    /// <summary>
    /// Both the id and the view's status revision must match. A message written to the view by
    /// another path changes the revision and ends ownership, so a late receipt cannot overwrite it.
    /// </summary>
    private bool SendPanelOwnedBy(string? transferId)
        => transferId != null
            && string.Equals(_sendPanelTransferId, transferId, StringComparison.Ordinal)
            && _manualSendView.StatusRevision == _sendPanelRevision;

    /// <summary>
    /// The id is captured before the fields are nulled, because it is still needed for untracking
    /// and the Transfers refresh.
    /// </summary>
    private void ClearPendingDeliveryReceipt()
    {
        var transferId = _pendingDeliveryReceiptId;
        _sendPanelTransferId = null;
        _pendingDeliveryReceiptId = null;
        _pendingDeliveryReceiptScope = null;
        _pendingDeliveryReceiptFileName = null;
        _pendingDeliveryReceiptReceiverId = null;
        // The target is reset to ManualSendTarget.None rather than null, because the receipt code
        // reads DisplayName and IsContact on it directly.
        _pendingDeliveryReceiptTarget = ManualSendTarget.None;
        _outstandingDeliveryReceipts.Untrack(transferId);
        if (!string.IsNullOrEmpty(transferId))
            RefreshTransfersAfterTerminalOutcome(transferId);
    }

    private string DeliveryReceiptScope()
        => OutstandingDeliveryReceipts.Scope(_verifiedUserId, _deviceId);

    /// <summary>
    /// Unlike ClearPendingDeliveryReceipt, this keeps every outstanding receipt of the new scope,
    /// resets the batch failure counter, and does not refresh Transfers.
    /// </summary>
    private void ForgetDeliveryReceiptsForAccountChange()
    {
        // Ownership and its revision are captured before the fields are cleared. ClearSendStatus
        // is given that revision, so a status written later under a newer revision is not wiped.
        var panelOwned = _sendPanelTransferId != null;
        var ownedRevision = _sendPanelRevision;
        _sendPanelTransferId = null;
        _pendingDeliveryReceiptId = null;
        _pendingDeliveryReceiptScope = null;
        _pendingDeliveryReceiptFileName = null;
        _pendingDeliveryReceiptReceiverId = null;
        _pendingDeliveryReceiptTarget = ManualSendTarget.None;
        _outstandingDeliveryReceipts.RetainScope(DeliveryReceiptScope());
        _outstandingReceiptPollFailures = 0;
        if (!panelOwned) return;
        // The view is touched only on the UI thread: directly when already there, otherwise posted
        // to the dispatcher.
        if (Dispatcher.UIThread.CheckAccess())
        {
            _manualSendView.ClearSendStatus(ownedRevision);
            return;
        }
        Dispatcher.UIThread.Post(() => _manualSendView.ClearSendStatus(ownedRevision));
    }

    private void RefreshTransfersAfterTerminalOutcome(string transferId)
    {
        // The continuation runs only when the refresh faults. Success needs no action, and it runs
        // on the default scheduler rather than the UI thread.
        RefreshTransfersAsync().ContinueWith(task =>
        {
            // The innermost exception's type names the cause, with "unknown" when no exception is
            // attached.
            var cause = task.Exception?.GetBaseException().GetType().Name ?? "unknown";
            DiagLog.Warn("TRANSFERS", "post-terminal refresh failed transfer=" + transferId + " cause=" + cause);
            Telemetry.CaptureNotice(
                "The Transfers list could not be refreshed after a transfer reached a terminal state, so its row may keep offering an action the transfer can no longer take.",
                TransfersRoute, new[] { "post-terminal-refresh-failed-" + cause });
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// This streak is counted separately from the batch counter used for earlier sends. It is reset
    /// only by ClearDeliveryReceiptPollFailure.
    /// </summary>
    private void NoteDeliveryReceiptPollFailed(string transferId, string cause)
    {
        // Warning level: a receipt that cannot be read is exactly what leaves a sent file sitting on
        // "waiting for the recipient" — that fact must reach the support log.
        DiagLog.Warn("SEND", "delivery receipt poll failed transfer=" + transferId + ": " + cause);
        // Example: failures one and two only log, the third files the notice and sets the flag,
        // and the fourth and later stay silent until a successful read clears both.
        if (++_deliveryReceiptFailureStreak < 3 || _deliveryReceiptStallReported) return;
        _deliveryReceiptStallReported = true;
        Telemetry.CaptureNotice(
            "Delivery-receipt polling keeps failing, so a sent file is stuck on \"waiting for the recipient\": neither a completed delivery nor an expired-unfetched transfer can be reported to the sender.",
            TransfersRoute, new[] { "delivery-receipt-poll-stalled-" + cause });
    }

    private void ClearDeliveryReceiptPollFailure()
    {
        _deliveryReceiptFailureStreak = 0;
        _deliveryReceiptStallReported = false;
    }

    /// <summary>
    /// Returns null when the body is blank, not JSON, or not a recognized size refusal, so the
    /// caller can fall back to its own message.
    /// </summary>
    internal static string? DescribeUploadLimitRefusal(string? body, string fileName)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("reason", out var reason)
                || reason.ValueKind != JsonValueKind.String)
                return null;
            var reasonText = reason.GetString();
            // A multipart envelope refusal needs no sizes and is reported as the relay limit being
            // too small.
            if (reasonText == "multipart_envelope_too_large")
                return Loc.TF("Send_Reject_RelayLimitTooSmall", fileName);
            // Requires reason "max_upload_size_exceeded" together with a requestedBytes value that
            // fits in a 64-bit integer. Any other shape returns null.
            if (reasonText != "max_upload_size_exceeded"
                || !root.TryGetProperty("requestedBytes", out var requested)
                || requested.ValueKind != JsonValueKind.Number || !requested.TryGetInt64(out var requestedBytes))
                return null;
            // The limit shown prefers the one the relay reported in the body, and otherwise uses
            // the locally computed user-transfer ceiling.
            return Loc.TF("Send_Reject_TooLarge",
                fileName,
                RelayTransferLimits.Describe(requestedBytes),
                RelayTransferLimits.Describe(ReportedLimit(root) ?? RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer()));
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an unrecognized body.
            return null;
        }
    }

    private static long? ReportedLimit(JsonElement root)
    {
        // "maxUploadBytes" is checked before "maxBytes". A missing, non-integer or non-positive
        // value is skipped, and null is returned when neither name qualifies.
        foreach (var name in new[] { "maxUploadBytes", "maxBytes" })
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var bytes) && bytes > 0)
                return bytes;
        }
        return null;
    }

    private static string ExtractFriendlyErrorMessage(string? body, HttpStatusCode statusCode)
    {
        // Resolution goes: a plain-text policy code, then a JSON reasonCode, then a JSON code, and
        // last the generic message for the HTTP status.
        if (string.IsNullOrWhiteSpace(body)) return HttpFailurePresentation.Message(statusCode);
        // Catches bodies that are just a bare code. For example "contact_blocked" yields the
        // Main_SendContactBlocked text without parsing JSON.
        var plainResource = PolicyRefusalResource(body.Trim());
        if (plainResource != null) return Loc.T(plainResource);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // A string reasonCode wins outright. If its value is unknown, "code" is not
                // consulted, and the status message is used.
                var code = root.TryGetProperty("reasonCode", out var reasonCode) && reasonCode.ValueKind == JsonValueKind.String
                    ? reasonCode.GetString()
                    : root.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String
                        ? codeElement.GetString()
                        : null;
                var resource = PolicyRefusalResource(code);
                if (resource != null) return Loc.T(resource);
            }
        }
        catch (JsonException)
        {
        }
        // Reached for non-object JSON, unknown codes and malformed JSON, whose exception is
        // swallowed above.
        return HttpFailurePresentation.Message(statusCode);
    }

    /// <summary>
    /// Maps the three known policy codes to resource keys. Any other code, or null, maps to null.
    /// </summary>
    private static string? PolicyRefusalResource(string? code) => code switch
    {
        "contact_not_authorized" => "Main_SendContactNotAuthorized",
        "contact_blocked" => "Main_SendContactBlocked",
        "offer_limit_reached" => "Main_SendOfferLimitReached",
        _ => null,
    };

    private string ResolveReceivedFolder(string? configuredOverride = null)
    {
        // An explicit override replaces the saved setting. Null means use whatever is saved.
        var configured = configuredOverride ?? _settingsService.Raw?.ReceivedFolder;
        var defaultFolder = LauncherHelpers.GetDefaultReceivedFolder();
        // A configured folder that differs from the built default wins, trimmed. A value equal to
        // the default falls through to the legacy check.
        if (!string.IsNullOrWhiteSpace(configured)
            && !string.Equals(configured.Trim(), defaultFolder, StringComparison.Ordinal))
            return configured.Trim();

        var legacy = Path.Combine(LauncherHelpers.GetDefaultFolder(), "Received");
        // The trailing separator keeps a sibling such as "Received2" from matching the legacy
        // "Received" prefix.
        var legacyRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(legacy)) + Path.DirectorySeparatorChar;
        // The legacy folder is kept only while at least one received record still points to an
        // existing file inside it. Otherwise the current default is used.
        return _receivedStore.All().Any(record =>
        {
            try
            {
                var full = Path.GetFullPath(record.LocalPath);
                return full.StartsWith(legacyRoot, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(full);
            }
            catch (ArgumentException)
            {
                // GetFullPath rejects some malformed stored paths with ArgumentException. Such a
                // record just does not count toward the legacy folder.
                return false;
            }
        })
            ? legacy
            : defaultFolder;
    }

    /// <summary>Resolves the folder incoming files are saved to. The configured folder normally wins; when it is
    /// unavailable the default folder is used instead, and the fallback is reported once per folder.</summary>
    private string ResolveWritableReceivedFolder()
    {
        var configured = ResolveReceivedFolder();
        var defaultFolder = LauncherHelpers.GetDefaultReceivedFolder();

        // The existence check and the isolated-QA-storage flag go to the fallback rule, which
        // decides whether the configured folder can be used.
        var choice = ReceivedFolderFallback.Resolve(configured, defaultFolder,
            Directory.Exists, LauncherRuntimeOptions.HasIsolatedQaStorage);
        if (!choice.FellBack) return choice.Path;
        // A choice that fell back carries the unavailable configured folder, so the null-forgiving
        // access is relied on here.
        var unavailable = choice.UnavailableConfigured!;
        // Add returns false for a folder already reported, so the toast, log line and notice
        // happen once per unavailable folder, while every call still returns the fallback path.
        if (_receivedFolderFallbackReported.Add(unavailable))
        {
            ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.TF("Main_ReceivedFolderUnavailableFmt", choice.Path, unavailable));
            DiagLog.Warn("RECV", "configured received folder is missing or temporary: "
                + unavailable + " — using " + choice.Path);
            Telemetry.CaptureNotice("The configured Received-files folder is unavailable or temporary; incoming files are being saved to the default folder instead.",
                TransfersRoute, new[] { "received-folder-unavailable" });
        }
        return choice.Path;
    }

    /// <summary>Save-path form of a <b>Received files</b> folder value: trimmed, and the built default form
    /// becomes <c>null</c> so the launcher follows the default. Any other value stays verbatim, nothing
    /// normalised beyond the trim.</summary>
    internal static string? NormalizeReceivedFolderForSave(string? value)
    {
        var trimmed = value?.Trim();
        // Null, empty and whitespace-only input all save as null, which means follow the default.
        if (string.IsNullOrWhiteSpace(trimmed)) return null;
        return string.Equals(trimmed, LauncherHelpers.GetDefaultReceivedFolder(), StringComparison.Ordinal)
            ? null
            : trimmed;
    }

    /// <summary>Re-read the configured relay into the transfer-limit authority, so limits are judged against the
    /// relay in force now, not the one that was configured when the client started.</summary>
    private void NoteRelayForTransferLimits()
        => RelayTransferLimits.NoteRelay(
            RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')));

    /// <summary>The largest body a manual file send can carry through the relay, from the one shared
    /// transfer-limit authority.</summary>
    private long GetManualPickedFileMaxUploadBytes()
    {
        // The relay is noted first, so the ceiling below reflects the URL in the server box at
        // this moment.
        NoteRelayForTransferLimits();
        // One authority for the user-transfer ceiling.
        return RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer();
    }

    /// <summary>
    /// The parameterless form passes false and captures the transfer context at the moment of the
    /// call.
    /// </summary>
    private async Task<bool> PollIncomingTransfersAsync() => await PollIncomingTransfersAsync(false, CaptureTransferContext());
}
