/*
 * Accepts a contact-clipboard offer sent as multipart/form-data: a JSON "metadata" part followed
 * by one "content" part holding the ciphertext. CreateOfferAsync checks the request size first and
 * takes 16-byte probe reservations on the user quota and the global staged cap. It then parses the
 * metadata, confirms the sender's custody, swaps the probes for full-size reservations, reads the
 * exact ciphertext and asks the offer store to begin a generation. StoreAndFinalizeOfferAsync gets
 * a writer token, streams the bytes through staged blob storage, checks the stored length and
 * finalizes the row. If a step fails after a token is issued, the generation is deleted, and the
 * row is marked failed only once that deletion is confirmed.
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
    /// <summary>
    /// Every reservation taken here is held in a local that the finally block disposes, so each
    /// early return releases whatever quota was claimed up to that point.
    /// </summary>
    internal static async Task<IResult> CreateOfferAsync(
        HttpRequest request,
        AuthAccessValidation session,
        OfferDependencies dependencies,
        CancellationToken cancellationToken)
    {
        // A null ContentLength also matches "is not > 0", so requests without a declared length
        // (for example, chunked ones) are refused before any body is read.
        if (request.ContentLength is not > 0 ||
            request.ContentLength > ContactClipboardEndpoints.MaxOfferRequestBytes ||
            !request.HasFormContentType)
        {
            // Only a declared length over the limit gets 413; a missing or zero length, or a
            // non-form content type, gets 400.
            return request.ContentLength > ContactClipboardEndpoints.MaxOfferRequestBytes
                ? Error(413, "payload_too_large")
                : Error(400, "invalid_request");
        }
        var user = await dependencies.GetUserById(dependencies.MetadataDbPath, session.UserId);
        if (user is null)
        {
            return Error(404, "not_found");
        }

        // The effective quota is computed once and reused by both the probe and the full-size user
        // reservation, so they are checked against the same limit.
        var effectiveQuota = dependencies.GetEffectiveQuotaBytes(
            user,
            dependencies.MaxTotalStagedBytes);
        // The 16-byte probe matches the minimum content length accepted by the preamble reader, so
        // a user already at quota is refused before the body is parsed. The callbacks give the
        // ledger the user's current share-link and quota byte counts from the metadata database.
        var probeUserReservation = await dependencies.UserQuotaLedger.TryReserveAsync(
            session.UserId,
            16,
            ct => dependencies.GetUserShareLinkBytes(
                dependencies.MetadataDbPath,
                session.UserId,
                ct),
            effectiveQuota,
            ct => dependencies.GetUserQuotaBytes(
                dependencies.MetadataDbPath,
                session.UserId,
                ct));
        // These are declared outside the try so the finally block can reach all of them, whichever
        // step returns early.
        StagedCapReservation? probeGlobalReservation = null;
        ContactClipboardOfferMultipartPreamble? preamble;
        ContactClipboardOfferRecord? existing = null;
        QuotaReservation? userReservation = null;
        StagedCapReservation? globalReservation = null;
        try
        {
            // The ledger signals refusal with null, which is answered as rate limiting with a
            // 60-second retry hint rather than as a quota error.
            if (probeUserReservation is null)
            {
                request.HttpContext.Response.Headers.RetryAfter = "60";
                return RateLimited(60);
            }

            // The global probe is checked against MaxTotalStagedBytes, using the committed payload
            // byte total read from the metadata database.
            probeGlobalReservation = await dependencies.StagedCapLedger.TryReserveAsync(
                16,
                dependencies.MaxTotalStagedBytes,
                ct => dependencies.GetGlobalCommittedPayloadBytes(
                    dependencies.MetadataDbPath,
                    ct));
            if (probeGlobalReservation is null)
            {
                request.HttpContext.Response.Headers.RetryAfter = "60";
                return RateLimited(60);
            }

            try
            {
                // This consumes only the metadata part and the content part's headers; the
                // ciphertext body stays unread on the returned reader.
                preamble = await ReadOfferMultipartPreambleAsync(request, cancellationToken);
            }
            catch (BadHttpRequestException tooLarge) when (tooLarge.StatusCode == StatusCodes.Status413PayloadTooLarge)
            {
                // A 413 raised by the server's body limits while reading multipart is kept as 413
                // instead of being folded into a generic 400.
                return Error(413, "payload_too_large");
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                return Error(400, "invalid_request");
            }
            if (preamble is null)
            {
                return Error(400, "invalid_request");
            }
            // The preamble already limits the declared length to int range; this applies the
            // tighter ciphertext limit before anything is allocated for the content.
            if (preamble.ContentLength > ContactClipboardEndpoints.MaxContentCiphertextBytes)
            {
                return Error(413, "payload_too_large");
            }
            // Both identifiers must be canonical GUID text, and the sender key-set hash must
            // decode from base64url to exactly 32 bytes.
            if (!TryParseCanonicalGuid(preamble.Metadata.OfferId, out var candidateOfferId) ||
                !TryParseCanonicalGuid(preamble.Metadata.SenderParticipantId, out var bodySenderParticipantId) ||
                !TryDecodeBase64Url(preamble.Metadata.SenderKeySetHash, 32, 32, out var bodySenderKeySetHash))
            {
                return Error(400, "invalid_request");
            }

            bool senderCurrent;
            try
            {
                // Ties the authenticated user and device to the sender participant and key-set
                // hash claimed in the body; a database failure becomes a transient 503.
                senderCurrent = await ContactClipboardOfferStore.HasCurrentSenderCustodyAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    session.UserId,
                    session.DeviceId,
                    bodySenderParticipantId,
                    bodySenderKeySetHash,
                    cancellationToken);
            }
            catch (DbException ex)
            {
                Telemetry.CaptureError("[contact-clipboard] sender custody lookup failed", ex);
                return Error(503, "temporarily_unavailable", transient: true);
            }
            if (!senderCurrent)
            {
                // Self-device repair is disabled here, so the helper decides only between an
                // unauthorized and an approval-required answer.
                return await UnauthorizedOrApprovalRequiredAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    session,
                    cancellationToken,
                    allowSelfDeviceRepair: false);
            }

            // An offer with the same id already owned by this user decides whether reservations
            // are needed and which blob name is reused.
            existing = await ContactClipboardOfferStore.LoadOwnedOfferAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session.UserId,
                candidateOfferId,
                cancellationToken);
            // The probes are released before the full-size reservations are requested, so their 16
            // bytes are not held against the same limits at the same time.
            probeGlobalReservation.Dispose();
            probeUserReservation.Dispose();

            // Only a new offer or one still in "staging" reserves bytes; a retry of an offer
            // already past staging proceeds without any reservation.
            var requiresReservations = existing is null ||
                string.Equals(existing.State, "staging", StringComparison.Ordinal);
            if (requiresReservations)
            {
                // The full reservation uses the declared content length, for example 4096 bytes
                // for a content part whose Content-Length header is 4096.
                userReservation = await dependencies.UserQuotaLedger.TryReserveAsync(
                    session.UserId,
                    preamble.ContentLength,
                    ct => dependencies.GetUserShareLinkBytes(
                        dependencies.MetadataDbPath,
                        session.UserId,
                        ct),
                    effectiveQuota,
                    ct => dependencies.GetUserQuotaBytes(
                        dependencies.MetadataDbPath,
                        session.UserId,
                        ct));
                if (userReservation is null)
                {
                    request.HttpContext.Response.Headers.RetryAfter = "60";
                    return RateLimited(60);
                }
                globalReservation = await dependencies.StagedCapLedger.TryReserveAsync(
                    preamble.ContentLength,
                    dependencies.MaxTotalStagedBytes,
                    ct => dependencies.GetGlobalCommittedPayloadBytes(
                        dependencies.MetadataDbPath,
                        ct));
                if (globalReservation is null)
                {
                    request.HttpContext.Response.Headers.RetryAfter = "60";
                    return RateLimited(60);
                }
            }

            // Scratch space is reserved only when blob storage is local; the using disposes it
            // when the method returns, and a refused reservation becomes 507.
            using var physicalReservation = dependencies.UploadScratchReservationFactory.HasLocalBlobStorage
                ? dependencies.UploadScratchReservationFactory.TryReserve(0, 0, preamble.ContentLength)
                : null;
            if (dependencies.UploadScratchReservationFactory.HasLocalBlobStorage &&
                physicalReservation is null)
            {
                return Error(507, "relay_storage_pressure", transient: true);
            }

            // Reads exactly the declared number of bytes; a shorter or longer content part yields
            // null.
            var content = await ReadExactSectionAsync(
                preamble.ContentSection.Body,
                preamble.ContentLength,
                cancellationToken);
            // The content part must be the last section, and TryParseOffer must build an envelope
            // that is valid for this relay domain.
            if (content is null || await preamble.Reader.ReadNextSectionAsync(cancellationToken) is not null ||
                !TryParseOffer(preamble.Metadata, dependencies.RelayDomain, content, out var envelope))
            {
                return Error(400, "invalid_request");
            }

            string blobName;
            ContactClipboardOfferResult preflight;
            try
            {
                // Preserve an existing generation; a new generation uses a
                // collision-free key.
                blobName = existing?.BlobName ?? $"contact-clipboard/{envelope.Header.SenderParticipantId:N}/{envelope.Header.OfferId:D}.bin";
                // BeginCreateAsync records or matches the generation for this envelope and blob
                // name and reports the outcome as a mutation plus the current offer row.
                preflight = await ContactClipboardOfferStore.BeginCreateAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    session.UserId,
                    session.DeviceId,
                    envelope,
                    blobName,
                    DateTimeOffset.UtcNow,
                    cancellationToken);
            }
            catch (DbException ex)
            {
                Telemetry.CaptureError("[contact-clipboard] beginning an offer generation failed", ex);
                return Error(503, "temporarily_unavailable", transient: true);
            }

            // A replay of an offer that has already left staging is answered with the stored offer
            // and a 200, without reading storage again.
            if (preflight.Mutation == ContactClipboardOfferMutation.Unchanged &&
                preflight.Offer is not null &&
                !string.Equals(preflight.Offer.State, "staging", StringComparison.Ordinal))
            {
                return Results.Json(ProjectOffer(preflight.Offer, session.UserId, session.DeviceId));
            }

            // Rate-limited transitions retain their client retry hint.
            if (preflight.Mutation is not ContactClipboardOfferMutation.Inserted
                and not ContactClipboardOfferMutation.AlreadyPresent)
            {
                // The store's own retry hint is used when it supplies one; otherwise 60 seconds is
                // sent.
                if (preflight.Mutation is ContactClipboardOfferMutation.RateLimited)
                {
                    request.HttpContext.Response.Headers.RetryAfter =
                        (preflight.RetryAfterSeconds ?? 60).ToString();
                }
                // Any outcome other than Inserted or AlreadyPresent is turned into a refusal
                // response, and approval-required answers are allowed on this path.
                return await OfferRefusalAsync(
                    preflight,
                    session,
                    dependencies,
                    cancellationToken,
                    allowApprovalRequired: true);
            }
            // A successful mutation without an offer row cannot be projected, so it is treated as
            // a transient failure.
            if (preflight.Offer is null)
            {
                return Error(503, "temporarily_unavailable", transient: true);
            }
            // When the store reports the offer in staging, the in-memory reservations are released
            // and nulled before the upload, so the finally block does not dispose them again; in
            // other states they stay held until the upload returns.
            if (string.Equals(preflight.Offer.State, "staging", StringComparison.Ordinal))
            {
                if (userReservation is not null)
                {
                    userReservation.Dispose();
                    userReservation = null;
                }
                if (globalReservation is not null)
                {
                    globalReservation.Dispose();
                    globalReservation = null;
                }
            }
            // Blob I/O and finalization happen in the method below; any reservations still held
            // are released by the finally block once it returns.
            return await StoreAndFinalizeOfferAsync(
                envelope,
                session,
                dependencies,
                cancellationToken);
        }
        finally
        {
            // Reservations are disposed in reverse order of acquisition; the ones already nulled
            // are skipped.
            globalReservation?.Dispose();
            userReservation?.Dispose();
            probeGlobalReservation?.Dispose();
            probeUserReservation?.Dispose();
        }
    }

    /// <summary>
    /// Runs in this order: get a writer token, open a staged blob session, bind that session to the
    /// token, upload and commit, check the stored length, then finalize the metadata row. Rollback
    /// uses the tracked token, name and session, and it runs only while storage has not committed.
    /// </summary>
    internal static async Task<IResult> StoreAndFinalizeOfferAsync(
        ContactClipboardSealedEnvelope envelope,
        AuthAccessValidation session,
        OfferDependencies dependencies,
        CancellationToken cancellationToken)
    {
        // The staged write protocol needs IStagedBlobStorage; other storage backends are answered
        // with a transient 503.
        if (dependencies.BlobStorage is not IStagedBlobStorage storage)
        {
            return Error(503, "temporarily_unavailable", transient: true);
        }

        // These record how far the write got so the catch blocks know what to roll back; once
        // storageCommitted is true, the committed blob is never deleted there.
        string? writerToken = null;
        string? blobName = null;
        string? storageSessionId = null;
        var storageCommitted = false;
        try
        {
            // The envelope digest is passed along with the offer id; only an Unchanged result
            // issues the writer token and blob name this method needs.
            var prepared = await ContactClipboardOfferStore.AcquireStagingWriteAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session.UserId,
                session.DeviceId,
                envelope.Header.OfferId,
                envelope.Digest(),
                DateTimeOffset.UtcNow,
                cancellationToken);
            if (prepared.Mutation != ContactClipboardOfferMutation.Unchanged)
            {
                return await OfferRefusalAsync(
                    prepared,
                    session,
                    dependencies,
                    cancellationToken,
                    allowApprovalRequired: true);
            }
            // A missing token or name throws into the general catch; writerToken is still null for
            // a missing token, so no cleanup runs and the client gets 503.
            writerToken = prepared.StagingWriterToken
                ?? throw new InvalidOperationException("Staging writer token was not issued.");
            blobName = prepared.StagingBlobName
                ?? throw new InvalidOperationException("Staging blob generation was not issued.");

            // Blob I/O shares the request token plus a timeout. When only the timeout fires, the
            // cancellation filter below is false, so the general catch handles it and returns 503
            // after cleanup.
            using var blobIoCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            blobIoCts.CancelAfter(ContactClipboardEndpoints.StagingBlobIoTimeout);
            // The storage session id returned here is kept so a later abort can target this exact
            // session.
            storageSessionId = await storage.BeginStagedWriteAsync(
                blobName,
                blobIoCts.Token);
            // Binding fails if the staging row no longer belongs to this writer token. The abort
            // and failure mark then use CancellationToken.None, so they still run if the client
            // disconnects, and the client gets 409.
            var sessionBound = await ContactClipboardOfferStore.BindStagingSessionAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                envelope.Header.OfferId,
                writerToken,
                storageSessionId,
                DateTimeOffset.UtcNow,
                blobIoCts.Token);
            if (!sessionBound)
            {
                await storage.AbortStagedWriteAsync(blobName, storageSessionId, CancellationToken.None);
                await ContactClipboardOfferStore.MarkStagingFailedAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    envelope.Header.OfferId,
                    writerToken,
                    DateTimeOffset.UtcNow,
                    CancellationToken.None);
                return Error(409, "state_conflict");
            }
            // Uploads from a read-only stream over the in-memory ciphertext and commits using the
            // ETag returned by the upload.
            await using (var content = new MemoryStream(envelope.ContentCiphertext, writable: false))
            {
                var etag = await storage.UploadStagedWriteAsync(
                    blobName,
                    storageSessionId,
                    content,
                    blobIoCts.Token);
                await storage.CommitStagedWriteAsync(blobName, storageSessionId, etag, blobIoCts.Token);
            }
            // Set directly after commit, so any later failure leaves the committed blob in place.
            storageCommitted = true;
            // The committed blob must report exactly the ciphertext length; a mismatch throws into
            // the general catch, which returns 503 without deleting, since storage has committed.
            var descriptor = await dependencies.BlobStorage.GetDescriptorAsync(blobName, blobIoCts.Token);
            if (descriptor is null || descriptor.LengthBytes != envelope.ContentCiphertext.Length)
            {
                throw new IOException("Stored Contact Clipboard payload length mismatch.");
            }

            // Finalization ignores the request token, so bytes already committed are not left
            // without a finalized row because the client went away.
            var result = await ContactClipboardOfferStore.FinalizeCreateAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session.UserId,
                session.DeviceId,
                envelope.Header.OfferId,
                envelope.ContentCiphertext.Length,
                writerToken,
                DateTimeOffset.UtcNow,
                CancellationToken.None);
            // The pattern "Inserted or AlreadyPresent" is tested as one unit, and the && then
            // requires an offer row to be present.
            if (result.Mutation is ContactClipboardOfferMutation.Inserted
                or ContactClipboardOfferMutation.AlreadyPresent &&
                result.Offer is not null)
            {
                // Notifications go only for newly inserted offers, and only when both push
                // dependencies are configured.
                if (result.Mutation == ContactClipboardOfferMutation.Inserted &&
                    dependencies.PushSender is not null &&
                    dependencies.GetUserDevicesWithPushTokens is not null)
                {
                    // Notification runs in the background without being awaited and without the
                    // request token, so it neither delays nor fails this response.
                    _ = Task.Run(() => ContactClipboardNotifications.NotifyOfferCreatedAsync(
                        dependencies.MetadataDbPath,
                        result.Offer,
                        dependencies.PushSender,
                        dependencies.GetUserDevicesWithPushTokens,
                        dependencies.ReportPushFailure));
                }
                // An inserted offer gets 201; an offer already present gets 200 with the same
                // projection.
                return Results.Json(
                    ProjectOffer(result.Offer, session.UserId, session.DeviceId),
                    statusCode: result.Mutation == ContactClipboardOfferMutation.Inserted
                        ? StatusCodes.Status201Created
                        : StatusCodes.Status200OK);
            }

            // Finalization refused a blob that is already committed, so that generation is deleted
            // explicitly here.
            var cleanupCommitted = await AbortAndDeleteGenerationAsync(
                storage,
                blobName,
                storageSessionId,
                CancellationToken.None);
            // The row is marked failed only when deletion is confirmed; otherwise the remaining
            // bytes stay counted.
            if (cleanupCommitted)
            {
                await ContactClipboardOfferStore.MarkStagingFailedAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    envelope.Header.OfferId,
                    writerToken,
                    DateTimeOffset.UtcNow,
                    CancellationToken.None);
            }
            return await OfferRefusalAsync(
                result,
                session,
                dependencies,
                cancellationToken,
                allowApprovalRequired: true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cleanup is needed only when a token was issued and storage has not committed; the
            // exception is rethrown after the row is marked failed.
            if (!storageCommitted && writerToken is not null &&
                await AbortAndDeleteGenerationAsync(storage, blobName, storageSessionId, CancellationToken.None))
            {
                await ContactClipboardOfferStore.MarkStagingFailedAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    envelope.Header.OfferId,
                    writerToken,
                    DateTimeOffset.UtcNow,
                    CancellationToken.None);
            }
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged, rolled back under the same conditions as cancellation,
            // and reported as a transient 503.
            Telemetry.CaptureError("[contact-clipboard] staging an offer failed; the send is rolled back and the sender is told to retry", ex);
            if (!storageCommitted && writerToken is not null &&
                await AbortAndDeleteGenerationAsync(storage, blobName, storageSessionId, CancellationToken.None))
            {
                await ContactClipboardOfferStore.MarkStagingFailedAsync(
                    dependencies.MetadataDbPath,
                    dependencies.RelayDomain,
                    envelope.Header.OfferId,
                    writerToken,
                    DateTimeOffset.UtcNow,
                    CancellationToken.None);
            }
            return Error(503, "temporarily_unavailable", transient: true);
        }
    }

    /// <summary>
    /// Returns true when no generation remains: either no name was ever issued, or deletion
    /// succeeded and a later existence check finds nothing. Returns false when the blob still
    /// exists or any step throws. Callers mark the row failed only on true.
    /// </summary>
    private static async Task<bool> AbortAndDeleteGenerationAsync(
        IStagedBlobStorage storage,
        string? blobName,
        string? storageSessionId,
        CancellationToken cancellationToken)
    {
        // A request that fails before a name was issued has no physical
        // generation to preserve or repair.
        if (string.IsNullOrWhiteSpace(blobName))
        {
            return true;
        }
        try
        {
            // Abort is sent only when a storage session was opened; deletion is attempted either
            // way.
            if (!string.IsNullOrWhiteSpace(storageSessionId))
            {
                await storage.AbortStagedWriteAsync(blobName, storageSessionId, cancellationToken);
            }
            await storage.DeleteIfExistsAsync(blobName, cancellationToken);
            // Checking existence after the delete confirms removal, instead of trusting that the
            // delete call succeeded.
            var exists = await storage.ExistsAsync(blobName, cancellationToken);
            if (exists)
            {
                Telemetry.CaptureError(
                    "[contact-clipboard] staged offer generation remains after deletion; retained-byte accounting stays active",
                    new IOException("Contact Clipboard payload still exists after deletion."));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // The caller withholds DB staging-failure only for this definitive
            // false result.
            Telemetry.CaptureError("[contact-clipboard] aborting a staged offer generation failed; staged bytes are orphaned", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns null for any malformed preamble, and the caller maps null to 400. The reader allows
    /// at most 8 headers and 2048 header bytes per section, and caps each section body at the
    /// ciphertext limit.
    /// </summary>
    private static async Task<ContactClipboardOfferMultipartPreamble?> ReadOfferMultipartPreambleAsync(
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        if (!MediaTypeHeaderValue.TryParse((StringSegment)request.ContentType, out var media) ||
            !string.Equals(media.MediaType.Value, "multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Quotes around the boundary are removed; an empty boundary, or one longer than 70
        // characters, is rejected.
        var boundary = HeaderUtilities.RemoveQuotes(media.Boundary).Value;
        if (string.IsNullOrWhiteSpace(boundary) || boundary.Length > 70)
        {
            return null;
        }

        var reader = new MultipartReader(boundary, request.Body)
        {
            HeadersCountLimit = 8,
            HeadersLengthLimit = 2048,
            BodyLengthLimit = ContactClipboardEndpoints.MaxContentCiphertextBytes
        };
        // The first section must be form-data named "metadata" with no file name, and its body
        // must be between 1 and 16384 bytes.
        var metadataSection = await reader.ReadNextSectionAsync(cancellationToken);
        if (!IsNamedFormSection(metadataSection, "metadata", allowFileName: false) ||
            await ReadBoundedSectionAsync(metadataSection!.Body, 16 * 1024, cancellationToken) is not { Length: > 0 } metadataBytes)
        {
            return null;
        }

        ContactClipboardOfferCreateRequest? metadata;
        try
        {
            // Invalid JSON returns null, and so does a body that is the JSON literal null.
            metadata = JsonSerializer.Deserialize<ContactClipboardOfferCreateRequest>(metadataBytes, ContactClipboardEndpoints.WireJson);
        }
        catch (JsonException)
        {
            return null;
        }
        if (metadata is null)
        {
            return null;
        }

        // The second section must be named "content" and may carry a file name. It must have
        // exactly one Content-Length value made only of digits, from 16 to int.MaxValue;
        // NumberStyles.None rejects " 100" and "-5".
        var contentSection = await reader.ReadNextSectionAsync(cancellationToken);
        if (contentSection is null ||
            !IsNamedFormSection(contentSection, "content", allowFileName: true) ||
            contentSection.Headers is null ||
            !contentSection.Headers.TryGetValue(HeaderNames.ContentLength, out var contentLengthValues) ||
            contentLengthValues.Count != 1 ||
            !long.TryParse(
                contentLengthValues[0],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var contentLength) ||
            contentLength is < 16 or > int.MaxValue)
        {
            return null;
        }
        // The reader and the content section are returned unread, so the caller can stream the
        // body; the checked cast cannot overflow given the bound above.
        return new ContactClipboardOfferMultipartPreamble(
            metadata,
            reader,
            contentSection,
            checked((int)contentLength));
    }

    /// <summary>
    /// The disposition type is matched without regard to case, but the unquoted field name must
    /// match exactly; when file names are disallowed, both filename and filename* must be empty.
    /// </summary>
    private static bool IsNamedFormSection(
        MultipartSection? section,
        string expectedName,
        bool allowFileName)
    {
        if (section is null ||
            !ContentDispositionHeaderValue.TryParse((StringSegment)section.ContentDisposition, out var disposition) ||
            !string.Equals(disposition.DispositionType.Value, "form-data", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                HeaderUtilities.RemoveQuotes(disposition.Name).Value,
                expectedName,
                StringComparison.Ordinal))
        {
            return false;
        }
        return allowFileName ||
            string.IsNullOrEmpty(HeaderUtilities.RemoveQuotes(disposition.FileName).Value) &&
            string.IsNullOrEmpty(HeaderUtilities.RemoveQuotes(disposition.FileNameStar).Value);
    }

    private static async Task<byte[]?> ReadBoundedSectionAsync(
        Stream input,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        // One extra byte of capacity lets the loop detect a body longer than the limit; with
        // maxBytes 16384, a 16385th byte makes the result null.
        var value = new byte[maxBytes + 1];
        var count = 0;
        while (true)
        {
            var read = await input.ReadAsync(value.AsMemory(count), cancellationToken);
            if (read == 0)
            {
                // Returns a copy of only the bytes read; an empty section gives an empty array,
                // which the caller rejects.
                return count <= maxBytes ? value[..count] : null;
            }
            count += read;
            if (count > maxBytes)
            {
                return null;
            }
        }
    }

    private static async Task<byte[]?> ReadExactSectionAsync(
        Stream input,
        int length,
        CancellationToken cancellationToken)
    {
        // Lengths are bounded before this point and each successful read
        // overwrites the returned prefix; clearing a large upload preamble
        // would only add O(body) work and cannot protect this allocation.
        var content = GC.AllocateUninitializedArray<byte>(length);
        // A stream that ends before the declared length returns null rather than a partially
        // filled array.
        var offset = 0;
        while (offset < content.Length)
        {
            var read = await input.ReadAsync(content.AsMemory(offset), cancellationToken);
            if (read == 0)
            {
                return null;
            }
            offset += read;
        }
        // One extra read must report end of stream; with a declared length of 100, a 101-byte
        // section returns null.
        var terminator = new byte[1];
        return await input.ReadAsync(terminator, cancellationToken) == 0 ? content : null;
    }

    /// <summary>
    /// Shared by the recall and decline routes; the recall flag is passed through to the store. It
    /// runs without the feature-enabled check.
    /// </summary>
    private static async Task<IResult> PendingTransitionAsync(
        HttpRequest request,
        string offerId,
        bool recall,
        OfferDependencies dependencies,
        CancellationToken cancellationToken)
    {
        return await WithOfferDeviceAsync(request, dependencies, requireEnabled: false, async session =>
        {
            // An id that is not a canonical GUID is answered as not found rather than as a bad
            // request.
            if (!TryParseCanonicalGuid(offerId, out var parsedOfferId))
            {
                return Error(404, "not_found");
            }
            var payload = await ReadPayloadAsync<ContactClipboardRevisionRequest>(request, cancellationToken);
            // The expected revision must be positive; it is passed to the store together with the
            // transition.
            if (payload is null || payload.ExpectedRevision <= 0)
            {
                return Error(400, "invalid_request");
            }
            var result = await ContactClipboardOfferStore.TransitionPendingAsync(
                dependencies.MetadataDbPath,
                dependencies.RelayDomain,
                session.UserId,
                parsedOfferId,
                payload.ExpectedRevision,
                recall,
                DateTimeOffset.UtcNow,
                cancellationToken);
            // As above, the three mutation patterns are tested together before the && requires an
            // offer row; anything else goes to the mutation error mapping, with approval-required
            // disabled.
            return result.Mutation is ContactClipboardOfferMutation.Unchanged
                    or ContactClipboardOfferMutation.Recalled
                    or ContactClipboardOfferMutation.Declined &&
                result.Offer is not null
                    ? Results.Json(ProjectOffer(result.Offer, session.UserId, session.DeviceId))
                    : OfferMutationError(result, allowApprovalRequired: false);
        });
    }

    /// <summary>
    /// Authenticates before the enabled check, so an unauthenticated caller gets 401 even when the
    /// feature is disabled.
    /// </summary>
    private static async Task<IResult> WithOfferDeviceAsync(
        HttpRequest request,
        OfferDependencies dependencies,
        bool requireEnabled,
        Func<AuthAccessValidation, Task<IResult>> action)
    {
        var (session, failure) = await dependencies.RequireBearerSession(request);
        if (failure is not null || session is null || session.DeviceRevoked)
        {
            return Error(401, "unauthorized");
        }
        // Only the first header value is used, trimmed, and it must equal the session's device id
        // exactly.
        var suppliedDevice = request.Headers[dependencies.DeviceIdHeaderName].FirstOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(suppliedDevice) ||
            !string.Equals(suppliedDevice, session.DeviceId, StringComparison.Ordinal))
        {
            return Error(401, "unauthorized");
        }
        if (requireEnabled && !dependencies.Enabled)
        {
            return Error(404, "not_found");
        }
        return await action(session);
    }

    /// <summary>
    /// The same session and device-header checks as above, but the callback runs only when the
    /// directory is ready and a relay domain is configured.
    /// </summary>
    private static async Task<IResult> WithBoundDeviceAsync(
        HttpRequest request,
        Dependencies dependencies,
        Func<AuthAccessValidation, Task<IResult>> action)
    {
        var (session, failure) = await dependencies.RequireBearerSession(request);
        if (failure is not null || session is null || session.DeviceRevoked)
        {
            return Error(401, "unauthorized");
        }
        var suppliedDevice = request.Headers[dependencies.DeviceIdHeaderName].FirstOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(suppliedDevice) ||
            !string.Equals(suppliedDevice, session.DeviceId, StringComparison.Ordinal))
        {
            return Error(401, "unauthorized");
        }
        return dependencies.DirectoryReady && !string.IsNullOrWhiteSpace(dependencies.RelayDomain)
            ? await action(session)
            : DirectoryConfigurationUnavailable();
    }

}
