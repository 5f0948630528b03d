using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Coalesces account token work so that callers asking at the same time share one request: one
/// token read per key at a time, and one refresh when several requests are refused together.
/// </summary>
internal static class OAuthTokenRefreshCoalescer
{
    /// <summary>The process-wide single-flight group.</summary>
    public static SingleFlightGroup SingleFlight { get; } = new();

    /// <summary>
    /// Runs one piece of work per key at a time: a caller arriving while the work for its key is
    /// running gets that run's result instead of starting another. A finished run is forgotten, so
    /// the next caller starts fresh.
    /// </summary>
    internal sealed class SingleFlightGroup
    {
        private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _running = new(StringComparer.Ordinal);

        public async Task<string?> RunAsync(string key, Func<Task<string?>> work)
        {
            ArgumentNullException.ThrowIfNull(work);
            var flight = _running.GetOrAdd(key, _ => new Lazy<Task<string?>>(work, LazyThreadSafetyMode.ExecutionAndPublication));
            try
            {
                return await flight.Value.ConfigureAwait(false);
            }
            finally
            {
                // Only the entry of this run is removed; a newer run for the key stays.
                _running.TryRemove(new KeyValuePair<string, Lazy<Task<string?>>>(key, flight));
            }
        }
    }

    /// <summary>
    /// Sends a request and, when the relay answers 401 to a bearer request, refreshes the token
    /// once (coalesced with other refused requests) and sends the request again with the new
    /// bearer. A refresh that yields no token leaves the 401 as the answer.
    /// </summary>
    internal sealed class CoalescedTokenHandler : DelegatingHandler
    {
        private readonly Func<Task<string?>> _refresh;

        public CoalescedTokenHandler(Func<Task<string?>> refresh, HttpMessageHandler inner)
            : base(inner)
        {
            _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is buffered first so the same content can be sent a second time.
            if (request.Content is not null)
                await request.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Unauthorized
                || !string.Equals(request.Headers.Authorization?.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase))
                return response;
            var refreshed = await SingleFlight.RunAsync("refresh:" + request.RequestUri?.GetLeftPart(UriPartial.Authority), _refresh)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(refreshed)
                || string.Equals(refreshed, request.Headers.Authorization?.Parameter, StringComparison.Ordinal))
                return response;
            response.Dispose();
            using var retry = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Content = request.Content,
                Version = request.Version,
                VersionPolicy = request.VersionPolicy,
            };
            foreach (var header in request.Headers)
                retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
            retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
            return await base.SendAsync(retry, cancellationToken).ConfigureAwait(false);
        }
    }
}
