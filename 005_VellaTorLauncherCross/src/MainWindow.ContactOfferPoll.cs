/*
 * Polls the relay for file offers that contacts have sent to this account, and lets the user
 * accept an incoming offer or withdraw one they sent. The poll runs one at a time through an
 * interlocked in-flight flag. A call that arrives while a poll is running sets a rerun flag, and
 * the finally block starts a single follow-up poll. Each result is committed on the UI thread only
 * if the captured transfer context and the source request are still current, so answers that
 * arrive after a relay, account or window change are dropped. Accept and withdraw share a
 * per-transfer begin/end pattern with a cancellation gate, check the context again after every
 * await, and refresh the transfer sources when they finish.
 */
using System.Text;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null sourceRequest means the poll opens its own request through _contactOfferSource.Begin;
    /// a supplied request is reused so a caller can tie several refreshes to one request.
    /// </summary>
    private async Task PollContactOffersCoreAsync(State.TransferSourceRequest? sourceRequest)
    {
        // The context is captured before any await, so every later IsCurrent or TryCommit check
        // compares against the state at the start of the poll.
        var pollContext = CaptureTransferContext();
        // No relay call is made unless contact send capability is confirmed true; both false and
        // not-yet-known take this branch.
        if (_contactSendCapability != true)
        {
            // Ownership of committed rows is read before Disable or Begin run, so the clear
            // decision below uses the state from before those calls.
            var committedRows = _contactOfferSource.Owns(pollContext);
            if (_contactSendCapability == false)
                _contactOfferSource.Disable(pollContext);
            else if (sourceRequest == null)
                _contactOfferSource.Begin(pollContext);
            // Rows are cleared when the capability is withdrawn or the source holds no committed
            // rows for this context, so offers from another context are not left on screen.
            if (_contactSendCapability == false || !committedRows)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The context can change while the work waits for the UI thread; a stale
                    // callback must not clear the list of a newer context.
                    if (!IsCurrentTransferContext(pollContext))
                        return;
                    _contactOffers.Clear();
                    LoadAllContactOffers();
                });
            }
            await RefreshTransfersSourceHealthAsync();
            return;
        }

        // Whitespace and every trailing slash are removed before resolution, so " host/api// "
        // becomes "host/api".
        var raw = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var serverUrl = Services.RelayEndpointResolver.ResolveApiBaseUrl(raw);
        // An unusable URL returns before the in-flight flag is taken, so no rerun bookkeeping is
        // touched.
        if (string.IsNullOrWhiteSpace(serverUrl)
            || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            return;
        }

        // CompareExchange sets the flag from 0 to 1 only when no poll runs. Any number of
        // overlapping calls collapse into one rerun, because the rerun flag is simply set to 1.
        if (Interlocked.CompareExchange(ref _offerPollInFlight, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _offerPollRerunRequested, 1);
            return;
        }
        // The request is begun only after the flag is held, so a rejected overlapping call never
        // opens a request.
        var request = sourceRequest ?? _contactOfferSource.Begin(pollContext);
        try
        {
            try
            {
                // The check runs before any network work so a poll superseded while the flag was
                // being taken costs nothing.
                if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext()))
                    return;
                await RefreshTransfersSourceHealthAsync();

                // No cancellation token is used; a stale poll is detected by the IsCurrent and
                // TryCommit checks instead.
                var bearers = CreateManualTransferBearerProviders(serverUrl, CancellationToken.None, true);
                var outcome = await ManualTransferReceiver.FetchOffersAsync(
                    serverUrl, bearers.RefreshAsync, t => bearers.CreateClient(t, RelayRequestTimeout),
                    accessTokenRevalidator: bearers.RevalidateAsync);
                if (!outcome.Ok)
                {
                    // Only a 404 whose body says the capability was withdrawn turns the feature
                    // off; a bare 404 falls through and is reported as unattributed.
                    if (outcome.Status == HttpStatusCode.NotFound
                        && Services.ContactSendCapabilityAnswer.IsCapabilityWithdrawn(outcome.ErrorBody))
                    {
                        if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext()))
                            return;
                        // The negative answer is stored with the server URL it came from and an
                        // expiry, and later polls take the early branch at the top while the flag
                        // stays false.
                        _contactSendCapability = false;
                        _contactSendCapabilityServerUrl = serverUrl;
                        _contactSendCapabilityNegativeUntil =
                            Services.ContactSendCapabilityAnswer.NegativeAnswerExpiry(DateTimeOffset.UtcNow);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext()))
                                return;
                            // Disabling the source and clearing the list happen together on the UI
                            // thread. Clipboard availability is re-applied from its own two
                            // capability flags, which this answer does not change.
                            _contactOfferSource.Disable(pollContext);
                            _manualSendView?.SetContactSendAvailable(false);
                            _manualSendView?.SetContactClipboardAvailable(
                                _contactClipboardCapability == true,
                                _contactClipboardImagesCapability == true);
                            _contactOffers.Clear();
                            LoadAllContactOffers();
                            RenderContactBook();
                            ApplyTransfersSourceHealth();
                        });
                        return;
                    }

                    // A missing session is committed as NoSession rather than Failed, so source
                    // health can tell the two apart.
                    var failureState = outcome.NoSession
                        ? State.TransferSourceRefreshState.NoSession
                        : State.TransferSourceRefreshState.Failed;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // TryCommit refuses a superseded request; nothing is reported then, so a
                        // stale failure cannot overwrite newer state.
                        if (!_contactOfferSource.TryCommit(request, CaptureTransferContext(),
                                failureState, null))
                            return;
                        var pollPlainMessage = outcome.NoSession
                            ? "Contact-offer poll has no usable session; files a contact sends will never appear."
                            : outcome.Status == HttpStatusCode.NotFound
                                ? "Contact-offer poll got an unattributed 404 — something on the path answered instead of the relay. Files a contact sends are not being listed."
                                : $"Contact-offer poll failed: HTTP {(int)outcome.Status} code={Services.ManualTransferE2eRefusal.LogCode(Services.ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody))}. Files a contact sends are not being listed.";
                        // Every fingerprint starts with "offer-poll-", which lets a later
                        // successful poll clear all of them with the prefix call below.
                        var pollFingerprint = outcome.NoSession
                            ? "offer-poll-no-session"
                            : outcome.Status == HttpStatusCode.NotFound
                                ? "offer-poll-unattributed-404"
                                : Services.ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody) is { } pollCode
                                    ? $"offer-poll-http-{(int)outcome.Status}-{Services.ManualTransferE2eRefusal.FingerprintCode(pollCode)}"
                                    : $"offer-poll-http-{(int)outcome.Status}";
                        ReportReceiveFailure(pollPlainMessage, pollFingerprint);
                        ApplyTransfersSourceHealth();
                    });
                    return;
                }
                if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext()))
                    return;
                // Failures are cleared before the JSON is parsed; a parse failure then throws and
                // is reported again under "offer-poll-exception-", which carries the same prefix.
                ClearReceiveFailures("offer-poll-");
                ManualPollHealthy(pollContext, Services.ManualTransferPollSource.ContactOffers);

                // An empty body makes Deserialize throw JsonException, and a literal null yields
                // null and the InvalidDataException. The catch below reports both as failures.
                var offers = JsonSerializer.Deserialize<List<ManualTransferDto>>(
                    outcome.Json ?? string.Empty, OfferJsonOptions)
                    ?? throw new InvalidDataException("Contact file offers response is not a list.");
                // Any malformed entry rejects the whole response: keeping
                // the others while dropping one would look like a successful
                // refresh of a partial list.
                if (!State.TransferSourcePayloadValidator.IsValidManualHistory(offers))
                    throw new InvalidDataException("Contact file offers response contains a malformed item.");

                // Rows are built off the UI thread. IsBusy comes from the in-flight action set, so
                // a card in the middle of an accept stays busy across a refresh.
                var rows = offers.Select(offer =>
                {
                    // The refusal decides together whether Accept is enabled, which status text
                    // shows and whether a security review is offered.
                    var refusal = Services.ContactOfferPresentation.Refusal(offer.E2eRefusal);
                    return new ContactOfferViewModel
                {
                    Id = offer.Id,
                    FileName = offer.OriginalFileName,
                    SenderDisplayName = string.IsNullOrWhiteSpace(offer.SenderDisplayName)
                        ? Core.Localization.Loc.T("Transfers_Offers_UnknownSender")
                        : offer.SenderDisplayName,
                    SizeText = Services.ContactOfferPresentation.FormatOfferSize(offer.SizeBytes),
                    ExpiresText = Services.ContactOfferPresentation.FormatExpiry(
                        offer.ExpiresAtUtc, DateTimeOffset.UtcNow),
                    ExpiresAtUtc = offer.ExpiresAtUtc,
                    SizeBytes = offer.SizeBytes,
                    ContentHash = offer.ContentHash,
                    NoteText = offer.NoteText,
                    SenderUserId = offer.CounterpartUserId ?? string.Empty,
                    SenderEmail = LookupContactEmail(offer.CounterpartUserId),
                    SenderIsKnownContact = IsKnownContact(offer.CounterpartUserId),
                    IsBusy = _offerActionsInFlight.Contains(offer.Id),
                    CanAccept = refusal.CanAccept,
                    StatusText = refusal.StatusText,
                    SecurityReviewAvailable = refusal.SecurityReviewAvailable
                };
                }).ToList();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Rows are handed to TryCommit with the Succeeded state; when the request is
                    // stale the list is left as it is.
                    if (!_contactOfferSource.TryCommit(request, CaptureTransferContext(),
                            State.TransferSourceRefreshState.Succeeded, rows))
                        return;
                    // Expanded ids are collected before Clear, using ordinal comparison, because
                    // the old row objects are replaced by new ones.
                    var notesExpanded = _contactOffers
                        .Where(row => row.NoteExpanded)
                        .Select(row => row.Id)
                        .ToHashSet(StringComparer.Ordinal);
                    _contactOffers.Clear();
                    foreach (var row in rows)
                    {
                        // One tap on the card expands it and reveals the
                        // note, so an open card has to survive the poll or
                        // the note vanishes while the user is reading it.
                        row.NoteExpanded = notesExpanded.Contains(row.Id);
                        _contactOffers.Add(row);
                    }
                    // LoadAllContactOffers runs after the list is rebuilt, as on every other path
                    // that changes _contactOffers here.
                    LoadAllContactOffers();
                    foreach (var row in _contactOffers)
                    {
                        // An announcement is made for every listed row on every successful poll,
                        // keyed by the row id.
                        AnnounceTransferStage(row.Id, NotificationCategory.FileIncoming,
                            Core.Localization.Loc.T("Notify_FileIncoming_Title"),
                            Core.Localization.Loc.TF("Notify_FileIncoming_Body", row.FileName, row.SenderDisplayName));
                    }
                    ApplyTransfersSourceHealth();
                });
            }
            catch (Exception ex)
            {
                // Only a Superseded refusal that does not escalate is treated as benign; any other
                // exception commits Failed and reports a receive failure.
                var refusal = Services.ManualTransferPollRefusal.FromException(ex);
                if (refusal?.State == State.TransferSourceRefreshState.Superseded
                    && !await OfferSessionMismatchEscalatesAsync(pollContext))
                {
                    DiagLog.Step("RECV", "incoming offer poll superseded (session_changed); not a failure");
                    return;
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!_contactOfferSource.TryCommit(
                            request, CaptureTransferContext(), State.TransferSourceRefreshState.Failed, null))
                        return;
                    ReportReceiveFailure(
                        "Contact-offer poll threw: " + ex.GetType().Name + ". Files a contact sends are not being listed.",
                        "offer-poll-exception-" + ex.GetType().Name);
                    ApplyTransfersSourceHealth();
                });
            }
        }
        finally
        {
            // The in-flight flag is released before the rerun check, so the rerun can take it. No
            // rerun starts while the window is closing.
            Interlocked.Exchange(ref _offerPollInFlight, 0);
            if (Interlocked.Exchange(ref _offerPollRerunRequested, 0) != 0 && !_isClosing)
                RerunPollContactOffersObservedAsync();
        }
    }

    /// <summary>
    /// Returns true only after a reset and retry of the current session. False means the session
    /// change is treated as ordinary supersession and logged, not reported.
    /// </summary>
    private async Task<bool> OfferSessionMismatchEscalatesAsync(Services.TransferOperationContext pollContext)
    {
        try
        {
            // The same gateway client and state version mean the session did not change under this
            // poll, so there is nothing to escalate.
            if (ReferenceEquals(pollContext.GatewayClient, TransportGateway.Client)
                && pollContext.SessionStateVersion == TransportGateway.StateVersion)
                return false;
        }
        catch (Exception ex)
        {
            // If reading the gateway state throws, the error is logged and the poll is not
            // escalated.
            DiagLog.Fail("CONTACT-TRANSFERS", "offer-session-escalate", "verification threw", ex);
            return false;
        }

        // A context that is no longer current belongs to a newer flow, which handles its own
        // session.
        if (!IsCurrentTransferContext(pollContext))
            return false;

        await ResetAndRetryCurrentSessionAsync(pollContext);
        return true;
    }

    /// <summary>
    /// Wraps the fire-and-forget rerun from the poll's finally block so its exceptions are logged.
    /// </summary>
    private async Task RerunPollContactOffersObservedAsync()
    {
        try { await PollContactOffersCoreAsync(null); }
        catch (Exception ex) { DiagLog.Fail("CONTACT-TRANSFERS", "offer-poll-rerun", "rerun threw", ex); }
    }

    /// <summary>
    /// Runs isCurrent on the UI thread at Normal priority and returns its result as a task; ct
    /// cancels the dispatch.
    /// </summary>
    private static Task<bool> IsContactOfferActionCurrentAsync(Func<bool> isCurrent, CancellationToken ct)
        => Dispatcher.UIThread.InvokeAsync(isCurrent, DispatcherPriority.Normal, ct).GetTask();

    private async Task AcceptContactOfferAsync(string transferId)
    {
        // A refused begin returns before any try block, so EndOfferAction and Dispose are not
        // reached and nothing is left to undo.
        if (!BeginOfferAction(transferId))
            return;
        var actionContext = CaptureTransferContext();
        // The token is tied to this transfer id and context, passed to the relay call, and
        // disposed in the finally block.
        var actionCancellation = _contactOfferActionGate.Begin(transferId, actionContext);
        var serverUrl = Services.RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        // The local function checks for an account transition and the captured context together.
        // It is called after every await and again in the finally block.
        bool ContextIsCurrent() => CheckAccountTransition() && IsCurrentTransferContext(actionContext);
        try
        {
            if (!ContextIsCurrent())
                return;
            var bearers = CreateManualTransferBearerProviders(serverUrl, actionCancellation.Token, true);
            var outcome = await ManualTransferReceiver.AcceptOfferAsync(
                serverUrl, transferId, bearers.RefreshAsync, t => bearers.CreateClient(t, RelayRequestTimeout),
                actionCancellation.Token,
                accessTokenRevalidator: bearers.RevalidateAsync);
            if (!ContextIsCurrent())
                return;

            if (outcome.Ok)
            {
                DiagLog.Ok("RECV", "accepted contact offer transfer=" + transferId);
                // On success the row is removed locally at once rather than waiting for the next
                // poll, and the list reloads only if a row was actually removed.
                RetireHandledTransferAttention(transferId);
                if (ContextIsCurrent()
                    && Services.ContactOfferListing.RemoveHandled(_contactOffers, transferId))
                    LoadAllContactOffers();
                // The accepted offer becomes an incoming transfer, so that source is polled with
                // the action's context.
                await PollIncomingTransfersAsync(true, actionContext);
            }
            else
            {
                // A 409 gets a message built from its body; any other failure gets the generic
                // accept-failed text.
                var toast = outcome.Status == HttpStatusCode.Conflict
                    ? Services.ContactOfferPresentation.DescribeConflict(outcome.ErrorBody)
                    : Core.Localization.Loc.T("Transfers_Offers_AcceptFailed");
                ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"), toast);
                if (outcome.Status == HttpStatusCode.Conflict
                    && Services.ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody) is { } conflictCode)
                {
                    // A withdrawn or expired offer is an expected race and only logged as a step;
                    // other conflict codes also raise telemetry.
                    if (Services.ManualTransferE2eRefusal.IsOfferGone(conflictCode))
                        DiagLog.Step("RECV", "contact offer withdrawn or expired during accept transfer=" + transferId);
                    else
                    {
                        DiagLog.Warn("RECV", "contact offer accept refused transfer=" + transferId
                            + " code=" + Services.ManualTransferE2eRefusal.LogCode(conflictCode));
                        Core.Diagnostics.Telemetry.CaptureNotice(
                              "Accepting a contact's offer was refused on this device (code="
                              + Services.ManualTransferE2eRefusal.LogCode(conflictCode)
                              + "); the file stays on the relay unclaimed.",
                              "manual-transfer",
                              "offer-accept-e2e-" + Services.ManualTransferE2eRefusal.FingerprintCode(conflictCode));
                    }
                }
                // Non-conflict failures use the "offer-accept-http-" fingerprint, which the
                // "offer-poll-" clear after a successful poll does not remove.
                if (outcome.Status != HttpStatusCode.Conflict)
                    ReportReceiveFailure(
                        $"Accepting a contact's offer failed: HTTP {(int)outcome.Status}; the file stays on the relay unclaimed.",
                        $"offer-accept-http-{(int)outcome.Status}");
            }
            if (ContextIsCurrent())
                await RefreshAllTransferSourcesAsync();
        }
        catch (Exception ex)
        {
            // An exception after the context changed is dropped silently, since the toast would
            // belong to another account or relay.
            if (ContextIsCurrent())
            {
                DiagLog.Fail("RECV", "offer-accept", "exception", ex);
                ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"),
                    Core.Localization.Loc.T("Transfers_Offers_AcceptFailed"));
                Core.Diagnostics.Telemetry.CaptureError(
                    "Accepting a contact's offer threw; the file stays on the relay unclaimed.", ex);
            }
        }
        finally
        {
            if (!ContextIsCurrent())
                DiagLog.Step("RECV", "contact offer accept abandoned: account, relay or window changed transfer=" + transferId);
            // EndOfferAction gets the check function as well as the context, so it can judge
            // whether the context is still current when it runs.
            EndOfferAction(transferId, ContextIsCurrent, actionContext);
            actionCancellation.Dispose();
        }
    }

    /// <summary>
    /// When set, the withdraw call below passes no access-token revalidator; this file reads only
    /// whether the property is null.
    /// </summary>
    internal
    (Func<Task<string?>> Refresh, Func<string, HttpClient> Create)?
    WithdrawTransportOverride
    { get; set; }

    /// <summary>
    /// The recall registered with _localContactOfferRecalls must end either announced or abandoned.
    /// recallAnnounced records which, and the finally block abandons it if no answer was given.
    /// </summary>
    private async Task WithdrawContactOfferAsync(string transferId)
    {
        if (!BeginOfferAction(transferId))
            return;
        var actionContext = CaptureTransferContext();
        var actionCancellation = _contactOfferActionGate.Begin(transferId, actionContext);
        var serverUrl = Services.RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        // Resolve once: the recipient row survives the local-withdraw hide
        // (which only reclassifies, never removes the row), and a fresh
        // poll can remove it under us while the relay call is in flight.
        var recalledRow = _transferViewModels.FirstOrDefault(t =>
            string.Equals(t.TransferId, transferId, StringComparison.OrdinalIgnoreCase));
        // The captured values fall back to empty strings when no row matches, so the toasts and
        // the count below never see null.
        var recalledFileName = recalledRow?.FileName ?? string.Empty;
        var recalledRecipientId = recalledRow?.CounterpartUserId ?? string.Empty;
        // A blank device name falls back to the recipient's user id.
        var recalledRecipientName = string.IsNullOrWhiteSpace(recalledRow?.DeviceName)
            ? recalledRecipientId
            : recalledRow!.DeviceName;
        _localContactOfferRecalls.Begin(transferId);
        var recallAnnounced = false;
        bool ContextIsCurrent() => CheckAccountTransition() && IsCurrentTransferContext(actionContext);
        try
        {
            if (!ContextIsCurrent())
                return;
            var bearers = CreateManualTransferBearerProviders(serverUrl, actionCancellation.Token, true);
            var outcome = await ManualTransferReceiver.WithdrawOfferAsync(
                serverUrl, transferId, bearers.RefreshAsync, t => bearers.CreateClient(t, RelayRequestTimeout),
                actionCancellation.Token,
                accessTokenRevalidator: WithdrawTransportOverride is null ? bearers.RevalidateAsync : null);
            if (!ContextIsCurrent())
                return;

            var withdrawStatus = (int)outcome.Status;
            // Either status is read as "the offer already ended", and the row is moved to a final
            // status instead of showing an error.
            if (withdrawStatus is 404 or 409)
            {
                recallAnnounced = true;
                var recalledStatus = ResolveRefusedWithdrawStatus(outcome.ErrorBody);
                // The resolved status is stored per transfer id, but only a row still shown as
                // pending is rewritten locally.
                _refusedWithdrawTransferStatus[transferId] = recalledStatus;
                if (recalledRow is not null
                    && string.Equals(recalledRow.Status, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    recalledRow.Status = recalledStatus;
                }
                // The changed row status is published before the toast so the Transfers view
                // already shows the ended state.
                PublishTransferProjection(actionContext);
                DiagLog.Step("SEND",
                    $"withdraw refused transfer={transferId} status={(int)outcome.Status}");
                ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"),
                    Core.Localization.Loc.T("Transfers_Withdraw_AlreadyEnded"));
                // A 404/409 here is not a diagnostics-only curiosity: the
                // sender was looking at a row the relay no longer recognises,
                // so the visible Transfers state has already diverged from
                // the relay. Raise a notice so a reported support case is
                // attributable.
                Core.Diagnostics.Telemetry.CaptureNotice(
                      "A recall was refused with HTTP "
                      + (int)outcome.Status
                      + " because the offer had already ended. "
                      + "The sender was acting on a Transfers row that no longer matched the relay.",
                      "contact-transfer",
                      "offer-withdraw-already-ended-" + (int)outcome.Status);
                if (ContextIsCurrent())
                    await RefreshAllTransferSourcesAsync();
            }
            else
            {
                // All sources are refreshed before the result is judged, so the sibling count
                // below reads the refreshed rows.
                await RefreshAllTransferSourcesAsync();
                if (!ContextIsCurrent())
                    return;
                // Only a successful response counts as announced at this point; a failure may
                // still be confirmed by the receipt check below.
                recallAnnounced = outcome.Ok;
                if (outcome.Ok)
                {
                    DiagLog.Ok("SEND", "withdrew contact offer transfer=" + transferId);
                    // The recall hides only the clicked attempt, so a
                    // same-batch retry to the same contact can still be on
                    // the relay and readable. The one-tap recall has to say
                    // that instead of reporting a total removal the relay
                    // did not make.
                    var remaining = Services.ContactOfferRecallScope.CountOtherLiveOffers(
                        _transferViewModels, transferId, recalledFileName, recalledRecipientId);
                    // A count of 0 shows the full-removal toast, 1 the one-remains text, and 2 or
                    // more the many-remain text with the count.
                    if (remaining <= 0)
                    {
                        ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"),
                            Core.Localization.Loc.T("Transfers_Withdraw_Toast"));
                    }
                    else
                    {
                        var partialToast = remaining == 1
                            ? Core.Localization.Loc.TF("Transfers_Withdraw_ToastOneRemains", recalledFileName, recalledRecipientName)
                            : Core.Localization.Loc.TF("Transfers_Withdraw_ToastManyRemain", remaining, recalledFileName, recalledRecipientName);
                        ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"), partialToast);
                        DiagLog.Warn("SEND", $"recall left {remaining} live offer(s) of the same file transfer={transferId}");
                        Core.Diagnostics.Telemetry.CaptureNotice(
                              "A recall succeeded while other live offers of the same file to the"
                              + " same contact remained, so the sender may believe the file is off"
                              + " the relay when it is not.",
                              "contact-transfer",
                              "offer-withdraw-siblings-remain");
                    }
                }
                else
                {
                    // A relay that withdrew the offer but lost the response
                    // (5xx or a timeout after the mutation committed) would
                    // otherwise leave the popup looking like it does nothing.
                    var receiptConfirmation = _localContactOfferRecalls.PollObservedWithdrawal(transferId);
                    // A receipt that already shows the withdrawal is reported as success, and no
                    // failure telemetry is sent.
                    if (receiptConfirmation is not null)
                    {
                        recallAnnounced = true;
                        DiagLog.Step("SEND",
                              "withdraw response lost but the receipt shows it withdrawn transfer="
                              + transferId);
                        ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"), receiptConfirmation);
                    }
                    else
                    {
                        ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"),
                            Core.Localization.Loc.T("Transfers_Withdraw_Failed"));
                        Core.Diagnostics.Telemetry.CaptureNotice(
                              "Withdrawing a contact offer failed: HTTP "
                              + (int)outcome.Status
                              + ". The file stays "
                              + "readable on the relay until it expires and the sender has no "
                              + "other way to recall it.",
                              "contact-transfer",
                              "offer-withdraw-http-" + (int)outcome.Status);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (ContextIsCurrent())
            {
                DiagLog.Fail("SEND", "offer-withdraw", "exception", ex);
                // The same receipt check runs after an exception, since the relay may have
                // committed the withdrawal before the call threw.
                var receiptConfirmation = _localContactOfferRecalls.PollObservedWithdrawal(transferId);
                if (receiptConfirmation is not null)
                {
                    recallAnnounced = true;
                    ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"), receiptConfirmation);
                }
                else
                {
                    ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"),
                        Core.Localization.Loc.T("Transfers_Withdraw_Failed"));
                    Core.Diagnostics.Telemetry.CaptureError(
                          "Withdrawing a contact offer threw; the file stays readable on the relay"
                          + " until it expires.", ex);
                }
            }
        }
        finally
        {
            // Without a definitive answer the recall is abandoned. Any uncertainty message is
            // shown only if the context is current; no account-transition check is made at this
            // point.
            if (!recallAnnounced)
            {
                var uncertain = _localContactOfferRecalls.Abandon(transferId);
                if (uncertain is not null && IsCurrentTransferContext(actionContext))
                    ShowToast(Core.Localization.Loc.T("Main_ToastTitle_Send"), uncertain);
            }
            if (!ContextIsCurrent())
                DiagLog.Step("SEND", "contact offer withdraw abandoned: account, relay or window changed transfer=" + transferId);
            EndOfferAction(transferId, ContextIsCurrent, actionContext);
            actionCancellation.Dispose();
        }
    }

    /// <summary>
    /// Maps the relay's answer to a refused (404/409) withdraw onto the status
    /// the Transfers UI shows. An expired offer or a recognised terminal status
    /// in the body is used as is; any other answer keeps the historical
    /// assumption that the offer was downloaded.
    /// </summary>
    internal static string ResolveRefusedWithdrawStatus(string? errorBody)
    {
        // The offer_expired code wins over any status field in the body.
        if (string.Equals(
                Services.ManualTransferE2eRefusal.TryExtractCode(errorBody),
                "offer_expired",
                StringComparison.OrdinalIgnoreCase))
            return "expired";
        // Only a JSON object whose string "status" is exactly one of the four listed values is
        // used. For example, {"status":"declined"} gives "declined", and {"status":"pending"}
        // falls through.
        if (!string.IsNullOrWhiteSpace(errorBody))
        {
            try
            {
                using var doc = JsonDocument.Parse(errorBody);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("status", out var statusElement)
                    && statusElement.ValueKind == JsonValueKind.String
                    && statusElement.GetString() is { } answered
                    && answered is "expired" or "declined" or "withdrawn" or "downloaded")
                {
                    return answered;
                }
            }
            catch (JsonException)
            {
                // Not a JSON body; fall through to the historical status.
            }
        }
        // Reached for an empty body, non-JSON text, or an unrecognised status.
        return "downloaded";
    }
}
