/*
 * Defines the header and sealed-envelope records for one Contact Clipboard offer, their canonical
 * encodings and shape checks, and the admission and replay rules applied to them. The header's
 * Validate gates everything else: CanonicalBytes, the envelope's ValidateShape and SignatureInput,
 * and both admission checks call it first, so a malformed header throws CryptographicException
 * before anything is encoded. SignatureInput wraps the header's canonical bytes together with the
 * envelope's key, nonces, wrapped key and a ciphertext hash; Digest hashes that statement, and
 * ClassifyReplay compares two such digests. The admission checks take the current time and
 * key-state flags from the caller and report failure only by throwing.
 */
using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The authenticated header carried by a one-offer Contact Clipboard envelope.
/// Its canonical encoding binds the relay origin, the offer and participant
/// identifiers, both key-set hashes, the lifetime, the format and the bundle length.
/// </summary>
public sealed record ContactClipboardOfferHeader(
    string RelayDomain,
    Guid OfferId,
    Guid SenderParticipantId,
    Guid RecipientParticipantId,
    byte[] SenderKeySetHash,
    byte[] RecipientKeySetHash,
    ulong CreatedAtUnixMs,
    ulong ExpiresAtUnixMs,
    uint Format,
    uint BundleLength)
{
    /// <summary>
    /// 3,600,000 ms is one hour and the V2 value is 604,800,000 ms, seven days; Validate requires
    /// the expiry minus creation to equal one of them exactly.
    /// </summary>
    public const ulong V1LifetimeUnixMs = 3_600_000UL;
    public const ulong V2LifetimeUnixMs = 7UL * 24UL * 60UL * 60UL * 1000UL;
    public const uint FormatPlain = 1;
    public const uint FormatRich = 2;
    public const uint FormatImage = 3;

    /// <summary>
    /// Validation runs before encoding, so an invalid header is never encoded. The fields go in a
    /// fixed order under a domain label, and reordering them would change every signature built on
    /// these bytes.
    /// </summary>
    public byte[] CanonicalBytes()
    {
        Validate();
        return ContactClipboardCanonical.Encode(
            "vellator-contact-offer-header-v1",
            ContactClipboardCanonical.Text(ContactClipboardCanonical.NormalizeRelayOrigin(RelayDomain)),
            ContactClipboardCanonical.ParticipantIdBytes(OfferId),
            ContactClipboardCanonical.ParticipantIdBytes(SenderParticipantId),
            ContactClipboardCanonical.ParticipantIdBytes(RecipientParticipantId),
            SenderKeySetHash,
            RecipientKeySetHash,
            ContactClipboardCanonical.U64(CreatedAtUnixMs),
            ContactClipboardCanonical.U64(ExpiresAtUnixMs),
            ContactClipboardCanonical.U32(Format),
            ContactClipboardCanonical.U32(BundleLength));
    }

    /// <summary>Derived envelope generation advertised by the fixed lifetime.</summary>
    public uint EnvelopeVersion => ExpiresAtUnixMs - CreatedAtUnixMs == V2LifetimeUnixMs ? 2u : 1u;

    /// <summary>
    /// Format 3 gives 8,388,608 bytes; every other value, including unsupported ones, gives
    /// 1,048,576.
    /// </summary>
    public static uint MaxBundleLength(uint format) =>
        format == FormatImage
            ? 8u * 1024u * 1024u
            : 1024u * 1024u;

    public static bool IsSupportedFormat(uint format) =>
        format is FormatPlain or FormatRich or FormatImage;

    public void Validate()
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(RelayDomain);
        if (SenderKeySetHash.Length != 32 || RecipientKeySetHash.Length != 32)
        {
            throw new CryptographicException("Contact offer key-set hashes must be 32 bytes.");
        }
        if (!IsSupportedFormat(Format))
        {
            throw new CryptographicException("Contact offer format is unsupported.");
        }
        // The bundle must be at least 16 bytes; for example, a Rich bundle of 2,000,000 bytes
        // exceeds its 1,048,576 bound and is rejected.
        if (BundleLength < 16u
            || BundleLength > MaxBundleLength(Format))
        {
            throw new CryptographicException("Contact offer bundle length is outside the supported bounds.");
        }
        // The ordering test comes first because the subtraction is unsigned. Without it, an expiry
        // 3,600,000 ms before the creation time would wrap to 2^64 − 3,600,000 rather than a small
        // positive value, and the test is what rejects any expiry earlier than creation.
        if (ExpiresAtUnixMs < CreatedAtUnixMs
            || ExpiresAtUnixMs - CreatedAtUnixMs is not (V1LifetimeUnixMs or V2LifetimeUnixMs))
        {
            throw new CryptographicException("Contact offer lifetime must be exactly one hour (v1) or seven days (v2).");
        }
    }
}

