/*
 * Chooses a server base URL. A valid environment override wins. Otherwise a valid configured URL
 * is used, unless it is loopback and loopback is not allowed. Anything else falls back to
 * defaultUrl, which is returned unchecked.
 */
using System;

namespace VellaTor.Launcher.Cross;

internal static class ServerUrlResolution
{
    public static string Resolve(
        string? envOverride,
        string? configured,
        bool allowConfiguredLoopback,
        string defaultUrl)
    {
        if (TryNormalizeBaseUrl(envOverride, out var envUrl))
            return envUrl;
        if (!TryNormalizeBaseUrl(configured, out var configuredUrl))
            return defaultUrl;
        if (!allowConfiguredLoopback && IsLoopback(configuredUrl))
            return defaultUrl;
        return configuredUrl;
    }

    public static bool TryNormalizeBaseUrl(string? value, out string normalized)
    {
        normalized = string.Empty;
        var raw = (value ?? string.Empty).Trim().TrimEnd('/');
        // Requires absolute http or https with a host and no user info, query or fragment. A path
        // is allowed.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }
        normalized = raw;
        return true;
    }

    private static bool IsLoopback(string url)
    {
        // Only these four prefixes, each with an explicit port, count as loopback.
        return url.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("https://localhost:", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("https://127.0.0.1:", StringComparison.OrdinalIgnoreCase);
    }
}
