namespace VellaTor.Core.Transfers;

using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using VellaTor.Core.Resilience;

/// <summary>
/// Client side of the manual-transfer API on top of a device's own token: listing, offer consent
/// (accept/decline/withdraw), the download and the acknowledgement that tells the sender a
/// download finished.
/// </summary>
public static class ManualTransferReceiver
{
    /// <summary>The attempt cap for every call.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Fetch this device's incoming manual transfers.</summary>
    /// <param name="tokenInvalidated">Told that the relay refused the bearer; answers the bearer to retry with.</param>
    public static Task<Outcome> FetchIncomingAsync(string serverUrl, string deviceId,
        Func<Task<string?>> tokenProvider, Func<string, HttpClient> clientFactory, CancellationToken ct,
        Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<CancellationToken, Task<string?>>? tokenInvalidated = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Get,
                serverUrl.TrimEnd('/') + "/manual-transfers/incoming?deviceId=" + Uri.EscapeDataString(deviceId)),
            readBody: true, sink: null, tokenProvider, clientFactory, ct, backoff, refreshTokenProvider ?? tokenInvalidated);

    /// <summary>
    /// Fetch the manual transfers sent from <paramref name="deviceId"/>. When
    /// <paramref name="transferIds"/> is given, the comma separated ids ride in the query as
    /// <c>ids</c>.
    /// </summary>
    public static Task<Outcome> FetchSentAsync(string serverUrl, string deviceId, string? transferIds,
        Func<Task<string?>> tokenProvider, Func<string, HttpClient> clientFactory, CancellationToken ct = default,
        Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<CancellationToken, Task<string?>>? refreshAccessTokenAsync = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Get, BuildSentUrl(serverUrl, deviceId, transferIds)),
            readBody: true, sink: null, tokenProvider, clientFactory, ct, backoff, refreshTokenProvider ?? refreshAccessTokenAsync);

    internal static string BuildSentUrl(string serverUrl, string deviceId, string? transferIds)
    {
        string url = serverUrl.TrimEnd('/') + "/manual-transfers/sent?deviceId=" + Uri.EscapeDataString(deviceId);
        // Null, empty or whitespace ids leave out the ids parameter entirely. Commas are escaped
        // to %2C along with the rest of the list.
        if (!string.IsNullOrWhiteSpace(transferIds))
        {
            return url + "&ids=" + Uri.EscapeDataString(transferIds);
        }
        return url;
    }

    /// <summary>Fetch this device's pending offers.</summary>
    /// <param name="accessTokenRevalidator">The refresh asked after a 401, under its offer-side name.</param>
    public static Task<Outcome> FetchOffersAsync(string serverUrl, Func<Task<string?>> tokenProvider,
        Func<string, HttpClient> clientFactory, CancellationToken ct = default, Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<CancellationToken, Task<string?>>? accessTokenRevalidator = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Get, serverUrl.TrimEnd('/') + "/manual-transfers/offers"),
            readBody: true, sink: null, tokenProvider, clientFactory, ct, backoff, refreshTokenProvider ?? accessTokenRevalidator);

    /// <summary>Accept an offer addressed to this device.</summary>
    public static Task<Outcome> AcceptOfferAsync(string serverUrl, string transferId,
        Func<Task<string?>> tokenProvider, Func<string, HttpClient> clientFactory, CancellationToken ct, Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<CancellationToken, Task<string?>>? accessTokenRevalidator = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Post,
                serverUrl.TrimEnd('/') + "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/accept")
            { Headers = { { ManualTransferE2eProtocol.LifetimeHeader, ManualTransferLifetimeSupport.ExtendedProfile } } },
            readBody: true, sink: null, tokenProvider, clientFactory, ct, backoff, refreshTokenProvider ?? accessTokenRevalidator);

    /// <summary>Decline an offer addressed to this device.</summary>
    public static Task<Outcome> DeclineOfferAsync(string serverUrl, string transferId,
        Func<Task<string?>> tokenProvider, Func<string, HttpClient> bearerHttpClientFactory, CancellationToken cancellationToken, Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Post,
                serverUrl.TrimEnd('/') + "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/decline"),
            readBody: true, sink: null, tokenProvider, bearerHttpClientFactory, cancellationToken, backoff, refreshTokenProvider);

    /// <summary>
    /// Withdraw a <b>pending offer</b> this account's device sent; the sender-side counterpart of
    /// decline.
    /// </summary>
    public static Task<Outcome> WithdrawOfferAsync(string serverUrl, string transferId,
        Func<Task<string?>> tokenProvider, Func<string, HttpClient> clientFactory, CancellationToken ct, Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<CancellationToken, Task<string?>>? accessTokenRevalidator = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Delete,
                serverUrl.TrimEnd('/') + "/manual-transfers/" + Uri.EscapeDataString(transferId)),
            readBody: true, sink: null, tokenProvider, clientFactory, ct, backoff, refreshTokenProvider ?? accessTokenRevalidator);

    /// <summary>
    /// Download the shared body to <paramref name="sink"/>. <c>Json</c> is empty on success, where
    /// the body went to the sink. The body is read under the bulk idle timeout from
    /// <see cref="VellaTor.Core.NetworkFallback.TspuTransportBudget"/>.
    /// </summary>
    public static Task<Outcome> DownloadAsync(string serverUrl, string transferId,
        Func<Task<string?>> tokenProvider, Func<string, HttpClient> clientFactory,
        Func<Stream, CancellationToken, Task> sink, CancellationToken ct, Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<CancellationToken, Task<string?>>? refreshAccessTokenAsync = null,
        Func<CancellationToken, Task<string?>>? tokenInvalidated = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Get,
                serverUrl.TrimEnd('/') + "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/download")
            { Headers = { { ManualTransferE2eProtocol.LifetimeHeader, ManualTransferLifetimeSupport.ExtendedProfile } } },
            readBody: false, sink, tokenProvider, clientFactory, ct, backoff, refreshTokenProvider ?? refreshAccessTokenAsync ?? tokenInvalidated);

    /// <summary>Acknowledge that this device finished downloading a transfer.</summary>
    public static Task<Outcome> AckAsync(string serverUrl, string transferId,
        Func<Task<string?>> tokenProvider, Func<string, HttpClient> clientFactory, CancellationToken ct, Func<int, CancellationToken, Task>? backoff = null, Func<CancellationToken, Task<string?>>? refreshTokenProvider = null,
        Func<CancellationToken, Task<string?>>? refreshAccessTokenAsync = null,
        Func<CancellationToken, Task<string?>>? tokenInvalidated = null)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Post,
                serverUrl.TrimEnd('/') + "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/ack"),
            readBody: true, sink: null, tokenProvider, clientFactory, ct, backoff, refreshTokenProvider ?? refreshAccessTokenAsync ?? tokenInvalidated);

    // Idle caps for response bodies: the bulk one for the download body, the default one for the
    // small text bodies. The overrides are test hooks.
    internal static readonly AsyncLocal<TimeSpan?> BodyIdleTimeoutOverride = new();
    /// <summary>
    /// AsyncLocal confines an override to the async flow that set it, so parallel calls keep the
    /// shared defaults.
    /// </summary>
    internal static readonly AsyncLocal<TimeSpan?> BulkBodyIdleTimeoutOverride = new();
    private static TimeSpan BodyIdleTimeout => BodyIdleTimeoutOverride.Value ?? VellaTor.Core.NetworkFallback.TspuTransportBudget.DefaultStreamIdleTimeout;
    private static TimeSpan BulkBodyIdleTimeout => BulkBodyIdleTimeoutOverride.Value ?? VellaTor.Core.NetworkFallback.TspuTransportBudget.BulkStreamIdleTimeout;

    /// <summary>
    /// Wraps a response stream so a read that stalls past the idle cap fails with an
    /// <see cref="IOException"/> instead of blocking forever. Non-loopback absolute request URIs
    /// enable the reroute.
    /// </summary>
    private static Stream IdleBounded(Stream raw, HttpResponseMessage response, TimeSpan? bulkIdleTimeout = null)
    {
        // Only absolute, non-loopback URIs give the wrapper an origin to reroute to. Relative or
        // local requests get the idle bound alone.
        Uri? requestUri = response.RequestMessage?.RequestUri;
        bool reroute = requestUri is { IsAbsoluteUri: true, IsLoopback: false };
        return new VellaTor.Core.NetworkFallback.TspuSlidingReadStream(raw,
            BodyIdleTimeout,
            liveness: true,
            rerouteOrigin: reroute ? requestUri : null,
            rerouteEnabled: reroute,
            bulkIdleTimeout: bulkIdleTimeout);
    }

    /// <summary>
    /// Reads a small text body through the idle-bounded wrapper, so a stalled read fails with an
    /// <see cref="IOException"/> rather than hanging.
    /// </summary>
    private static async Task<string> ReadBodyTextAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The await using blocks unwind in reverse order, so the reader closes first, then the
        // bounded stream, then the raw one.
        await using Stream raw = await response.Content.ReadAsStreamAsync(ct);
        await using Stream body = IdleBounded(raw, response, bulkIdleTimeout: null);
        using var reader = new StreamReader(body, Encoding.UTF8);
        return await reader.ReadToEndAsync(ct);
    }

    /// <summary>Exceptions behind failed outcomes, exposed through <see cref="Outcome.GetDiagnosticException"/>.</summary>
    private static readonly ConditionalWeakTable<Outcome, Exception> DiagnosticExceptions = new();

    /// <summary>Tick of the last body-stall notice, so at most one is raised every ten minutes.</summary>
    private static long _lastBodyStallNoticeTick = long.MinValue;

    /// <summary>
    /// Reports a manual-transfer response body that stopped arriving after its headers, at most
    /// once per ten minutes per process.
    /// </summary>
    private static void ReportBodyStall(Func<HttpRequestMessage> requestFactory)
    {
        // The window is measured on the monotonic TickCount64, so wall-clock changes do not affect
        // it. long.MinValue means no notice has been raised yet. Example: if the last notice was
        // at tick 1,000,000, a stall at 1,400,000 is 400,000 ms later, under the 600,000 ms
        // window, so it is skipped.
        long tick = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastBodyStallNoticeTick);
        if (last != long.MinValue && tick - last < (long)TimeSpan.FromMinutes(10).TotalMilliseconds)
        {
            return;
        }
        // If another thread moved the tick first, it owns this window's notice and this call stays
        // silent. The slot is claimed before any work, so at most one notice is raised per window.
        if (Interlocked.CompareExchange(ref _lastBodyStallNoticeTick, tick, last) != last)
        {
            return;
        }

        // The route is read from a fresh request built by the factory. A factory that throws only
        // downgrades the label to "other" and never hides the stall.
        string route;
        try
        {
            using HttpRequestMessage request = requestFactory();
            route = RouteLabel(request) ?? "other";
        }
        catch
        {
            route = "other";
        }

        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"A manual-transfer response body stopped arriving after its headers; the read was abandoned. route={route}",
            category: "manual-transfer",
            tags: ["manual-transfer-body-stalled", route]);
    }

    internal static string? RouteLabel(HttpRequestMessage request)
    {
        // The last path segment without its slash, e.g. "/manual-transfers/abc/ack" gives "ack".
        // The query string is not part of Segments.
        string? dir = request.RequestUri?.Segments.LastOrDefault()?.Trim('/');
        if (request.Method == HttpMethod.Get && dir == "download")
        {
            return "GET download";
        }
        if (request.Method == HttpMethod.Post && dir == "ack")
        {
            return "POST ack";
        }

        // Null means the route is not tracked. ReportAttemptFailed stays silent and
        // ReportBodyStall labels it "other".
        return null;
    }

    /// <summary>
    /// Reports a failed attempt of a download or acknowledgement request to the local diagnostics
    /// sink and as a notice; other routes are not reported.
    /// </summary>
    private static void ReportAttemptFailed(Func<HttpRequestMessage> requestFactory, int attempt, TimeSpan elapsed, string cause)
    {
        // Only download and ack attempts are reported; every other route returns before anything
        // is written.
        string? route;
        try
        {
            using HttpRequestMessage request = requestFactory();
            route = RouteLabel(request);
        }
        catch
        {
            route = null;
        }
        if (route is null)
        {
            return;
        }

        // The invariant culture keeps the decimal point fixed, e.g. 2.345 s becomes "2.3s" in the
        // local line. The notice below rounds to whole seconds.
        string line = string.Create(CultureInfo.InvariantCulture,
            $"[RECV] manual-transfer {route} attempt {attempt} failed after {elapsed.TotalSeconds:0.0}s ({cause}); retrying");
        try
        {
            VellaTor.Core.Diagnostics.Telemetry.LocalDiagSink?.Invoke(line);
        }
        catch
        {
            // A failing diagnostics sink must not break the retry.
        }

        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            string.Create(CultureInfo.InvariantCulture,
                $"A manual-transfer request was retried: {route} attempt {attempt} failed after {elapsed.TotalSeconds:0}s ({cause})."),
            "manual-transfer",
            new[] { "manual-transfer-attempt-retried", route, cause });
    }

    /// <summary>
    /// The Incoming response's refusal header, decoded from its base64(utf8(json))
    /// form. Null when the header is absent or not valid base64.
    /// </summary>
    private static string? IncomingRefused(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("X-VellaTor-Incoming-Refused",
                out IEnumerable<string>? values))
        {
            return null;
        }

        try
        {
            // Only the first header value is decoded. Bad base64 throws FormatException and yields
            // null. Encoding.UTF8 replaces invalid bytes instead of throwing.
            return Encoding.UTF8.GetString(Convert.FromBase64String(values.First()));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static Task<Outcome> SendAsync(Func<HttpRequestMessage> requestFactory, bool readBody,
        Func<Stream, CancellationToken, Task>? sink, Func<Task<string?>> tokenProvider,
        Func<string, HttpClient> clientFactory, CancellationToken ct, Func<int, CancellationToken, Task>? backoff, Func<CancellationToken, Task<string?>>? refreshTokenProvider)
        => Task.Run(async () =>
        {
            // A call cancelled before it starts never creates an executor or reaches the token
            // provider.
            ct.ThrowIfCancellationRequested();

            // The shared send pipeline owns the token, the retries and the 401 refresh.
            using AuthenticatedRequestExecutor? executor =
                await AuthenticatedRequestExecutor.CreateAsync(tokenProvider, clientFactory, refreshTokenProvider);
            if (executor is null)
            {
                // Json is null, so Ok is false; callers tell this case apart through NoSession.
                return new Outcome(System.Net.HttpStatusCode.Unauthorized, "No usable account session.", null, NoSession: true);
            }

            // Jitter is zero, so the backoff schedule is the same on every run.
            RetryPolicy policy = new(maxAttempts: MaxAttempts, initialDelayMs: 500, maxDelayMs: 8000, multiplier: 2.0, jitter: 0.0);
            // With a sink the response returns at headers, so the download is streamed rather than
            // buffered in memory. All other calls buffer the whole body first.
            AuthenticatedRequestResult sent = await executor.SendAsync(
                requestFactory, policy, ShareLinkChunkedUploader.IsTransientStatus, ct, backoff,
                completionOption: sink is null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead,
                onAttemptFailed: (attempt, elapsed, cause) => ReportAttemptFailed(requestFactory, attempt, elapsed, cause));
            HttpResponseMessage? response = sent.Response;
            if (response is null)
            {
                // No response at all: the status and transport fields come from the executor. Json
                // stays null, so Ok is false.
                Outcome failed = new(sent.Status, sent.Exception?.Message ?? "The request kept failing after several retries.", null, TransportFailure: sent.TransportFailure, TransportErrorType: sent.TransportErrorType);
                if (sent.Exception is not null)
                {
                    // The exception is kept beside the outcome rather than in it, so record
                    // equality and printing are unaffected. The entry goes away with the outcome.
                    DiagnosticExceptions.Add(failed, sent.Exception);
                }
                return failed;
            }

            using (response)
            {
                try
                {
                    // A 401 that refresh could not cure still carries a body; it is returned as
                    // the error text.
                    if (sent.NoSession)
                    {
                        string noSessionBody = await ReadBodyTextAsync(response, ct);
                        return new Outcome(System.Net.HttpStatusCode.Unauthorized, noSessionBody, null, NoSession: true);
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        if (sink is not null)
                        {
                            await using Stream rawBody = await response.Content.ReadAsStreamAsync(ct);
                            await using Stream body = IdleBounded(rawBody, response, BulkBodyIdleTimeout);
                            await sink(body, ct);
                            // Json is empty but not null, so Ok is true even though the body went
                            // to the sink.
                            return new Outcome(response.StatusCode, string.Empty, string.Empty);
                        }

                        // The refusal header is read only on a successful non-streamed response.
                        return new Outcome(response.StatusCode, string.Empty, readBody ? await response.Content.ReadAsStringAsync(ct) : string.Empty, IncomingRefusedJson: IncomingRefused(response));
                    }

                    // Json is null here, so any non-success status yields Ok false, with the
                    // server's text in ErrorBody.
                    return new Outcome(response.StatusCode, await ReadBodyTextAsync(response, ct), null);
                }
                catch (IOException body) when (body.InnerException is OperationCanceledException
                                               && !ct.IsCancellationRequested)
                {
                    // The headers arrived; only the body read was aborted by the idle bound.
                    ReportBodyStall(requestFactory);
                    // The stall is reported, then rethrown, so the caller still sees the
                    // IOException. The filter above keeps a cancellation by the caller's own token
                    // out of the stall report.
                    throw;
                }
            }
        });

    /// <summary>Outcome of a manual-transfer receiver call.</summary>
    public sealed record Outcome(System.Net.HttpStatusCode Status, string ErrorBody, string? Json, bool NoSession = false, bool TransportFailure = false, string? TransportErrorType = null, string? IncomingRefusedJson = null)
    {
        /// <summary>True when the call succeeded (the body is in <see cref="Json"/>).</summary>
        public bool Ok => Json is not null;

        /// <summary>The exception behind a failed request, if one was recorded.</summary>
        public Exception? GetDiagnosticException()
            => ManualTransferReceiver.DiagnosticExceptions.TryGetValue(this, out Exception? exception) ? exception : null;
    }
}
