/*
 * Declines a contact's offered file, or blocks its sender and declines the offer too, from the
 * main window. Both actions reserve the transfer id in a shared in-flight set, mark its row busy,
 * and take a cancellable lease from _contactOfferActionGate tied to a captured transfer context.
 * After every await the captured context is compared with the current one, and a stale result is
 * dropped without a toast. The finally blocks always release the id and dispose the lease. Busy
 * state is applied later on the UI thread by replacing the offer row and reloading the list.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Declines a contact's proposed file.
    /// </summary>
    private async Task DeclineContactOfferAsync(string transferId)
    {
        // A second decline or block on the same id returns here. This happens before the try, so
        // nothing is released for an id this call never reserved.
        if (!BeginOfferAction(transferId)) return;
        var actionContext = CaptureTransferContext();
        // The lease token is passed to every relay and token call below.
        // CancelContactOfferActionsForContextChange cancels all such leases at once.
        var actionCancellation = _contactOfferActionGate.Begin(transferId, actionContext);
        // TrimEnd removes every trailing slash, so "host/api//" becomes "host/api" before the base
        // URL is resolved.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        try
        {
            // The context can already differ from the snapshot taken above, for example after a
            // quick account switch.
            if (!IsCurrentTransferContext(actionContext)) return;
            // Only the Backoff member of these providers is used, passed as the decline call's
            // last argument.
            var bearers = CreateManualTransferBearerProviders(
                serverUrl, actionCancellation.Token, includeRawRegistration: true);
            // The access token is fetched through a delegate bound to the lease token, so
            // cancelling the lease also cancels the token fetch.
            var declined = await ManualTransferReceiver.DeclineOfferAsync(
                    serverUrl,
                    transferId,
                    () => _auth.AcquireAccessTokenAsync(actionCancellation.Token),
                    bearerHttpClientFactory: token => HttpClientFactory.CreateManualTransferBearerClient(token),
                    cancellationToken: actionCancellation.Token,
                    null,
                    bearers.Backoff)
                .ConfigureAwait(true);
            // A result that arrives after the context changed is discarded. The finally block
            // still frees the id but leaves the busy marker alone.
            if (!IsCurrentTransferContext(actionContext)) return;
            if (declined.Ok)
            {
                DiagLog.Ok("RECV", "declined contact offer transfer=" + transferId);
                ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Transfers_Offers_DeclinedToast"));
            }
            else if (declined.Status == System.Net.HttpStatusCode.Conflict)
            {
                // The sender withdrew, another device handled it, or it was settled
                // another way — name that plainly instead of the generic failure.
                ShowToast(Loc.T("Main_ToastTitle_Send"),
                    ContactOfferPresentation.DescribeConflict(declined.ErrorBody));
            }
            else
            {
                // The bytes are intact on the relay and the offer stays listed, so a retry
                // is honest. Never report it as declined.
                ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Transfers_Offers_DeclineFailed"));
                // The numeric status is part of the failure key; a 502, for example, yields
                // "offer-decline-http-502".
                ReportReceiveFailure(
                    "Declining a contact's offer failed: HTTP " + (int)declined.Status +
                    "; it stays listed and the relay keeps the bytes.",
                    "offer-decline-http-" + (int)declined.Status);
            }
            // Refresh only for the snapshot's context, so a stale action never reloads another
            // context's lists.
            if (IsCurrentTransferContext(actionContext))
                await RefreshAllTransferSourcesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Exceptions thrown after a context change, including lease cancellation, are
            // swallowed without a toast or telemetry.
            if (IsCurrentTransferContext(actionContext))
            {
                DiagLog.Fail("RECV", "offer-decline", "exception", ex);
                ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Transfers_Offers_DeclineFailed"));
                Core.Diagnostics.Telemetry.CaptureError(
                    "Declining a contact's offer threw; it stays listed and the relay keeps the bytes.",
                    ex);
            }
        }
        finally
        {
            // For an abandoned action the busy marker is not cleared because EndOfferAction's
            // check fails, but the id is still removed from the in-flight set.
            if (!IsCurrentTransferContext(actionContext))
                DiagLog.Step("RECV", "contact offer decline abandoned: account, relay or window changed transfer=" + transferId);
            EndOfferAction(transferId, () => IsCurrentTransferContext(actionContext), actionContext);
            // Disposed last, after EndOfferAction has released the id.
            actionCancellation.Dispose();
        }
    }

    /// <summary>
    /// Blocks the person a proposed file came from. If their offer is still pending,
    /// it is declined too.
    /// </summary>
    private async Task BlockOfferSenderAsync(string transferId)
    {
        // The offer is looked up before any reservation. A missing offer or a blank sender id ends
        // here with nothing blocked and no row marked busy.
        var offer = _contactOffers.FirstOrDefault(o =>
            string.Equals(o.Id, transferId, StringComparison.Ordinal));
        if (offer == null || string.IsNullOrWhiteSpace(offer.SenderUserId))
        {
            ShowFailureToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Contacts_Book_BlockFailed"));
            Core.Diagnostics.Telemetry.CaptureNotice(
                "Block-from-offer could not name the sender; the person was NOT blocked.",
                TransfersRoute, "offer-block-no-sender-id");
            return;
        }

        // The URL is validated as absolute before reserving, so bad input never leaves a row busy.
        var serverUrl = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowFailureToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        // Captured before BeginOfferAction; the local function re-checks this same snapshot after
        // every await.
        var blockActionContext = CaptureTransferContext();
        bool IsCurrentBlockOfferContext() => IsCurrentTransferContext(blockActionContext);
        if (!BeginOfferAction(transferId)) return;
        // Nullable because Begin runs inside the try; if Begin throws, finally still releases the
        // id and skips disposal.
        PerTransferActionLease? actionCancellation = null;
        try
        {
            actionCancellation = _contactOfferActionGate.Begin(transferId, blockActionContext);
            // Cancelling the confirmation, or a context change while it is open, returns here and
            // leaves the release to finally.
            if (!await ConfirmContactBlockAsync(offer.SenderDisplayName, offer.Title).ConfigureAwait(true)
                || !IsCurrentBlockOfferContext())
            {
                return;
            }

            // Checked again after the dialog, since a poll may have removed the offer meanwhile.
            // When it is gone, no decline delegate is passed.
            var declineToo = _contactOffers.Any(o =>
                string.Equals(o.Id, transferId, StringComparison.Ordinal));
            var bearers = CreateManualTransferBearerProviders(
                serverUrl, actionCancellation.Token, includeRawRegistration: true);
            var combined = await BlockOfferCoordinator.ExecuteAsync(
                    () => _auth.BlockContactAsync(
                        serverUrl,
                        offer.SenderUserId!,
                        actionCancellation.Token),
                    declineToo
                        ? () => ManualTransferReceiver.DeclineOfferAsync(
                            serverUrl,
                            transferId,
                            () => _auth.AcquireAccessTokenAsync(actionCancellation.Token),
                            bearerHttpClientFactory: token => HttpClientFactory.CreateManualTransferBearerClient(token),
                            cancellationToken: actionCancellation.Token,
                            null,
                            bearers.Backoff)
                        : null)
                .ConfigureAwait(true);
            if (!IsCurrentBlockOfferContext())
            {
                return;
            }
            var nameChange = combined.BlockResult;
            // Example mapping: AccountSessionUnavailable shows the sign-in prompt, HttpFailure
            // with 403 shows "refused", and 500 or any other outcome shows the generic failure. A
            // failed block returns before the decline result is read.
            if (!nameChange.IsSuccess)
            {
                ShowFailureToast(Loc.T("Main_ToastTitle_Send"),
                    nameChange.Outcome == NameChangeOutcome.AccountSessionUnavailable
                        ? Loc.T("Main_SignInAgainToRename")
                        : nameChange.Outcome == NameChangeOutcome.HttpFailure
                          && nameChange.StatusCode >= 400 && nameChange.StatusCode < 500
                            ? Loc.T("Contacts_Book_BlockRefused")
                            : Loc.T("Contacts_Book_BlockFailed"));
                ReportReceiveFailure(
                    "Blocking a sender from their offer failed: HTTP " + nameChange.StatusCode +
                    "; they can still send files.",
                    "offer-block-http-" + nameChange.StatusCode);
                return;
            }
            DiagLog.Ok("RECV", "blocked offer sender transfer=" + transferId);
            var declined = combined.DeclineResult;
            // A null decline result matches the case where no decline was requested, so only the
            // block is reported.
            if (declined == null)
            {
                ShowToast(Loc.T("Main_ToastTitle_Send"),
                    Loc.TF("Contacts_Book_BlockedToast", offer.SenderDisplayName));
            }
            else if (declined.Ok)
            {
                ShowToast(Loc.T("Main_ToastTitle_Send"),
                    Loc.TF("Transfers_Offers_BlockedToast", offer.SenderDisplayName));
            }
            else
            {
                // The file is intact on the relay and the offer stays listed. Say that plainly.
                ShowToast(Loc.T("Main_ToastTitle_Send"),
                    Loc.TF("Transfers_Offers_BlockedFileRemains", offer.SenderDisplayName));
                // The block succeeded, but the offer remains; the report key carries the decline
                // status, not the block status.
                ReportReceiveFailure(
                    "Blocked a sender but could not decline their offer: HTTP " +
                    (int)declined.Status + "; it stays listed and the relay keeps the bytes.",
                    "offer-block-decline-http-" + (int)declined.Status);
            }
            // Runs without a fresh context check; the offer poll that follows is guarded.
            await RefreshContactProjectionAsync(reloadLocal: true).ConfigureAwait(true);
            if (IsCurrentBlockOfferContext()) await PollContactOffersAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!IsCurrentBlockOfferContext())
        {
            // Cancellation caused by a context change ends quietly. Cancellation while the context
            // is still current falls through to the general catch and shows a failure.
            return;
        }
        catch (Exception ex)
        {
            // A closing window also suppresses the failure toast.
            if (_isClosing || !IsCurrentTransferContext(blockActionContext)) return;
            DiagLog.Fail("RECV", "offer-block-sender", "exception", ex);
            ShowFailureToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Contacts_Book_BlockFailed"));
        }
        finally
        {
            // Runs on every path after reservation, including dialog cancellation and early
            // returns.
            EndOfferAction(transferId, () => IsCurrentBlockOfferContext(), blockActionContext);
            actionCancellation?.Dispose();
        }
    }

    /// <summary>
    /// Reserves the id under _receiveFailureLock. Add returns false for an id already present,
    /// which makes the reservation exclusive per transfer.
    /// </summary>
    private bool BeginOfferAction(string transferId)
    {
        var actionContext = CaptureTransferContext();
        lock (_receiveFailureLock)
        {
            if (!_offerActionsInFlight.Add(transferId)) return false;
        }

        // Marked busy only after a successful reservation; the update itself is posted to the UI
        // thread.
        MarkOfferBusy(transferId, true, actionContext);
        return true;
    }

    private void CancelContactOfferActionsForContextChange()
    {
        // Cancels every active lease's token; running actions then hit their context checks or
        // cancellation handlers.
        _contactOfferActionGate.CancelAll();
    }

    /// <param name="isCurrent">
    /// When non-null, the busy indicator is only touched while this check still holds.
    /// </param>
    private void EndOfferAction(
        string transferId,
        Func<bool>? isCurrent = null,
        TransferOperationContext? actionContext = null)
    {
        // Removal always happens, even when the context changed, so the id can be acted on again
        // later.
        lock (_receiveFailureLock)
        {
            _offerActionsInFlight.Remove(transferId);
        }
        // With no isCurrent check given, the busy marker is always cleared, using the current
        // context when none is supplied.
        if (isCurrent == null || isCurrent())
            MarkOfferBusy(transferId, false, actionContext ?? CaptureTransferContext());
    }

    /// <summary>
    /// Rebuilds the offer row with its busy state so the view re-binds. The context is
    /// checked again on the UI dispatch, not just at the caller.
    /// </summary>
    private void MarkOfferBusy(
        string transferId,
        bool busy,
        TransferOperationContext actionContext)
    {
        // The context is checked again when the posted work runs, because it can change between
        // Post and execution.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsCurrentTransferContext(actionContext))
                return;
            int position = -1;
            for (int i = 0; i < _contactOffers.Count; i++)
            {
                if (string.Equals(_contactOffers[i].Id, transferId, StringComparison.Ordinal))
                {
                    position = i;
                    break;
                }
            }

            // The offer may have been removed by a poll since the action began; then there is
            // nothing to update.
            if (position < 0)
                return;

            // The row is replaced with a WithBusy copy rather than changed in place.
            // LoadAllContactOffers then rebuilds the view from the list.
            _contactOffers[position] = _contactOffers[position].WithBusy(busy);
            LoadAllContactOffers();
        });
    }

}
