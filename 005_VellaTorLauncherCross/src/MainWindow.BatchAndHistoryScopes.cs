/*
 * These nested scope classes hold the state captured when a receive, a batch send or a history
 * refresh starts, and provide the callbacks those operations hand to clients and request
 * executors. Each scope checks the captured state against the window's live state before and after
 * its work: the transfer context, the batch send owner and generation, or the account generation.
 * A receive bearer read returns null when its context is stale or throws if its lifecycle token
 * was cancelled; the send and history paths throw OperationCanceledException or return null. The
 * transport scopes build HttpClients that carry a bearer and an X-Device-Id header, and send
 * through AuthenticatedRequestExecutor. HistoryRefreshScope collects the own and contact page
 * results and applies them to the window in a single step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Rendering.Composition.Animations;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using VellaTor.Core.Resilience;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private sealed partial class ReceiveBearerScope
    {
        /// <summary>
        /// Checks cancellation and context currency both before and after awaiting the bearer
        /// provider. A token produced after the receive context was replaced is returned as null.
        /// Cancellation throws instead of returning null.
        /// </summary>
        internal async Task<string> ReadCurrentBearerAsync()
        {
            lifecycle.receiveLifecycleToken.ThrowIfCancellationRequested();
            if (!lifecycle.owner.IsCurrentTransferContext(lifecycle.receiveContext))
            {
                return null;
            }

            // The context can change while this await is pending, so the result is checked again
            // below rather than trusted.
            var text = await bearers.Item1.Invoke();
            lifecycle.receiveLifecycleToken.ThrowIfCancellationRequested();
            return lifecycle.owner.IsCurrentTransferContext(lifecycle.receiveContext) ? text : null;
        }
    }

    /// <summary>
    /// Runs three currency checks in a fixed order: the external lease callback, the window's batch
    /// send owner and generation, and the service's own check. The first one that fails throws, so
    /// callers see a superseded send as cancellation. The ct field is the operation-wide token used
    /// by the transport scope.
    /// </summary>
    private sealed class BatchSendLeaseScope
    {
        public Action<CancellationToken> leaseCheck;
        public MainWindow window;
        public BatchSendOperationSnapshot operation;
        public ManualTransferE2eClient service;
        public CancellationToken ct;

        internal void EnsureCurrent(CancellationToken token)
        {
            leaseCheck(token);
            if (!window.IsCurrentBatchSendOwner(operation.Owner, operation.ExecutionGeneration))
            {
                throw new OperationCanceledException(token);
            }
            service.CheckCurrent(token);
        }
    }

    private sealed class BatchSendTransportScope
    {
        public ManualContactBatchE2eClient contact;
        public AuthenticatedRequestExecutor executor;
        public BatchSendLeaseScope lease;

        internal HttpClient CreateClient(string bearer)
        {
            lease.EnsureCurrent(lease.ct);
            // Without a contact client, the session recovery helper builds the client and gets
            // EnsureCurrent as its currency check. With a contact client, requests go through
            // ManualContactBatchE2eHttpHandler instead.
            if (contact is null)
            {
                return ManualTransferAccountSessionRecovery.CreateBoundClient(
                    lease.service,
                    bearer,
                    TimeSpan.FromMinutes(5),
                    lease.EnsureCurrent,
                    lease.ct);
            }

            var client = ClientVersionInfo.CreateGuardedClient(
                new ManualContactBatchE2eHttpHandler(contact));
            client.Timeout = TimeSpan.FromMinutes(5);
            // A null bearer becomes an empty string, so the Authorization header is always set on
            // this path.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                bearer ?? "");
            client.DefaultRequestHeaders.Add("X-Device-Id", lease.service.DeviceId);
            return client;
        }

        /// <summary>
        /// The lease is checked three times: before sending, inside the factory on every attempt
        /// the executor makes, and after the executor returns. A null Response becomes
        /// HttpRequestException, so callers never receive null.
        /// </summary>
        internal async Task<HttpResponseMessage> SendAsync(
            Func<HttpRequestMessage> factory,
            CancellationToken cancellation)
        {
            lease.EnsureCurrent(cancellation);
            var result = await executor.SendAsync(
                () =>
                {
                    // Checking inside the factory stops a retry from building a new request after
                    // the send has been superseded between attempts.
                    lease.EnsureCurrent(cancellation);
                    return factory();
                },
                new RetryPolicy(5, 500, 8000, 2, 0),
                status => status is HttpStatusCode.RequestTimeout
                    or HttpStatusCode.TooManyRequests
                    or HttpStatusCode.InternalServerError
                    or HttpStatusCode.BadGateway
                    or HttpStatusCode.ServiceUnavailable
                    or HttpStatusCode.GatewayTimeout,
                cancellation);
            // A response that arrives after the lease became stale is discarded by throwing here.
            lease.EnsureCurrent(cancellation);
            return result.Response
                ?? throw new HttpRequestException("Batch transport outcome unknown.");
        }
    }

    /// <summary>
    /// Turns batch snapshots into UI updates while the captured transfer context is still current.
    /// The started flag makes FinalizeTypedSubmission run only once, on the first snapshot whose
    /// Phase is "Fingerprinted".
    /// </summary>
    private sealed class BatchSendProgressScope
    {
        public MainWindow window;
        public TransferOperationContext context;
        public bool started;
        public BatchSendOwner owner;
        public long generation;
        public string plannedOperationId;

        internal void ApplyProgress(BatchSendOperationSnapshot batch)
        {
            if (!window.IsCurrentTransferContext(context))
            {
                return;
            }
            // The foreground operation id is refreshed from every snapshot that arrives while the
            // context is current, not only from the first one.
            window._foregroundBatchOperationId = batch.OperationId;
            // Example: snapshots with phases "Initial", "Fingerprinted" and "Fingerprinted" call
            // FinalizeTypedSubmission only on the second one, with identities built from that
            // snapshot's items.
            if (batch.Phase == "Fingerprinted" && !started)
            {
                started = true;
                window._manualSendView.FinalizeTypedSubmission(
                    batch.Items.Select(item => new SendFileIdentity(
                        item.SourcePath,
                        item.LogicalFileName,
                        item.LogicalLength,
                        item.LogicalHash)).ToArray(),
                    owner.OwnerUserId,
                    owner.SenderDeviceId,
                    generation,
                    batch.OperationId);
            }
        }

        /// <summary>
        /// Can be called from a background thread. Off the UI thread it blocks until the dispatcher
        /// has run ApplyProgress. On the UI thread it runs inline, because blocking the UI thread
        /// on its own dispatcher queue would deadlock.
        /// </summary>
        internal void ReportProgress(BatchSendOperationSnapshot batch)
        {
            void apply()
            {
                ApplyProgress(batch);
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                apply();
                return;
            }

            Dispatcher.UIThread.InvokeAsync(apply).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The planned id is always kept in the scope, but it is copied to the window only while
        /// the context is current.
        /// </summary>
        internal void RecordPlannedOperation(string operationId)
        {
            plannedOperationId = operationId;
            if (window.IsCurrentTransferContext(context))
            {
                window._foregroundBatchOperationId = operationId;
            }
        }
    }

    /// <summary>
    /// Closes the dialog with true on confirm or false on cancel, and that value becomes the
    /// dialog's result.
    /// </summary>
    private sealed class DialogResultScope
    {
        public Window dialog;

        internal void OnConfirm(object sender, RoutedEventArgs e)
        {
            dialog.Close(true);
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            dialog.Close(false);
        }
    }

    /// <summary>
    /// Holds the request, refresh state, rows, page-read flag and next cursor for both the own and
    /// the contact history sources. These are filled in during a refresh and then applied together
    /// by ApplyRefreshResults.
    /// </summary>
    private sealed class HistoryRefreshScope
    {
        public MainWindow window;
        public TransferOperationContext context;
        public CancellationToken ct;
        public TransferSourceRequest ownRequest;
        public TransferSourceRefreshState ownState;
        public List<TransferViewModel> ownRows;
        public bool ownPageRead;
        public string nextOwnCursor;
        public TransferSourceRequest contactRequest;
        public TransferSourceRefreshState contactState;
        public List<TransferViewModel> contactRows;
        public bool contactPageRead;
        public string nextContactCursor;

        /// <summary>
        /// Compares the window's live state with the captured context: not closing, no account
        /// teardown in progress, the same account generation and device id, and the same relay base
        /// URL and owner account. The URL and owner comparisons ignore case, and trailing slashes
        /// are trimmed from the server URL before it is resolved.
        /// </summary>
        internal bool IsCurrent()
        {
            // Volatile.Read makes sure a teardown flag set on another thread is seen here.
            return !window._isClosing
                && !Volatile.Read(in window._accountTeardownInProgress)
                && window._accountGeneration.IsCurrent(context.AccountGeneration)
                && window._deviceId == context.DeviceId
                && string.Equals(
                    RelayEndpointResolver.ResolveApiBaseUrl(window._auth.ServerUrl.TrimEnd('/')),
                    context.RelayBaseUrl,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    window.ResolveTransferOwnerAccountId(),
                    context.OwnerAccountId,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the caller's token first, then the scope-wide token. A stale context is then
        /// reported as OperationCanceledException on the scope token.
        /// </summary>
        internal void ThrowIfStale(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ct.ThrowIfCancellationRequested();
            if (!IsCurrent())
            {
                throw new OperationCanceledException(ct);
            }
        }

        /// <summary>
        /// Returns null without contacting the session service when the context has no owner
        /// account or device id, when the user signed out deliberately, or when the stored user id
        /// (trimmed) differs from the account. These string comparisons are ordinal.
        /// </summary>
        internal async Task<string> GetBearerAsync(bool refresh, CancellationToken token)
        {
            ThrowIfStale(token);
            var account = context.OwnerAccountId;
            if (account is null
                || string.IsNullOrWhiteSpace(context.DeviceId)
                || window._settingsService.Raw?.SignedOutDeliberately == true
                || window._settingsService.Raw?.UserId?.Trim() != account)
            {
                return null;
            }

            var session = await window._auth.PrepareManualTransferAccountSessionAsync(
                context.RelayBaseUrl,
                Array.Empty<string>(),
                account,
                context.DeviceId,
                refresh,
                token,
                action => window._accountGeneration.TryExecuteIfCurrent(
                    context.AccountGeneration,
                    () => IsCurrent() && action()));
            ThrowIfStale(token);
            // The session is rejected if its owner, its device, or the relay it is allowed to use
            // does not match the captured context. A blank access token is also returned as null.
            if (session is null
                || session.OwnerUserId != account
                || session.DeviceId != context.DeviceId
                || !window._auth.SessionAllowsRelay(session, context.RelayBaseUrl))
            {
                return null;
            }
            return string.IsNullOrWhiteSpace(session.AccessToken) ? null : session.AccessToken;
        }

        /// <summary>
        /// Adds the captured device id, not the window's current one, as the X-Device-Id header.
        /// </summary>
        internal HttpClient CreateClient(string bearer, TimeSpan timeout)
        {
            ThrowIfStale(ct);
            var client = CreateRelayClient(bearer ?? "", timeout);
            client.DefaultRequestHeaders.Add("X-Device-Id", context.DeviceId);
            return client;
        }

        /// <summary>
        /// The own and contact bearer methods both delegate to GetBearerAsync with the same
        /// context. The plain getters use the scope token, and the refresh variants pass true and
        /// the caller's token.
        /// </summary>
        internal Task<string> GetOwnBearerAsync()
        {
            return GetBearerAsync(false, ct);
        }

        internal HttpClient CreateHistoryClient(string bearer)
        {
            return CreateClient(bearer, TimeSpan.FromSeconds(30));
        }

        internal Task<string> RefreshOwnBearerAsync(CancellationToken token)
        {
            return GetBearerAsync(true, token);
        }

        /// <summary>
        /// All four withdraw toasts below show the same title and message.
        /// </summary>
        internal void ShowOwnWithdrawEnded()
        {
            window.ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_AlreadyEnded"));
        }

        internal void ShowOwnWithdrawGone()
        {
            window.ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_AlreadyEnded"));
        }

        internal Task<string> GetContactBearerAsync()
        {
            return GetBearerAsync(false, ct);
        }

        internal Task<string> RefreshContactBearerAsync(CancellationToken token)
        {
            return GetBearerAsync(true, token);
        }

        internal void ShowContactWithdrawEnded()
        {
            window.ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_AlreadyEnded"));
        }

        internal void ShowContactWithdrawGone()
        {
            window.ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_AlreadyEnded"));
        }

        /// <summary>
        /// A transfer state is captured before the staleness check. Both the own and the contact
        /// attempts update it by ref, and it is published once at the end. A cursor advances only
        /// when its attempt was applied and its state was Fresh, so stale or partial results leave
        /// the previous cursor in place.
        /// </summary>
        internal void ApplyRefreshResults()
        {
            var current = window.CaptureTransferContext();
            if (!window.IsCurrentTransferContext(context))
            {
                return;
            }
            if (ApplyBatchHistoryRefreshAttempt(
                window._ownBatchHistorySource,
                ownRequest,
                ownState,
                ownRows,
                ownPageRead,
                ref current)
                && ownState == TransferSourceRefreshState.Fresh)
            {
                window._ownHistoryCursor = nextOwnCursor;
            }
            if (ApplyBatchHistoryRefreshAttempt(
                window._contactBatchHistorySource,
                contactRequest,
                contactState,
                contactRows,
                contactPageRead,
                ref current)
                && contactState == TransferSourceRefreshState.Fresh)
            {
                window._contactHistoryCursor = nextContactCursor;
            }
            // Publishing happens even when neither attempt was applied, provided the context is
            // still current.
            window.PublishTransferProjection(current);
        }
    }

    /// <summary>
    /// Sends own-history requests with the same check pattern as the batch transport, but staleness
    /// is judged by the refresh scope. A null Response becomes IOException.
    /// </summary>
    private sealed class HistoryRequestScope
    {
        public AuthenticatedRequestExecutor executor;
        public HistoryRefreshScope refresh;

        internal async Task<HttpResponseMessage> SendAsync(
            Func<HttpRequestMessage> factory,
            CancellationToken token)
        {
            var result = await executor.SendAsync(
                () =>
                {
                    refresh.ThrowIfStale(token);
                    return factory();
                },
                new RetryPolicy(3, 1000, 30000, 2, 0.1),
                status => status is HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.ServiceUnavailable,
                token);
            refresh.ThrowIfStale(token);
            return result.Response ?? throw new IOException("History is unavailable.");
        }
    }

    private sealed class OwnHistoryPageScope
    {
        public ManualBatchRecoveryHistoryPage page;
        public HistoryRequestScope request;

        /// <summary>
        /// The cursor argument is not used; the answer depends only on whether the held page has a
        /// NextCursor.
        /// </summary>
        internal bool IsLastPage(string cursor)
        {
            return page.NextCursor is null;
        }
    }

    private sealed class RecoveryLookupScope
    {
        public ManualBatchRecoveryLookup batch;
        public OwnHistoryPageScope pageScope;

        /// <summary>
        /// When this device is the batch's receiver, the peer is labelled by the sender device,
        /// using an empty string if its id is null. Otherwise the receiver name is resolved from
        /// the batch.
        /// </summary>
        internal string ResolvePeerName()
        {
            return batch.ReceiverDeviceId == pageScope.request.refresh.context.DeviceId
                ? pageScope.request.refresh.window.ResolveClipboardDeviceLabel(batch.SenderDeviceId ?? "")
                : pageScope.request.refresh.window.ResolveBatchReceiverName(batch);
        }
    }

    /// <summary>
    /// Reads contact history through ManualContactBatchE2eHttpHandler, using a 30-second timeout
    /// and the refresh scope's captured device id. Requests go through the contact executor under
    /// the same policy and staleness checks as HistoryRequestScope.
    /// </summary>
    private sealed class ContactHistoryPageScope
    {
        public ManualContactBatchE2eClient contact;
        public AuthenticatedRequestExecutor contactExecutor;
        public ManualContactBatchOfferPage page;
        public HistoryRequestScope request;

        internal HttpClient CreateClient(string bearer)
        {
            request.refresh.ThrowIfStale(request.refresh.ct);
            var client = ClientVersionInfo.CreateGuardedClient(new ManualContactBatchE2eHttpHandler(contact));
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer ?? "");
            client.DefaultRequestHeaders.Add("X-Device-Id", request.refresh.context.DeviceId);
            return client;
        }

        internal async Task<HttpResponseMessage> SendAsync(
            Func<HttpRequestMessage> factory,
            CancellationToken token)
        {
            var result = await contactExecutor.SendAsync(
                () =>
                {
                    request.refresh.ThrowIfStale(token);
                    return factory();
                },
                new RetryPolicy(3, 1000, 30000, 2, 0.1),
                status => status is HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.ServiceUnavailable,
                token);
            request.refresh.ThrowIfStale(token);
            return result.Response ?? throw new IOException("Contact history is unavailable.");
        }

        internal bool IsLastPage(string cursor)
        {
            return page.NextCursor is null;
        }
    }

    private sealed partial class OwnDeviceSendScope
    {
        public BatchSendOwner owner;
        public ManualSendTarget target;
        public long generation;
        public MainWindow window;
        public IReadOnlyList<SendFileDraftItem> files;
        public string note;
        public Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> runtimeFactory;
        public CancellationTokenSource cancellation;
        public TransferOperationContext context;

        /// <summary>
        /// Builds a one-off snapshot for an own-device send from the current draft files and
        /// creates a runtime through the factory with EnsureOwner as its check. It then asks the
        /// runtime's client whether the operation is eligible. No state is kept afterwards.
        /// </summary>
        internal async Task CheckEligibilityAsync(CancellationToken ct)
        {
            // The "N" format gives 32 hex digits without hyphens. Each item below also gets its
            // own id in the same format.
            var operationId = Guid.NewGuid().ToString("N");
            var items = files.Select((file, index) => new BatchSendItem(
                    index,
                    Guid.NewGuid().ToString("N"),
                    file.FileName,
                    file.SizeBytes,
                    file.SourceIdentity,
                    file.SourcePath,
                    file.SourceStamp,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    "missing",
                    "reserved",
                    "none",
                    null,
                    0L)).ToArray();
            // Example: draft files of 10 and 20 bytes give a logical total of 30 bytes.
            var logicalTotalBytes = files.Sum(static file => file.SizeBytes);
            var operation = new BatchSendOperationSnapshot(
                1,
                0L,
                operationId,
                operationId,
                "own-device",
                1,
                owner,
                new BatchSendDestination("ownDevice", target.Id, target.DisplayName),
                generation,
                window._manualSendView.Draft.Files.Revision,
                DateTimeOffset.UtcNow,
                items,
                logicalTotalBytes,
                null,
                note != null,
                "Initial",
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                generation,
                null,
                0L,
                false,
                0,
                null,
                null,
                null,
                null,
                false,
                false,
                false,
                false);

            // The using statement disposes the runtime once the eligibility check finishes,
            // including when it throws.
            using var runtime = await runtimeFactory(operation, ct, EnsureOwner);
            await runtime.Client.CheckEligibilityAsync(operation, ct);
        }

        /// <summary>
        /// Checks the token before the owner and generation, so an explicit cancellation is
        /// reported first.
        /// </summary>
        internal void EnsureOwner(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!window.IsCurrentBatchSendOwner(owner, generation))
            {
                throw new OperationCanceledException(token);
            }
        }
    }
}
