namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// Turns the relay address a user configured into the API base URL the clients call, and lists the
/// fallback relays to try when the primary one is unreachable. Fallbacks come from the
/// <see cref="FallbackUrlsVariable"/> environment variable (addresses separated by commas,
/// semicolons or whitespace); without it the primary address is the only candidate.
/// </summary>
public static class RelayFallbackEndpoints
{
    public const string FallbackUrlsVariable = "VELLATOR_RELAY_FALLBACK_URLS";

    /// <summary>
    /// The API base URL for <paramref name="serverUrl"/>: trimmed, without a trailing slash, query or
    /// fragment, and with a WebSocket scheme mapped to its HTTP counterpart (wss to https, ws to
    /// http). Text that is not an absolute http(s)/ws(s) URL is returned trimmed, so the caller's
    /// own validation reports it.
    /// </summary>
    public static string ResolvePrimaryApiBaseUrl(string serverUrl)
    {
        var trimmed = (serverUrl ?? string.Empty).Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return trimmed.TrimEnd('/');
        var scheme = uri.Scheme switch
        {
            "wss" => Uri.UriSchemeHttps,
            "ws" => Uri.UriSchemeHttp,
            _ => uri.Scheme,
        };
        if (scheme != Uri.UriSchemeHttps && scheme != Uri.UriSchemeHttp) return trimmed.TrimEnd('/');
        var builder = new UriBuilder(uri) { Scheme = scheme, Query = string.Empty, Fragment = string.Empty };
        // UriBuilder keeps an explicit port; the default port of the new scheme is dropped.
        if (uri.IsDefaultPort) builder.Port = -1;
        return builder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// The API base URLs to try for <paramref name="serverUrl"/>, primary first, then each configured
    /// fallback once. A fallback equal to the primary is not repeated.
    /// </summary>
    public static IReadOnlyList<string> ApiCandidatesFor(string serverUrl)
    {
        var primary = ResolvePrimaryApiBaseUrl(serverUrl);
        var candidates = new List<string>();
        if (primary.Length > 0) candidates.Add(primary);
        var configured = Environment.GetEnvironmentVariable(FallbackUrlsVariable);
        if (string.IsNullOrWhiteSpace(configured)) return candidates;
        foreach (var raw in configured.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Uri.TryCreate(raw, UriKind.Absolute, out _)) continue;
            var candidate = ResolvePrimaryApiBaseUrl(raw);
            if (!candidates.Contains(candidate, StringComparer.OrdinalIgnoreCase)) candidates.Add(candidate);
        }
        return candidates;
    }
}
