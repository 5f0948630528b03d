using System.Net;

namespace VellaTor.Core;

// Classification of the auth-refresh POST status returned by the relay.
public static class RelayRefreshAnswer
{
    // A non-HTML 401 is an explicit relay refusal. An HTML 401 (for example a
    // challenge page) must NOT be treated as a refusal.
    public static bool IsRelayRefusal(HttpStatusCode status, string? mediaType = null, string? body = null)
    {
        // A missing media type still counts as a refusal, but a body whose first non-blank
        // character is "<" is treated as HTML even when the header is absent or wrong. A null body
        // passes.
        return status == HttpStatusCode.Unauthorized
               && !string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase)
               && (body is null || !body.TrimStart().StartsWith("<", StringComparison.Ordinal));
    }

    // Any 4xx other than 408, 426 and 429 is a hard verdict — the caller must not retry.
    // The check is on the numeric range because HttpStatusCode has no named member for
    // every 4xx code.
    public static bool IsUnexpected(HttpStatusCode status)
    {
        // Casting keeps codes without a named member, such as 418, inside the 400–499 range check.
        var code = (int)status;
        return code >= 400 && code < 500 && status is not (HttpStatusCode.RequestTimeout
            or HttpStatusCode.TooManyRequests
            or HttpStatusCode.UpgradeRequired);
    }
}