public sealed record ContactClipboardSealedEnvelope(
    ContactClipboardOfferHeader Header,
    byte[] EphemeralPublicKey,
    byte[] ContentNonce,
    byte[] ContentCiphertext,
    byte[] WrapNonce,
    byte[] WrappedKey,
    byte[] SenderSignature)
{
    /// <summary>
    /// Canonical statement covered by the sender signature. The content
    /// ciphertext is covered by its hash, and the signature itself is excluded.
    /// </summary>
    public byte[] SignatureInput()
    {
        // Shape validation also validates the header, so both checks pass before any bytes are
        // hashed.
        ValidateShape();
        var canonicalHeader = Header.CanonicalBytes();
        // The ciphertext enters only as its hash, which keeps the statement small. The signature
        // is left out because it is computed over this statement.
        return ContactClipboardCanonical.Encode(
            "vellator-contact-offer-signature-v1",
            ContactClipboardCanonical.Bytes(canonicalHeader),
            ContactClipboardCanonical.Bytes(EphemeralPublicKey),
            ContactClipboardCanonical.Bytes(ContentNonce),
            ContactClipboardCanonical.Sha256(ContentCiphertext),
            ContactClipboardCanonical.Bytes(WrapNonce),
            ContactClipboardCanonical.Bytes(WrappedKey));
    }

    /// <summary>
    /// This digest is what ClassifyReplay compares as the stored and incoming values.
    /// </summary>
    public byte[] Digest() => ContactClipboardCanonical.Sha256(SignatureInput());

    /// <summary>
    /// Largest accepted content ciphertext: the format's bundle bound plus a
    /// fixed allowance of 512 bytes for images and 12800 bytes otherwise.
    /// </summary>
    public static int MaxContentCiphertextLength(uint format) => checked(
        (int)ContactClipboardOfferHeader.MaxBundleLength(format)
        + (format == ContactClipboardOfferHeader.FormatImage ? 512 : 12800));

    /// <summary>
    /// The ciphertext bound for images is 8,388,608 + 512 = 8,389,120 bytes, and for other formats
    /// it is 1,048,576 + 12,800 = 1,061,376 bytes.
    /// </summary>
    public void ValidateShape()
    {
        Header.Validate();
        // Because the length test comes first and short-circuits, the leading 0x04 byte is read
        // only from a 65-byte key and never from an empty array.
        if (EphemeralPublicKey.Length != 65
            || EphemeralPublicKey[0] != 0x04
            || ContentNonce.Length != 12
            || WrapNonce.Length != 12
            || WrappedKey.Length != 48
            || SenderSignature.Length != 64
            || ContentCiphertext.Length < 16
            || ContentCiphertext.Length > MaxContentCiphertextLength(Header.Format))
        {
            throw new CryptographicException("Contact offer envelope has invalid field lengths.");
        }
    }
}

public sealed record ContactClipboardOpenedPayload(
    byte[] CanonicalBundle,
    string SourceDisplayLabel,
    string? Comment = null);

// ===== typed errors and bounds =============================================

/// <summary>Thrown when a comment does not fit alongside a picture.</summary>
public sealed class ContactClipboardCommentTooLargeException : ArgumentException
{
    /// <summary>
    /// The parameter name is always reported as "comment".
    /// </summary>
    public ContactClipboardCommentTooLargeException()
        : base("The comment does not fit alongside this picture.", "comment")
    {
    }
}

/// <summary>Retained-evidence timing constants.</summary>
public static class ContactClipboardProtocolPolicy
{
    /// <summary>
    /// Maximum signed retained claim lease beyond the offer's expiry.
    /// </summary>
    public const ulong ClaimLifetimeUnixMs = 5L * 60L * 1000L;

