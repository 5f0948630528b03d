using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Carries the reason an authentication middleware rejected a request from
/// the middleware to the 401 writer.
/// </summary>
/// <remarks>
/// <para>
/// The user-facing message stays deliberately vague. Rejection reasons matter
/// only to an operator, and they used to be invisible everywhere: the response
/// body discarded them and the server wrote nothing to the journal, so a
/// device that silently lost its session left no trace anywhere. An
/// <see cref="AsyncLocal{T}"/> is the narrow channel that gets the reason from
/// whichever middleware branch rejected the request to the single 401 writer,
/// without widening the response body.
/// </para>
/// </remarks>
internal static class AuthRejectDiagnostics
{
    internal const string NoBearer = "no_bearer";
    internal const string TokenUnknown = "token_unknown";
    internal const string TokenExpired = "token_expired";
    internal const string RotationGraceExpired = "rotation_grace_expired";
    internal const string SessionRevoked = "session_revoked";
    internal const string SessionHasNoUser = "session_has_no_user";
    internal const string FixedTokenRejected = "fixed_token_rejected";
    internal const string Unlabelled = "unlabelled";

    /// <summary>
    /// The box, not the string, flows through the async context, so a reason written in a child
    /// async flow is still visible to the 401 writer holding the same box.
    /// </summary>
    private static readonly AsyncLocal<StrongBox<string>?> Current = new();

    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastNotice =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Minimum gap between two notices for the same reason code.
    /// </summary>
    /// <remarks>
    /// One per reason code per window, not per request and not one
    /// notification per event: a session that keeps failing can mean an
    /// attack, and ten would be noise.
    /// </remarks>
    internal static readonly TimeSpan NoticeWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Starts a request-scoped collector and returns it.
    /// </summary>
    internal static StrongBox<string> BeginRequest()
    {
        var box = new StrongBox<string>();
        // Each request needs its own box; without this call Record finds no box and the reason is
        // dropped.
        Current.Value = box;
        return box;
    }

    /// <summary>
    /// Records the rejection reason, keeping the first one written.
    /// </summary>
    /// <remarks>
    /// The first rejection is the useful one. Later layers can still reject
    /// the same request, and letting them overwrite the reason would replace
    /// the most specific code with a generic fallthrough.
    /// </remarks>
    internal static void Record(string reason)
    {
        var box = Current.Value;
        // Ignored when no request scope was begun, and a second reason never overwrites the first.
        if (box is not null && box.Value is null)
        {
            box.Value = reason;
        }
    }

    /// <summary>
    /// Returns a stable, non-reversible tag for a token.
    /// </summary>
    /// <remarks>
    /// Operators need to tell distinct tokens apart in the log, which means
    /// the same one needs to produce the same tag, without ever writing the
    /// token itself. A truncated hash gives both.
    /// </remarks>
    internal static string Tag(string? value)
    {
        // Null, empty and whitespace-only values all map to the same placeholder, which is never a
        // hash tag.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // Eight hex characters keep 32 bits of the hash: enough to tell tokens apart in a log, not
        // to recover them.
        return Convert.ToHexString(bytes)[..8].ToLowerInvariant();
    }

    /// <summary>
    /// Decides whether the given failure reason should raise a notification.
    /// </summary>
    internal static bool ShouldNotify(string reason, DateTimeOffset nowUtc)
    {
        // First sight of a reason seeds MinValue, so the first failure for any reason always
        // notifies.
        var previous = LastNotice.GetOrAdd(reason, DateTimeOffset.MinValue);
        // TryUpdate succeeds only if no other caller moved the timestamp since it was read, so two
        // racing callers in the same window produce one notice.
        return nowUtc - previous >= NoticeWindow
            && LastNotice.TryUpdate(reason, nowUtc, previous);
    }

    /// <summary>Test hook: clears the per-reason notice throttle between cases.</summary>
    internal static void ResetForTests()
    {
        // Clears only the throttle; the per-request reason boxes are untouched.
        LastNotice.Clear();
    }
}
