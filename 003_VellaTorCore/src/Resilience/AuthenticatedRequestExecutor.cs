using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace VellaTor.Core.Resilience;

/// <summary>
/// The shared send pipeline for account-authenticated relay calls: it owns the bearer token,
/// retries transient failures under a <see cref="RetryPolicy"/>, and on a 401 refreshes the
/// token once (when a refresher is given) before reporting the session as gone.
/// </summary>
public sealed class AuthenticatedRequestExecutor : IDisposable
{
    private readonly Func<string, HttpClient> _clientFactory;
    private readonly Func<CancellationToken, Task<string?>>? _refreshTokenProvider;
    private readonly RetryExecutor _delays = new();
    private readonly object _gate = new();
    private readonly List<HttpClient> _clients = new();
    private string _token;
    private HttpClient _client;
    private bool _disposed;

    private AuthenticatedRequestExecutor(string token, Func<string, HttpClient> clientFactory,
        Func<CancellationToken, Task<string?>>? refreshTokenProvider)
    {
        _clientFactory = clientFactory;
        _refreshTokenProvider = refreshTokenProvider;
        _token = token;
        _client = clientFactory(token);
        _clients.Add(_client);
    }

    /// <summary>
    /// Reads the current token; returns null (nothing to send with) when there is no usable
    /// session.
    /// </summary>
    public static async Task<AuthenticatedRequestExecutor?> CreateAsync(
        Func<Task<string?>> tokenProvider,
        Func<string, HttpClient> clientFactory,
        Func<CancellationToken, Task<string?>>? refreshTokenProvider = null)
    {
        ArgumentNullException.ThrowIfNull(tokenProvider);
        ArgumentNullException.ThrowIfNull(clientFactory);
        var token = await tokenProvider().ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticatedRequestExecutor(token, clientFactory, refreshTokenProvider);
    }

    /// <summary>
    /// Sends the request built by <paramref name="requestFactory"/> (called afresh for every
    /// attempt) until it gets a non-transient answer or the policy's attempts run out. Statuses
    /// <paramref name="isTransientStatus"/> accepts and transport failures are retried; the
    /// caller's own cancellation is never retried and propagates.
    /// </summary>
    /// <param name="backoff">Replaces the policy's wait before retry <c>n</c> (1-based) when given.</param>
    /// <param name="onAttemptFailed">Told about every failed attempt: number, time taken, cause.</param>
    /// <param name="onTransientRetry">Told before each retry: number, wait, and "HTTP nnn" or the exception type.</param>
    public async Task<AuthenticatedRequestResult> SendAsync(
        Func<HttpRequestMessage> requestFactory,
        RetryPolicy policy,
        Func<HttpStatusCode, bool> isTransientStatus,
        CancellationToken ct,
        Func<int, CancellationToken, Task>? backoff = null,
        HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
        Action<int, TimeSpan, string>? onAttemptFailed = null,
        Action<int, TimeSpan, string>? onTransientRetry = null)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(isTransientStatus);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var refreshed = false;
        Exception? lastException = null;
        HttpStatusCode lastStatus = HttpStatusCode.ServiceUnavailable;
        var attempts = 0;
        var maxAttempts = Math.Max(1, policy.MaxAttempts);
        while (attempts < maxAttempts)
        {
            ct.ThrowIfCancellationRequested();
            attempts++;
            var watch = Stopwatch.StartNew();
            HttpResponseMessage? response = null;
            string cause;
            try
            {
                using var request = requestFactory();
                string token;
                HttpClient client;
                lock (_gate)
                {
                    token = _token;
                    client = _client;
                }
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                response = await client.SendAsync(request, completionOption, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                lastException = ex;
                cause = ex.GetType().Name;
                onAttemptFailed?.Invoke(attempts, watch.Elapsed, cause);
                if (attempts >= maxAttempts) break;
                await WaitBeforeRetryAsync(attempts, policy, backoff, onTransientRetry, cause, ct).ConfigureAwait(false);
                continue;
            }

            lastException = null;
            lastStatus = response.StatusCode;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (!refreshed && await TryRefreshAsync(ct).ConfigureAwait(false))
                {
                    refreshed = true;
                    response.Dispose();
                    attempts--;
                    continue;
                }
                return new AuthenticatedRequestResult(response, response.StatusCode, null, attempts,
                    NoSession: true, RetryExhausted: false, TransportFailure: false);
            }

            if (!isTransientStatus(response.StatusCode) || attempts >= maxAttempts)
            {
                return new AuthenticatedRequestResult(response, response.StatusCode, null, attempts,
                    NoSession: false, RetryExhausted: false, TransportFailure: false);
            }

            cause = "HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
            onAttemptFailed?.Invoke(attempts, watch.Elapsed, cause);
            response.Dispose();
            await WaitBeforeRetryAsync(attempts, policy, backoff, onTransientRetry, cause, ct).ConfigureAwait(false);
        }

        return new AuthenticatedRequestResult(null,
            lastException is null ? lastStatus : HttpStatusCode.ServiceUnavailable,
            lastException, attempts, NoSession: false, RetryExhausted: true,
            TransportFailure: lastException is not null);
    }

    /// <summary>
    /// The manual-transfer form (a <c>ManualTransferControl</c>): one attempt with the bearer, the
    /// token refreshed once on a 401, and the response returned whatever its status. A request that
    /// fails in transport throws <see cref="HttpRequestException"/>.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> requestFactory, CancellationToken ct)
    {
        var result = await SendAsync(requestFactory, new RetryPolicy(MaxAttempts: 1), _ => false, ct).ConfigureAwait(false);
        return result.Response
            ?? throw new HttpRequestException(
                "The relay could not be reached (" + (result.TransportErrorType ?? result.Status.ToString()) + ").",
                result.Exception,
                result.Status);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
    }

    private async Task WaitBeforeRetryAsync(int attempt, RetryPolicy policy, Func<int, CancellationToken, Task>? backoff,
        Action<int, TimeSpan, string>? onTransientRetry, string cause, CancellationToken ct)
    {
        var wait = TimeSpan.FromMilliseconds(_delays.ComputeDelay(attempt, policy));
        onTransientRetry?.Invoke(attempt, wait, cause);
        if (backoff is not null)
            await backoff(attempt, ct).ConfigureAwait(false);
        else
            await Task.Delay(wait, ct).ConfigureAwait(false);
    }

    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        if (_refreshTokenProvider is null) return false;
        var token = await _refreshTokenProvider(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token)) return false;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (string.Equals(token, _token, StringComparison.Ordinal)) return false;
            _token = token;
            _client = _clientFactory(token);
            _clients.Add(_client);
        }
        return true;
    }
}