    /// <summary>
    /// Creation, activity, and key state must be admissible before bytes are
    /// retained or client-controlled binary parsing occurs.
    /// </summary>
    public static void ValidateOfferAdmission(
        ContactClipboardOfferHeader header,
        ulong nowUnixMs,
        bool senderKeyActive,
        bool recipientKeyActive,
        bool cryptoProviderAvailable = true)
    {
        // The checks run in a fixed order (null, header shape, provider, key state, expiry, clock
        // skew), and the first failure decides which exception the caller sees.
        ArgumentNullException.ThrowIfNull(header);
        header.Validate();
        if (!cryptoProviderAvailable)
        {
            throw new PlatformNotSupportedException(
                "Contact Clipboard requires P-256, HKDF-SHA256, and AES-256-GCM.");
        }
        if (!senderKeyActive || !recipientKeyActive)
        {
            throw new CryptographicException("Contact offer references an inactive key set.");
        }
        // An offer whose expiry equals the current time is already treated as expired.
        if (nowUnixMs >= header.ExpiresAtUnixMs)
        {
            throw new CryptographicException("Contact offer is expired.");
        }
        // Creation may be up to 120,000 ms ahead of now. With now = 1,000,000, a creation time of
        // 1,120,000 passes and 1,120,001 throws. Comparing first keeps the unsigned difference
        // from wrapping.
        if (header.CreatedAtUnixMs > nowUnixMs
            && header.CreatedAtUnixMs - nowUnixMs > 120_000UL)
        {
            throw new CryptographicException(
                "Contact offer creation time exceeds the allowed clock skew.");
        }
    }

    /// <summary>
    /// Unlike ValidateOfferAdmission, this check does not compare now with the offer's expiry. A
    /// retained offer stays admissible past its expiry for as long as its claim deadline allows.
    /// </summary>
    public static void ValidateClaimedOfferAdmission(
        ContactClipboardOfferHeader header,
        ulong nowUnixMs,
        ulong claimDeadlineUnixMs,
        bool senderKeyActive,
        bool recipientKeyActive,
        bool cryptoProviderAvailable = true)
    {
        ArgumentNullException.ThrowIfNull(header);
        header.Validate();
        if (!cryptoProviderAvailable)
        {
            throw new PlatformNotSupportedException(
                "Contact Clipboard requires P-256, HKDF-SHA256, and AES-256-GCM.");
        }
        if (!senderKeyActive || !recipientKeyActive)
        {
            throw new CryptographicException("Contact offer references an inactive key set.");
        }
        // The deadline must lie strictly after both the current time and the offer's creation
        // time.
        if (claimDeadlineUnixMs <= nowUnixMs || claimDeadlineUnixMs <= header.CreatedAtUnixMs)
        {
            throw new CryptographicException("Contact offer claim lease is expired.");
        }
        // The deadline may run at most 300,000 ms past expiry; with an expiry of 10,000,000, a
        // deadline of 10,300,000 passes and 10,300,001 throws. If the sum overflows ulong, the
        // checked addition throws OverflowException.
        if (claimDeadlineUnixMs > checked(header.ExpiresAtUnixMs + ClaimLifetimeUnixMs))
        {
            throw new CryptographicException("Contact offer claim lease exceeds the protocol bound.");
        }
        // Retained evidence should not carry an unbounded future creation time.
        if (header.CreatedAtUnixMs > nowUnixMs
            && header.CreatedAtUnixMs - nowUnixMs > 120_000UL)
        {
            throw new CryptographicException(
                "Contact offer creation time exceeds the allowed clock skew.");
        }
    }

    /// <summary>
    /// Distinguishes replay from a different authenticated offer by comparing
    /// the stored envelope digest with the incoming one.
    /// </summary>
    public static ContactClipboardReplayDisposition ClassifyReplay(
        ReadOnlySpan<byte> storedEnvelopeDigest,
        ReadOnlySpan<byte> incomingEnvelopeDigest)
    {
        // The incoming digest must be 32 bytes, while the stored one may be empty (nothing
        // recorded yet) or 32 bytes.
        if (incomingEnvelopeDigest.Length != 32
            || (storedEnvelopeDigest.Length != 0
                && storedEnvelopeDigest.Length != 32))
        {
            throw new CryptographicException("Contact offer digest has an invalid length.");
        }
        if (storedEnvelopeDigest.IsEmpty)
        {
            return ContactClipboardReplayDisposition.New;
        }
        // A matching digest means the same offer arrived again. A different digest under the same
        // stored record is reported as a conflict, not as a new offer.
        return CryptographicOperations.FixedTimeEquals(storedEnvelopeDigest, incomingEnvelopeDigest)
            ? ContactClipboardReplayDisposition.Idempotent
            : ContactClipboardReplayDisposition.Conflict;
    }
}
