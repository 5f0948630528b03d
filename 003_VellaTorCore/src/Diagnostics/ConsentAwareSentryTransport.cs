/*
 * Sends Sentry envelopes over its own HttpClient, but only through
 * Telemetry.SendEnvelopeIfCurrentConsent, which is handed a callback that starts the real send.
 * Each started send gets an id and a linked cancellation source stored in _inFlight, so
 * CancelInFlight or Dispose can abort pending requests. SendAndReleaseAsync removes and disposes
 * that entry however the send ends. Once Dispose has set _disposed, later sends complete at once
 * without a request.
 */
using Sentry;
using Sentry.Extensibility;
using Sentry.Http;
using Sentry.Protocol.Envelopes;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Direct Sentry delivery path that rechecks telemetry consent before each send.
/// </summary>
internal sealed class ConsentAwareSentryTransport : HttpTransportBase, ITransport, IDisposable, IAsyncDisposable
{
    private readonly HttpClient _httpClient;
    private long _nextRequestId;
    private int _disposed;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, CancellationTokenSource>
        _inFlight = new();

    public ConsentAwareSentryTransport(SentryOptions options)
        : base(options, clock: null)
    {
        var messageHandler = options.CreateHttpMessageHandler?.Invoke()
            ?? new HttpClientHandler { Proxy = options.HttpProxy };
        // The 15-second timeout bounds each request; ConfigureClient runs afterwards, so options
        // can still change the client, including this timeout.
        _httpClient = new HttpClient(messageHandler) { Timeout = TimeSpan.FromSeconds(15) };
        options.ConfigureClient?.Invoke(_httpClient);
    }

    public Task SendEnvelopeAsync(
        Envelope envelope,
        CancellationToken cancellationToken = default) =>
        // Rechecks consent before the send is started.
        Telemetry.SendEnvelopeIfCurrentConsent(envelope, () => BeginSend(envelope, cancellationToken));

    internal void CancelInFlight()
    {
        foreach (var cancellation in _inFlight.Values)
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
    }

    private Task BeginSend(Envelope envelope, CancellationToken sdkToken)
    {
        // A send arriving after Dispose returns a completed task instead of touching the disposed
        // HttpClient.
        if (Volatile.Read(ref _disposed) != 0) return Task.CompletedTask;
        var id = Interlocked.Increment(ref _nextRequestId);
        // Linked to the SDK token, so either SDK cancellation or CancelInFlight aborts this
        // request.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(sdkToken);
        if (!_inFlight.TryAdd(id, cancellation)) { cancellation.Dispose(); return Task.CompletedTask; }
        return SendAndReleaseAsync(id, cancellation, envelope);
    }

    private async Task SendAndReleaseAsync(
        long id,
        CancellationTokenSource cancellation,
        Envelope envelope)
    {
        try
        {
            using var processedEnvelope = ProcessEnvelope(envelope);
            // ProcessEnvelope may leave no items, and then no request is made.
            if (processedEnvelope.Items.Count == 0) return;
            using var request = CreateRequest(processedEnvelope);
            using var response = await _httpClient
                .SendAsync(request, cancellation.Token).ConfigureAwait(false);
            await HandleResponseAsync(response, processedEnvelope, cancellation.Token)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so _inFlight does not keep finished
            // sends.
            _inFlight.TryRemove(id, out _);
            cancellation.Dispose();
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first of repeated or concurrent Dispose calls tear down.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        CancelInFlight();
        _httpClient.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
