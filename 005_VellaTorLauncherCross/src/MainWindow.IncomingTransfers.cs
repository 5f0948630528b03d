/*
 * Polls the relay for transfers sent to this device, lists the ones not yet received, and
 * downloads each new one automatically. A poll first re-sends any delivery receipts still owed,
 * then fetches the incoming list, repairs local receipts whose file already matches the relay's
 * metadata, and rebuilds the Incoming list on the UI thread. Each new transfer starts a background
 * receive: the bytes are staged to a temp file, hashed and checked, moved into place and
 * journalled as one step, and only then acknowledged to the relay. Every step checks the captured
 * account context and lifecycle token, so work left over from a signed-out or switched account
 * changes nothing. Failures are reported through fingerprints that latch once per episode and
 * clear when the relay answers again. The closing methods wire overlay backdrop dismissal and set
 * up the banner slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // ==================== INCOMING TRANSFERS ====================

    private async Task<bool> PollIncomingTransfersAsync(bool waitForActivePoll, TransferOperationContext pollContext)
    {
        // Any of these means the poll has nothing valid to act for. A false return tells the
        // caller that no poll completed for the current context.
        if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(pollContext))
            return false;
        var serverUrl = pollContext.RelayBaseUrl;
        // Without a device id there is no inbox to ask the relay for.
        if (string.IsNullOrEmpty(pollContext.DeviceId))
            return false;

        // Without a usable absolute relay URL the first HTTP call would throw;
        // skip this poll.
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            return false;

        // The token is captured once, so every await in this poll is cancelled together when the
        // account lifecycle ends.
        var pollLifecycleToken = CaptureFolderE2eLifecycleToken();
        // Set only after the gate is acquired, so the finally block releases only a slot this call
        // actually took.
        var pollEntered = false;
        // Only a failure during the relay read itself is passed on with its exception.
        var incomingReadInFlight = false;
        try
        {
            // With waitForActivePoll the call queues behind a running poll. Otherwise the zero
            // timeout makes it a try, and the call returns false at once if another poll holds the
            // gate.
            if (waitForActivePoll)
                await _incomingPollGate.WaitAsync(pollLifecycleToken);
            else if (!await _incomingPollGate.WaitAsync(0, pollLifecycleToken))
                return false;
            pollEntered = true;
            // The account may have changed while this poll waited for the gate.
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(pollContext))
                return false;

            // Owed receipts are sent before the fetch, so they still go out when the fetch itself
            // fails. This call rethrows only lifecycle cancellation, which the filtered catch
            // below absorbs silently.
            await ReplayOwedDeliveryReceiptsAsync(serverUrl, pollContext, pollLifecycleToken);

            // The providers are built per poll with refresh allowed. The same set serves both the
            // token callback and the client factory below.
            var bearers = CreateManualTransferBearerProviders(serverUrl, pollLifecycleToken, authRefreshAllowed: true);
            incomingReadInFlight = true;
            // The token callback checks the context both before and after the await, because
            // getting a token can outlast an account switch. It returns null, not a stale
            // account's token, when the context is gone.
            var outcome = await ManualTransferReceiver.FetchIncomingAsync(
                serverUrl, pollContext.DeviceId,
                async () =>
                {
                    pollLifecycleToken.ThrowIfCancellationRequested();
                    if (!IsCurrentTransferContext(pollContext)) return null;
                    var token = await bearers.AccessTokenAsync();
                    pollLifecycleToken.ThrowIfCancellationRequested();
                    return IsCurrentTransferContext(pollContext) ? token : null;
                },
                token => bearers.ClientFactory(token, RelayRequestTimeout),
                pollLifecycleToken,
                tokenInvalidated: bearers.InvalidateBearerAsync);
            // Cleared after the read, so an exception thrown later is still reported but without
            // its exception object.
            incomingReadInFlight = false;

            if (!outcome.Ok)
            {
                // NoSession and TransportFailure are different facts and are
                // reported with different messages and fingerprints.
                string diagnostic, fingerprint;
                if (outcome.NoSession)
                {
                    diagnostic = "Incoming-transfer poll has no usable session; nothing sent to this device " +
                        "will ever arrive until sign-in is restored.";
                    fingerprint = "incoming-poll-no-session";
                }
                else if (outcome.TransportFailure)
                {
                    diagnostic = "Incoming-transfer poll could not reach the relay (" +
                        (outcome.TransportErrorType ?? "transport error") +
                        "). Files sent to this device will be retried on the next poll.";
                    fingerprint = "incoming-poll-transport-" + (outcome.TransportErrorType ?? "unknown");
                }
                else
                {
                    // Any other failure is an HTTP answer. A refusal code, if the error body has
                    // one, is folded into both the message and the fingerprint.
                    var failureCode = ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody);
                    diagnostic = $"Incoming-transfer poll failed: HTTP {(int)outcome.Status} code={ManualTransferE2eRefusal.LogCode(failureCode)}. " +
                        "Files sent to this device are not being listed or downloaded.";
                    // With a code, each refusal kind latches on its own fingerprint, for example
                    // incoming-poll-http-403 followed by the code. Without one, the status alone
                    // decides the fingerprint.
                    fingerprint = failureCode is not null
                        ? $"incoming-poll-http-{(int)outcome.Status}-{ManualTransferE2eRefusal.FingerprintCode(failureCode)}"
                        : $"incoming-poll-http-{(int)outcome.Status}";
                }
                // The exception from the outcome goes along, so transport failures can take the
                // transient-network path in ReportReceiveFailure.
                ReportReceiveFailure(diagnostic, fingerprint, outcome.GetDiagnosticException());
                // A relay answer that says this device's local key store is unavailable
                // is surfaced on the transfer page itself.
                if (!outcome.NoSession && !outcome.TransportFailure
                    && ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(
                        ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody)))
                    SetKeyStoreUnavailable(IncomingPollKeyStoreSource, pollContext);

                return false;
            }

            // A good answer ends the episode. Clearing the prefix also records network recovery,
            // and the next outage is reported afresh.
            ClearReceiveFailures("incoming-poll-");
            ClearKeyStoreUnavailable(IncomingPollKeyStoreSource, pollContext);

            // A null body is treated as an empty list. It still goes through the UI update, so the
            // count and the Incoming list are cleared.
            var json = outcome.Json ?? "[]";
            var transfers = JsonSerializer.Deserialize<List<ManualTransferDto>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // On malformed metadata the poll stops before any store change, UI change or download.
            if (transfers is null || !TransferSourcePayloadValidator.IsValidManualHistory(transfers))
            {
                ReportReceiveFailure(
                    "Incoming-transfer poll returned malformed transfer metadata; no rows were shown or auto-downloaded.",
                    "incoming-poll-malformed-payload");
                return false;
            }

            // Transfers the relay holds that refused to open on this device.
            var stuckIncoming = IncomingRefusalPresentation.Parse(outcome.IncomingRefusedJson);

            // Recover receipts that were never marked materialized, but only where the
            // record can be bound to the relay's metadata and the file on disk matches it.
            foreach (var transfer in transfers)
            {
                // Only records found for this context are considered. The skip test below then
                // drops records with no entry, records explicitly marked not materialized, and
                // records that already carry proof.
                var associated = _receivedStore.Find(transfer.Id, pollContext);
                if (associated is null || associated.Materialized == false ||
                    associated.HasMaterializedProof)
                    continue;
                // The copy takes the relay's hash, size and batch fields and the current account
                // generation, so the file check runs against the relay's metadata, not the stored
                // values.
                var active = associated with
                {
                    ContentHash = transfer.ContentHash,
                    SizeBytes = transfer.SizeBytes,
                    BatchId = transfer.BatchId,
                    BatchIndex = transfer.BatchIndex,
                    OwnerGeneration = pollContext.AccountGeneration
                };
                // Both checks must pass: the stored record must be bindable to the relay metadata,
                // and the file on disk must match it. Otherwise the record is left as it is.
                if (!ReceivedTransferMaterialization.CanBind(associated, active) ||
                    !await ReceivedTransferMaterialization.MatchesFileAsync(active, pollLifecycleToken))
                    continue;
                // Because of the && operator, MarkMaterialized runs only when
                // PrepareMaterialization succeeds. Both run inside the generation guard of
                // TryMutateReceivedReceipt.
                TryMutateReceivedReceipt(pollContext, pollLifecycleToken, () =>
                    _receivedStore.PrepareMaterialization(active, pollContext) &&
                    _receivedStore.MarkMaterialized(active, pollContext));
            }

            // The collections and controls are touched only on the UI thread. The context is
            // checked again there, since an account switch may have happened while this was
            // queued.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsCurrentTransferContext(pollContext))
                    return;
                // An empty list clears the unread count and the Incoming list together.
                _manualIncomingAttention.TryReplace(pollContext, CaptureTransferContext(), transfers);
                ApplyStuckIncoming(pollContext, stuckIncoming);
                // The list is rebuilt from the relay's answer on every poll instead of being
                // merged.
                _incomingTransfers.Clear();
                foreach (var t in transfers)
                {
                    // Transfers already journalled locally are not shown, even while the relay
                    // still holds them.
                    if (_receivedStore.Contains(t.Id, pollContext))
                        continue;

                    // A timestamp that cannot be parsed becomes null and is passed that way to
                    // FormatTimeAgo.
                    DateTimeOffset? created = DateTimeOffset.TryParse(t.CreatedAtUtc, out var c) ? c : null;
                    // Resolve the human label: prefer the user's saved nickname for
                    // the sender, then the sender's display name, then the device name.
                    var senderLabel = TransferCounterpartName.ResolveForContact(
                        t.CounterpartUserId, LookupContactNickname,
                        t.SenderDisplayName, t.SenderDeviceName,
                        Loc.T("Transfers_Offers_UnknownSender"));
                    _incomingTransfers.Add(new IncomingTransferViewModel
                    {
                        Id = t.Id,
                        FileName = t.OriginalFileName,
                        SenderDeviceName = senderLabel,
                        SizeBytes = t.SizeBytes,
                        ContentHash = t.ContentHash,
                        SizeText = ContactOfferPresentation.FormatOfferSize(t.SizeBytes),
                        TimeAgo = LauncherHelpers.FormatTimeAgo(created),
                        NoteText = t.NoteText // sender's sign-off, possibly empty
                    });

                    // Fresh delivery: download + ack automatically; no popup, no click.
                    if (TryBeginAutoReceive(t.Id))
                    {
                        // TryBeginAutoReceive adds the id to the in-flight set. A transfer that is
                        // still listed on the next poll, while its download runs, is therefore
                        // neither announced nor started twice.
                        AnnounceTransferStage(t.Id, NotificationCategory.FileIncoming,
                            Loc.T("Notify_FileIncoming_Title"),
                            Loc.TF("Notify_FileIncoming_Body", t.OriginalFileName, senderLabel));
                        // Not awaited, so the UI callback finishes without waiting for the
                        // download. The receive removes its own id from the in-flight set in its
                        // finally block.
                        AutoReceiveTransferAsync(serverUrl, t);
                    }
                }

                // This is read after the loop, so the empty text shows only when every listed
                // transfer was already received.
                IncomingEmptyText.IsVisible = _incomingTransfers.Count == 0;
                PublishTransferProjection(pollContext);
            });
            // True only if the context is still current after the UI update. A switch during the
            // update counts as a poll that did not complete.
            return IsCurrentTransferContext(pollContext);
        }
        catch (OperationCanceledException) when (pollLifecycleToken.IsCancellationRequested)
        {
            // A retired account owns this read; nothing is reported.
        }
        catch (Exception ex)
        {
            // The exception object is attached only when it came from the relay read. The type
            // name still goes into the fingerprint, so each exception type latches separately.
            ReportReceiveFailure(
                $"Incoming-transfer poll threw: {ex.GetType().Name}. Files sent to this device are not being listed or downloaded.",
                "incoming-poll-exception-" + ex.GetType().Name,
                incomingReadInFlight ? ex : null);
        }
        finally
        {
            // The gate is released only when it was acquired. Early returns before the wait
            // therefore never release a slot.
            if (pollEntered)
                _incomingPollGate.Release();
        }
        // Reached after either catch, and a poll that threw counts as not completed.
        return false;
    }

    /// <summary>
    /// Re-sends the delivery receipts that were recorded locally but never confirmed
    /// by the relay. A 404 means the relay no longer holds the row, so the receipt
    /// counts as delivered.
    /// </summary>
    private async Task ReplayOwedDeliveryReceiptsAsync(
        string serverUrl, TransferOperationContext context, CancellationToken lifecycleToken)
    {
        try
        {
            // Built once per replay and shared by every ack callback and by the materialization
            // callback.
            var bearers = CreateManualTransferBearerProviders(serverUrl, lifecycleToken, authRefreshAllowed: true);

            // The replay decides which receipts are owed. For each one it calls the ack callback
            // below and applies store changes through the generation-guarded mutation wrapper.
            // Confirmed and StillPending counts come back.
            var replay = await _receivedAckReplay.ReplayAsync(
                context,
                async (transferId, ct) =>
                {
                    var ackOutcome = await ManualTransferReceiver.AckAsync(
                        serverUrl, transferId,
                        async () =>
                        {
                            ct.ThrowIfCancellationRequested();
                            if (!IsCurrentTransferContext(context)) return null;
                            var token = await bearers.AccessTokenAsync();
                            ct.ThrowIfCancellationRequested();
                            return IsCurrentTransferContext(context) ? token : null;
                        },
                        token => bearers.ClientFactory(token, RelayRequestTimeout),
                        ct,
                        tokenInvalidated: bearers.InvalidateBearerAsync);

                    // A refusal code is read only from failed answers. currentCode is null on
                    // success.
                    var currentCode = ackOutcome.Ok ? null : ManualTransferE2eRefusal.TryExtractCode(ackOutcome.ErrorBody);

                    // A 404 maps to Confirmed, the same as success, because the relay no longer
                    // holds the row. Every other failure is classified from the status and the
                    // refusal code.
                    var attempt = new ReceivedTransferAckAttempt(ackOutcome.Ok switch
                    {
                        true => ReceivedTransferAckClientOutcome.Confirmed,
                        false when ackOutcome.Status == HttpStatusCode.NotFound =>
                            ReceivedTransferAckClientOutcome.Confirmed,
                        false => ReadyReceiptAckRefusal.Classify(ackOutcome.Status, currentCode),
                    });

                    // Only failed attempts are logged. Successes pass silently.
                    if (!ackOutcome.Ok)
                        DiagLog.Write("[RECV] replay attempt id=" + transferId
                            + " status=" + (int)ackOutcome.Status
                            + " outcome=" + attempt.Outcome
                            + " code=" + ManualTransferE2eRefusal.LogCode(currentCode), error: true);
                    return attempt;
                },
                mutation => TryMutateReceivedReceipt(context, lifecycleToken, mutation),
                lifecycleToken,
                owedTransfer => LocallyMarkMaterializedForEvidenceAuthorityAsync(
                    serverUrl, context, owedTransfer, bearers.ClientFactory, lifecycleToken));

            // Any confirmed receipt ends earlier auto-receive ack failure episodes.
            if (replay.Confirmed > 0)
                ClearReceiveFailures("auto-receive-ack-");
            // Pending receipts are reported under one fingerprint, so a steady backlog produces
            // one report and then only reminders.
            if (replay.StillPending > 0)
                ReportReceiveFailure(
                    $"{replay.StillPending} delivery receipt(s) could not be sent to the relay; the " +
                    "senders are still waiting for confirmation and the files are already saved here. " +
                    "They are retried on the next poll.",
                    "receipt-replay-still-pending");
        }
        catch (OperationCanceledException) when (lifecycleToken.IsCancellationRequested)
        {
            // Rethrown so that the caller's cancellation filter, which uses the same lifecycle
            // token, ends the poll without a report.
            throw;
        }
        catch (Exception ex)
        {
            // Other exceptions stay here, so the incoming fetch still runs after a failed replay.
            ReportReceiveFailure(
                "Delivery-receipt replay threw: " + ex.GetType().Name +
                ". Senders of already-received files are still waiting for confirmation.",
                "receipt-replay-exception-" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The mutation runs only when the context's account generation is still current, the lifecycle
    /// token is not cancelled, and the context is current. The &amp;&amp; operator keeps the
    /// mutation from running otherwise, and the method then returns false.
    /// </summary>
    private bool TryMutateReceivedReceipt(
        TransferOperationContext context, CancellationToken lifecycleToken, Func<bool> mutation)
    {
        return _accountGeneration.TryExecuteIfCurrent(context.AccountGeneration,
            () => !lifecycleToken.IsCancellationRequested && IsCurrentTransferContext(context) && mutation());
    }

    // ==================== RECEIVE DIAGNOSTICS ====================
    //
    // Report each failure once per episode, write a periodic reminder while it
    // persists, and clear the latch when the relay answers again so the next
    // outage is reported too.
    private void ReportReceiveFailure(string message, string fingerprint, Exception? exception = null)
    {
        // A transient network failure under a transport or exception fingerprint whose suffix is
        // this exception's type name is captured as an error and logged as deferred. It does not
        // latch, so it never holds back a later first report.
        if (exception is not null &&
            (fingerprint == "incoming-poll-transport-" + exception.GetType().Name ||
             fingerprint == "incoming-poll-exception-" + exception.GetType().Name) &&
            Telemetry.IsTransientNetworkFailure(message, exception))
        {
            Telemetry.CaptureError(message, exception);
            DiagLog.Write("[RECV] incoming result=deferred reason=" + fingerprint);
            return;
        }

        bool firstSeen;
        // Once a failure has been reported, only a reminder line is written,
        // at most once per reminder interval.
        bool reminderDue = false;
        // The set and the reminder times are guarded by one lock, because polls and background
        // receives both report failures.
        lock (_receiveFailureLock)
        {
            // Add returns true only the first time a fingerprint appears in the current episode.
            firstSeen = _reportedReceiveFailures.Add(fingerprint);
            var now = DateTimeOffset.UtcNow;
            // For example, a first report at t schedules a reminder at t plus the interval.
            // Repeats before that write nothing, and the first repeat at or after it writes one
            // reminder and moves the time forward by another interval.
            if (firstSeen)
                _receiveFailureReminderDue[fingerprint] = now + ReceiveFailureReminderInterval;
            else if (!_receiveFailureReminderDue.TryGetValue(fingerprint, out var due) || now >= due)
            {
                reminderDue = true;
                _receiveFailureReminderDue[fingerprint] = now + ReceiveFailureReminderInterval;
            }
        }
        // A repeat of a reported fingerprint never reaches telemetry again. It gets at most a
        // reminder line.
        if (!firstSeen)
        {
            if (reminderDue)
                DiagLog.Write("[RECV] incoming still failing reason=" + fingerprint +
                              " (already reported this episode)");
            return;
        }
        // First reports with an exception go through DiagLog.Fail. Those without one are logged
        // and sent to telemetry as a notice on the transfers route.
        if (exception is not null)
        {
            DiagLog.Fail("RECV", "incoming", fingerprint, exception);
        }
        else
        {
            DiagLog.Write("[RECV] incoming result=FAIL reason=" + fingerprint);
            Telemetry.CaptureNotice(message, TransfersRoute, fingerprint);
        }
    }

    private void ClearReceiveFailures(string fingerprintPrefix)
    {
        // Only the incoming-poll prefix records a network recovery. Other prefixes just reset
        // their latches.
        if (fingerprintPrefix == "incoming-poll-")
            Telemetry.RecordNetworkRecovery("incoming-poll");
        lock (_receiveFailureLock)
        {
            // Matching is ordinal, by prefix, so auto-receive- clears every fingerprint that
            // starts with it, such as auto-receive-ack-http-500.
            _reportedReceiveFailures.RemoveWhere(f => f.StartsWith(fingerprintPrefix, StringComparison.Ordinal));
            // The keys are copied with ToArray first, because removing entries while enumerating
            // the dictionary's key collection would throw.
            foreach (var stale in _receiveFailureReminderDue.Keys
                         .Where(f => f.StartsWith(fingerprintPrefix, StringComparison.Ordinal))
                         .ToArray())
                _receiveFailureReminderDue.Remove(stale);
        }
    }

    /// <summary>
    /// False when the id is already in flight. This shares the failure lock, not one of its own.
    /// </summary>
    private bool TryBeginAutoReceive(string transferId)
    {
        lock (_receiveFailureLock) return _autoReceiveInFlight.Add(transferId);
    }

    private void EndAutoReceive(string transferId)
    {
        lock (_receiveFailureLock) _autoReceiveInFlight.Remove(transferId);
    }

    /// <summary>
    /// Downloads an incoming transfer straight to the Received folder (collision-safe
    /// name) and acknowledges it; the relay copy stays pending until the ack lands, so
    /// a crash or a bad download leaves the sender's upload intact. No popup.
    /// </summary>
    private async Task AutoReceiveTransferAsync(string serverUrl, ManualTransferDto t)
    {
        // Captured when the receive starts. Every later context check compares against this
        // snapshot, not against whatever account is current then.
        var receiveContext = CaptureTransferContext();
        var receiveLifecycleToken = CaptureFolderE2eLifecycleToken();
        // A missing account id is only reported. The receive goes on and still saves the file.
        if (receiveContext.OwnerAccountId is null)
            ReportReceiveFailure(
                "Receiving '" + t.OriginalFileName + "' with no resolvable account id: the file is saved, " +
                "but the receipt cannot be attributed and will not appear in this account's transfer history.",
                "auto-receive-unattributed-owner");
        // These flags are read by the catch and finally blocks to decide which file to delete and
        // whether to reopen attention.
        var savedName = string.Empty;
        var senderLabel = string.Empty;
        var savedOnDisk = false;
        var journalled = false;
        var movedToFinalPath = false;
        var stagingPath = string.Empty;
        try
        {
            try
            {
                var bearers = CreateManualTransferBearerProviders(serverUrl, receiveLifecycleToken, authRefreshAllowed: true);

                Func<Task<string?>> tokenProvider = async () =>
                {
                    receiveLifecycleToken.ThrowIfCancellationRequested();
                    if (!IsCurrentTransferContext(receiveContext)) return null;
                    var token = await bearers.AccessTokenAsync();
                    receiveLifecycleToken.ThrowIfCancellationRequested();
                    return IsCurrentTransferContext(receiveContext) ? token : null;
                };

                // Downloads get a five-minute client timeout instead of the RelayRequestTimeout
                // used for polls and acks.
                Func<string, HttpClient> clientFactory = token =>
                    bearers.ClientFactory(token, TimeSpan.FromMinutes(5));

                // The download is staged under a hidden temp name next to its final
                // path; only a complete, verified file is moved to its human name.
                var destRoot = ResolveWritableReceivedFolder();
                // Creating the folder here means a missing Received folder does not fail the
                // download.
                Directory.CreateDirectory(destRoot);

                // The unique name is chosen by probing File.Exists. The GUID suffix keeps two
                // receives of the same file name from sharing a staging file.
                var destPath = LauncherHelpers.GetUniqueFilePath(destRoot, t.OriginalFileName, File.Exists);
                stagingPath = $"{destPath}.vellator-pending-{Guid.NewGuid():N}.tmp";
                try
                {
                    // The sink streams the response body into the staging file. The human-named
                    // path is not touched until verification passes.
                    var outcome = await ManualTransferReceiver.DownloadAsync(
                        serverUrl, t.Id,
                        tokenProvider, clientFactory,
                        async (body, ct) =>
                        {
                            await using var fileStream = File.Create(stagingPath);
                            await body.CopyToAsync(fileStream, ct);
                        },
                        receiveLifecycleToken,
                        tokenInvalidated: bearers.InvalidateBearerAsync);

                    // A failed download is not acked, so the relay copy stays pending for a later
                    // poll.
                    if (!outcome.Ok)
                    {
                        TryDeleteReceivedPartial(stagingPath);
                        ReportReceiveFailure(
                            (outcome.NoSession
                                ? "Auto-download of '" + t.OriginalFileName + "' has no usable session; the file stays pending on the relay and never reaches this device."
                                : $"Auto-download of '{t.OriginalFileName}' failed: HTTP {(int)outcome.Status}. The file stays pending on the relay."),
                            outcome.NoSession ? "auto-download-no-session" : $"auto-download-http-{(int)outcome.Status}");
                        return;
                    }

                    // The handle is closed before the move below.
                    long writtenSize;
                    string writtenHash;
                    // Size and SHA-256 are taken from the staged bytes themselves, so the check
                    // covers what actually reached the disk.
                    await using (var verifyStream = File.OpenRead(stagingPath))
                    {
                        writtenSize = verifyStream.Length;
                        var writtenHashBytes = await SHA256.HashDataAsync(verifyStream);
                        writtenHash = Convert.ToHexString(writtenHashBytes);
                    }

                    // The validator compares the written size and hash with the sizes and hashes
                    // the relay declared for this transfer.
                    var validation = ReceivedTransferValidator.Validate(
                        writtenSize, writtenHash, t.SizeBytes, t.ContentHash);
                    if (!validation.IsValid)
                    {
                        // Do NOT ack: the relay keeps its copy pending so the transfer
                        // can be retried, and no receipt is recorded for these bytes.
                        TryDeleteReceivedPartial(stagingPath);
                        DiagLog.Fail(
                            "RECV",
                            "verify",
                            $"{validation.Reason} file={t.OriginalFileName} id={t.Id} — NOT acked (left pending for retry)");
                        ReportReceiveFailure(
                            $"Received bytes for '{t.OriginalFileName}' failed verification ({validation.Reason}); the file was discarded and NOT acked, so the relay copy survives for a retry.",
                            "auto-receive-verify-" + validation.Kind);
                        return;
                    }

                    // The saved name is the unique file name chosen above, which may differ from
                    // OriginalFileName.
                    savedName = Path.GetFileName(destPath);
                    senderLabel = TransferCounterpartName.ResolveForContact(
                        t.CounterpartUserId, LookupContactNickname,
                        t.SenderDisplayName, t.SenderDeviceName,
                        Loc.T("Transfers_Offers_UnknownSender"));

                    // The receipt starts with its ack state Unconfirmed and carries the hash
                    // computed from the written bytes.
                    var receipt = new ReceivedTransferRecord(
                        t.Id,
                        savedName,
                        senderLabel,
                        t.SizeBytes,
                        DateTimeOffset.UtcNow.ToString("O"),
                        destPath,
                        receiveContext.OwnerAccountId,
                        receiveContext.OwnerRelay,
                        ReceivedTransferAckState.Unconfirmed,
                        t.NoteText,
                        receiveContext.DeviceId,
                        receiveContext.AccountGeneration,
                        writtenHash,
                        null,
                        null,
                        true);

                    // Journal the receipt BEFORE acking: the file is moved into place
                    // and recorded in one step, so no file lands on disk without a
                    // record of who sent it.
                    var committed = TryMutateReceivedReceipt(receiveContext, receiveLifecycleToken, () =>
                    {
                        // The local flag says whether this attempt moved the file. The outer
                        // movedToFinalPath flag keeps the same fact for cleanup after the mutation
                        // returns false.
                        var moved = false;
                        try
                        {
                            File.Move(stagingPath, destPath);
                            moved = true;
                            movedToFinalPath = true;
                            return _receivedStore.Add(receipt, receiveContext);
                        }
                        catch
                        {
                            // If the move succeeded but the store Add threw, the placed file is
                            // deleted, so no file remains without a record.
                            if (moved)
                                TryDeleteReceivedPartial(destPath);
                            throw;
                        }
                    });
                    // A false return means the guard refused the mutation or Add returned false.
                    // The bytes are deleted from wherever they now sit.
                    if (!committed)
                    {
                        if (movedToFinalPath)
                            TryDeleteReceivedPartial(destPath);
                        else
                            TryDeleteReceivedPartial(stagingPath);

                        // An account that changed meanwhile leaves the relay copy for
                        // the receiving account: no ack and no error report.
                        if (!IsCurrentTransferContext(receiveContext)
                            || receiveLifecycleToken.IsCancellationRequested)
                            return;
                        ReportReceiveFailure(
                            "Received '" + t.OriginalFileName + "' but the local receipt journal could not be " +
                            "written, so the relay was NOT acked and its copy is left in place.",
                            "auto-receive-journal-write-failed");
                        return;
                    }

                    // From here on the receipt exists, so the catch below must not delete
                    // anything.
                    journalled = true;
                    // The native commit is recorded before the ack, so it never happens after the
                    // relay has released its copy.
                    await GetManualTransferE2eClient().RecordNativeCommitAsync(t.Id, destPath, receiveLifecycleToken);

                    // The ack is sent only after the receipt is journalled. A crash before this
                    // point leaves both the local record and the relay copy.
                    var ackOutcome = await ManualTransferReceiver.AckAsync(
                        serverUrl, t.Id,
                        tokenProvider, clientFactory,
                        receiveLifecycleToken,
                        tokenInvalidated: bearers.InvalidateBearerAsync);
                    if (ackOutcome.Ok)
                    {
                        // Failure latches are cleared only when the confirmed state is actually
                        // stored, so a refused store change leaves them set.
                        if (TryMutateReceivedReceipt(receiveContext, receiveLifecycleToken,
                                () => _receivedStore.MarkAckConfirmed(t.Id, receiveContext)))
                        {
                            ClearReceiveFailures("auto-download-");
                            ClearReceiveFailures("auto-receive-");
                        }
                    }
                    else
                    {
                        // The receipt stays owed and is replayed on later polls.
                        ReportReceiveFailure(
                            $"Received '{t.OriginalFileName}' but the ack failed: HTTP {(int)ackOutcome.Status}. " +
                            "The delivery receipt is recorded as owed and is retried on later polls.",
                            $"auto-receive-ack-http-{(int)ackOutcome.Status}");
                    }
                }
                catch
                {
                    // Before journalling, the staging file is removed. After a move it no longer
                    // exists and the delete does nothing.
                    if (!journalled)
                        TryDeleteReceivedPartial(stagingPath);
                    throw;
                }

                // Reached on success and on a failed ack alike. The file is on disk either way, so
                // savedOnDisk is set.
                DiagLog.Ok("RECV", "auto-received file=" + savedName + " from=" + senderLabel);
                savedOnDisk = true;
                // The notification and refresh run on the UI thread, and only if the starting
                // context is still current.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (!IsCurrentTransferContext(receiveContext))
                        return;
                    NotifyFileReceived(t.Id, savedName, senderLabel);
                    await RefreshTransfersAsync();
                });
            }
            catch (OperationCanceledException) when (receiveLifecycleToken.IsCancellationRequested)
            {
                // Account supersession owns cleanup.
            }
            catch (Exception ex)
            {
                DiagLog.Fail("RECV", "auto-download", "exception", ex);
                Telemetry.CaptureError("Auto-receive of '" + t.OriginalFileName + "' threw; the file stays pending on the relay.", ex);
            }
        }
        finally
        {
            // Always leaves the in-flight set, so a later poll can start the transfer again after
            // any failure.
            EndAutoReceive(t.Id);
            // A receive that failed for any reason other than lifecycle cancellation reopens
            // attention for the transfer, but only while its context is current.
            if (!savedOnDisk && !receiveLifecycleToken.IsCancellationRequested)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsCurrentTransferContext(receiveContext))
                        ReopenFailedTransferAttention(t.Id);
                });
            }
        }
    }

    /// <summary>
    /// Best-effort removal of a partial or staged download. Never throws and
    /// no-ops on a missing path.
    /// </summary>
    private static void TryDeleteReceivedPartial(string path)
    {
        // Swallows every exception, so cleanup inside catch blocks never replaces the original
        // error.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Announces that a file was received from the given sender.
    /// </summary>
    private void NotifyFileReceived(string transferId, string fileName, string fromDevice)
    {
        // The plural title key is given a count of 1, because each call announces one file.
        AnnounceTransferStage(transferId, NotificationCategory.FileReceived,
            Loc.TP("Notify_FilesReceived", 1),
            Loc.TF("Notify_FileReceived_Body", fileName, fromDevice));
    }

    /// <summary>
    /// False when no visible layer is topmost. Otherwise, true only when the topmost layer's host
    /// is this exact control instance.
    /// </summary>
    internal bool IsTopmostOverlay(Control host)
    {
        if (TopmostVisibleLayer() is { } layer)
            return ReferenceEquals(layer.Host, host);
        return false;
    }

    /// <summary>
    /// The rename-folder overlay passes a condition that is false while a rename is busy. The
    /// folder-scope overlay passes one that is false while its close button is disabled or the
    /// draft has changes for the scope devices.
    /// </summary>
    private void WireBackdropDismiss()
    {
        WireOverlayBackdropDismiss(RenameDeviceOverlay, null, RenameDeviceTextBox);
        WireOverlayBackdropDismiss(RenameFolderOverlay, () => !_folderRenameOperations.IsBusy, RenameFolderTextBox);
        WireOverlayBackdropDismiss(FolderScopeOverlay,
            () => FolderScopeCloseButton.IsEnabled && _scopeDraft.GetChanges(_scopeDevices).Count == 0,
            null);
        WireOverlayBackdropDismiss(ManageRelayOverlay, null, null);
        WireOverlayBackdropDismiss(AddDeviceOverlay, null, null);
        WireOverlayBackdropDismiss(FileEventsOverlay, null, null);
        WireOverlayBackdropDismiss(FolderDetailOverlay, null, null);
        WireOverlayBackdropDismiss(ConflictsReportOverlay, null, null);
        WireOverlayBackdropDismiss(UnsyncedReportOverlay, null, null);
        WireOverlayBackdropDismiss(PlansOverlay, null, null);
    }

    /// <summary>
    /// Exposes the controller built in InitializeBannerSlot. It is read only after that method has
    /// run.
    /// </summary>
    internal BannerSlotController BannerSlotController => _bannerSlot;

    /// <summary>
    /// Each entry pairs a banner with its text block and border. Only the update banner gets a
    /// callback, which reads its Mandatory flag.
    /// </summary>
    private void InitializeBannerSlot()
    {
        _bannerSlot = new BannerSlotController(
            BannerSlot,
            BannerSlotChrome,
            BannerSlotMoreButton,
            BannerSlotPager,
            BannerSlotPrevButton,
            BannerSlotNextButton,
            BannerSlotPagerText,
            new BannerSlotController.Entry[]
            {
                CreateBannerEntry(JoinRequestBanner, JoinRequestBannerText, JoinRequestBanner, null),
                CreateBannerEntry(SignedOutBanner, SignedOutBannerText, SignedOutBanner, null),
                CreateBannerEntry(SessionExpiredBanner, SessionExpiredBannerText, SessionExpiredBanner, null),
                CreateBannerEntry(NotSyncingBanner, NotSyncingBannerText, NotSyncingBanner, null),
                CreateBannerEntry(UploadsHeldBanner, UploadsHeldBannerText, UploadsHeldBanner, null),
                CreateBannerEntry(MacCustodyRecoveryBanner, MacCustodyRecoveryBannerText, MacCustodyRecoveryBanner, null),
                CreateBannerEntry(SupervisorGiveUpBanner, SupervisorGiveUpBannerText, SupervisorGiveUpBanner, null),
                CreateBannerEntry(UpdateBannerControl, UpdateBannerControl.BannerTextBlock, UpdateBannerControl.RootBorder,
                    () => UpdateBannerControl.Mandatory),
                CreateBannerEntry(EmailReminderBanner, EmailReminderBannerText, EmailReminderBanner, null),
                CreateBannerEntry(SecondDeviceBanner, SecondDeviceBanner.CopyTextBlock, SecondDeviceBanner.CardBorder, null)
            });
        // Reprioritize runs whenever the update banner's mandatory flag changes, so the slot
        // re-reads that callback.
        UpdateBannerControl.MandatoryChanged += _bannerSlot.Reprioritize;
    }
}
