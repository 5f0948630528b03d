/*
 * Stores a grant for a device join request in the contact clipboard. The join request ID is parsed
 * first, and the rest runs inside WithBoundDeviceAsync with the bound session.
 * ContactClipboardDeviceStore.PutGrantAsync decides the outcome, and each result is mapped onto an
 * HTTP answer, while a database failure becomes a retryable 503.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    internal static async Task<IResult> PutDeviceGrantAsync(
        HttpRequest request,
        AuthAccessValidation session,
        string joinRequestId,
        ContactClipboardDeviceGrantPutRequest payload,
        Dependencies dependencies,
        CancellationToken cancellationToken)
    {
        // A join request ID that is not a canonical GUID gets the same 404 as a request that is
        // not found, before any device binding or body check.
        if (!TryParseCanonicalGuid(joinRequestId, out var parsedJoinRequestId))
        {
            return Error(404, "not_found");
        }
        return await WithBoundDeviceAsync(
            request,
            dependencies,
            async boundSession =>
            {
                // The body is checked only inside the callback, so it is looked at once
                // WithBoundDeviceAsync has produced a bound session.
                if (payload is null)
                {
                    return Error(400, "invalid_request");
                }
                // The rebound session must belong to the same user as the caller's session;
                // otherwise 404 is returned.
                if (boundSession.UserId != session.UserId)
                {
                    return Error(404, "not_found");
                }
                try
                {
                    // The store gets the user and device from the caller's session, not from
                    // boundSession; the check above guarantees both sessions share the user. The
                    // current UTC time is passed as the grant time, and any result not matched
                    // below falls to a generic 409 state_conflict.
                    var result = await ContactClipboardDeviceStore.PutGrantAsync(
                        dependencies.MetadataDbPath,
                        dependencies.RelayDomain,
                        session.UserId,
                        parsedJoinRequestId,
                        session.DeviceId,
                        payload.RevisionDigest,
                        payload.WrappedSenderBoxPrivateKeyEd25519,
                        payload.ExpectedCustodyRevision,
                        DateTimeOffset.UtcNow,
                        cancellationToken);
                    // Both a grant that already exists and a custody revision mismatch map to 409,
                    // each with its own error code.
                    return result switch
                    {
                        ContactClipboardDeviceGrantResult.Success success => Results.Json(new
                        {
                            joinRequestId = success.JoinRequestId.ToString("D"),
                            subjectDeviceId = success.SubjectDeviceId,
                            revisionDigest = success.RevisionDigest,
                            wrappedSenderBoxPrivateKeyEd25519 = success.WrappedSenderBoxPrivateKeyEd25519,
                            signerDeviceId = success.SignerDeviceId,
                            signerParticipantId = success.SignerParticipantId.ToString("D"),
                            signerCustodyRevision = success.SignerCustodyRevision,
                            grantedAtUnixSeconds = success.GrantedAtUnixSeconds
                        }),
                        ContactClipboardDeviceGrantResult.AlreadyGranted => Error(409, ErrorJoinStale),
                        ContactClipboardDeviceGrantResult.CustodyRevisionConflict => Error(409, ErrorCustodyRevisionStale),
                        _ => Error(409, "state_conflict")
                    };
                }
                catch (DbException ex)
                {
                    // Only DbException is caught here; the exception goes to telemetry while the
                    // client's answer carries no detail.
                    Telemetry.CaptureError(
                        "[contact-clipboard] evaluating a grant request failed; a sanitized retry status was returned",
                        ex);
                    // transient: true marks the 503 as one the client may retry.
                    return Error(503, "temporarily_unavailable", transient: true);
                }
            });
    }
}
