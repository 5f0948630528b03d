/*
 * Defines the request shapes for putting or resetting a contact clipboard key set and for putting
 * automatic device grants. It also defines an IResult that answers with HTTP 429, a Retry-After
 * header and a small JSON body.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Push;
using VellaTor.Core.Storage;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// The two trailing flags have default values, so a JSON body that omits them binds them as
    /// false.
    /// </summary>
    internal sealed record ContactClipboardKeySetPutRequest(
        string RelayDomain,
        string ParticipantId,
        string KeySetId,
        string ReceivePublicKey,
        string SigningPublicKey,
        string SelfSignature,
        long ExpectedDirectoryRevision,
        long ExpectedGrantEpoch,
        bool ExplicitOwnerIntent,
        bool ReplaceOrphanedKeySet = false,
        bool AllowNoLiveHolderRecovery = false);

    internal sealed record ContactClipboardKeySetResetRequest(
        string RelayDomain,
        string ResetId,
        long ExpectedDirectoryRevision,
        long ExpectedGrantEpoch,
        bool ExplicitOwnerIntent,
        bool AllowNoLiveHolderRecovery = false,
        bool ManualContactKeyReset = false);

    internal sealed partial record ContactClipboardAutoDeviceGrantsPutRequest(
        long ExpectedDirectoryRevision,
        ContactClipboardDeviceGrantWire[] Grants);

    private sealed class RateLimitedResult : IResult
    {
        private int retryAfterSeconds;

        public RateLimitedResult(int retryAfterSeconds)
        {
            this.retryAfterSeconds = retryAfterSeconds;
        }

        public Task ExecuteAsync(HttpContext httpContext)
        {
            // The header is set before the JSON result runs, because headers must be in place
            // before the body is written. The seconds go out as a plain integer string, for
            // example 30 becomes "30".
            httpContext.Response.Headers.RetryAfter = retryAfterSeconds.ToString();
            return Results.Json(new { rate_limited = true }, statusCode: 429).ExecuteAsync(httpContext);
        }
    }
}
