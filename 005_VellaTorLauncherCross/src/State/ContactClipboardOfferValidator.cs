/*
 * Checks contact clipboard offers, one at a time or as a page, before the launcher acts on them.
 * IsValidPage applies IsValidOffer to every item. IsValidOffer first runs length, state and
 * timestamp checks, then normalizes the relay and parses identifiers, hashes and sealed fields
 * through ContactClipboardCanonical. For supported formats it finally builds and validates a
 * ContactClipboardOfferHeader. A parse that throws one of the three caught exception types makes
 * the method return false instead of throwing.
 */
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.State;

internal static class ContactClipboardOfferValidator
{
    /// <summary>
    /// State strings are matched case-sensitively and untrimmed, so "Pending" or " pending" is
    /// rejected even though BoundedText trims for its own length check.
    /// </summary>
    private static readonly HashSet<string> KnownStates = new(StringComparer.Ordinal)
    {
        "staging", "pending", "claimed", "copied", "declined", "recalled",
        "expired", "apply_unknown", "invalidated_key"
    };

    public static bool IsValidPage(
        ContactClipboardOfferPage page,
        string expectedRelay,
        Guid localParticipantId,
        bool incoming)
    {
        // A page with an empty Items list passes, but a single entry in RejectedItems or one bad
        // offer fails the whole page.
        return page is not null
            && page.Items is not null
            && localParticipantId != Guid.Empty
            && page.RejectedItems.Count == 0
            && page.Items.All(item => IsValidOffer(item, expectedRelay, localParticipantId, incoming));
    }

