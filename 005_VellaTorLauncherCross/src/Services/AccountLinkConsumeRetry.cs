using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Telemetry fingerprint for account-link consumption: the relay refused this request's bearer as
/// though it were invalid, on a link that requires an account session. A token may have been
/// revoked, expired, or left behind by a switched profile while the host's current account is
/// still linked.
/// </summary>
internal static class AccountLinkConsumeRetry
{
    internal const string Fingerprint = "join-account-link-stale-bearer-retried";

    /// <summary>
    /// Submits the claim, retrying once without the session token when the relay refuses it on an
    /// account link. Without the retry a stale token strands a good account invite with no way to
    /// ever complete it. A second refusal is returned unchanged so the caller keeps one explanation
    /// to give.
    /// </summary>
    /// <param name="onRetriedWithoutSession">
    /// Invoked before the attempt that carries no account session, so one recovery for the whole
    /// join drops a stale session once instead of the refusal arriving again on each later step.
    /// </param>
    internal static async Task<InviteResult<ConsumeInviteResponse>> ConsumeAsync(
        Func<string?, string?, Task<InviteResult<ConsumeInviteResponse>>> consume,
        bool accountLink,
        string? joiningUserId,
        string? accountAccessToken,
        Action? onRetriedWithoutSession = null)
    {
        ArgumentNullException.ThrowIfNull(consume);
        var first = await consume(joiningUserId, accountAccessToken);
        // Retrying only applies to an account link refused as AuthRejected while a token was sent;
        // every other outcome, success included, is returned as is.
        if (!accountLink || first.IsSuccess
            || first.FailureReason != InviteFailureReason.AuthRejected
            || string.IsNullOrWhiteSpace(accountAccessToken))
        {
            return first;
        }

        // Called before the second attempt, so the session is dropped even if that attempt throws.
        onRetriedWithoutSession?.Invoke();
        // The joining user id is cleared along with the token, since it belongs to the same
        // session.
        var retried = await consume(null, null);
        // The notice records the retry's outcome in both cases, so a refused retry still leaves
        // its reason in telemetry.
        Telemetry.CaptureNotice(
            "Device-link join: the relay refused this profile's stale session token; retried without it: "
            + (retried.IsSuccess ? "accepted" : retried.FailureReason.ToString()) + ".",
            "launcher-join",
            Fingerprint);
        return retried;
    }
}
