/*
 * Seals a clipboard bundle offered to a contact into a signed, encrypted envelope, opens such
 * envelopes for the recipient, and builds, signs and checks the receipt and security-code byte
 * strings tied to those offers. Seal validates the header, identities and bundle, then encrypts a
 * labelled plaintext under a random AES-GCM content key. It wraps that key under a key derived
 * from an ephemeral P-256 agreement with the recipient and signs the result with the sender's key
 * set. Open runs the same steps in reverse, checking bindings and the signature before any
 * decryption, and ParsePlaintext checks the decoded fields against the header. Key material and
 * plaintext buffers are zeroed in finally blocks.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Transfers;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Preset values for the internal Seal overload to use instead of fresh random ones, which makes
/// its output reproducible. Seal requires a 32-byte content key and 12-byte nonces, and imports the
/// ephemeral private key as PKCS#8.
/// </summary>
internal sealed record ContactClipboardSealRandomness(
    byte[] ContentKey,
    byte[] ContentNonce,
    byte[] WrapNonce,
    byte[] EphemeralPrivatePkcs8);

public static class ContactClipboardEnvelope
{
    /// <summary>
    /// AES-GCM tag size in bytes; Encrypt appends the tag after the ciphertext, so every ciphertext
    /// here is exactly 16 bytes longer than its plaintext.
    /// </summary>
    private const int TagLength = 16;

    /// <summary>
    /// The label of a same-participant device grant, the one its transcript is encoded under; a
    /// signature or key-set check made for a device grant names it.
    /// </summary>
    public const string DeviceGrantLabel = "vellator-contact-device-grant-v1";
    /// <summary>
    /// The leading plaintext label selects the layout: v1 holds bundle, digest and source label; v2
    /// adds a comment field after them.
    /// </summary>
    private const string PlaintextV1Label = "vellator-contact-plaintext-v1";
    private const string PlaintextV2Label = "vellator-contact-plaintext-v2";

    /// <summary>
    /// Validates and resolves a receipt applied format. A missing value resolves
    /// to the offered format.
    /// </summary>
    public static uint ResolveAppliedFormat(uint offeredFormat, uint? appliedFormat)
    {
        // A null applied format means the offer was applied as offered. The only cross-format case
        // admitted is rich offered and plain applied. Offered rich with applied plain returns
        // plain; offered plain with applied rich throws.
        var resolved = appliedFormat ?? offeredFormat;
        var allowedForV2CrossFormatApplication =
            offeredFormat == ContactClipboardOfferHeader.FormatRich &&
            resolved == ContactClipboardOfferHeader.FormatPlain;
        if (!ContactClipboardOfferHeader.IsSupportedFormat(offeredFormat) ||
            !ContactClipboardOfferHeader.IsSupportedFormat(resolved) ||
            (resolved != offeredFormat && !allowedForV2CrossFormatApplication))
            throw new CryptographicException("Contact clipboard applied format is not admitted.");
        return resolved;
    }

    /// <summary>
    /// Reads the optional private receipt field with exact compatibility rules.
    /// </summary>
    public static uint? ReadAppliedFormat(JsonElement json, string propertyName = "appliedFormat")
    {
        // Only the named property is examined and other properties are ignored. An absent property
        // yields null, and a repeated one throws even if both copies hold the same value.
        if (json.ValueKind != JsonValueKind.Object) throw new JsonException("Receipt must be an object.");
        uint? value = null;
        var sawProperty = false;
        foreach (var property in json.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.Ordinal))
            {
                // A value is rejected if it is not a JSON number, does not fit a uint32 (for
                // example -1 or 1.5), or is not a supported format.
                if (sawProperty || property.Value.ValueKind != JsonValueKind.Number ||
                    !property.Value.TryGetUInt32(out var format) ||
                    !ContactClipboardOfferHeader.IsSupportedFormat(format))
                    throw new JsonException("Invalid contact clipboard applied format.");
                sawProperty = true;
                value = format;
            }
        }
        return value;
    }

    /// <summary>
    /// Public entry point; passing null randomness makes the internal overload draw a fresh content
    /// key, both nonces and an ephemeral key.
    /// </summary>
    public static ContactClipboardSealedEnvelope Seal(
        ContactClipboardOfferHeader header,
        ReadOnlySpan<byte> canonicalBundle,
        string sourceDisplayLabel,
        ContactClipboardKeySet sender,
        ContactClipboardPublicKeySet recipient,
        string? comment = null) => Seal(
        header,
        canonicalBundle,
        sourceDisplayLabel,
        sender,
        recipient,
        null,
        comment);

    internal static ContactClipboardSealedEnvelope Seal(
        ContactClipboardOfferHeader header,
        ReadOnlySpan<byte> canonicalBundle,
        string sourceDisplayLabel,
        ContactClipboardKeySet sender,
        ContactClipboardPublicKeySet recipient,
        ContactClipboardSealRandomness? fixedRandomness,
        string? comment = null)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(recipient);
        header.Validate();
        recipient.Validate();
        // The sender's exported public set must match the identities and key-set hashes signed
        // into the header, so a key set that does not match the header cannot produce a sealed
        // envelope.
        ValidateBindings(header, sender.ExportPublic(), recipient);
        // The bundle must have exactly the length the header commits to, and
        // ValidateCanonicalBundle then requires it to decode to the header's format.
        if (canonicalBundle.Length != (int)header.BundleLength)
            throw new CryptographicException("Contact offer bundle length does not match the signed header.");
        ValidateCanonicalBundle(canonicalBundle, header.Format);
        // The 256-byte bound matches the ReadText(256) limit ParsePlaintext applies to this field.
        if (Encoding.UTF8.GetByteCount(sourceDisplayLabel) > 256)
            throw new CryptographicException("Source display label exceeds the supported bound.");
        var validatedComment = TransferNoteText.Validate(comment);
        if (!validatedComment.CanSubmit)
            throw new ArgumentException("The comment exceeds the supported length.", nameof(comment));
        // A v1 plaintext has no comment field, so a comment on a v1 header is refused rather than
        // dropped.
        if (header.EnvelopeVersion == 1 && validatedComment.Text is not null)
            throw new ArgumentException("A one-hour (v1) offer cannot carry a comment.", nameof(comment));
        byte[] comment8;
        // With no comment, an empty string is encoded; ParsePlaintext turns that empty field back
        // into a null comment.
        try { comment8 = ContactClipboardCanonical.Text(validatedComment.Text ?? string.Empty); }
        catch (EncoderFallbackException) { throw new ArgumentException("The comment is not valid text.", nameof(comment)); }
        var headerBytes = header.CanonicalBytes();
        var bundleDigest = ContactClipboardCanonical.Sha256(canonicalBundle);
        var plaintext = header.EnvelopeVersion == 2
            ? ContactClipboardCanonical.Encode(PlaintextV2Label, new[]{ContactClipboardCanonical.Bytes(canonicalBundle),bundleDigest,ContactClipboardCanonical.Text(sourceDisplayLabel),comment8})
            : ContactClipboardCanonical.Encode(PlaintextV1Label, new[]{ContactClipboardCanonical.Bytes(canonicalBundle),bundleDigest,ContactClipboardCanonical.Text(sourceDisplayLabel)});
        // Checked before any key is generated. When a comment is present a dedicated exception is
        // thrown, so callers can tell the comment caused the overflow. Plaintext and digest are
        // zeroed here because this exit is outside the finally below.
        if (plaintext.Length + TagLength > ContactClipboardSealedEnvelope.MaxContentCiphertextLength(header.Format))
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(bundleDigest);
            if (validatedComment.Text is not null) throw new ContactClipboardCommentTooLargeException();
            throw new CryptographicException("Contact offer plaintext exceeds the format's ciphertext bound.");
        }

        byte[]? contentKey = null;
        byte[]? exchange = null;
        byte[]? wrapKey = null;
        byte[]? wrapKdfInfo = null;
        ECDiffieHellman? ephemeral = null;
        try
        {
            // ToArray copies the preset values, so zeroing the content key in finally does not
            // wipe the caller's record.
            var generatedContentKey = fixedRandomness?.ContentKey.ToArray() ??
                RandomNumberGenerator.GetBytes(32);
            contentKey = generatedContentKey;
            var generatedContentNonce = fixedRandomness?.ContentNonce.ToArray() ??
                RandomNumberGenerator.GetBytes(12);
            var contentNonce = generatedContentNonce;
            var generatedWrapNonce = fixedRandomness?.WrapNonce.ToArray() ??
                RandomNumberGenerator.GetBytes(12);
            var wrapNonce = generatedWrapNonce;
            // Only preset values can fail this check, because freshly generated buffers always
            // have these lengths.
            if (contentKey.Length != 32 || contentNonce.Length != 12 || wrapNonce.Length != 12)
                throw new CryptographicException("Contact offer fixed randomness has invalid lengths.");
            // The content AAD is the canonical header bytes, so the ciphertext decrypts only under
            // an identical header.
            var contentCiphertext = Encrypt(contentKey, contentNonce, plaintext, headerBytes);
            using var recipientKey = ContactClipboardCanonical.ImportEcdhPublic(recipient.ReceivePublicKey);
            ephemeral = ECDiffieHellman.Create();
            // Fresh randomness uses a new P-256 key; otherwise the preset PKCS#8 key is imported
            // onto this instance.
            if (fixedRandomness is null) ephemeral.GenerateKey(ECCurve.NamedCurves.nistP256);
            else ephemeral.ImportPkcs8PrivateKey(fixedRandomness.EphemeralPrivatePkcs8, out _);
            var ephemeralPublic = ContactClipboardCanonical.ExportRawPublic(ephemeral);
            // The raw ECDH secret is not used as a key directly; DeriveKey mixes it with the
            // header hash and an info string bound to the ephemeral public key.
            exchange = ephemeral.DeriveRawSecretAgreement(recipientKey.PublicKey);
            wrapKdfInfo = ContactClipboardCanonical.Encode(
                "vellator-contact-wrap-v1", new[] { ContactClipboardCanonical.Bytes(ephemeralPublic) });
            wrapKey = ContactClipboardCanonical.DeriveKey(
                exchange,
                ContactClipboardCanonical.Sha256(headerBytes),
                wrapKdfInfo);
            // The wrap AAD binds the wrapped key to the header, the ephemeral key, the content
            // nonce and a hash of the content ciphertext. Changing any of them makes unwrapping
            // fail.
            var wrapAad = ContactClipboardCanonical.Encode(
                "vellator-contact-wrap-aad-v1",
                new[]
                {
                    ContactClipboardCanonical.Bytes(headerBytes),
                    ContactClipboardCanonical.Bytes(ephemeralPublic),
                    ContactClipboardCanonical.Bytes(contentNonce),
                    ContactClipboardCanonical.Sha256(contentCiphertext)
                });
            var wrappedKey = Encrypt(wrapKey, wrapNonce, contentKey, wrapAad);
            // The signature field starts as 64 zero bytes. Open recomputes SignatureInput on the
            // envelope that carries the real signature, so a round trip verifies only while that
            // input leaves the signature field out.
            var envelope = new ContactClipboardSealedEnvelope(
                header, ephemeralPublic, contentNonce, contentCiphertext, wrapNonce, wrappedKey, new byte[64]);
            var signature = sender.Sign(envelope.SignatureInput());
            return envelope with { SenderSignature = signature };
        }
        finally
        {
            // Secrets are cleared whether sealing succeeds or throws. The nonces and ciphertexts
            // are not zeroed because they belong to the returned envelope.
            ephemeral?.Dispose();
            if (contentKey is not null) CryptographicOperations.ZeroMemory(contentKey);
            if (exchange is not null) CryptographicOperations.ZeroMemory(exchange);
            if (wrapKey is not null) CryptographicOperations.ZeroMemory(wrapKey);
            if (wrapKdfInfo is not null) CryptographicOperations.ZeroMemory(wrapKdfInfo);
            CryptographicOperations.ZeroMemory(bundleDigest);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public static ContactClipboardOpenedPayload Open(
        ContactClipboardSealedEnvelope envelope,
        ContactClipboardPublicKeySet sender,
        ContactClipboardKeySet recipient)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(recipient);
        // Structure is checked before any cryptography, so malformed envelopes fail without
        // touching keys.
        envelope.ValidateShape();
        sender.Validate();
        // The recipient's own exported public set must match the header, so an envelope sealed for
        // another key set, including one the same participant has rotated away from, is refused
        // before ECDH.
        ValidateBindings(envelope.Header, sender, recipient.ExportPublic());
        using (var signer = ContactClipboardCanonical.ImportEcdsaPublic(sender.SigningPublicKey))
        {
            // The signature is verified before any decryption, so an unsigned or altered envelope
            // never reaches the key unwrap. The P1363 format means a fixed 64-byte r-then-s
            // signature for P-256.
            if (!signer.VerifyData(
                    envelope.SignatureInput(),
                    envelope.SenderSignature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new CryptographicException("Contact offer sender signature is invalid.");
        }

        byte[]? contentKey = null;
        byte[]? exchange = null;
        byte[]? wrapKey = null;
        byte[]? wrapKdfInfo = null;
        byte[]? plaintext = null;
        try
        {
            var headerBytes = envelope.Header.CanonicalBytes();
            // Mirrors Seal: the recipient's receive key and the sender's ephemeral public key
            // yield the same shared secret, and the same derivation inputs give the same wrap key.
            exchange = recipient.DeriveReceiveSecret(envelope.EphemeralPublicKey);
            wrapKdfInfo = ContactClipboardCanonical.Encode(
                "vellator-contact-wrap-v1", new[] { ContactClipboardCanonical.Bytes(envelope.EphemeralPublicKey) });
            wrapKey = ContactClipboardCanonical.DeriveKey(
                exchange,
                ContactClipboardCanonical.Sha256(headerBytes),
                wrapKdfInfo);
            var wrapAad = ContactClipboardCanonical.Encode(
                "vellator-contact-wrap-aad-v1",
                new[]
                {
                    ContactClipboardCanonical.Bytes(headerBytes),
                    ContactClipboardCanonical.Bytes(envelope.EphemeralPublicKey),
                    ContactClipboardCanonical.Bytes(envelope.ContentNonce),
                    ContactClipboardCanonical.Sha256(envelope.ContentCiphertext)
                });
            // Decrypt requires exactly 32 plaintext bytes, so a wrapped key of any other length is
            // rejected before the tag is checked.
            contentKey = Decrypt(wrapKey, envelope.WrapNonce, envelope.WrappedKey, wrapAad, 32);
            // The expected plaintext length comes from the ciphertext minus the tag, and the
            // header bytes act as AAD as in Seal.
            plaintext = Decrypt(
                contentKey,
                envelope.ContentNonce,
                envelope.ContentCiphertext,
                headerBytes,
                envelope.ContentCiphertext.Length - TagLength);
            // ParsePlaintext returns copies of the fields, so zeroing the plaintext in finally
            // leaves the returned bundle intact.
            return ParsePlaintext(plaintext, envelope.Header);
        }
        catch
        {
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
        finally
        {
            if (exchange is not null) CryptographicOperations.ZeroMemory(exchange);
            if (wrapKey is not null) CryptographicOperations.ZeroMemory(wrapKey);
            if (contentKey is not null) CryptographicOperations.ZeroMemory(contentKey);
            if (wrapKdfInfo is not null) CryptographicOperations.ZeroMemory(wrapKdfInfo);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Builds the exact bytes a receipt signature covers. Fields are encoded in a fixed order under
    /// one label, and the hashes must be 32 bytes each.
    /// </summary>
    public static byte[] BuildReceipt(
        string relayDomain,
        Guid offerId,
        ReadOnlySpan<byte> envelopeDigest,
        Guid senderParticipantId,
        Guid recipientParticipantId,
        ReadOnlySpan<byte> recipientKeySetHash,
        Guid applyAttemptId,
        ulong appliedAtUnixMs,
        uint format)
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(relayDomain);
        if (envelopeDigest.Length != 32 || recipientKeySetHash.Length != 32)
            throw new CryptographicException("Contact receipt hashes must be 32 bytes.");
        if (!ContactClipboardOfferHeader.IsSupportedFormat(format))
            throw new CryptographicException("Contact receipt format is unsupported.");
        return ContactClipboardCanonical.Encode(
            "vellator-contact-copied-v1",
            new[]
            {
                ContactClipboardCanonical.Text(relayDomain),
                ContactClipboardCanonical.ParticipantIdBytes(offerId),
                envelopeDigest.ToArray(),
                ContactClipboardCanonical.ParticipantIdBytes(senderParticipantId),
                ContactClipboardCanonical.ParticipantIdBytes(recipientParticipantId),
                recipientKeySetHash.ToArray(),
                ContactClipboardCanonical.ParticipantIdBytes(applyAttemptId),
                ContactClipboardCanonical.U64(appliedAtUnixMs),
                ContactClipboardCanonical.U32(format)
            });
    }

    public static byte[] SignReceipt(
        string relayDomain,
        Guid offerId,
        ReadOnlySpan<byte> envelopeDigest,
        Guid senderParticipantId,
        Guid recipientParticipantId,
        ReadOnlySpan<byte> recipientKeySetHash,
        Guid applyAttemptId,
        ulong appliedAtUnixMs,
        uint format,
        ContactClipboardKeySet recipient)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        var recipientPublic = recipient.ExportPublic();
        // A signer must be bound to the recipient public-key hash in the receipt.
        // Identity alone is deliberately insufficient: an old local key with the
        // same participant id cannot be substituted after rotation.
        if (recipientPublic.ParticipantId != recipientParticipantId ||
            !CryptographicOperations.FixedTimeEquals(recipientPublic.Hash(), recipientKeySetHash))
            throw new CryptographicException("Contact receipt signer does not match the recipient binding.");
        // Signing is done over BuildReceipt's bytes, so the same argument checks apply here too
        // and throw before any signature is made.
        return recipient.Sign(BuildReceipt(
            relayDomain,
            offerId,
            envelopeDigest,
            senderParticipantId,
            recipientParticipantId,
            recipientKeySetHash,
            applyAttemptId,
            appliedAtUnixMs,
            format));
    }

    /// <summary>
    /// Returns false for a participant mismatch, a signature that is not 64 bytes or a failed
    /// verification. It still throws when the key set or the receipt fields are invalid, because
    /// Validate and BuildReceipt throw.
    /// </summary>
    public static bool VerifyReceipt(
        string relayDomain,
        Guid offerId,
        ReadOnlySpan<byte> envelopeDigest,
        Guid senderParticipantId,
        Guid recipientParticipantId,
        ContactClipboardPublicKeySet recipient,
        Guid applyAttemptId,
        ulong appliedAtUnixMs,
        uint format,
        ReadOnlySpan<byte> signature)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        recipient.Validate();
        if (recipient.ParticipantId != recipientParticipantId || signature.Length != 64) return false;
        using var verifier = ContactClipboardCanonical.ImportEcdsaPublic(recipient.SigningPublicKey);
        // The key-set hash comes from the supplied public set rather than from the caller, so a
        // signature verifies only against the key set it was made for.
        var receipt = BuildReceipt(
            relayDomain,
            offerId,
            envelopeDigest,
            senderParticipantId,
            recipientParticipantId,
            recipient.Hash(),
            applyAttemptId,
            appliedAtUnixMs,
            format);
        return verifier.VerifyData(
            receipt,
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Builds the input for a pairwise security code so that both sides get the same bytes
    /// regardless of which participant is passed first.
    /// </summary>
    public static byte[] BuildSecurityCodeInput(
        string relayDomain,
        Guid firstParticipant,
        ReadOnlySpan<byte> firstKeySetHash,
        Guid secondParticipant,
        ReadOnlySpan<byte> secondKeySetHash)
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(relayDomain);
        if (firstKeySetHash.Length != 32 || secondKeySetHash.Length != 32)
            throw new CryptographicException("Contact security-code key-set hashes must be 32 bytes.");
        var first = ContactClipboardCanonical.ParticipantIdBytes(firstParticipant);
        var second = ContactClipboardCanonical.ParticipantIdBytes(secondParticipant);
        // Orders the pair by comparing the participant-id bytes, and each hash stays with its own
        // participant. If the second id sorts lower, the output is second, secondHash, first,
        // firstHash. Equal ids keep the given order.
        var firstIsLower = first.AsSpan().SequenceCompareTo(second) <= 0;
        return ContactClipboardCanonical.Encode(
            "vellator-contact-check-v1",
            new[]
            {
                ContactClipboardCanonical.Text(relayDomain),
                firstIsLower ? first : second,
                firstIsLower ? firstKeySetHash.ToArray() : secondKeySetHash.ToArray(),
                firstIsLower ? second : first,
                firstIsLower ? secondKeySetHash.ToArray() : firstKeySetHash.ToArray()
            });
    }

    /// <summary>
    /// Decodes the plaintext layout for the header's version, then checks the digest commitment,
    /// the length and the canonical bundle against the header. The bundle is a copy owned here, so
    /// it is zeroed on every failure.
    /// </summary>
    internal static ContactClipboardOpenedPayload ParsePlaintext(
        byte[] plaintext, ContactClipboardOfferHeader header)
    {
        var reader = new CanonicalReader(plaintext);
        var v2 = header.EnvelopeVersion == 2;
        reader.ExpectText(v2 ? PlaintextV2Label : PlaintextV1Label);
        // The bundle is read against the format's maximum; the header's exact length is enforced
        // only after the rest of the plaintext has parsed.
        var bundle = reader.ReadBytes(checked((int)ContactClipboardOfferHeader.MaxBundleLength(header.Format)));
        byte[] digest;
        string label;
        string? comment = null;
        try
        {
            digest = reader.ReadFixed(32);
            label = reader.ReadText(256);
            if (v2)
            {
                // A comment is accepted only if it validates, is already in normalized form, and
                // is either kept by validation or empty. Two different plaintexts therefore cannot
                // carry the same comment.
                var rawComment = reader.ReadText(12288);
                var parsedComment = TransferNoteText.Validate(rawComment);
                if (!parsedComment.CanSubmit ||
                    !string.Equals(TransferNoteText.Normalize(rawComment), rawComment, StringComparison.Ordinal) ||
                    (parsedComment.Text is null && rawComment.Length != 0))
                    throw new CryptographicException("Contact offer comment is not canonical.");
                comment = parsedComment.Text;
            }
            reader.ExpectEnd();
        }
        catch (Exception exception)
        {
            CryptographicOperations.ZeroMemory(bundle);
            if (exception is DecoderFallbackException)
                throw new CryptographicException("Contact offer plaintext is not valid text.", exception);
            throw;
        }
        // The embedded SHA-256 must match the bundle, compared in fixed time, and the length must
        // equal the header's, so a bundle of the right size with the wrong content is still
        // refused.
        if (bundle.Length != (int)header.BundleLength ||
            !CryptographicOperations.FixedTimeEquals(ContactClipboardCanonical.Sha256(bundle), digest))
        {
            CryptographicOperations.ZeroMemory(bundle);
            throw new CryptographicException("Contact offer plaintext commitment is invalid.");
        }
        try { ValidateCanonicalBundle(bundle, header.Format); }
        catch { CryptographicOperations.ZeroMemory(bundle); throw; }
        return new ContactClipboardOpenedPayload(bundle, label, comment);
    }

    /// <summary>
    /// Reads values written as a 4-byte big-endian length prefix followed by that many bytes, with
    /// a cursor that moves forward only. For example, 00 00 00 05 and five bytes returns those five
    /// bytes and moves the offset by 9.
    /// </summary>
    private sealed class CanonicalReader
    {
        private readonly byte[] _bytes;
        private int _offset;
        public CanonicalReader(byte[] bytes) => _bytes = bytes;

        /// <summary>
        /// A label longer than 512 bytes fails as invalid instead of being compared.
        /// </summary>
        public void ExpectText(string value)
        {
            if (!ReadBytes(512).AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(value)))
                throw new CryptographicException("Canonical label is invalid.");
        }

        public byte[] ReadBytes(int maxLength)
        {
            // Subtracting from the array length instead of adding to the offset keeps the bounds
            // check from overflowing.
            if (_offset > _bytes.Length - 4) throw new CryptographicException("Canonical value is truncated.");
            var length = BinaryPrimitives.ReadUInt32BigEndian(_bytes.AsSpan(_offset, 4));
            _offset += 4;
            // The length must fit both the caller's maximum and the bytes that remain, so a prefix
            // claiming more data than is present is rejected.
            if (length > maxLength || length > _bytes.Length - _offset)
                throw new CryptographicException("Canonical value length is invalid.");
            var value = _bytes.AsSpan(_offset, checked((int)length)).ToArray();
            _offset += checked((int)length);
            return value;
        }

        /// <summary>
        /// Fixed-size fields, such as the 32-byte digest, have no length prefix.
        /// </summary>
        public byte[] ReadFixed(int length)
        {
            if (_offset > _bytes.Length - length) throw new CryptographicException("Canonical value is truncated.");
            var value = _bytes.AsSpan(_offset, length).ToArray();
            _offset += length;
            return value;
        }

        public string ReadText(int maxBytes) => ContactClipboardCanonical.ReadStrictUtf8(ReadBytes(maxBytes));
        /// <summary>
        /// Trailing bytes are rejected, so each value has exactly one accepted encoding.
        /// </summary>
        public void ExpectEnd()
        {
            if (_offset != _bytes.Length) throw new CryptographicException("Canonical value has trailing bytes.");
        }
    }

    /// <summary>
    /// Image takes precedence over rich; a bundle that is neither maps to plain.
    /// </summary>
    public static uint FormatOf(ClipboardBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (bundle.IsImage) return ContactClipboardOfferHeader.FormatImage;
        return bundle.IsRich
            ? ContactClipboardOfferHeader.FormatRich
            : ContactClipboardOfferHeader.FormatPlain;
    }

    /// <summary>
    /// Relay domains are compared ordinally and key-set hashes in fixed time. Any single mismatch
    /// rejects the offer.
    /// </summary>
    private static void ValidateBindings(
        ContactClipboardOfferHeader header,
        ContactClipboardPublicKeySet sender,
        ContactClipboardPublicKeySet recipient)
    {
        if (!header.RelayDomain.Equals(sender.RelayDomain, StringComparison.Ordinal) ||
            !header.RelayDomain.Equals(recipient.RelayDomain, StringComparison.Ordinal) ||
            header.SenderParticipantId != sender.ParticipantId ||
            header.RecipientParticipantId != recipient.ParticipantId ||
            !CryptographicOperations.FixedTimeEquals(header.SenderKeySetHash, sender.Hash()) ||
            !CryptographicOperations.FixedTimeEquals(header.RecipientKeySetHash, recipient.Hash()))
            throw new CryptographicException("Contact offer identity binding is invalid.");
    }

    /// <summary>
    /// The output is ciphertext followed by the 16-byte tag, the layout Decrypt expects.
    /// </summary>
    private static byte[] Encrypt(byte[] key, byte[] nonce, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
    {
        var output = new byte[plaintext.Length + TagLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, plaintext, output.AsSpan(0, plaintext.Length), output.AsSpan(plaintext.Length), aad);
        return output;
    }

    private static byte[] Decrypt(
        byte[] key,
        byte[] nonce,
        byte[] ciphertext,
        ReadOnlySpan<byte> aad,
        int expectedLength)
    {
        // The exact-length check comes before AES-GCM, which throws a CryptographicException when
        // the tag does not verify.
        if (ciphertext.Length != expectedLength + TagLength)
            throw new CryptographicException("Contact ciphertext length is invalid.");
        var output = new byte[expectedLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Decrypt(nonce, ciphertext.AsSpan(0, expectedLength), ciphertext.AsSpan(expectedLength), output, aad);
        return output;
    }

    /// <summary>
    /// The bundle must decode and its decoded kind must match the claimed format. Codec format
    /// errors are rethrown as CryptographicException, and other exceptions pass through unchanged.
    /// </summary>
    private static void ValidateCanonicalBundle(ReadOnlySpan<byte> bundle, uint format)
    {
        try
        {
            using var decoded = ClipboardBundleCodec.Decode(bundle);
            if (format != FormatOf(decoded))
                throw new CryptographicException("Contact offer format does not match its canonical clipboard bundle.");
        }
        catch (ClipboardBundleFormatException exception)
        {
            throw new CryptographicException("Contact offer does not contain a canonical clipboard bundle.", exception);
        }
    }
}
