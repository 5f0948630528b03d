/*
 * Adds security headers to a response: nosniff always, HSTS when the request counts as HTTPS, and
 * framing, referrer and CSP rules only for HTML. HTTPS comes from the connection itself or, when
 * the direct peer is loopback or a trusted proxy, from X-Forwarded-Proto.
 */
#nullable enable

using Microsoft.AspNetCore.Http;

namespace VellaTor.Server;

/// <summary>
/// Additive response security headers. HSTS is sent only for HTTPS requests,
/// where a trusted hop may project the client protocol through
/// <c>X-Forwarded-Proto</c>. An existing Content-Security-Policy header wins.
/// </summary>
internal static class SecurityHeaders
{
    internal const string HtmlContentSecurityPolicy =
        "frame-ancestors 'none'; base-uri 'none'; object-src 'none'";

    /// <summary>
    /// One year in seconds (365 × 86400 = 31536000); no includeSubDomains or preload directive is
    /// sent.
    /// </summary>
    internal const string StrictTransportSecurity = "max-age=31536000";

    internal static void Apply(HttpResponse response)
    {
        var headers = response.Headers;
        headers["X-Content-Type-Options"] = "nosniff";
        if (IsHttpsRequest(response.HttpContext))
        {
            headers["Strict-Transport-Security"] = StrictTransportSecurity;
        }

        var contentType = response.ContentType;
        if (contentType is null
            || !contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // CSP is set only when absent, whereas X-Frame-Options and Referrer-Policy overwrite any
        // existing value.
        if (!headers.ContainsKey("Content-Security-Policy"))
        {
            headers["Content-Security-Policy"] = HtmlContentSecurityPolicy;
        }

        headers["X-Frame-Options"] = "DENY";
        headers["Referrer-Policy"] = "no-referrer";
    }

    internal static bool IsHttpsRequest(HttpContext context)
    {
        if (context.Request.IsHttps)
        {
            return true;
        }

        if (!RateLimitClientAddress.IsTransportTrusted(context))
        {
            return false;
        }

        var forwardedProtocol = context.Request.Headers["X-Forwarded-Proto"];
        if (forwardedProtocol.Count == 0)
        {
            return false;
        }

        // Only the last header value and its last comma-separated entry count. For example, "http,
        // https" yields HTTPS while "https, http" does not.
        var protocolChain = forwardedProtocol[^1]?.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return protocolChain is { Length: > 0 }
               && string.Equals(protocolChain[^1], "https", StringComparison.OrdinalIgnoreCase);
    }
}
