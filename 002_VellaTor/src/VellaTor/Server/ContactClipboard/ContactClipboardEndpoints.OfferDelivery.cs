/*
 * Serves the sender's and recipient's side of clipboard offers after upload. Every handler runs
 * inside WithOfferDeviceAsync with requireEnabled set and answers a non-canonical offer ID with
 * 404. Each then validates its body or headers into exact shapes (32-byte claim tokens and
 * digests, 64-byte signatures) and lets ContactClipboardOfferStore decide the state change. The
 * claim issues the token that the content download and the copied receipt must later present
 * together with the same apply attempt ID. Store results other than the expected mutation are
 * turned into errors by OfferRefusalAsync or OfferMutationError.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// The offer routes after the upload: the sender's and recipient's lists, one offer, the
/// recipient device's claim, the sealed payload it downloads with its claim, and its signed
/// receipt once the content is copied. Every answer projects the offer for the calling device
/// (<see cref="ProjectOffer"/>); the relay never opens the payload.
/// </summary>
internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// This is both the default page size and the largest limit a caller may ask for.
    /// </summary>
    private const int DefaultOfferPageLimit = 100;

    /// <summary>GET /offers/incoming and /offers/sent: a page of offers, <c>{ items, nextCursor }</c>.</summary>
    internal static Task<IResult> ListOffersAsync(
        HttpRequest request,
        bool incoming,
        OfferDependencies dependencies,
        CancellationToken cancellationToken) =>
        WithOfferDeviceAsync(request, dependencies, requireEnabled: true, async session =>
        {
            var limit = DefaultOfferPageLimit;
            var limitText = (string?)request.Query["limit"];
            // An absent limit keeps 100. A present one must be plain digits in 1..100, since
            // NumberStyles.None rejects signs and spaces: "50" gives 50, while "0", "101", "+5"
            // and " 5" give 400.
            if (limitText is not null &&
                (!int.TryParse(limitText, NumberStyles.None, CultureInfo.InvariantCulture, out limit) ||
                 limit is < 1 or > DefaultOfferPageLimit))
            {
                return Error(StatusCodes.Status400BadRequest, "invalid_request");
            }
            ContactClipboardOfferPage page;
            try
            {
                // The cursor text goes to the store unparsed; a FormatException from the listing
                // is answered as invalid_request rather than a server error.
                page = await ContactClipboardOfferStore.ListAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    session.UserId,
                    incoming,
                    limit,
                    request.Query["cursor"],
                    cancellationToken);
            }
            catch (FormatException)
            {
                return Error(StatusCodes.Status400BadRequest, "invalid_request");
            }
            return Results.Json(new
            {
                items = page.Items.Select(offer => ProjectOffer(offer, session.UserId, session.DeviceId)).ToList(),
                nextCursor = page.NextCursor
            });
        });

    /// <summary>GET /offers/{offerId}: the offer, to its sender or its recipient.</summary>
    internal static Task<IResult> GetOfferAsync(
        HttpRequest request,
        string offerId,
        OfferDependencies dependencies,
        CancellationToken cancellationToken) =>
        WithOfferDeviceAsync(request, dependencies, requireEnabled: true, async session =>
        {
            // A malformed ID gets the same 404 as an offer that does not exist.
            if (!TryParseCanonicalGuid(offerId, out var parsedOfferId))
                return Error(StatusCodes.Status404NotFound, "not_found");
            var offer = await ContactClipboardOfferStore.LoadPartyOfferAsync(
                dependencies.MetadataDbPath, dependencies.RelayDomain, session.UserId, parsedOfferId, cancellationToken);
            // The lookup is made for this user, and a null result is answered 404.
            return offer is null
                ? Error(StatusCodes.Status404NotFound, "not_found")
                : Results.Json(ProjectOffer(offer, session.UserId, session.DeviceId));
        });

    /// <summary>
    /// POST /offers/{offerId}/claim <c>{ applyAttemptId, expectedRevision, expectedEnvelopeDigest }</c>:
    /// answers <c>{ offer, claimToken, applyAttemptId, claimDeadlineUnixMs }</c>; the token is
    /// handed out here only.
    /// </summary>
    internal static Task<IResult> ClaimOfferAsync(
        HttpRequest request,
        string offerId,
        OfferDependencies dependencies,
        CancellationToken cancellationToken) =>
        WithOfferDeviceAsync(request, dependencies, requireEnabled: true, async session =>
        {
            if (!TryParseCanonicalGuid(offerId, out var parsedOfferId))
                return Error(StatusCodes.Status404NotFound, "not_found");
            var payload = await ReadPayloadAsync<ContactClipboardClaimRequest>(request, cancellationToken);
            byte[]? expectedDigest = null;
            // ExpectedRevision must be positive and ApplyAttemptId a canonical GUID. The envelope
            // digest is optional, but when sent it must decode to exactly 32 bytes, so a 31-byte
            // digest is answered 400.
            if (payload is null ||
                payload.ExpectedRevision <= 0 ||
                !TryParseCanonicalGuid(payload.ApplyAttemptId, out var attemptId) ||
                (payload.ExpectedEnvelopeDigest is not null &&
                 !TryDecodeBase64Url(payload.ExpectedEnvelopeDigest, 32, 32, out expectedDigest)))
            {
                return Error(StatusCodes.Status400BadRequest, "invalid_request");
            }
            var result = await ContactClipboardOfferStore.ClaimAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session.UserId,
                session.DeviceId,
                parsedOfferId,
                attemptId,
                payload.ExpectedRevision,
                expectedDigest,
                DateTimeOffset.UtcNow,
                cancellationToken);
            // Any result other than Claimed with a token goes to OfferRefusalAsync, which is given
            // the session and dependencies to build the refusal.
            if (result.Mutation != ContactClipboardOfferMutation.Claimed || result.ClaimToken is null)
                return await OfferRefusalAsync(result, session, dependencies, cancellationToken);
            return Results.Json(new
            {
                offer = ProjectOffer(result.Offer, session.UserId, session.DeviceId),
                claimToken = ContactClipboardCanonical.Base64Url(result.ClaimToken),
                applyAttemptId = payload.ApplyAttemptId,
                claimDeadlineUnixMs = result.Offer.ClaimDeadlineUnixMs
            });
        });

    /// <summary>
    /// GET /offers/{offerId}/content with the claim in <see cref="ApplyAttemptHeader"/> and
    /// <see cref="ClaimTokenHeader"/>: the stored sealed payload, as it was uploaded.
    /// </summary>
    internal static Task<IResult> GetOfferContentAsync(
        HttpRequest request,
        string offerId,
        OfferDependencies dependencies,
        CancellationToken cancellationToken) =>
        WithOfferDeviceAsync(request, dependencies, requireEnabled: true, async session =>
        {
            if (!TryParseCanonicalGuid(offerId, out var parsedOfferId))
                return Error(StatusCodes.Status404NotFound, "not_found");
            // A missing or malformed attempt header or token header becomes null instead of a 400,
            // and the store then judges the claim.
            Guid? attemptId = TryParseCanonicalGuid(request.Headers[ApplyAttemptHeader].FirstOrDefault(), out var attempt)
                ? attempt : null;
            byte[]? claimToken = TryDecodeBase64Url(request.Headers[ClaimTokenHeader].FirstOrDefault(), 32, 32, out var token)
                ? token : null;
            var result = await ContactClipboardOfferStore.AuthorizeContentAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session.UserId,
                session.DeviceId,
                parsedOfferId,
                attemptId,
                claimToken,
                DateTimeOffset.UtcNow,
                cancellationToken);
            // Reading content must leave the offer unchanged; any other mutation result becomes
            // OfferMutationError's answer.
            if (result.Mutation != ContactClipboardOfferMutation.Unchanged)
                return OfferMutationError(result);
            Stream content;
            try
            {
                // A blob that is gone from storage is reported as an expired offer (410); other
                // read failures propagate.
                content = await dependencies.BlobStorage.OpenReadAsync(result.Offer.BlobName, cancellationToken);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return Error(StatusCodes.Status410Gone, "offer_expired");
            }
            // The payload is marked no-store, and its length comes from the stored ciphertext
            // length, not from the stream.
            request.HttpContext.Response.Headers.CacheControl = "no-store";
            request.HttpContext.Response.ContentLength = result.Offer.CiphertextLength;
            return Results.Stream(content, "application/octet-stream");
        });

    /// <summary>
    /// POST /offers/{offerId}/copied <c>{ applyAttemptId, claimToken, appliedAtUnixMs,
    /// receiptSignature, appliedFormat? }</c>: the signed receipt ends the offer "copied".
    /// </summary>
    internal static Task<IResult> MarkOfferCopiedAsync(
        HttpRequest request,
        string offerId,
        OfferDependencies dependencies,
        CancellationToken cancellationToken) =>
        WithOfferDeviceAsync(request, dependencies, requireEnabled: true, async session =>
        {
            if (!TryParseCanonicalGuid(offerId, out var parsedOfferId))
                return Error(StatusCodes.Status404NotFound, "not_found");
            ContactClipboardCopiedRequest? payload;
            try
            {
                // A body that fails JSON or format parsing is treated like a missing body and ends
                // as 400.
                payload = await ReadCopiedRequestAsync(request, cancellationToken);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException)
            {
                payload = null;
            }
            // A receipt needs a nonzero AppliedAtUnixMs, a canonical attempt GUID, a 32-byte claim
            // token and a 64-byte signature, all checked before the store is called.
            if (payload is null ||
                payload.AppliedAtUnixMs == 0 ||
                !TryParseCanonicalGuid(payload.ApplyAttemptId, out var attemptId) ||
                !TryDecodeBase64Url(payload.ClaimToken, 32, 32, out var claimToken) ||
                !TryDecodeBase64Url(payload.ReceiptSignature, 64, 64, out var signature))
            {
                return Error(StatusCodes.Status400BadRequest, "invalid_request");
            }
            var result = await ContactClipboardOfferStore.MarkCopiedAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session.UserId,
                session.DeviceId,
                parsedOfferId,
                attemptId,
                claimToken,
                payload.AppliedAtUnixMs,
                signature,
                payload.AppliedFormat,
                DateTimeOffset.UtcNow,
                cancellationToken);
            // Copied and Unchanged both answer with the projected offer; every other mutation
            // becomes an error.
            return result.Mutation is ContactClipboardOfferMutation.Copied or ContactClipboardOfferMutation.Unchanged
                ? Results.Json(ProjectOffer(result.Offer, session.UserId, session.DeviceId))
                : OfferMutationError(result);
        });
}
