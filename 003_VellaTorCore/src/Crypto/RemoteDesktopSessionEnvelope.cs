using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The canonical set of facts the session key is bound to. Kept as a record
/// because every field participates in the AAD: an envelope sealed for a
/// different device, scope, or window opens to nothing. Canonicalisation is
/// deliberately homegrown rather than JSON — property ordering and whitespace
/// must never change what has been authenticated.
/// </summary>
public sealed record RemoteDesktopSessionContext(
    int ProtocolVersion,
    string ServiceScope,
    string AccountId,
    string InitiatorDeviceId,
    string InitiatorFingerprint,
    string TargetDeviceId,
    string TargetFingerprint,
    string SessionId,
    string NonceBase64,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string BackendProfileId)
{
    /// <summary>
    /// The same context under the camel-case argument names the offer validator passes.
    /// </summary>
    public RemoteDesktopSessionContext(
        long protocolVersion,
        string serviceScope,
        string accountId,
        string initiatorDeviceId,
        string initiatorFingerprint,
        string targetDeviceId,
        string targetFingerprint,
        string sessionId,
        string nonceBase64,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        string backendProfileId)
        : this(checked((int)protocolVersion), serviceScope, accountId, initiatorDeviceId, initiatorFingerprint,
            targetDeviceId, targetFingerprint, sessionId, nonceBase64, issuedAtUtc, expiresAtUtc, backendProfileId)
    {
    }

    /// <summary>
    /// Counted in UTF-16 chars, not encoded bytes.
    /// </summary>
    private const int MaxTextLength = 256;

    /// <summary>Canonical bytes covered by the envelope AEAD. Identical order on both ends.</summary>
    public byte[] CanonicalBytes() => RemoteDesktopSessionEnvelope.Canonicalize(this);

    public bool IsStructurallyValid(DateTimeOffset nowUtc, TimeSpan maxLifetime, TimeSpan clockSkew, out string reason)
    {
        // Version is checked first so a mismatch gets its own reason rather than offer_malformed.
        if (ProtocolVersion != 2)
        {
            reason = "protocol_version_mismatch";
            return false;
        }

        // The scope must match exactly; case and surrounding spaces count.
        if (!string.Equals(ServiceScope, "remote-desktop.control.v1", StringComparison.Ordinal))
        {
            reason = "offer_malformed";
            return false;
        }

        if (!RemoteDesktopProtocol.IsValidSessionId(SessionId) ||
            !IsBoundedText(AccountId) ||
            !IsBoundedText(InitiatorDeviceId) ||
            !IsBoundedText(TargetDeviceId) ||
            !IsBoundedText(BackendProfileId) ||
            !IsFingerprint(InitiatorFingerprint) ||
            !IsFingerprint(TargetFingerprint) ||
            !IsNonce(NonceBase64))
        {
            reason = "offer_malformed";
            return false;
        }

        // Initiator and target must be different devices, compared ordinally.
        if (string.Equals(InitiatorDeviceId, TargetDeviceId, StringComparison.Ordinal))
        {
            reason = "offer_malformed";
            return false;
        }

        // Expiry must come after issue and within maxLifetime. With a 5-minute limit, 12:00 to
        // 12:05 passes and 12:00 to 12:05:01 fails.
        if (ExpiresAtUtc <= IssuedAtUtc || ExpiresAtUtc - IssuedAtUtc > maxLifetime)
        {
            reason = "offer_malformed";
            return false;
        }

        // With a 30 s skew, an offer issued 30 s ahead of now passes and one issued 31 s ahead
        // fails.
        if (IssuedAtUtc - clockSkew > nowUtc)
        {
            reason = "offer_future_dated";
            return false;
        }

        // The offer stays usable until now reaches expiry plus skew. Exactly at that point it is
        // expired.
        if (ExpiresAtUtc + clockSkew <= nowUtc)
        {
            reason = "offer_expired";
            return false;
        }

        reason = "ok";
        return true;
    }

    /// <summary>
    /// Short, readable length cap — anything longer is malformed input, not a
    /// legitimate identifier, and is rejected before it is canonicalised.
    /// </summary>
    private static bool IsBoundedText(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= MaxTextLength;

    /// <summary>
    /// Exactly 64 lowercase hex chars, the form Fingerprint returns. Uppercase hex is rejected.
    /// </summary>
    private static bool IsFingerprint(string? value)
    {
        if (value is null || value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            if (!char.IsAsciiDigit(c) && c is not (>= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsNonce(string? value)
    {
        // The 64-char cap is checked before decoding. A 16-byte nonce encodes to 24 chars.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64)
        {
            return false;
        }

        Span<byte> buffer = stackalloc byte[RemoteDesktopSessionEnvelope.NonceSizeBytes];
        // Decoding fails if the data exceeds the 16-byte buffer, and the written check rejects
        // shorter data, so only exactly 16 bytes pass.
        return Convert.TryFromBase64String(value, buffer, out var written) &&
               written == RemoteDesktopSessionEnvelope.NonceSizeBytes;
    }
}

/// <summary>
/// Binds a caller-chosen AES-256-GCM session key to a specific session offer,
/// sealed with ECDH between the initiator's and the target's P-256 device keys.
///
/// Wrap construction: raw P-256 ECDH of the local device key and the peer's
/// public key, then HKDF-SHA256 with the SHA-256 digest of the canonical
/// context bytes as salt and info "vellator-remote-desktop-session-v1"
/// to derive a 32-byte key-wrapping key. That KWK seals the 32-byte session key
/// with AES-256-GCM; the canonical context bytes are the only AAD; only the
/// 12-byte GCM nonce travels beside the ciphertext.
/// </summary>
public static class RemoteDesktopSessionEnvelope
{
    public const int SessionKeySizeBytes = 32;
    public const int NonceSizeBytes = 16;
    private const int KwkSize = 32;
    private const int GcmNonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// This separator follows every field, after the length-prefixed bytes.
    /// </summary>
    private const byte Sep = 0x1F;

    /// <summary>Canonicalizes version + all offer fields before sealing or opening.</summary>
    internal static byte[] Canonicalize(RemoteDesktopSessionContext context)
    {
        var stream = new MemoryStream(512);
        WriteText(stream, context.ProtocolVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        WriteText(stream, context.ServiceScope);
        WriteText(stream, context.AccountId);
        WriteText(stream, context.InitiatorDeviceId);
        WriteText(stream, context.InitiatorFingerprint);
        WriteText(stream, context.TargetDeviceId);
        WriteText(stream, context.TargetFingerprint);
        WriteText(stream, context.SessionId);
        WriteText(stream, context.NonceBase64);
        // Unix milliseconds fix the instant regardless of offset, so the same moment given in
        // different offsets yields the same bytes. Anything below a millisecond is dropped, so two
        // times that differ by less than one millisecond canonicalize alike.
        WriteText(stream, context.IssuedAtUtc.ToUniversalTime().ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
        WriteText(stream, context.ExpiresAtUtc.ToUniversalTime().ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
        WriteText(stream, context.BackendProfileId);
        return stream.ToArray();
    }

    /// <summary>UTF-8 (BE int32 byte-length ⧺ bytes ⧺ 0x1F).</summary>
    internal static void WriteText(MemoryStream stream, string? value)
    {
        // Null and the empty string produce identical bytes.
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        Span<byte> len = stackalloc byte[4];
        // The prefix counts UTF-8 bytes, not chars. For "é" the bytes are 00 00 00 02 C3 A9 1F.
        // Because of the prefix, a value that itself contains 0x1F cannot shift field boundaries.
        BinaryPrimitives.WriteInt32BigEndian(len, bytes.Length);
        stream.Write(len);
        stream.Write(bytes);
        stream.WriteByte(Sep);
    }

    private static readonly byte[] Info = System.Text.Encoding.UTF8.GetBytes("vellator-remote-desktop-session-v1");

    /// <summary>
    /// Seals the session key toward the target, inside the initiator.
    /// Raw shared secret → ECDH output used directly as HKDF IKM (salt =
    /// SHA-256 of the canonical context; info = 'vellator-remote-desktop-session-v1').
    /// The envelope-level AEAD nonce is generated fresh per seal and carried
    /// beside the ciphertext, exactly as 12-byte GCM data requires.
    /// </summary>
    public static Sealed Seal(
        RemoteDesktopSessionContext context,
        ReadOnlySpan<byte> sessionKey,
        DeviceKeyPair initiator,
        string targetPublicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(initiator);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPublicKeyBase64);

        if (sessionKey.Length != SessionKeySizeBytes)
        {
            throw new ArgumentException($"Session key must be {SessionKeySizeBytes} bytes.", nameof(sessionKey));
        }

        // The key is matched to the context before any agreement runs, so a mismatch throws before
        // key material exists. Malformed base64 fails inside Fingerprint.
        if (!string.Equals(Fingerprint(targetPublicKeyBase64), context.TargetFingerprint, StringComparison.Ordinal))
        {
            throw new CryptographicException("Target public key does not match the fingerprint bound into the session context.");
        }

        var canonical = context.CanonicalBytes();
        byte[]? shared = null;
        byte[]? kwk = null;
        try
        {
            using var sender = ECDiffieHellman.Create();
            sender.ImportSubjectPublicKeyInfo(Convert.FromBase64String(targetPublicKeyBase64), out _);
            // Initiator private with target public equals target private with initiator public, so
            // Open derives this same secret.
            shared = initiator.Agreement.DeriveRawSecretAgreement(sender.PublicKey);
            kwk = DeriveKwk(shared, canonical);

            // A fresh random nonce is used on every seal. Sealing the same key and context twice
            // still gives different output.
            var envelopeNonce = RandomNumberGenerator.GetBytes(GcmNonceSize);
            // Layout is 32 ciphertext bytes followed by the 16-byte tag, 48 bytes in all.
            var combined = new byte[SessionKeySizeBytes + TagSize];
            
            using var aesGcm = new AesGcm(kwk, TagSize);
            // Wrap the session key, binding it to the fully canonicalized offer context via AAD
            aesGcm.Encrypt(envelopeNonce, sessionKey, combined.AsSpan(0, SessionKeySizeBytes), combined.AsSpan(SessionKeySizeBytes, TagSize), canonical);
            
            return new Sealed(
                CiphertextBase64: Convert.ToBase64String(combined),
                NonceBase64: Convert.ToBase64String(envelopeNonce));
        }
        finally
        {
            // Secrets and the canonical bytes are wiped on success and on failure alike.
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            if (kwk is not null) CryptographicOperations.ZeroMemory(kwk);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Opens a session envelope targeted at this device. A key that does not
    /// match the bound fingerprint, malformed base64, a wrong length or nonce,
    /// or an AEAD failure all end in a <see cref="CryptographicException"/>.
    /// </summary>
    public static byte[] Open(
        RemoteDesktopSessionContext context,
        Sealed envelope,
        DeviceKeyPair target,
        string initiatorPublicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentException.ThrowIfNullOrWhiteSpace(initiatorPublicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.CiphertextBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.NonceBase64);

        if (!string.Equals(Fingerprint(initiatorPublicKeyBase64), context.InitiatorFingerprint, StringComparison.Ordinal))
        {
            throw new CryptographicException("Initiator public key does not match the fingerprint bound into the session context.");
        }

        // Format errors are mapped so that a malformed envelope surfaces as a
        // CryptographicException.
        byte[] combined, envelopeNonce;
        try
        {
            combined = Convert.FromBase64String(envelope.CiphertextBase64);
            envelopeNonce = Convert.FromBase64String(envelope.NonceBase64);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Session envelope is not valid base64.", ex);
        }

        // Must be exactly 32 + 16 = 48 bytes, matching what Seal writes.
        if (combined.Length != SessionKeySizeBytes + TagSize)
        {
            throw new CryptographicException("Session envelope has an invalid length.");
        }

        if (envelopeNonce.Length != GcmNonceSize)
        {
            throw new CryptographicException("Session envelope has an invalid nonce.");
        }

        var canonical = context.CanonicalBytes();
        byte[]? shared = null;
        byte[]? kwk = null;
        try
        {
            using var sender = ECDiffieHellman.Create();
            sender.ImportSubjectPublicKeyInfo(Convert.FromBase64String(initiatorPublicKeyBase64), out _);
            shared = target.Agreement.DeriveRawSecretAgreement(sender.PublicKey);
            kwk = DeriveKwk(shared, canonical);

            var sessionKey = new byte[SessionKeySizeBytes];
            
            using var aesGcm = new AesGcm(kwk, TagSize);
            // Any change to a context field, the nonce, the ciphertext or the tag makes this
            // throw, and no session key is returned.
            aesGcm.Decrypt(envelopeNonce, combined.AsSpan(0, SessionKeySizeBytes), combined.AsSpan(SessionKeySizeBytes, TagSize), sessionKey, canonical);
            
            // The caller owns the returned key; nothing here clears it.
            return sessionKey;
        }
        finally
        {
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
            if (kwk is not null) CryptographicOperations.ZeroMemory(kwk);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>Lowercase hex SHA-256 over the decoded public key bytes.</summary>
    public static string Fingerprint(string publicKeyBase64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyBase64);
        // Convert.ToHexString is uppercase, and IsFingerprint accepts only lowercase, so the
        // lowering is required.
        return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64))).ToLowerInvariant();
    }

    /// <summary>Generates a uniformly random 256-bit session key.</summary>
    public static byte[] NewSessionKey() => RandomNumberGenerator.GetBytes(SessionKeySizeBytes);

    /// <summary>
    /// Generates a fresh uniformly random offer nonce, base64-encoded for
    /// transport in the offer.
    /// </summary>
    public static string NewOfferNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(NonceSizeBytes));

    /// <summary>
    /// Transforms an agreed, non-uniform secret into a uniform 256-bit
    /// key-wrapping key using HKDF-SHA256. The fixed protocol info string is
    /// the role separator.
    /// </summary>
    private static byte[] DeriveKwk(byte[] shared, byte[] canonical)
    {
        // Raw ECDH shared secret is the IKM; the HKDF salt is derived from the
        // SHA-256 digest of the canonical context bytes (so it varies per
        // context) and HKDF info is the fixed role-separator string. The salt
        // is only an extraction input, never a credential.
        var salt = SHA256.HashData(canonical);
        // The salt is the digest of the context, so one device pair gets a different KWK for every
        // offer even though the ECDH secret is the same.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, KwkSize, salt, Info);
    }

    /// <summary>
    /// The targeted encrypted wire form of a session key. Nothing secret here:
    /// the ciphertext is useless without the recipient's private P-256
    /// agreement instance, and the nonce is one-time per envelope.
    /// </summary>
    public readonly record struct Sealed(string CiphertextBase64, string NonceBase64);
}
