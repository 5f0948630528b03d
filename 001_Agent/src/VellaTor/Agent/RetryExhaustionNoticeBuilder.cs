using System.Net;

namespace VellaTor.Agent;

/// <summary>
/// Builds the notice sent when a request still fails after its last retry. The fingerprint names the
/// status code or the exception type, so the same failure groups into one telemetry issue.
/// </summary>
internal static class RetryExhaustionNoticeBuilder
{
    internal const string Category = "agent-retry";

    /// <summary>The final attempt still returned a transient HTTP status.</summary>
    internal static RetryExhaustionNotice Create(HttpStatusCode statusCode, int retryCount)
    {
        var code = (int)statusCode;
        return new RetryExhaustionNotice(
            $"[sync] Request retries exhausted after {retryCount} attempt(s): HTTP {code}.",
            Category,
            $"agent-retry-exhausted-http-{code}");
    }

    /// <summary>Every attempt failed with a transient exception (network, I/O or timeout).</summary>
    internal static RetryExhaustionNotice Create(Exception exception, int retryCount)
    {
        var kind = exception.GetType().Name;
        return new RetryExhaustionNotice(
            $"[sync] Request retries exhausted after {retryCount} attempt(s): {kind}.",
            Category,
            $"agent-retry-exhausted-{kind}");
    }
}
