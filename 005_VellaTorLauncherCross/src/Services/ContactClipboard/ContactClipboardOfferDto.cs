/*
 * Carries a relay offer's metadata as text fields and turns it, together with separately fetched
 * ciphertext, into a sealed envelope. The parsed properties decode the identifiers and the stored
 * envelope digest on each read. ToEnvelope checks the ciphertext against its declared length and
 * SHA-256 digest, decodes each binary field at a fixed byte length and rebuilds the envelope. It
 * then checks that the rebuilt envelope's digest equals the one recorded in the offer.
 */
namespace VellaTor.Launcher.Cross.Services.ContactClipboard {
internal sealed partial record ContactClipboardOfferDto(
    string RelayDomain,
    string OfferId,
    string SenderParticipantId,
    string RecipientParticipantId,
    string SenderKeySetHash,
    string RecipientKeySetHash,
    ulong CreatedAtUnixMs,
    ulong ExpiresAtUnixMs,
    uint Format,
    uint BundleLength,
    string EphemeralPublicKey,
    string ContentNonce,
    string ContentDigest,
    string WrapNonce,
    string WrappedKey,
    string SenderSignature,
    string EnvelopeDigest,
    int CiphertextLength,
    string State,
    long Revision,
    ContactClipboardClaimProjection Claim,
    ContactClipboardReceiptProjection Receipt)
{
    /// <summary>
    /// Each Parsed property decodes again on every read, and the offer id goes through the same
    /// parser as the participant ids.
    /// </summary>
    public System.Guid ParsedOfferId => VellaTor.Core.Crypto.ContactClipboardCanonical.ParseParticipantId(OfferId);
    public System.Guid ParsedSenderId => VellaTor.Core.Crypto.ContactClipboardCanonical.ParseParticipantId(SenderParticipantId);
    public System.Guid ParsedRecipientId => VellaTor.Core.Crypto.ContactClipboardCanonical.ParseParticipantId(RecipientParticipantId);
    public byte[] ParsedEnvelopeDigest => VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(EnvelopeDigest, 32, nameof(EnvelopeDigest));

    public VellaTor.Core.Crypto.ContactClipboardSealedEnvelope ToEnvelope(byte[] ciphertext)
    {
        // The payload fields are checked together first, so a missing one ends in this data error
        // before any decoding starts.
        if (EphemeralPublicKey is null || ContentNonce is null || ContentDigest is null || WrapNonce is null || WrappedKey is null || SenderSignature is null)
            throw new System.IO.InvalidDataException("Contact clipboard payload metadata is no longer available.");
        // A length mismatch fails before any hashing. Otherwise the SHA-256 hash of the ciphertext
        // must equal the 32 bytes decoded from ContentDigest, compared in fixed time.
        if (ciphertext.Length != CiphertextLength || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(ciphertext), VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(ContentDigest, 32, nameof(ContentDigest)))) throw new System.Security.Cryptography.CryptographicException("Contact clipboard ciphertext digest is invalid.");
        // Each binary field is decoded with the byte length it must have, for example 65 for
        // EphemeralPublicKey and 48 for WrappedKey.
        var envelope = new VellaTor.Core.Crypto.ContactClipboardSealedEnvelope(
            new VellaTor.Core.Crypto.ContactClipboardOfferHeader(
                RelayDomain,
                ParsedOfferId,
                ParsedSenderId,
                ParsedRecipientId,
                VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(SenderKeySetHash, 32, nameof(SenderKeySetHash)),
                VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(RecipientKeySetHash, 32, nameof(RecipientKeySetHash)),
                CreatedAtUnixMs,
                ExpiresAtUnixMs,
                Format,
                BundleLength),
            VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(EphemeralPublicKey, 65, nameof(EphemeralPublicKey)),
            VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(ContentNonce, 12, nameof(ContentNonce)),
            ciphertext,
            VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(WrapNonce, 12, nameof(WrapNonce)),
            VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(WrappedKey, 48, nameof(WrappedKey)),
            VellaTor.Core.Crypto.ContactClipboardCanonical.ParseBase64Url(SenderSignature, 64, nameof(SenderSignature)));
        envelope.ValidateShape();
        // A change to any field that feeds Digest makes this comparison fail, so a mismatched
        // header or key field is never returned.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(envelope.Digest(), ParsedEnvelopeDigest)) throw new System.Security.Cryptography.CryptographicException("Contact clipboard envelope digest is invalid.");
        return envelope;
    }
}
}
