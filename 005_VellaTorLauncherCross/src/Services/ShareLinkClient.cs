/*
 * Immutable records report how a share-link upload or revoke ended, as an HTTP status plus flags
 * naming the outcome; static factories build each fixed combination.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Every factory passes a null Link, so a link is present only when the record is built by direct
/// construction; trailing flags left out default to false.
/// </summary>
internal sealed record ShareLinkUploadOutcome(
    HttpStatusCode Status,
    string Body,
    ShareLinkResponse? Link,
    bool NoSession,
    bool InvalidRequest,
    bool InvalidRecipient,
    bool LifecycleEnded = false,
    bool Cancelled = false,
    bool RetryStateUnavailable = false,
    bool PriorAttemptUnconfirmed = false,
    bool LocalRecoverySaved = false,
    bool NoResponse = false)
{
    public static ShareLinkUploadOutcome CreateNoSession() => new(HttpStatusCode.Unauthorized, string.Empty, null, true, false, false);

    public static ShareLinkUploadOutcome CreateInvalidRequest() => new(HttpStatusCode.BadRequest, string.Empty, null, false, true, false);

    public static ShareLinkUploadOutcome CreateInvalidRecipient() => new(HttpStatusCode.BadRequest, string.Empty, null, false, false, true);

    public static ShareLinkUploadOutcome CreateRetryStateUnavailable() => new(HttpStatusCode.ServiceUnavailable, "retry_intent_unavailable", null, false, false, false, false, false, true);

    /// <summary>
    /// The ninth positional argument sets RetryStateUnavailable and the tenth
    /// PriorAttemptUnconfirmed, so a check on either flag matches this case.
    /// </summary>
    public static ShareLinkUploadOutcome CreatePriorAttemptUnconfirmed() => new(
        HttpStatusCode.ServiceUnavailable,
        "share_link_prior_attempt_unconfirmed",
        null,
        false,
        false,
        false,
        false,
        false,
        true,
        true);

    public static ShareLinkUploadOutcome CreateLifecycleEnded() => new(HttpStatusCode.RequestTimeout, string.Empty, null, false, false, false, true);

    /// <summary>
    /// Shares RequestTimeout with CreateLifecycleEnded, so callers must read Cancelled rather than
    /// Status to tell the two apart.
    /// </summary>
    public static ShareLinkUploadOutcome CreateCancelled() => new(HttpStatusCode.RequestTimeout, string.Empty, null, false, false, false, false, true);
}

/// <summary>
/// Ok is false in all three factories, so a successful revoke comes only from direct construction.
/// </summary>
internal sealed record ShareLinkRevokeOutcome(
    HttpStatusCode Status,
    bool Ok,
    bool InvalidRequest,
    bool NoSession,
    bool LifecycleEnded)
{
    public static ShareLinkRevokeOutcome CreateInvalidRequest() => new(HttpStatusCode.BadRequest, false, true, false, false);
    public static ShareLinkRevokeOutcome CreateNoSession() => new(HttpStatusCode.Unauthorized, false, false, true, false);
    public static ShareLinkRevokeOutcome CreateLifecycleEnded() => new(HttpStatusCode.RequestTimeout, false, false, false, true);
}
