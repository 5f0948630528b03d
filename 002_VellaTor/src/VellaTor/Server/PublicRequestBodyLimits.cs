/*
 * Chooses a request-body size cap from the method and path. POSTs to a fixed set of small JSON
 * routes get 64 KiB (65,536 bytes), the "/batch" route gets 256 KiB (262,144 bytes), and every
 * other request gets null.
 */
namespace VellaTor.Server;

using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

internal static class PublicRequestBodyLimits
{
    internal const long MaxJsonBytes = 64L * 1024L;

    internal const long MaxAnalyticsBatchBytes = 256L * 1024L;

    private static readonly HashSet<string> Routes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "/contact",
            "/auth/refresh",
            "/auth/anonymous",
            "/auth/email/start",
            "/auth/email/verify",
            "/invites/resolve",
            "/invites/resolve-code",
            "/waitlist",
            "/a/resolve",
            "/auth/link/preview",
            "/billing/checkout/email/verify",
            "/funnel",
            "/i/v0/e",
        };

    internal static long? For(string method, PathString path)
    {
        if (!HttpMethods.IsPost(method))
        {
            return null;
        }

        // Trailing slashes are trimmed before lookup, so "/contact/" matches "/contact"; a bare
        // "/" becomes empty and matches nothing.
        var p = path.Value ?? string.Empty;
        var normalized = p.TrimEnd('/');
        if (Routes.Contains(normalized))
        {
            return MaxJsonBytes;
        }

        if (string.Equals(normalized, "/batch", StringComparison.OrdinalIgnoreCase))
        {
            return MaxAnalyticsBatchBytes;
        }

        // Covers "/device-join-requests/{id}/cancel" for any id segment, and also any deeper path
        // with the same start and end.
        if (normalized.StartsWith("/device-join-requests/", StringComparison.OrdinalIgnoreCase)
            && normalized.EndsWith("/cancel", StringComparison.OrdinalIgnoreCase))
        {
            return MaxJsonBytes;
        }

        return null;
    }
}
