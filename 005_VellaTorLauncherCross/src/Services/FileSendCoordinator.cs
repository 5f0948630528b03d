using System.Net;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One started upload attempt of a manual file send.</summary>
internal sealed record FileSendAttempt(long AttemptId, FileSendRequest Request);

/// <summary>
/// Runs manual file sends one at a time: builds the request, numbers the attempt, uploads the file
/// through the relay with the window's bearer and end-to-end client, and reports how it ended. A
/// send refused before any request is built says why (target, request, one already running); a
/// cancelled send and one whose lifecycle ended are told apart.
/// </summary>
internal sealed class FileSendCoordinator
{
    /// <summary>Client timeout of one upload request.</summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private CancellationTokenSource? _active;
    private bool _cancelRequested;
    private bool _closed;
    private long _attempt;
    private Func<string, CancellationToken, ManualTransferBearerProviders>? _bearers;
    private Func<ManualTransferE2eClient>? _e2eClient;
    private Func<CancellationToken>? _lifecycle;
    private ManualTransferUploadSnapshotCache? _snapshotCache = new();

    /// <summary>
    /// Supplies the window's bearer bundle for a relay, its end-to-end client and its lifecycle
    /// token. Configuring again replaces them.
    /// </summary>
    internal void Configure(
        Func<string, CancellationToken, ManualTransferBearerProviders> bearers,
        Func<ManualTransferE2eClient> e2eClient,
        Func<CancellationToken> lifecycle)
    {
        lock (_gate)
        {
            _bearers = bearers;
            _e2eClient = e2eClient;
            _lifecycle = lifecycle;
        }
    }

    internal async Task<FileSendOutcome> SendAsync(
        string serverUrl,
        string filePath,
        string fileName,
        ManualSendTarget target,
        string clientTransferId,
        Action<FileSendAttempt> onRequest,
        string? noteText = null,
        IProgress<UploadByteProgress>? progress = null,
        ManualTransferUploadContentFingerprint? expectedContentFingerprint = null)
    {
        if (!target.IsSet)
            return FileSendOutcome.InvalidTarget(target);
        var request = new FileSendRequest(filePath, fileName, target, clientTransferId, noteText, expectedContentFingerprint);
        var relay = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
        Func<string, CancellationToken, ManualTransferBearerProviders>? bearerFactory;
        Func<ManualTransferE2eClient>? e2eFactory;
        CancellationTokenSource cancellation;
        long attempt;
        lock (_gate)
        {
            if (_closed)
                return FileSendOutcome.LifecycleEnded(request);
            if (_active is not null)
                return FileSendOutcome.AlreadyRunning(target);
            bearerFactory = _bearers;
            e2eFactory = _e2eClient;
            if (bearerFactory is null || e2eFactory is null || string.IsNullOrWhiteSpace(filePath)
                || !Uri.TryCreate(relay, UriKind.Absolute, out _))
                return FileSendOutcome.InvalidRequest(request);
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifecycle?.Invoke() ?? CancellationToken.None);
            _active = cancellation;
            _cancelRequested = false;
            attempt = ++_attempt;
        }

        try
        {
            onRequest(new FileSendAttempt(attempt, request));
            var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(relay);
            var bearers = bearerFactory(apiBase, cancellation.Token);
            var uploaded = await ManualTransferUploader.SendAsync(
                apiBase,
                filePath,
                fileName,
                target.IsContact ? null : target.ReceiverDeviceId,
                async () => await bearers.Default().ConfigureAwait(true) ?? string.Empty,
                token => bearers.Create(token, UploadTimeout),
                cancellation.Token,
                clientTransferId,
                recipientUserId: target.RecipientUserId,
                noteText: noteText,
                snapshotCache: _snapshotCache,
                e2e: e2eFactory(),
                progress: progress,
                expectedContentFingerprint: expectedContentFingerprint).ConfigureAwait(true);
            return new FileSendOutcome(
                uploaded.Ok,
                uploaded.Status,
                uploaded.ErrorBody ?? string.Empty,
                uploaded.SuccessJson,
                uploaded.NoSession,
                FileSendFailureKind.None,
                request,
                uploaded.RefusedLocally,
                uploaded.AdmissionFailure);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            bool userCancelled;
            lock (_gate)
                userCancelled = _cancelRequested && !_closed;
            return userCancelled ? FileSendOutcome.Cancelled(request) : FileSendOutcome.LifecycleEnded(request);
        }
        finally
        {
            lock (_gate)
            {
                if (ReferenceEquals(_active, cancellation))
                    _active = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>Cancels the send in flight, if any; it ends as Cancelled.</summary>
    internal void Cancel()
    {
        lock (_gate)
        {
            if (_active is null) return;
            _cancelRequested = true;
            _active.Cancel();
        }
    }

    /// <summary>Cancels the send in flight and drops upload state that belongs to the account that left.</summary>
    internal void ResetForAccountChange()
    {
        lock (_gate)
        {
            var previous = _snapshotCache;
            _snapshotCache = new ManualTransferUploadSnapshotCache();
            if (_active is null)
                previous?.Dispose();
            else
                _active.Cancel();
        }
    }

    /// <summary>Ends the coordinator with its window: the send in flight ends and no new one starts.</summary>
    internal void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _active?.Cancel();
            if (_active is null)
            {
                _snapshotCache?.Dispose();
                _snapshotCache = null;
            }
        }
    }
}