    public static bool IsValidOffer(
        ContactClipboardOfferDto offer,
        string expectedRelay,
        Guid localParticipantId,
        bool incoming)
    {
        // The order matters: ExpiresAt <= CreatedAt is tested before the unsigned subtraction, so
        // a reversed pair fails there instead of wrapping around. The lifetime must be exactly
        // 3600000 ms, so created 1000 with expiry 3601000 passes and expiry 3600999 fails. The 32
        // to 36 length range covers both the 32-character and the hyphenated 36-character GUID
        // text forms.
        if (offer is null || localParticipantId == Guid.Empty ||
            !BoundedText(offer.RelayDomain, 1, 512) ||
            !BoundedText(offer.OfferId, 32, 36) ||
            !BoundedText(offer.SenderParticipantId, 32, 36) ||
            !BoundedText(offer.RecipientParticipantId, 32, 36) ||
            !BoundedText(offer.State, 1, 32) ||
            offer.Revision < 0 || !KnownStates.Contains(offer.State) ||
            offer.CreatedAtUnixMs == 0 || offer.ExpiresAtUnixMs <= offer.CreatedAtUnixMs ||
            offer.ExpiresAtUnixMs - offer.CreatedAtUnixMs != 3600000UL ||
            offer.CreatedAtUnixMs > (ulong)DateTimeOffset.MaxValue.ToUnixTimeMilliseconds() ||
            offer.ExpiresAtUnixMs > (ulong)DateTimeOffset.MaxValue.ToUnixTimeMilliseconds() ||
            offer.BundleLength < 16u ||
            offer.BundleLength > ContactClipboardOfferHeader.MaxBundleLength(offer.Format) ||
            offer.CiphertextLength < 16 ||
            offer.CiphertextLength > ContactClipboardSealedEnvelope.MaxContentCiphertextLength(offer.Format))
        {
            return false;
        }

        try
        {
            // Both relays go through the same normalization before the ordinal comparison, so
            // inputs the normalizer maps to the same text match.
            var relay = ContactClipboardCanonical.NormalizeRelayOrigin(offer.RelayDomain);
            if (!string.Equals(
                    relay,
                    ContactClipboardCanonical.NormalizeRelayOrigin(expectedRelay),
                    StringComparison.Ordinal))
                return false;

            var offerId = ContactClipboardCanonical.ParseParticipantId(offer.OfferId);
            var sender = ContactClipboardCanonical.ParseParticipantId(offer.SenderParticipantId);
            var recipient = ContactClipboardCanonical.ParseParticipantId(offer.RecipientParticipantId);
            // Direction decides which party must be the local participant: the recipient for
            // incoming offers and the sender for outgoing ones.
            var expectedLocal = incoming ? recipient : sender;
            if (expectedLocal != localParticipantId ||
                offerId == Guid.Empty || sender == Guid.Empty || recipient == Guid.Empty)
                return false;

            ContactClipboardCanonical.ParseBase64Url(offer.SenderKeySetHash, 32, nameof(offer.SenderKeySetHash));
            ContactClipboardCanonical.ParseBase64Url(offer.RecipientKeySetHash, 32, nameof(offer.RecipientKeySetHash));
            ContactClipboardCanonical.ParseBase64Url(offer.EnvelopeDigest, 32, nameof(offer.EnvelopeDigest));

            var sealedFields = new[]
            {
                offer.EphemeralPublicKey, offer.ContentNonce, offer.ContentDigest,
                offer.WrapNonce, offer.WrappedKey, offer.SenderSignature
            };
            // The six sealed fields form a group. All null is accepted without parsing, all
            // present are parsed below, and any mix is rejected.
            if (sealedFields.Any(field => field is not null) && sealedFields.Any(field => field is null))
                return false;
            if (sealedFields.All(field => field is not null))
            {
                ContactClipboardCanonical.ParseBase64Url(offer.EphemeralPublicKey!, 65, nameof(offer.EphemeralPublicKey));
                ContactClipboardCanonical.ParseBase64Url(offer.ContentNonce!, 12, nameof(offer.ContentNonce));
                ContactClipboardCanonical.ParseBase64Url(offer.ContentDigest!, 32, nameof(offer.ContentDigest));
                ContactClipboardCanonical.ParseBase64Url(offer.WrapNonce!, 12, nameof(offer.WrapNonce));
                ContactClipboardCanonical.ParseBase64Url(offer.WrappedKey!, 48, nameof(offer.WrappedKey));
                ContactClipboardCanonical.ParseBase64Url(offer.SenderSignature!, 64, nameof(offer.SenderSignature));
            }

            if (offer.Claim is { } claim)
            {
                ContactClipboardCanonical.ParseParticipantId(claim.ApplyAttemptId);
                // A claim must carry a deadline after creation and no more than 300000 ms past
                // expiry, so with expiry 3601000 the latest accepted deadline is 3901000.
                if (claim.ClaimDeadlineUnixMs is not { } deadline ||
                    deadline <= offer.CreatedAtUnixMs ||
                    deadline > offer.ExpiresAtUnixMs + 300000UL)
                    return false;
            }

            if (offer.Receipt is { } receipt)
            {
                ContactClipboardCanonical.ParseParticipantId(receipt.ApplyAttemptId);
                ContactClipboardCanonical.ParseBase64Url(receipt.Signature, 64, nameof(receipt.Signature));
                if (receipt.AppliedAtUnixMs == 0 || receipt.AppliedAtUnixMs < offer.CreatedAtUnixMs)
                    return false;
            }

            // The header is built only so that Validate can run, and the instance is not kept.
            // Unsupported formats skip this step but have already faced the MaxBundleLength and
            // MaxContentCiphertextLength bounds above.
            if (ContactClipboardOfferHeader.IsSupportedFormat(offer.Format))
            {
                var digest = ContactClipboardCanonical.ParseBase64Url(offer.SenderKeySetHash, 32, nameof(offer.SenderKeySetHash));
                var recipientDigest = ContactClipboardCanonical.ParseBase64Url(offer.RecipientKeySetHash, 32, nameof(offer.RecipientKeySetHash));
                new ContactClipboardOfferHeader(
                    relay, offerId, sender, recipient, digest, recipientDigest,
                    offer.CreatedAtUnixMs, offer.ExpiresAtUnixMs, offer.Format,
                    offer.BundleLength).Validate();
            }

            return true;
        }
        catch (Exception exception) when (
            exception is FormatException or System.Security.Cryptography.CryptographicException or OverflowException)
        {
            // Only FormatException, CryptographicException and OverflowException become false; any
            // other exception leaves this method.
            return false;
        }
    }

    private static bool BoundedText(string? value, int min, int max)
    {
        // Length is measured after trimming, so padding is not counted and null or whitespace-only
        // text always fails.
        return !string.IsNullOrWhiteSpace(value)
            && value.Trim().Length >= min
            && value.Trim().Length <= max;
    }
}
