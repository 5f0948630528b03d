using System.Net;

namespace VellaTor.Agent;

/// <summary>Rules for resuming a chunked upload session the relay already created.</summary>
internal static class UploadSessionGuard
{
    /// <summary>Only an open session can take more chunks; completed or aborted ones cannot.</summary>
    internal static bool IsReusable(string? state) =>
        string.Equals(state?.Trim(), "open", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the relay refused a chunk or completion because the session is no longer open
    /// (completed, aborted or expired), so a new session is needed rather than a retry.
    /// </summary>
    internal static bool IsSessionNotOpenRejection(HttpStatusCode statusCode, string? errorCode) =>
        statusCode is HttpStatusCode.Conflict or HttpStatusCode.Gone
        && errorCode is "session_completed" or "session_aborted" or "session_not_open" or "session_expired";
}
