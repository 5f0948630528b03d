namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// Sends to the relay the request names and, when that relay cannot be reached at all (no HTTP
/// answer), repeats the request against each configured fallback relay
/// (<see cref="RelayFallbackEndpoints"/>) in turn. Only requests that can be sent again
/// unchanged are repeated: no body, or a buffered one.
/// </summary>
public sealed class RelayFallbackHandler : DelegatingHandler
{
    public RelayFallbackHandler(HttpMessageHandler inner)
        : base(inner)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException primaryFailure) when (primaryFailure.StatusCode is null &&
                                                          !cancellationToken.IsCancellationRequested &&
                                                          CanResend(request))
        {
            var uri = request.RequestUri!;
            var origin = uri.GetLeftPart(UriPartial.Authority);
            var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            foreach (var candidate in RelayFallbackEndpoints.ApiCandidatesFor(origin).Skip(1))
            {
                if (!Uri.TryCreate(candidate, UriKind.Absolute, out var fallbackBase)) continue;
                using var retry = CloneTo(request, new Uri(fallbackBase, uri.PathAndQuery), body);
                try
                {
                    return await base.SendAsync(retry, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException fallbackFailure) when (fallbackFailure.StatusCode is null &&
                                                                   !cancellationToken.IsCancellationRequested)
                {
                }
            }
            throw;
        }
    }

    private static bool CanResend(HttpRequestMessage request) =>
        request.RequestUri is { IsAbsoluteUri: true } &&
        (request.Content is null or ByteArrayContent or FormUrlEncodedContent);

    private static HttpRequestMessage CloneTo(HttpRequestMessage source, Uri target, byte[]? body)
    {
        var clone = new HttpRequestMessage(source.Method, target) { Version = source.Version, VersionPolicy = source.VersionPolicy };
        foreach (var header in source.Headers)
        {
            if (!header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        foreach (var option in source.Options)
            ((IDictionary<string, object?>)clone.Options)[option.Key] = option.Value;
        if (body is not null)
        {
            clone.Content = new ByteArrayContent(body);
            foreach (var header in source.Content!.Headers)
            {
                if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        return clone;
    }
}
