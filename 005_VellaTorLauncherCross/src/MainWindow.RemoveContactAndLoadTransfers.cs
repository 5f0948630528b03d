/*
 * Removes a contact, optionally after revoking that contact's access to shared rooms and folders,
 * and refreshes the window's three transfer lists: manual files, clipboard records and share
 * links. Both flows capture a transfer-context token at the start and re-check it after each
 * await, dropping the remaining UI work if the context has changed meanwhile. Contact removal
 * holds a folder-operation lease over every folder it revokes from. It sends all revokes as one
 * batch tied to the contact store's snapshot revision, and calls the account API to delete the
 * contact only when every revoke is satisfied. The transfer refresh marks all sources Loading,
 * fetches them one after another with a single bearer client, commits each result against the
 * request it began, and publishes the projection after each step.
 */
using Avalonia.Controls;
using VellaTor.Core.Localization;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using AvaloniaApp = Avalonia.Application;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using QRCoder;
using SkCanvas = SkiaSharp.SKCanvas;
using SkColor = SkiaSharp.SKColor;
using SkFont = SkiaSharp.SKFont;
using SkFontMetrics = SkiaSharp.SKFontMetrics;
using SkImageInfo = SkiaSharp.SKImageInfo;
using SkPaint = SkiaSharp.SKPaint;
using SkPath = SkiaSharp.SKPath;
using SkRect = SkiaSharp.SKRect;
using SkPoint = SkiaSharp.SKPoint;
using SkSurface = SkiaSharp.SKSurface;
using Localization = VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {

        /// <summary>
        /// Proceed path for the remove-contact flow. Backgrounded off the click
        /// handler so the close/remove actions don't disappear while the revoker
        /// walks the contact's rooms/folders. When "also revoke" is on, the
        /// contact's device is dropped from every shared room and folder first;
        /// if any revoke fails the contact is kept and the user sees how many
        /// failed. When off, only the contact-list row is removed.
        /// </summary>
        private async void ProceedRemoveContactOverlayClicked(object? sender, RoutedEventArgs e)
        {
            // The pending id, card and checkbox state are copied into locals before the overlay
            // closes, so everything below works from these values.
            var contactUserId = _pendingRemoveContactUserId;
            var card = _pendingRemoveContactCard;
            var alsoRevoke = RemoveContactAlsoRevokeCheck.IsChecked == true;
            CloseRemoveContactOverlayClicked(sender, e);
            // An empty id ends the flow quietly, after the overlay has already closed.
            if (string.IsNullOrWhiteSpace(contactUserId))
            {
                return;
            }

            var serverUrl = ResolveContactApiServerUrl();
            // The URL must be non-blank and parse as an absolute URI; a bare host name with no
            // scheme fails TryCreate and produces the invalid-URL toast.
            if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_ServerUrlInvalid"));
                return;
            }

            // This token is checked after every await below; once another context takes over,
            // toasts, refreshes and state updates for this removal are skipped.
            var owner = CaptureTransferContext();
            // "Also revoke what they can still reach" drops the contact's
            // device from every shared room/folder BEFORE the contact row
            // goes away. One reconcile covers every room/folder the contact
            // appears in; each member of a shared folder is its own entry.
            var revokeOperations = alsoRevoke && card != null
                ? BuildContactRevokeOperations(card)
                : null;
            // A lease is requested only when there are revokes to run, and it covers the folder id
            // of each operation; it is disposed when the method exits.
            using var folderLease = revokeOperations is { Count: > 0 }
                ? BeginFolderOperation(owner, revokeOperations.Select(op => op.FolderId), "FolderOperation_Saving")
                : null;
            // If the lease cannot be taken while revokes are pending, nothing is revoked and the
            // contact is not removed.
            if (revokeOperations is { Count: > 0 } && folderLease is null)
            {
                return;
            }

            try
            {
                // This stays 0 when no revokes run, which selects the plain "contact removed"
                // toast further down.
                var revokeOperationCount = 0;
                if (alsoRevoke && card != null)
                {
                    revokeOperations = BuildContactRevokeOperations(card);
                    if (revokeOperations.Count > 0)
                    {
                        // Without a membership-mutation service nothing is revoked and the contact
                        // is kept; the toast counts every pending operation as failed.
                        if (_membershipMutations is null)
                        {
                            ShowToast(Loc.T("Access_Toast_Title"),
                                Loc.TF("Contacts_Book_RemoveContactRevokeFailedFmt", revokeOperations.Count));
                            return;
                        }
                        // The whole batch goes out as one request carrying the contact store's
                        // current snapshot revision; ConfigureAwait(true) resumes on the captured
                        // context so toasts and controls can be touched afterwards.
                        var revokeReport = await _membershipMutations.ApplyAsync(
                            serverUrl,
                            new MembershipChangeRequest(revokeOperations),
                            _contactStore.Current.SnapshotRevision).ConfigureAwait(true);
                        if (!IsCurrentTransferContext(owner))
                        {
                            return;
                        }
                        // A concurrency rejection keeps the contact, shows a busy toast and skips
                        // the refresh.
                        if (revokeReport.WasRejectedAsConcurrent)
                        {
                            ShowToast(Loc.T("Access_Toast_Title"),
                                Loc.T("Access_Toast_Busy"));
                            return;
                        }
                        var revokeResults = revokeReport.Results;
                        // Failures are counted against the number of operations sent, not the
                        // number of results, so a missing result counts as failed: 5 operations
                        // with 3 satisfied results gives 2 failed, and the contact is kept.
                        var revokeSucceeded = revokeResults.Count(r => r.IsSatisfied);
                        var revokeFailed = revokeOperations.Count - revokeSucceeded;
                        revokeOperationCount = revokeSucceeded;
                        if (revokeFailed > 0)
                        {
                            // The first unsatisfied result labels the log and telemetry, using its
                            // ReasonCode, else its Outcome name, else "unknown".
                            var firstFailed = revokeResults.FirstOrDefault(r => !r.IsSatisfied);
                            ShowToast(Loc.T("Access_Toast_Title"),
                                Loc.TF("Contacts_Book_RemoveContactRevokeFailedFmt", revokeFailed));
                            AppendUserLog($"[contacts] keeping contact {contactUserId}: {revokeFailed} of {revokeOperations.Count} " +
                                $"revoke(s) refused ({firstFailed?.ReasonCode ?? firstFailed?.Outcome.ToString() ?? "unknown"})");
                            Telemetry.CaptureNotice(
                                $"remove-contact revoke refused ({firstFailed?.ReasonCode ?? firstFailed?.Outcome.ToString() ?? "unknown"})",
                                "contacts",
                                "remove-contact-revoke-refused",
                                firstFailed?.ReasonCode ?? "unknown");
                            // Partial progress may already be applied — refresh the
                            // capacity snapshot so the batch-availability signal and
                            // quota reflect what actually happened.
                            await RefreshContactProjectionAsync(force: true).ConfigureAwait(true);
                            // The projection is refreshed before capacity, with a context check
                            // between the two, so a stale flow stops before the second call.
                            if (!IsCurrentTransferContext(owner))
                            {
                                return;
                            }
                            await RefreshParticipantCapacityAsync().ConfigureAwait(true);
                            IsCurrentTransferContext(owner);
                            return;
                        }
                    }
                }

                // The contact row is deleted only when no revoke was asked for, none was needed,
                // or every revoke succeeded.
                var client = BuildAccountNameClient(serverUrl);
                var result = await client.RemoveContactAsync(serverUrl, contactUserId);
                if (!IsCurrentTransferContext(owner))
                {
                    return;
                }
                if (!result.IsSuccess)
                {
                    // Switch arms are tested in order, so the 401 arm must come before the general
                    // HttpFailure arm; a missing session and a 401 both ask the user to sign in.
                    var failMessage = result.Outcome switch
                    {
                        NameChangeOutcome.AccountSessionUnavailable => Loc.T("Contacts_Book_RemoveContactSignIn"),
                        NameChangeOutcome.HttpFailure when result.StatusCode == 401 => Loc.T("Contacts_Book_RemoveContactSignIn"),
                        NameChangeOutcome.HttpFailure => Loc.TF("Contacts_Book_RemoveContactFailed", result.StatusCode),
                        NameChangeOutcome.InvalidServerUrl => Loc.T("Main_ServerUrlInvalid"),
                        NameChangeOutcome.TargetMissing => Loc.T("Contacts_Book_RemoveContactInvalid"),
                        _ => Loc.TF("Contacts_Book_RemoveContactFailed", result.FailureReason ?? result.Outcome.ToString()),
                    };
                    ShowToast(Loc.T("Access_Toast_Title"), failMessage);
                    return;
                }

                // When revokes ran, the plural-aware message gets the satisfied count (for example
                // 3); otherwise the plain removed message is shown.
                ShowToast(
                    Loc.T("Access_Toast_Title"),
                    revokeOperationCount > 0
                        ? Loc.TP("Contacts_Book_RemoveContactRevoked", revokeOperationCount)
                        : Loc.T("Contacts_Book_ContactRemoved"));
                // As in the failure path, the contact projection is refreshed before participant
                // capacity, and the context is checked between them.
                await RefreshContactProjectionAsync(force: true).ConfigureAwait(true);
                if (!IsCurrentTransferContext(owner))
                {
                    return;
                }
                await RefreshParticipantCapacityAsync().ConfigureAwait(true);
                IsCurrentTransferContext(owner);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged; the failure toast appears only if this
                // removal's context is still current.
                DiagLog.Warn("CONTACTS", $"Contact removal interrupted ({ex.GetType().Name}).");
                if (IsCurrentTransferContext(owner))
                {
                    ShowToast(Loc.T("Access_Toast_Title"), Loc.T("FolderOperation_Failed"));
                }
            }
            finally
            {
                // The lease is released before folder-operation states are reapplied, and they are
                // reapplied only for a context that is still current.
                folderLease?.Dispose();
                if (IsCurrentTransferContext(owner))
                {
                    ApplyFolderOperationStates();
                }
            }
        }

        private async Task LoadTransfersAsync()
        {
            // Each call takes a new generation; once a newer refresh starts,
            // IsCurrentTransfersRefresh returns false for this one and its later steps stop.
            var generation = BeginTransfersRefresh();
            var transferContext = EnsureTransferSourceOwner();
            _transferFetchPassBegun = true;
            // Each source hands back a request handle; CommitTransferSource uses it to tie results
            // to this particular request.
            var manualRequest = _manualTransferSource.Begin(transferContext);
            var clipboardRequest = _clipboardTransferSource.Begin(transferContext);
            var shareRequest = _shareLinkSource.Begin(transferContext);
            // All three sources are marked Loading and published at once, so the UI shows loading
            // before any network call.
            _lastFetchedTransferSources = _lastFetchedTransferSources with
            {
                Manual = TransferSourceRefreshState.Loading,
                Clipboard = TransferSourceRefreshState.Loading,
                ShareLinks = TransferSourceRefreshState.Loading,
            };
            PublishTransferProjection(transferContext);
            try
            {
                if (!IsCurrentTransfersRefresh(generation) || !IsCurrentTransferContext(transferContext))
                {
                    return;
                }

                // The text box value is trimmed and trailing slashes are removed before it is
                // resolved to the API base URL.
                var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
                var (primaryBearer, recoveryBearer) = CreateManualTransferBearerProviders(serverUrl, allowAppRegistration: true);
                // A token is requested only for a URL that parses; otherwise accessToken is null
                // and the unauthenticated branch below runs.
                var accessToken = Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
                    ? await primaryBearer()
                    : null;
                // Any missing piece (URL, token or device id) commits all three sources as
                // Unauthenticated with no items and publishes that state.
                if (string.IsNullOrWhiteSpace(serverUrl)
                    || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
                    || string.IsNullOrWhiteSpace(accessToken)
                    || string.IsNullOrWhiteSpace(_deviceId))
                {
                    CommitTransferSource<TransferViewModel>(
                        _manualTransferSource,
                        manualRequest,
                        TransferSourceRefreshState.Unauthenticated,
                        null);
                    CommitTransferSource<TransferViewModel>(
                        _clipboardTransferSource,
                        clipboardRequest,
                        TransferSourceRefreshState.Unauthenticated,
                        null);
                    CommitTransferSource<ShareLinkSummary>(
                        _shareLinkSource,
                        shareRequest,
                        TransferSourceRefreshState.Unauthenticated,
                        null);
                    PublishTransferProjection(transferContext);
                    return;
                }

                // The receipt scope is read before the fetch and compared again afterwards, so
                // pending receipts are tracked only if the scope did not change during the await.
                var deliveryReceiptScope = DeliveryReceiptScope();
                // One bearer client serves both the manual and the clipboard fetches and is
                // disposed when the method exits.
                using var httpClient = _auth.BuildBearerClient(accessToken, RelayRequestTimeout);
                var manualRows = new List<(DateTimeOffset Value, TransferViewModel Item)>();
                var sentHistoryItems = new List<ManualTransferDto>();
                // The manual fetch includes history, fills manualRows for display and collects
                // sent-history items as a side output.
                var manualState = await LoadManualTransfersAsync(
                    () => httpClient.GetAsync(
                        ManualFilesApiUrls.Build(serverUrl, $"received/{_deviceId}?includeHistory=1")),
                    false,
                    manualRows,
                    sentHistoryItems);
                // Items are passed only in the Loaded state; any other state commits null items.
                var committedManual = CommitTransferSource(
                    _manualTransferSource,
                    manualRequest,
                    manualState,
                    manualState == TransferSourceRefreshState.Loaded
                        ? manualRows.Select(row => row.Item)
                        : null);
                // Sent history is replaced only when the commit was accepted and the load
                // succeeded.
                if (committedManual && manualState == TransferSourceRefreshState.Loaded)
                {
                    SentHistoryLocalStore.ReplaceForOwner(transferContext, sentHistoryItems);
                }
                if (manualState == TransferSourceRefreshState.Loaded
                    && string.Equals(deliveryReceiptScope, DeliveryReceiptScope(), StringComparison.Ordinal))
                {
                    _outstandingDeliveryReceipts.TrackPendingSent(
                        deliveryReceiptScope,
                        OwnDevicePendingSentRows(manualRows.Select(row => row.Item)),
                        _pendingDeliveryReceiptId);
                }
                PublishTransferProjection(transferContext);

                // The clipboard list is fetched only after the manual list has been committed and
                // published; its commit result is not checked.
                var clipboardRows = new List<(DateTimeOffset Value, TransferViewModel Item)>();
                var clipboardState = await LoadClipboardTransfersAsync(
                    () => httpClient.GetAsync(
                        ManualFilesApiUrls.Build(serverUrl, $"records/received/{_deviceId}")),
                    clipboardRows);
                CommitTransferSource(
                    _clipboardTransferSource,
                    clipboardRequest,
                    clipboardState,
                    clipboardState == TransferSourceRefreshState.Loaded
                        ? clipboardRows.Select(row => row.Item)
                        : null);
                PublishTransferProjection(transferContext);

                // Context and generation are rechecked before the share-link fetch starts.
                if (!IsCurrentTransfersRefresh(generation) || !IsCurrentTransferContext(transferContext))
                {
                    return;
                }

                // Keep the page refresh on the cheap authenticated share path;
                // creator tokens are not fetched here.
                var shareRefresh = await RefreshShareLinksAsync(
                    generation,
                    fetchCreatorAccess: false,
                    request: shareRequest);
                if (!IsCurrentTransfersRefresh(generation)
                    || shareRefresh.State == TransferSourceRefreshState.Superseded
                    || !IsCurrentTransferContext(transferContext))
                {
                    return;
                }
                PublishTransferProjection(transferContext);
                // Attention is observed only after all three sources have been handled.
                ObserveVisibleTransferAttention();
            }
            catch (Exception ex)
            {
                // Exceptions from a stale refresh or context are swallowed without touching any
                // source.
                if (IsCurrentTransfersRefresh(generation) && IsCurrentTransferContext(transferContext))
                {
                    // Classify the failure before discarding the typed cause;
                    // anything unrecognised falls through to the generic Failed
                    // state below.
                    var pollRefusal = ManualTransferPollRefusal.FromException(ex);
                    var failedState = TransferSourceRefreshState.Failed;
                    if (pollRefusal is not null)
                    {
                        // A recognised refusal lets ReportManualPollRefusal choose the manual
                        // source's state; clipboard and share links still get Failed.
                        failedState = ReportManualPollRefusal(transferContext, ManualTransferPollSource.Sent, pollRefusal);
                    }
                    else
                    {
                        AppendUserLog($"Could not refresh transfers: {ex.GetType().Name}");
                    }
                    // Telemetry is sent only for unclassified failures; classified refusals are
                    // handled by ReportManualPollRefusal instead.
                    if (pollRefusal is null)
                    {
                        Telemetry.CaptureNotice(
                            $"transfers refresh faulted: {ex.GetType().Name}: {ex.Message}",
                            "launcher",
                            "transfers-refresh-faulted");
                    }
                    // Only sources still Loading are overwritten, so ones already committed keep
                    // their data: if the manual list loaded and the clipboard fetch threw, the
                    // manual rows stay and the clipboard and share-link sources become Failed.
                    if (_manualTransferSource.StateFor(transferContext) == TransferSourceRefreshState.Loading)
                    {
                        CommitTransferSource<TransferViewModel>(
                            _manualTransferSource,
                            manualRequest,
                            failedState,
                            null);
                    }
                    if (_clipboardTransferSource.StateFor(transferContext) == TransferSourceRefreshState.Loading)
                    {
                        CommitTransferSource<TransferViewModel>(
                            _clipboardTransferSource,
                            clipboardRequest,
                            TransferSourceRefreshState.Failed,
                            null);
                    }
                    if (_shareLinkSource.StateFor(transferContext) == TransferSourceRefreshState.Loading)
                    {
                        CommitTransferSource<ShareLinkSummary>(
                            _shareLinkSource,
                            shareRequest,
                            TransferSourceRefreshState.Failed,
                            null);
                    }
                    // The projection is published once, after all still-loading sources have been
                    // marked failed.
                    PublishTransferProjection(transferContext);
                }
            }
        }
    }
}
