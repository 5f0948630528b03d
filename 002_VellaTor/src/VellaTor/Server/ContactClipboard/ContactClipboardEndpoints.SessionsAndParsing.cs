/*
 * Shared helpers for the contact-clipboard HTTP endpoints: they gate a request on its bearer
 * session and directory configuration, turn store outcomes into JSON error or success results, and
 * project stored records into anonymous JSON shapes. Incoming wire payloads for offers, key sets
 * and device grants are checked strictly. Each text field must decode canonically to an exact byte
 * length before the domain object is built and asked to validate itself. When a store refuses with
 * `unauthorized`, the caller's device custody is read back from the metadata database to choose a
 * more specific 409 code. Small database readers for join requests and device owners run inside a
 * caller's open transaction.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// Checks run in a fixed order: a missing, failed or revoked-device session is answered 401
    /// first, then an unready directory or blank relay domain gets 503, and only then does a
    /// disabled contact directory get 404. So an unauthenticated caller gets 401 whatever the
    /// directory configuration is. The action runs only when all three checks pass.
    /// </summary>
    private static async Task<IResult> WithSessionAsync(
        HttpRequest request,
        Dependencies dependencies,
        Func<AuthAccessValidation, Task<IResult>> action)
    {
        var (session, failure) = await dependencies.RequireBearerSession(request);
        // A session whose device is revoked counts as no session, even when the bearer lookup
        // itself reported no failure.
        if (failure is not null || session is null || session.DeviceRevoked)
            return Error(StatusCodes.Status401Unauthorized, "unauthorized", retryable: false);
        if (!dependencies.DirectoryReady || string.IsNullOrWhiteSpace(dependencies.RelayDomain))
            return DirectoryConfigurationUnavailable();
        if (!dependencies.ContactDirectoryEnabled)
            return Error(StatusCodes.Status404NotFound, "not_found", retryable: false);
        return await action(session);
    }

    /// <summary>
    /// Maps a directory store outcome to a response. The guard applies to the whole first arm, so
    /// Created, Updated or Unchanged with a null record falls through to the default 503. Any
    /// mutation not listed also gets 503 with retryable true. The expected revision, epoch and
    /// candidate matter only when the outcome is Conflict.
    /// </summary>
    private static IResult DirectoryMutationResult(
        ContactClipboardDirectoryResult result,
        long expectedRevision,
        long expectedEpoch,
        ContactClipboardPublicKeySet? candidate = null)
        => result.Mutation switch
        {
            ContactClipboardDirectoryMutation.Created or
            ContactClipboardDirectoryMutation.Updated or
            ContactClipboardDirectoryMutation.Unchanged when result.Record is not null
                => Results.Json(ProjectKeySet(result.Record)),
            ContactClipboardDirectoryMutation.Unauthorized
                => Error(StatusCodes.Status401Unauthorized, "unauthorized", retryable: false),
            ContactClipboardDirectoryMutation.Unavailable
                => Error(StatusCodes.Status400BadRequest, "invalid_request", retryable: false),
            ContactClipboardDirectoryMutation.Conflict
                => DirectoryConflict(result.Record, expectedRevision, expectedEpoch, candidate),
            _ => Error(StatusCodes.Status503ServiceUnavailable, "temporarily_unavailable", retryable: true)
        };

    /// <summary>
    /// Chooses between two 409 codes. If the stored revision or grant epoch differs from what the
    /// caller expected, the answer is `state_conflict`. Only when both match and the stored key-set
    /// hash differs from the candidate's is the answer `keyset_conflict`. A null current record or
    /// a null candidate also gives `state_conflict`. For example, expected revision 4 and epoch 2
    /// against a stored 4 and 2 whose hash differs gives `keyset_conflict`; stored revision 5 gives
    /// `state_conflict`.
    /// </summary>
    private static IResult DirectoryConflict(
        ContactClipboardDirectoryRecord? current,
        long expectedRevision,
        long expectedEpoch,
        ContactClipboardPublicKeySet? candidate)
    {
        if (current is not null
            && (current.DirectoryRevision != expectedRevision || current.GrantEpoch != expectedEpoch))
            return Error(StatusCodes.Status409Conflict, "state_conflict", retryable: false);
        // The hashes are compared in fixed time, and this comparison runs only after the revision
        // and epoch checks above have passed.
        return current is not null
            && candidate is not null
            && !CryptographicOperations.FixedTimeEquals(
                current.PublicKeySet.Hash(),
                candidate.Hash())
                ? Error(StatusCodes.Status409Conflict, "keyset_conflict", retryable: false)
                : Error(StatusCodes.Status409Conflict, "state_conflict", retryable: false);
    }

    /// <summary>
    /// Builds the public JSON view of a directory record. Both the participant id and the key-set
    /// id are rendered through ParticipantIdText, every binary field is rendered as base64url, and
    /// the key-set hash is computed from the set at projection time instead of being read from
    /// storage.
    /// </summary>
    internal static object ProjectKeySet(ContactClipboardDirectoryRecord value)
        => new
        {
            relayDomain = value.RelayDomain,
            participantId = ContactClipboardCanonical.ParticipantIdText(value.PublicKeySet.ParticipantId),
            keySetId = ContactClipboardCanonical.ParticipantIdText(value.PublicKeySet.KeySetId),
            receivePublicKey = ContactClipboardCanonical.Base64Url(value.PublicKeySet.ReceivePublicKey),
            signingPublicKey = ContactClipboardCanonical.Base64Url(value.PublicKeySet.SigningPublicKey),
            selfSignature = ContactClipboardCanonical.Base64Url(value.PublicKeySet.SelfSignature),
            keySetHash = ContactClipboardCanonical.Base64Url(value.PublicKeySet.Hash()),
            directoryRevision = value.DirectoryRevision,
            grantEpoch = value.GrantEpoch,
            state = value.State
        };

    /// <summary>
    /// Flattens a stored device grant into one JSON object, taking identity fields from the
    /// envelope's transcript and the epoch, hash, nonce and ciphertext from the envelope. The
    /// digest and creation time come from the stored wrapper.
    /// </summary>
    internal static object ProjectGrant(ContactClipboardStoredGrant value)
    {
        var envelope = value.Envelope;
        var transcript = envelope.Transcript;
        return new
        {
            relayDomain = transcript.RelayDomain,
            ownerParticipantId = ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId),
            joinRequestId = ContactClipboardCanonical.ParticipantIdText(transcript.JoinRequestId),
            grantingDeviceId = transcript.GrantingDeviceId,
            grantingDevicePublicKey = ContactClipboardCanonical.Base64Url(transcript.GrantingDevicePublicSpki),
            joiningDeviceId = transcript.JoiningDeviceId,
            joiningDevicePublicKey = ContactClipboardCanonical.Base64Url(transcript.JoiningDevicePublicSpki),
            grantEpoch = envelope.GrantEpoch,
            keySetHash = ContactClipboardCanonical.Base64Url(envelope.KeySetHash),
            nonce = ContactClipboardCanonical.Base64Url(envelope.Nonce),
            ciphertext = ContactClipboardCanonical.Base64Url(envelope.Ciphertext),
            envelopeDigest = ContactClipboardCanonical.Base64Url(value.EnvelopeDigest),
            createdAtUtc = value.CreatedAtUtc
        };
    }

    /// <summary>
    /// Builds the offer view for one viewing device. Header fields are always present. The
    /// sealed-content fields are added only while the payload has not been deleted. The viewer
    /// identity affects only the claim object.
    /// </summary>
    internal static object ProjectOffer(
        ContactClipboardOfferRecord value,
        string viewerUserId,
        string viewerDeviceId)
    {
        // The claim is shown only to the recipient's device that holds it: the recipient's user
        // id alone is never enough, and a shared delivery shows no claim at all.
        object? claim = null;
        // All four conditions must hold: the delivery is not shared, the user and device ids match
        // exactly under ordinal comparison, and a claim attempt id is stored.
        if (!ContactClipboardOfferStore.IsSharedDelivery(value)
            && string.Equals(value.RecipientUserId, viewerUserId, StringComparison.Ordinal)
            && string.Equals(value.ClaimDeviceId, viewerDeviceId, StringComparison.Ordinal)
            && value.ClaimAttemptId is { } viewerClaimAttemptId)
        {
            claim = new
            {
                applyAttemptId = ContactClipboardCanonical.ParticipantIdText(viewerClaimAttemptId),
                claimDeadlineUnixMs = value.ClaimDeadlineUnixMs
            };
        }
        // Unlike the claim, the receipt does not depend on who is viewing. It appears whenever an
        // applied time, a receipt signature and a claim attempt id are all stored, and it reuses
        // that claim attempt id as its applyAttemptId.
        object? receipt = null;
        if (value.ReceiptAppliedAtUnixMs is { } appliedAtUnixMs
            && value.ReceiptSignature is { } signature
            && value.ClaimAttemptId is { } claimAttemptId)
        {
            receipt = new
            {
                applyAttemptId = ContactClipboardCanonical.ParticipantIdText(claimAttemptId),
                appliedAtUnixMs,
                signature = ContactClipboardCanonical.Base64Url(signature),
                appliedFormat = ContactClipboardEnvelope.ResolveAppliedFormat(
                    value.Format,
                    value.ReceiptAppliedFormat)
            };
        }
        // The header holds the fields shared by both response shapes. When the payload still
        // exists, the fuller object below copies them out one by one so the crypto fields can sit
        // between them.
        var header = new
        {
            relayDomain = value.RelayDomain,
            offerId = ContactClipboardCanonical.ParticipantIdText(value.OfferId),
            senderParticipantId = ContactClipboardCanonical.ParticipantIdText(value.SenderParticipantId),
            recipientParticipantId = ContactClipboardCanonical.ParticipantIdText(value.RecipientParticipantId),
            senderKeySetHash = ContactClipboardCanonical.Base64Url(value.SenderKeySetHash),
            recipientKeySetHash = ContactClipboardCanonical.Base64Url(value.RecipientKeySetHash),
            createdAtUnixMs = value.CreatedAtUnixMs,
            expiresAtUnixMs = value.ExpiresAtUnixMs,
            format = value.Format,
            bundleLength = value.BundleLength,
            envelopeDigest = ContactClipboardCanonical.Base64Url(value.EnvelopeDigest),
            ciphertextLength = value.CiphertextLength,
            state = value.State,
            revision = value.Revision,
            claim,
            receipt
        };
        // After the payload is deleted, the ephemeral key, nonces, content digest, wrapped key and
        // sender signature are left out, and the client sees only metadata, claim and receipt.
        if (value.PayloadDeletedAtUtc is not null)
            return header;
        return new
        {
            header.relayDomain,
            header.offerId,
            header.senderParticipantId,
            header.recipientParticipantId,
            header.senderKeySetHash,
            header.recipientKeySetHash,
            header.createdAtUnixMs,
            header.expiresAtUnixMs,
            header.format,
            header.bundleLength,
            ephemeralPublicKey = ContactClipboardCanonical.Base64Url(value.EphemeralPublicKey),
            contentNonce = ContactClipboardCanonical.Base64Url(value.ContentNonce),
            contentDigest = ContactClipboardCanonical.Base64Url(value.ContentDigest),
            wrapNonce = ContactClipboardCanonical.Base64Url(value.WrapNonce),
            wrappedKey = ContactClipboardCanonical.Base64Url(value.WrappedKey),
            senderSignature = ContactClipboardCanonical.Base64Url(value.SenderSignature),
            header.envelopeDigest,
            header.ciphertextLength,
            header.state,
            header.revision,
            header.claim,
            header.receipt
        };
    }

    /// <summary>
    /// Turns an offer-create request plus the separately received content ciphertext into a sealed
    /// envelope. It returns true only when every field decodes, the content digest matches the
    /// ciphertext, the envelope validates its shape and its recomputed digest equals the digest the
    /// client sent. On any failure the result is null.
    /// </summary>
    internal static bool TryParseOffer(
        ContactClipboardOfferCreateRequest? payload,
        string relayDomain,
        byte[] contentCiphertext,
        out ContactClipboardSealedEnvelope? result)
    {
        result = null;
        // Cheap checks run first and short-circuit: the relay domain must match exactly, the three
        // ids must be canonical non-empty GUIDs, sender and recipient must differ, and both
        // timestamps must not exceed long.MaxValue. Each binary field must then decode to exactly
        // the stated byte count.
        if (payload is null
            || !string.Equals(payload.RelayDomain, relayDomain, StringComparison.Ordinal)
            || !TryParseCanonicalGuid(payload.OfferId, out var offerId)
            || !TryParseCanonicalGuid(payload.SenderParticipantId, out var sender)
            || !TryParseCanonicalGuid(payload.RecipientParticipantId, out var recipient)
            || sender == recipient
            || payload.CreatedAtUnixMs > long.MaxValue
            || payload.ExpiresAtUnixMs > long.MaxValue
            || !TryDecodeBase64Url(payload.SenderKeySetHash, 32, 32, out var senderHash)
            || !TryDecodeBase64Url(payload.RecipientKeySetHash, 32, 32, out var recipientHash)
            || !TryDecodeBase64Url(payload.EphemeralPublicKey, 65, 65, out var ephemeral)
            || !TryDecodeBase64Url(payload.ContentNonce, 12, 12, out var contentNonce)
            || !TryDecodeBase64Url(payload.ContentDigest, 32, 32, out var contentDigest)
            || !TryDecodeBase64Url(payload.WrapNonce, 12, 12, out var wrapNonce)
            || !TryDecodeBase64Url(payload.WrappedKey, 48, 48, out var wrappedKey)
            || !TryDecodeBase64Url(payload.SenderSignature, 64, 64, out var signature)
            || !TryDecodeBase64Url(payload.EnvelopeDigest, 32, 32, out var digest)
            || !CryptographicOperations.FixedTimeEquals(
                contentDigest,
                SHA256.HashData(contentCiphertext)))
            return false;
        // Construction and validation can throw. Only cryptographic, format and overflow
        // exceptions are turned into false; any other exception propagates to the endpoint.
        try
        {
            var header = new ContactClipboardOfferHeader(
                relayDomain,
                offerId,
                sender,
                recipient,
                senderHash,
                recipientHash,
                (ulong)payload.CreatedAtUnixMs,
                (ulong)payload.ExpiresAtUnixMs,
                payload.Format,
                payload.BundleLength);
            result = new ContactClipboardSealedEnvelope(
                header,
                ephemeral,
                contentNonce,
                contentCiphertext,
                wrapNonce,
                wrappedKey,
                signature);
            // Shape validation runs before the digest comparison, so Digest() is only computed
            // over an envelope that ValidateShape accepted.
            result.ValidateShape();
            // The recomputed envelope digest has to equal the one the client declared. A mismatch
            // clears the already built result so the caller never sees a half-accepted envelope.
            if (!CryptographicOperations.FixedTimeEquals(
                    result.Digest(),
                    digest))
            {
                result = null;
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or OverflowException)
        {
            result = null;
            return false;
        }
    }

    /// <summary>
    /// Whether this device may still prove its stored key for the clipboard's own key-management
    /// routes when the signed-body classifier refused: it holds the current key without a
    /// degradation flag or an unproven revival. A failure of the lookup itself is an outcome the
    /// classifier's caller translates.
    /// </summary>
    private static async Task<bool> OwnProofCanLiftAsync(
        string metadataDbPath,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken)
    {
        // Opens its own connection instead of joining a caller's transaction, which is why
        // MayProveAsync is given a null transaction below.
        await using DbConnection db = ServerDb.Create(metadataDbPath);
        await db.OpenAsync(cancellationToken);
        string? storedKey;
        await using (var read = db.CreateCommand())
        {
            read.CommandText =
                "SELECT e2e_public_key FROM devices WHERE id=@id AND user_id=@owner LIMIT 1;";
            read.AddParam("@id", deviceId);
            read.AddParam("@owner", ownerUserId);
            // The stored key is null when no device row matches both the device id and the owner,
            // when the column is NULL, or when the value is not a string. MayProveAsync receives
            // that null as it is.
            storedKey = await read.ExecuteScalarAsync(cancellationToken) as string;
        }
        // The current UTC time is passed in so the custody check judges the stored key against
        // this moment.
        return await DeviceCustodyProof.MayProveAsync(
            db,
            null,
            relayDomain,
            ownerUserId,
            deviceId,
            storedKey,
            DateTimeOffset.UtcNow,
            cancellationToken);
    }

    /// <summary>
    /// The refusal a store answers `unauthorized` with, re-read against the caller's custody.
    /// On a key-management route whose device still owes a custody proof:
    /// `contact_clipboard_device_key_proof_required` when the device's own proof can lift the
    /// suspension, otherwise `contact_clipboard_device_key_needs_approval`. Beyond that,
    /// `contact_clipboard_device_approval_required` when the caller's custody needs approval.
    /// A failed lookup answers a retryable 503; a damaged stored key set, like any other
    /// refusal, `401 unauthorized`.
    /// </summary>
    private static async Task<IResult> UnauthorizedOrApprovalRequiredAsync(
        string metadataDbPath,
        string relayDomain,
        AuthAccessValidation session,
        CancellationToken cancellationToken,
        bool keyManagement = false,
        bool attemptFreshJoinActivation = false,
        bool allowSelfDeviceRepair = true)
    {
        // Key-set routes ask with attemptFreshJoinActivation; a caller that allows no self
        // repair (offer create) never gets the key-proof codes.
        keyManagement = (keyManagement || attemptFreshJoinActivation) && allowSelfDeviceRepair;
        // Database errors anywhere in the classification become a retryable 503. A malformed
        // stored key set is logged and falls through to the plain 401 at the end.
        try
        {
            // The key-proof branch is checked before general approval custody, so a suspended
            // device on a key-management route gets one of the two key-specific codes and never
            // DeviceApprovalRequiredCode.
            if (keyManagement
                && await DeviceCustodyProof.IsRequiredAsync(
                    metadataDbPath,
                    session.UserId,
                    session.DeviceId,
                    cancellationToken))
            {
                // The suspension start is read only to be attached to the refusal report. The
                // choice between the two codes depends on OwnProofCanLiftAsync alone.
                var suspendedSince = await DeviceCustodyProof.ReadSuspendedSinceAsync(
                    metadataDbPath,
                    session.UserId,
                    session.DeviceId,
                    cancellationToken);
                // When the device cannot lift the suspension with its own stored key, it is told
                // another device must approve. When it can, it is told to prove its key. Both
                // answers are non-retryable 409s and both are reported with the suspension time.
                if (!await OwnProofCanLiftAsync(
                        metadataDbPath,
                        relayDomain,
                        session.UserId,
                        session.DeviceId,
                        cancellationToken))
                {
                    DeviceCustodyProof.ReportRefusal(
                        "[contact-clipboard] key management refused: the key on this device "
                            + "changed after an unproven revival and another device must approve it",
                        "contact_clipboard",
                        "contact-clipboard-key-management-needs-approval",
                        session.DeviceId,
                        suspendedSince,
                        DateTimeOffset.UtcNow);
                    return Error(
                        StatusCodes.Status409Conflict,
                        DeviceKeyNeedsApprovalCode,
                        retryable: false);
                }

                DeviceCustodyProof.ReportRefusal(
                    "[contact-clipboard] key management refused: an unproven revival "
                        + "suspended this device until it proves its key",
                    "contact_clipboard",
                    "contact-clipboard-key-management-needs-key-proof",
                    session.DeviceId,
                    suspendedSince,
                    DateTimeOffset.UtcNow);
                return Error(
                    StatusCodes.Status409Conflict,
                    DeviceKeyProofRequiredCode,
                    retryable: false);
            }
            // Reached on any route when no key-proof code was chosen. If custody says approval is
            // required the answer is a 409; any other custody value falls through to 401.
            if (await ContactClipboardOfferStore.ReadCallerCustodyAsync(
                    metadataDbPath,
                    relayDomain,
                    session.UserId,
                    session.DeviceId,
                    cancellationToken)
                == ContactClipboardCallerCustody.ApprovalRequired)
            {
                return Error(
                    StatusCodes.Status409Conflict,
                    DeviceApprovalRequiredCode,
                    retryable: false);
            }
        }
        catch (DbException ex)
        {
            Telemetry.CaptureError(
                "[contact-clipboard] custody classification of a refusal failed",
                ex);
            return Error(
                StatusCodes.Status503ServiceUnavailable,
                "temporarily_unavailable",
                retryable: true);
        }
        catch (Exception ex) when (ex is FormatException
            or CryptographicException or System.IO.InvalidDataException)
        {
            // The stored key set is damaged and the caller is answered 401, but the damage is
            // reported here rather than swallowed.
            Telemetry.CaptureNotice(
                "[contact-clipboard] custody classification of a refusal read a malformed key set ("
                    + ex.GetType().Name + "); answered 401",
                "contact_clipboard",
                new[] { "custody-classification-malformed-keyset" });
        }
        // The plain refusal for every case that none of the more specific codes matched, including
        // a damaged stored key set.
        return Error(StatusCodes.Status401Unauthorized, "unauthorized", retryable: false);
    }

    /// <summary>
    /// Only an Unauthorized outcome with allowApprovalRequired true goes to the async custody
    /// classification, and it is called with default flags, so it never checks key management.
    /// Every other outcome, and Unauthorized when approval answers are not allowed, goes through
    /// the synchronous mapping with the create flag.
    /// </summary>
    private static async Task<IResult> OfferRefusalAsync(
        ContactClipboardOfferResult result,
        AuthAccessValidation session,
        OfferDependencies dependencies,
        CancellationToken cancellationToken,
        bool create = false,
        bool allowApprovalRequired = true)
        => result.Mutation == ContactClipboardOfferMutation.Unauthorized && allowApprovalRequired
            ? await UnauthorizedOrApprovalRequiredAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session,
                cancellationToken)
            : OfferMutationError(result, create);

    /// <summary>
    /// On create, an invalid key means the request itself was bad, so it gets 400 and
    /// operation_conflict. On other routes it means the peer must rekey, so it gets rekey_required
    /// and state_conflict.
    /// The mapping is synchronous and never classifies custody, so Unauthorized answers 401
    /// whether or not the caller would allow an approval-required answer.
    /// </summary>
    private static IResult OfferMutationError(
        ContactClipboardOfferResult result, bool create = false, bool allowApprovalRequired = false)
        => result.Mutation switch
        {
            ContactClipboardOfferMutation.NotFound
                => Error(StatusCodes.Status404NotFound, "not_found", retryable: false),
            ContactClipboardOfferMutation.Unauthorized
                => Error(StatusCodes.Status401Unauthorized, "unauthorized", retryable: false),
            ContactClipboardOfferMutation.AlreadyClaimed
                => Error(StatusCodes.Status409Conflict, "already_claimed", retryable: false),
            ContactClipboardOfferMutation.Expired
                => Error(StatusCodes.Status410Gone, "offer_expired", retryable: false),
            ContactClipboardOfferMutation.KeyInvalid => create
                ? Error(
                    StatusCodes.Status400BadRequest,
                    "invalid_request",
                    retryable: false)
                : Error(StatusCodes.Status409Conflict, "rekey_required", retryable: false),
            ContactClipboardOfferMutation.Conflict
                => Error(
                    StatusCodes.Status409Conflict,
                    create ? "operation_conflict" : "state_conflict",
                    retryable: false),
            ContactClipboardOfferMutation.LimitReached
                => Error(StatusCodes.Status409Conflict, PendingLimitCode, retryable: false),
            ContactClipboardOfferMutation.PeerNeedsUpdate
                => Error(StatusCodes.Status409Conflict, EnvelopeV2UnsupportedCode, retryable: false),
            ContactClipboardOfferMutation.SharedDeliveryOnly
                => Error(StatusCodes.Status409Conflict, "shared_delivery_only", retryable: false),
            ContactClipboardOfferMutation.RateLimited
                => RateLimited(result.RetryAfterSeconds ?? 60),
            _ => Error(StatusCodes.Status503ServiceUnavailable, "temporarily_unavailable", retryable: true)
        };

    /// <summary>
    /// Wraps the retry-after seconds in a RateLimitedResult.
    /// </summary>
    private static IResult RateLimited(int retryAfterSeconds)
        => new RateLimitedResult(retryAfterSeconds);

    /// <summary>
    /// Validates a key-set upload and builds the public key set. It returns false unless the
    /// request states explicit owner intent, the expected directory revision is zero or more, the
    /// expected grant epoch is at least one, the relay domain matches, both ids are canonical
    /// GUIDs, both public keys decode to exactly 65 bytes and the self-signature to exactly 64.
    /// </summary>
    internal static bool TryParseKeySet(
        ContactClipboardKeySetPutRequest? payload,
        string relayDomain,
        out ContactClipboardPublicKeySet? result)
    {
        result = null;
        // ExpectedGrantEpoch uses a strict bound: 0 is refused, while ExpectedDirectoryRevision 0
        // is allowed, for example to expect an empty directory slot.
        if (payload is null
            || !payload.ExplicitOwnerIntent
            || payload.ExpectedDirectoryRevision < 0
            || payload.ExpectedGrantEpoch <= 0
            || !string.Equals(payload.RelayDomain, relayDomain, StringComparison.Ordinal)
            || !TryParseCanonicalGuid(payload.ParticipantId, out var participantId)
            || !TryParseCanonicalGuid(payload.KeySetId, out var keySetId)
            || !TryDecodeBase64Url(
                payload.ReceivePublicKey,
                65,
                65,
                out var receiveSpki)
            || !TryDecodeBase64Url(
                payload.SigningPublicKey,
                65,
                65,
                out var signingSpki)
            || !TryDecodeBase64Url(payload.SelfSignature, 64, 64, out var selfSignature))
            return false;
        try
        {
            result = new ContactClipboardPublicKeySet(
                relayDomain,
                participantId,
                keySetId,
                receiveSpki,
                signingSpki,
                selfSignature);
            // Validate can throw cryptographic or format exceptions. Those are caught and become
            // false with a null result, and other exception types propagate.
            result.Validate();
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            result = null;
            return false;
        }
    }

    /// <summary>
    /// Validates a device-grant upload against the join request named in the route. The body's join
    /// request id must equal the path id, and the grant epoch must be between 1 and long.MaxValue.
    /// Device public keys may be 80 to 160 bytes and the ciphertext 97 to 1024 bytes, while the
    /// key-set hash and nonce have exact lengths.
    /// </summary>
    internal static bool TryParseGrant(
        ContactClipboardDeviceGrantWire? payload,
        string relayDomain,
        Guid pathJoinRequestId,
        out ContactClipboardDeviceGrantEnvelope? result)
    {
        result = null;
        // Both device ids must pass ValidDeviceId, so a blank id, one longer than 128 characters
        // or one with surrounding whitespace refuses the whole grant.
        if (payload is null
            || !string.Equals(payload.RelayDomain, relayDomain, StringComparison.Ordinal)
            || !TryParseCanonicalGuid(payload.OwnerParticipantId, out var owner)
            || !TryParseCanonicalGuid(payload.JoinRequestId, out var joinRequestId)
            || joinRequestId != pathJoinRequestId
            || !ValidDeviceId(payload.GrantingDeviceId)
            || !ValidDeviceId(payload.JoiningDeviceId)
            || payload.GrantEpoch > long.MaxValue
            || payload.GrantEpoch == 0
            || !TryDecodeBase64Url(payload.GrantingDevicePublicKey, 80, 160, out var grantingSpki)
            || !TryDecodeBase64Url(payload.JoiningDevicePublicKey, 80, 160, out var joiningSpki)
            || !TryDecodeBase64Url(payload.KeySetHash, 32, 32, out var keySetHash)
            || !TryDecodeBase64Url(payload.Nonce, 12, 12, out var nonce)
            || !TryDecodeBase64Url(payload.Ciphertext, 97, 1024, out var ciphertext))
            return false;
        try
        {
            // The transcript is built from the already parsed GUIDs and the server's own relay
            // domain, not from the raw payload strings. The device ids are passed through as
            // given, since ValidDeviceId accepts them only unchanged.
            var transcript = new ContactClipboardDeviceGrantTranscript(
                relayDomain,
                owner,
                joinRequestId,
                payload.GrantingDeviceId,
                grantingSpki,
                payload.JoiningDeviceId,
                joiningSpki);
            result = new ContactClipboardDeviceGrantEnvelope(
                transcript,
                payload.GrantEpoch,
                keySetHash,
                nonce,
                ciphertext);
            // Only the envelope's shape is checked here. Unlike TryParseOffer, no digest supplied
            // by the client is compared.
            result.ValidateShape();
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            result = null;
            return false;
        }
    }

    /// <summary>Parses canonical unpadded URL-safe base64 within byte-length bounds without accepting
    /// whitespace, padding, standard alphabet substitutions or noncanonical lengths.</summary>
    private static bool TryDecodeBase64Url(
        string? value,
        int minLength,
        int maxLength,
        out byte[] decoded)
    {
        // The out value is empty on every false return, so callers never read partial bytes.
        decoded = [];
        // Rejects text longer than the padded base64 length of maxLength before decoding. For
        // maxLength 32 the limit is (34 / 3) * 4 = 44 characters, while a canonical 32-byte value
        // takes 43.
        if (string.IsNullOrWhiteSpace(value) || value.Length > ((maxLength + 2) / 3) * 4)
            return false;
        try
        {
            // Moves the text to the standard alphabet and restores padding so Convert can decode
            // it. A remainder of 1 can never be valid base64 and throws, which the catch turns
            // into false.
            var standard = value.Replace('-', '+').Replace('_', '/');
            standard = (standard.Length % 4) switch
            {
                2 => standard + "==",
                3 => standard + "=",
                0 => standard,
                _ => throw new FormatException()
            };
            // Convert.FromBase64String ignores whitespace and accepts input that already carried
            // '=' or used '+' and '/'. The exact round-trip comparison below is what rejects those
            // inputs.
            decoded = Convert.FromBase64String(standard);
            // Besides the byte bounds, re-encoding the decoded bytes through
            // ContactClipboardCanonical.Base64Url must reproduce the input exactly. For example,
            // "abc=" decodes, but it re-encodes without the '=', so the comparison fails and the
            // value is refused.
            return decoded.Length >= minLength
                && decoded.Length <= maxLength
                && string.Equals(
                    ContactClipboardCanonical.Base64Url(decoded),
                    value,
                    StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            decoded = [];
            return false;
        }
    }

    /// <summary>
    /// Accepts only the 36-character hyphenated form, written exactly as Guid.ToString("D") writes
    /// it, so uppercase hex, braces and the all-zero GUID are all refused.
    /// </summary>
    private static bool TryParseCanonicalGuid(string? value, out Guid parsed)
    {
        parsed = Guid.Empty;
        return value is { Length: 36 }
            && Guid.TryParseExact(value, "D", out parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts a join request id either as 32 hex digits ("N") or in hyphenated form ("D"). The
    /// text must read exactly as Guid formats that same form, so mixed-case or upper-case text is
    /// refused, and the all-zero GUID is refused as well.
    /// </summary>
    private static bool TryParseJoinRequestId(string? value, out Guid parsed)
    {
        parsed = Guid.Empty;
        if (value is not { Length: 32 or 36 }
            || !Guid.TryParseExact(value, value.Length == 32 ? "N" : "D", out parsed)
            || parsed == Guid.Empty)
            return false;
        var expectedTextFormat = value.Length == 32 ? "N" : "D";
        return string.Equals(value, parsed.ToString(expectedTextFormat), StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads the copied-clipboard body under a possibly lower size limit. It returns null when the
    /// limit can no longer be changed, and it restores the previous limit afterwards wherever the
    /// feature still allows writes.
    /// </summary>
    private static async Task<ContactClipboardCopiedRequest?> ReadCopiedPayloadAsync(
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        var features = request.HttpContext.Features;
        var requestBodySizeFeature = features.Get<IHttpMaxRequestBodySizeFeature>();
        // The authority limit comes from a feature the endpoint pipeline may attach. When the
        // server feature has no limit of its own, this value becomes the base limit.
        var authorityMaxBodySize = features.Get<IContactClipboardRequestBodySizeLimitFeature>()?.BodySizeLimit;
        var previousLimit = requestBodySizeFeature?.MaxRequestBodySize;
        // The server's current limit takes precedence. The authority limit is used only when the
        // server reports none, and with no limit from either source the body size is left as it
        // is.
        var settingsMaxBodySize = previousLimit ?? authorityMaxBodySize;
        if (requestBodySizeFeature is not null)
        {
            // A read-only size feature means the limit can no longer be changed for this request,
            // so the payload is refused instead of being read with an unchecked limit.
            if (requestBodySizeFeature.IsReadOnly)
                return null;
            if (settingsMaxBodySize is not null)
            {
                var projectedMaxBodySize = ContactClipboardEndpointAuthority
                    .ProjectedSettingsMaxBodySize(
                        settingsMaxBodySize.Value,
                        authorityMaxBodySize);
                // The projected value is applied only when it is smaller, so this step can lower
                // the limit but never raise it.
                if (projectedMaxBodySize < settingsMaxBodySize.Value)
                    requestBodySizeFeature.MaxRequestBodySize = projectedMaxBodySize;
            }
        }

        try
        {
            return await ReadPayloadAsync<ContactClipboardCopiedRequest>(
                request,
                cancellationToken);
        }
        finally
        {
            // Restores the limit that was in force before, including a null limit, but only where
            // the feature still accepts writes after the body was read.
            if (requestBodySizeFeature is not null && !requestBodySizeFeature.IsReadOnly)
                requestBodySizeFeature.MaxRequestBodySize = previousLimit;
        }
    }

    /// <summary>
    /// Deserializes the body with the shared wire JSON options. Malformed JSON, an unsupported
    /// media type and invalid-operation errors all become null, so callers treat them as an invalid
    /// request. Other bad-request errors, such as a different status code, propagate.
    /// </summary>
    private static async Task<T?> ReadPayloadAsync<T>(
        HttpRequest request,
        CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await request.ReadFromJsonAsync<T>(WireJson, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status415UnsupportedMediaType)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A device id must be non-blank, at most 128 characters and free of leading or trailing
    /// whitespace.
    /// </summary>
    private static bool ValidDeviceId(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length <= 128
            && string.Equals(value, value.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Compares stored standard base64 text with expected bytes in fixed time. Blank or undecodable
    /// stored text yields false, and so does a length mismatch, because FixedTimeEquals returns
    /// false for spans of different lengths.
    /// </summary>
    private static bool SameBase64(string? stored, ReadOnlySpan<byte> expected)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(stored), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Loads a join request owned by the given user inside the caller's transaction, matching only
    /// pending or approved rows. Any other status, an owner mismatch or no row gives null.
    /// </summary>
    private static async Task<DeviceJoinRequestRecord?> ReadJoinRequestAsync(
        DbConnection db,
        DbTransaction transaction,
        string ownerUserId,
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText =
            @"SELECT id, invite_id, account_user_id, joining_device_id, joining_device_name,
       joining_platform, joining_public_key, poll_token_hash, status, created_at_utc,
       decided_at_utc, decided_by_device_id, joining_e2e_public_key,
       poll_delivery_ciphertext, poll_delivery_nonce, bearer_bound
FROM device_join_requests
WHERE id=@request AND account_user_id=@owner AND status IN ('pending','approved')
LIMIT 1;";
        // The id is bound in the 32-digit "N" form, so rows are matched by that text form.
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        cmd.AddParam("@owner", ownerUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        // Timestamps are parsed from stored text. Text that does not parse throws a
        // FormatException out of this method.
        var decidedAt = reader.IsDBNull(10)
            ? (DateTimeOffset?)null
            : DateTimeOffset.Parse(reader.GetString(10));
        // Column ordinals follow the SELECT list above, so changing the query order requires
        // changing these indexes. Nullable columns 6 and 11 to 14 map to null, and the last two
        // record values are always false from this reader.
        return new DeviceJoinRequestRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8),
            DateTimeOffset.Parse(reader.GetString(9)),
            decidedAt,
            reader.IsDBNull(11) ? null : reader.GetString(11),
            reader.IsDBNull(12) ? null : reader.GetString(12),
            reader.IsDBNull(13) ? null : reader.GetString(13),
            reader.IsDBNull(14) ? null : reader.GetString(14),
            // A row without this column value is not a bearer-bound approver.
            !reader.IsDBNull(15) && Convert.ToInt64(reader.GetValue(15)) != 0L,
            false,
            false);
    }

    /// <summary>
    /// Returns the owning user id of a device inside the caller's transaction. The result is null
    /// when no device matches or the value is not a string.
    /// </summary>
    private static async Task<string?> ReadDeviceOwnerAsync(
        DbConnection db,
        DbTransaction transaction,
        string deviceId,
        CancellationToken cancellationToken)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT user_id FROM devices WHERE id=@device LIMIT 1;";
        cmd.AddParam("@device", deviceId);
        return await cmd.ExecuteScalarAsync(cancellationToken) as string;
    }

    /// <summary>
    /// Every error body has the shape { code, retryable }. The transient flag is folded into
    /// retryable, so either flag set yields retryable true.
    /// </summary>
    private static IResult Error(int statusCode, string code, bool retryable = false, bool transient = false)
        => Results.Json(new { code, retryable = retryable || transient }, statusCode: statusCode);

    /// <summary>
    /// Answered when the directory is not ready or the relay domain is blank. It is always a
    /// retryable 503.
    /// </summary>
    private static IResult DirectoryConfigurationUnavailable()
        => Error(503, "contact_directory_configuration_unavailable", retryable: true);
}
