using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// The recipient's side of an offer and the lists both parties read. The sender sees what it
/// sent, the recipient sees what it received once the payload is committed (never a "staging"
/// offer). A recipient device claims a pending offer for one apply attempt and gets a claim
/// token, whose SHA-256 alone is stored (<c>claim_token_hash</c>); the token and the attempt
/// open the payload and sign off the copy until <c>claim_deadline_unix_ms</c>. A shared
/// delivery (a seven-day envelope) is not claimed: any device of the recipient account reads
/// its payload while it is pending.
/// </summary>
internal static partial class ContactClipboardOfferStore
{
    /// <summary>How long a claim holds the offer for the claiming device before it ends "apply_unknown".</summary>
    internal static readonly TimeSpan ClaimWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One page of the offers <paramref name="userId"/> received (<paramref name="incoming"/>) or
    /// sent, oldest first. The cursor is the creation time and id of the last offer of the page.
    /// </summary>
    internal static async Task<ContactClipboardOfferPage> ListAsync(
        string dbPath,
        string relayDomain,
        string userId,
        bool incoming,
        int limit,
        string? cursor,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        var take = Math.Clamp(limit, 1, 100);
        long afterMs = -1;
        var afterId = string.Empty;
        if (!string.IsNullOrEmpty(cursor))
        {
            var parts = cursor.Split(':', 2);
            if (parts.Length != 2 ||
                !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out afterMs))
            {
                throw new FormatException("The offer cursor is malformed.");
            }
            afterId = parts[1];
        }

        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var party = incoming
            ? "recipient_user_id = @user AND state <> 'staging'"
            : "sender_user_id = @user";
        await using var select = db.Command(null,
            "SELECT " + OfferColumns + " FROM contact_clipboard_offers\n" +
            "WHERE relay_domain = @relay AND " + party + "\n" +
            "  AND (created_at_unix_ms > @after_ms OR (created_at_unix_ms = @after_ms AND offer_id > @after_id))\n" +
            "ORDER BY created_at_unix_ms, offer_id\nLIMIT @take;",
            ("@relay", relay), ("@user", userId), ("@after_ms", afterMs), ("@after_id", afterId),
            ("@take", take + 1));
        var items = new List<ContactClipboardOfferRecord>();
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
                items.Add(ReadOffer(reader));
        }
        string? next = null;
        if (items.Count > take)
        {
            items.RemoveAt(take);
            var last = items[^1];
            next = last.CreatedAtUnixMs.ToString(CultureInfo.InvariantCulture) + ":" + OfferIdText(last.OfferId);
        }
        return new ContactClipboardOfferPage(items, next!);
    }

    /// <summary>
    /// The offer when <paramref name="userId"/> sent it, or received it and its payload is
    /// committed; otherwise null.
    /// </summary>
    internal static async Task<ContactClipboardOfferRecord?> LoadPartyOfferAsync(
        string dbPath,
        string relayDomain,
        string userId,
        Guid offerId,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, null, relay, offerId, cancellationToken);
        if (offer is null)
            return null;
        if (string.Equals(offer.SenderUserId, userId, StringComparison.Ordinal))
            return offer;
        return string.Equals(offer.RecipientUserId, userId, StringComparison.Ordinal) &&
            !string.Equals(offer.State, ContactClipboardOfferStates.Staging, StringComparison.Ordinal)
            ? offer : null;
    }

    /// <summary>
    /// The recipient's device claims a pending offer at <paramref name="expectedRevision"/> for
    /// the apply attempt <paramref name="attemptId"/>: the offer turns "claimed" until
    /// <see cref="ClaimWindow"/> has passed and a fresh 32-byte claim token comes back (only its
    /// hash is kept). The same device claiming again for the same attempt gets a new token. The
    /// device must hold custody of the recipient's current key set, which must still be the one
    /// the offer was sealed to; a shared delivery is never claimed.
    /// </summary>
    internal static async Task<ContactClipboardOfferResult> ClaimAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        Guid offerId,
        Guid attemptId,
        long expectedRevision,
        byte[]? expectedEnvelopeDigest,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        var holdsCustody = await ReadCallerCustodyAsync(dbPath, relay, userId, deviceId, cancellationToken)
            == ContactClipboardCallerCustody.Granted;
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        if (offer is null || !string.Equals(offer.RecipientUserId, userId, StringComparison.Ordinal) ||
            string.Equals(offer.State, ContactClipboardOfferStates.Staging, StringComparison.Ordinal))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.NotFound, null!);
        }
        if (IsSharedDelivery(offer))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.SharedDeliveryOnly, offer);
        if (expectedEnvelopeDigest is not null &&
            !CryptographicOperations.FixedTimeEquals(offer.EnvelopeDigest, expectedEnvelopeDigest))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        var nowMs = (ulong)nowUtc.ToUnixTimeMilliseconds();
        var reclaim = string.Equals(offer.State, ContactClipboardOfferStates.Claimed, StringComparison.Ordinal) &&
            string.Equals(offer.ClaimDeviceId, deviceId, StringComparison.Ordinal) &&
            offer.ClaimAttemptId == attemptId &&
            offer.ClaimDeadlineUnixMs > nowMs;
        if (!reclaim)
        {
            if (string.Equals(offer.State, ContactClipboardOfferStates.Claimed, StringComparison.Ordinal))
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.AlreadyClaimed, offer);
            if (string.Equals(offer.State, ContactClipboardOfferStates.Expired, StringComparison.Ordinal) ||
                (string.Equals(offer.State, ContactClipboardOfferStates.Pending, StringComparison.Ordinal) &&
                 offer.ExpiresAtUnixMs <= nowMs))
            {
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer);
            }
            if (!string.Equals(offer.State, ContactClipboardOfferStates.Pending, StringComparison.Ordinal) ||
                offer.Revision != expectedRevision)
            {
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
            }
        }
        if (!await IsCurrentKeySetAsync(db, tx, relay, userId, offer.RecipientParticipantId, offer.RecipientKeySetHash, cancellationToken))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.KeyInvalid, offer);
        if (!holdsCustody)
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unauthorized, offer);

        var token = RandomNumberGenerator.GetBytes(32);
        var deadlineMs = reclaim
            ? checked((long)offer.ClaimDeadlineUnixMs!.Value)
            : checked((long)nowMs + (long)ClaimWindow.TotalMilliseconds);
        await using (var claim = db.Command(tx,
            reclaim
                ? """
                  UPDATE contact_clipboard_offers
                  SET claim_token_hash = @token_hash, updated_at_utc = @now
                  WHERE relay_domain = @relay AND offer_id = @offer AND state = 'claimed'
                    AND claim_device_id = @device AND claim_attempt_id = @attempt;
                  """
                : """
                  UPDATE contact_clipboard_offers
                  SET state = 'claimed', revision = revision + 1, claim_device_id = @device,
                      claim_attempt_id = @attempt, claim_token_hash = @token_hash,
                      claimed_at_unix_ms = @now_ms, claim_deadline_unix_ms = @deadline_ms, updated_at_utc = @now
                  WHERE relay_domain = @relay AND offer_id = @offer AND state = 'pending' AND revision = @revision;
                  """,
            ("@token_hash", Convert.ToBase64String(SHA256.HashData(token))), ("@now", Stamp(nowUtc)),
            ("@relay", relay), ("@offer", OfferIdText(offerId)), ("@device", deviceId),
            ("@attempt", ContactClipboardCanonical.ParticipantIdText(attemptId)),
            ("@now_ms", (long)nowMs), ("@deadline_ms", deadlineMs), ("@revision", offer.Revision)))
        {
            if (await claim.ExecuteNonQueryAsync(cancellationToken) != 1)
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        var claimed = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Claimed, claimed!, token);
    }

    /// <summary>
    /// Whether the caller may read the offer's stored payload now: the device holding the claim,
    /// with its attempt and token, before the claim deadline; for a shared delivery any device of
    /// the recipient account while the offer is pending. Unchanged carries the offer whose blob to
    /// stream; a payload already deleted answers Expired.
    /// </summary>
    internal static async Task<ContactClipboardOfferResult> AuthorizeContentAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        Guid offerId,
        Guid? attemptId,
        byte[]? claimToken,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, null, relay, offerId, cancellationToken);
        if (offer is null || !string.Equals(offer.RecipientUserId, userId, StringComparison.Ordinal) ||
            string.Equals(offer.State, ContactClipboardOfferStates.Staging, StringComparison.Ordinal))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.NotFound, null!);
        }
        var nowMs = (ulong)nowUtc.ToUnixTimeMilliseconds();
        if (offer.PayloadDeletedAtUtc is not null || string.IsNullOrEmpty(offer.BlobName))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer);
        if (IsSharedDelivery(offer))
        {
            if (!string.Equals(offer.State, ContactClipboardOfferStates.Pending, StringComparison.Ordinal))
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
            return offer.ExpiresAtUnixMs <= nowMs
                ? new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer)
                : new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unchanged, offer);
        }
        if (!string.Equals(offer.State, ContactClipboardOfferStates.Claimed, StringComparison.Ordinal))
        {
            return new ContactClipboardOfferResult(
                string.Equals(offer.State, ContactClipboardOfferStates.Expired, StringComparison.Ordinal)
                    ? ContactClipboardOfferMutation.Expired
                    : ContactClipboardOfferMutation.Conflict,
                offer);
        }
        if (!HoldsClaim(offer, deviceId, attemptId, claimToken))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unauthorized, offer);
        return offer.ClaimDeadlineUnixMs <= nowMs
            ? new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer)
            : new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unchanged, offer);
    }

    /// <summary>
    /// The claiming device reports the payload copied: the receipt the recipient's current key set
    /// signed over the offer, the attempt, the applied time and format must verify, then the offer
    /// ends "copied" with its receipt and the deletion of its payload is queued. The same receipt
    /// again answers Unchanged; a wrong claim is Unauthorized, a bad receipt a Conflict.
    /// </summary>
    internal static async Task<ContactClipboardOfferResult> MarkCopiedAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        Guid offerId,
        Guid attemptId,
        byte[] claimToken,
        ulong appliedAtUnixMs,
        byte[] receiptSignature,
        uint? appliedFormat,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        var recipientKeys = await ContactClipboardKeysetStore.LoadOwnerAsync(dbPath, relay, userId, cancellationToken);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        if (offer is null || !string.Equals(offer.RecipientUserId, userId, StringComparison.Ordinal) ||
            string.Equals(offer.State, ContactClipboardOfferStates.Staging, StringComparison.Ordinal))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.NotFound, null!);
        }
        if (string.Equals(offer.State, ContactClipboardOfferStates.Copied, StringComparison.Ordinal))
        {
            return offer.ClaimAttemptId == attemptId && offer.ReceiptAppliedAtUnixMs == appliedAtUnixMs &&
                offer.ReceiptSignature is not null &&
                CryptographicOperations.FixedTimeEquals(offer.ReceiptSignature, receiptSignature)
                    ? new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unchanged, offer)
                    : new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        if (!string.Equals(offer.State, ContactClipboardOfferStates.Claimed, StringComparison.Ordinal))
        {
            return new ContactClipboardOfferResult(
                string.Equals(offer.State, ContactClipboardOfferStates.Expired, StringComparison.Ordinal) ||
                string.Equals(offer.State, ContactClipboardOfferStates.ApplyUnknown, StringComparison.Ordinal)
                    ? ContactClipboardOfferMutation.Expired
                    : ContactClipboardOfferMutation.Conflict,
                offer);
        }
        if (!HoldsClaim(offer, deviceId, attemptId, claimToken))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unauthorized, offer);
        if (offer.ClaimDeadlineUnixMs <= (ulong)nowUtc.ToUnixTimeMilliseconds())
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer);
        if (recipientKeys is null ||
            !string.Equals(recipientKeys.State, "current", StringComparison.Ordinal) ||
            !CryptographicOperations.FixedTimeEquals(recipientKeys.PublicKeySet.Hash(), offer.RecipientKeySetHash))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.KeyInvalid, offer);
        }
        uint format;
        try
        {
            format = ContactClipboardEnvelope.ResolveAppliedFormat(offer.Format, appliedFormat);
        }
        catch (CryptographicException)
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        if (appliedAtUnixMs < offer.CreatedAtUnixMs ||
            !ContactClipboardEnvelope.VerifyReceipt(
                relay, offerId, offer.EnvelopeDigest, offer.SenderParticipantId, offer.RecipientParticipantId,
                recipientKeys.PublicKeySet, attemptId, appliedAtUnixMs, format, receiptSignature))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }

        await using (var receipt = db.Command(tx,
            """
            UPDATE contact_clipboard_offers
            SET receipt_applied_at_unix_ms = @applied_ms, receipt_signature = @signature,
                receipt_applied_format = @applied_format, updated_at_utc = @now
            WHERE relay_domain = @relay AND offer_id = @offer AND state = 'claimed' AND revision = @revision;
            """,
            ("@applied_ms", checked((long)appliedAtUnixMs)),
            ("@signature", Convert.ToBase64String(receiptSignature)),
            ("@applied_format", format == offer.Format ? null : (long)format),
            ("@now", Stamp(nowUtc)), ("@relay", relay), ("@offer", OfferIdText(offerId)),
            ("@revision", offer.Revision)))
        {
            if (await receipt.ExecuteNonQueryAsync(cancellationToken) != 1)
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        var ended = await EndOffersAsync(db, tx,
            "relay_domain = @relay AND offer_id = @offer AND state = 'claimed' AND revision = @revision",
            ContactClipboardOfferStates.Copied, nowUtc, cancellationToken,
            ("@relay", relay), ("@offer", OfferIdText(offerId)), ("@revision", offer.Revision));
        if (ended != 1)
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        var copied = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Copied, copied!);
    }

    /// <summary>Whether this device holds the offer's claim for this attempt with this token (compared in fixed time).</summary>
    private static bool HoldsClaim(ContactClipboardOfferRecord offer, string deviceId, Guid? attemptId, byte[]? claimToken) =>
        claimToken is { Length: 32 } &&
        offer.ClaimTokenHash is not null &&
        string.Equals(offer.ClaimDeviceId, deviceId, StringComparison.Ordinal) &&
        offer.ClaimAttemptId == attemptId &&
        CryptographicOperations.FixedTimeEquals(SHA256.HashData(claimToken), offer.ClaimTokenHash);
}
