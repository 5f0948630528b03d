using VellaTor.Core.NetworkFallback;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Maps a configured Tether endpoint to Tether-api's API and WebSocket routes.</summary>
internal static class RelayEndpointResolver
{
    public static string ResolveApiBaseUrl(string serverUrl) =>
        RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(serverUrl);

    public static IReadOnlyList<string> GetApiCandidates(string serverUrl) =>
        RelayFallbackEndpoints.ApiCandidatesFor(serverUrl);

    /// <summary>
    /// Builds the capability URI without changing or normalising the configured endpoint's
    /// path. Self-hosted relays may legitimately be served below a reverse-proxy prefix;
    /// returning null lets the caller treat capability as unknown rather than issuing a
    /// request against the server root.
    /// </summary>
    public static bool TryCreateCapabilityUri(string serverUrl, out Uri versionUri)
    {
        versionUri = null!;
        if (!Uri.TryCreate(serverUrl?.Trim(), UriKind.Absolute, out var relayUri)
            || (relayUri.Scheme != Uri.UriSchemeHttps && relayUri.Scheme != Uri.UriSchemeHttp)
            || string.IsNullOrEmpty(relayUri.Host)
            || !string.IsNullOrEmpty(relayUri.UserInfo)
            || relayUri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(relayUri.Query)
            || !string.IsNullOrEmpty(relayUri.Fragment))
            return false;
        versionUri = new Uri(relayUri, "version");
        return true;
    }
}
