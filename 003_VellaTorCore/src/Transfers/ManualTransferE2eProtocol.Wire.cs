/*
 * Defines the wire rules for manual end-to-end transfers: domain-separated canonical encoding,
 * strict validators for identifiers, participant GUIDs, hex digests and base64, ECDSA signature
 * checks, AES-GCM sealing, and size-bounded JSON headers. Validation failures throw
 * ManualTransferE2eException with a code string through Require. ManualTransferLifetimeSupport is
 * a claim, signed by the root key set, that binds one device to two registration pairs, a legacy
 * pair and an extended pair. Create builds and signs the claim. VerifyExtendedSelection checks it
 * against the caller's current root, device and revision, then checks its signature, its pair
 * digests and each pair's certificates.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>Canonical public-claim contract for manual direct relay transfers.</summary>
public static class ManualTransferE2eProtocol
{
    public const string Domain = "vellator-manual-transfer-e2e-v1";
    public const string VersionHeader = "X-VellaTor-Manual-E2E";
    public const string LifetimeHeader = "X-VellaTor-Manual-Lifetime";
    public const string AdmissionHeader = "X-VellaTor-Manual-Admission";
    public const string ClaimHeader = "X-VellaTor-Manual-Claim";
    public const string ReceiptHeader = "X-VellaTor-Manual-Receipt";
    public const string DigestHeader = "X-VellaTor-Manual-Envelope";
    /// <summary>
    /// A frame is 1 MiB. MaxPlainBytes is 1 GiB, and MaxWireBytes exceeds it by 65,536 bytes.
    /// </summary>
    public const int FrameSize = 1_048_576;
    public const int HeaderSize = 20;
    public const long MaxPlainBytes = 1_073_741_824,
        MaxWireBytes = 1_073_807_360,
        CertificateLifetimeSeconds = 2_592_000,
        WaitingSendLifetimeSeconds = 604_800;
    public const string RecipientUpgradeRequired = "manual_e2e_recipient_upgrade_required";
    public const string RecipientSetupPending = "manual_e2e_recipient_setup_pending";
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. MaxDepth 12 limits how deeply
    /// nested a decoded header or metadata document may be.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 12 };

    /// <summary>
    /// Prefixing the purpose with Domain makes identical fields encode differently for each
    /// purpose, so a hash or signature made for one purpose cannot be reused for another.
    /// </summary>
    public static byte[] Encode(string purpose, params byte[][] fields) =>
        ContactClipboardCanonical.Encode($"{Domain}/{purpose}", fields);
    public static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    public static void Require(bool condition, string code)
    {
        if (!condition) throw new ManualTransferE2eException(code);
    }
    /// <summary>
    /// Only the exact pair of upgrade-required code and setup-pending reason is narrowed to the
    /// setup-pending code. Any other combination returns code unchanged.
    /// </summary>
    public static string RefineCode(string code, string reasonCode) =>
        code == RecipientUpgradeRequired && reasonCode == RecipientSetupPending
            ? RecipientSetupPending : code;
    public static string Id(string value)
    {
        // Accepts 1 to 128 ASCII letters, digits, underscores, dots or hyphens. \A and \z anchor
        // the whole string, so a trailing newline is rejected, which $ would allow.
        Require(value is not null && value.Length is >= 1 and <= 128 && Regex.IsMatch(value, @"\A[A-Za-z0-9_.-]+\z"),
            "manual_e2e_identity_invalid");
        return value;
    }
    public static Guid Participant(string value)
    {
        // The round-trip comparison demands the lowercase hyphenated "D" form. For example, an
        // uppercase GUID parses but fails the comparison. The all-zero GUID is rejected.
        Require(Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty && value == id.ToString("D"),
            "manual_e2e_participant_invalid");
        return id;
    }
    public static string CanonicalParticipant(string value) =>
        ContactClipboardCanonical.ParseParticipantId(value).ToString("D");
    public static byte[] HashBytes(string value)
    {
        // Only lowercase hex of exactly 64 characters is accepted, which decodes to 32 bytes, the
        // size of a SHA-256 digest.
        Require(value is not null && value.Length == 64 && Regex.IsMatch(value, @"\A[0-9a-f]{64}\z"),
            "manual_e2e_digest_invalid");
        return Convert.FromHexString(value);
    }
    public static byte[] B64(string value, int length) => B64Range(value, length, length);
    public static byte[] B64Range(string value, int min, int max)
    {
        // The string length is bounded before decoding. For max 64 the limit is ((64+2)/3)*4 = 88
        // characters.
        Require(value is not null && value.Length <= ((max + 2) / 3) * 4, "manual_e2e_encoding_invalid");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value); }
        catch (FormatException) { throw new ManualTransferE2eException("manual_e2e_encoding_invalid"); }
        // Re-encoding and comparing with the input rejects non-canonical base64, such as embedded
        // whitespace or altered padding bits, so each byte string has exactly one accepted text
        // form.
        Require(bytes.Length >= min && bytes.Length <= max && Convert.ToBase64String(bytes) == value,
            "manual_e2e_encoding_invalid");
        return bytes;
    }
    /// <summary>
    /// Returns lowercase hex of the SHA-256 of the encoded relay, participant, device and
    /// operation. Device and operation must pass Id first.
    /// </summary>
    public static string DeviceBinding(string relay, string participant, string device, string operation) =>
        Hex(SHA256.HashData(Encode("sender-device",
        ContactClipboardCanonical.Text(relay), ContactClipboardCanonical.Text(participant),
        ContactClipboardCanonical.Text(Id(device)), ContactClipboardCanonical.Text(Id(operation)))));
    public static byte[] DevicePublic(DeviceKeyPair pair)
    {
        using var ecdh = ECDiffieHellman.Create();
        // Re-reads the pair's SubjectPublicKeyInfo export into an ECDH object so
        // ContactClipboardCanonical can export the key in its raw form.
        ecdh.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pair.ExportPublicKeyBase64()), out _);
        return ContactClipboardCanonical.ExportRawPublic(ecdh);
    }
    public static void Verify(byte[] publicKey, byte[] value, string signature)
    {
        using var ecdsa = ContactClipboardCanonical.ImportEcdsaPublic(publicKey);
        // The signature must be exactly 64 bytes of base64 in IEEE P1363 r||s form over SHA-256.
        // DER-encoded signatures fail the length check.
        Require(ecdsa.VerifyData(value, B64(signature, 64), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
            "manual_e2e_signature_invalid");
    }
    public static byte[] Kdf(ReadOnlySpan<byte> key, ReadOnlySpan<byte> salt, byte[] info) =>
        ContactClipboardCanonical.DeriveKey(key, salt, info);
    internal static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plain, byte[] aad)
    {
        // Output layout is a 12-byte random nonce, then ciphertext the same length as the
        // plaintext, then a 16-byte tag. For example, 100 plaintext bytes seal to 128. A fresh
        // nonce is drawn on every call.
        var output = new byte[plain.Length + 28];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(12, plain.Length), output.AsSpan(12 + plain.Length, 16), aad);
        return output;
    }
    internal static byte[] Open(ReadOnlySpan<byte> key, byte[] value, byte[] aad)
    {
        // Anything shorter than 28 bytes cannot hold the nonce and tag.
        Require(value.Length >= 28, "manual_e2e_ciphertext_invalid");
        var output = new byte[value.Length - 28];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(value.AsSpan(0, 12), value.AsSpan(12, output.Length), value.AsSpan(12 + output.Length, 16), output, aad);
            return output;
        }
        catch { CryptographicOperations.ZeroMemory(output); throw; }
    }
    public static T Decode<T>(ReadOnlySpan<byte> bytes, int maxBytes = 32 * 1024)
    {
        // Input must be non-empty and at most maxBytes, which defaults to 32 KiB. A JSON literal
        // null deserializes to null and is reported with the same code as malformed JSON.
        Require(bytes.Length > 0 && bytes.Length <= maxBytes, "manual_e2e_metadata_invalid");
        try { return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new ManualTransferE2eException("manual_e2e_metadata_invalid"); }
        catch (JsonException) { throw new ManualTransferE2eException("manual_e2e_metadata_invalid"); }
    }
    public static string Header<T>(T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // The 6 KiB limit applies to the serialized JSON before base64, so the resulting header is
        // at most 8,192 characters.
        Require(bytes.Length <= 6 * 1024, "manual_e2e_header_invalid");
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Applies the same 6 KiB bound in reverse. B64Range caps the header at ((6144+2)/3)*4 = 8,192
    /// characters before decoding.
    /// </summary>
    public static T FromHeader<T>(string header) => Decode<T>(B64Range(header, 1, 6 * 1024), 6 * 1024);
}
public sealed record ManualTransferLifetimeSupport(
    int Version,
    string Profile,
    string Relay,
    string OwnerUserId,
    string ParticipantId,
    string KeySetId,
    string KeySetHash,
    long Epoch,
    string DeviceId,
    string DevicePublicHash,
    long DeviceKeyRevision,
    string LegacyPairDigest,
    string ExtendedPairDigest,
    string Signature)
{
    public const string ExtendedProfile = "manual-v1-lifetime-30d7d-v1";
    public const string LegacyProfile = "manual-v1-lifetime-7d1d";
    public const string OriginalMainOwnProfile = "manual-v1-own-original-30d7d";
    /// <summary>
    /// 604,800 seconds (7 days) and 86,400 seconds (1 day).
    /// </summary>
    public const long LegacyCertificateSeconds = 7L * 24 * 60 * 60;
    public const long LegacyContextSeconds = 24L * 60 * 60;
    /// <summary>
    /// True only when both certificates span exactly 30 days and were issued at the same instant.
    /// </summary>
    public static bool HasOriginalMainLifetime(ManualTransferE2eRegistration pair) =>
        pair.Device is not null && pair.Account is not null
        && pair.Device.ExpiresAt - pair.Device.IssuedAt == ManualTransferE2eProtocol.CertificateLifetimeSeconds
        && pair.Account.ExpiresAt - pair.Account.IssuedAt == ManualTransferE2eProtocol.CertificateLifetimeSeconds
        && pair.Device.IssuedAt == pair.Account.IssuedAt;

    public byte[] SigningBytes()
    {
        // Validates every field before encoding. The fixed 30-day and 7-day lifetimes are encoded
        // too, so the signature commits to them. Signature itself is not part of the signed bytes.
        ManualTransferE2eProtocol.Require(Version == 1 && Profile == ExtendedProfile
            && Epoch > 0 && DeviceKeyRevision > 0, "manual_e2e_lifetime_profile_invalid");
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(Relay);
        ManualTransferE2eProtocol.Id(OwnerUserId);
        ManualTransferE2eProtocol.Participant(ParticipantId);
        ManualTransferE2eProtocol.Participant(KeySetId);
        ManualTransferE2eProtocol.Id(DeviceId);
        return ManualTransferE2eProtocol.Encode("lifetime-support",
            ContactClipboardCanonical.U32((uint)Version), ContactClipboardCanonical.Text(Profile),
            ContactClipboardCanonical.Text(Relay), ContactClipboardCanonical.Text(OwnerUserId),
            ContactClipboardCanonical.Text(ParticipantId), ContactClipboardCanonical.Text(KeySetId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(KeySetHash)),
            ContactClipboardCanonical.U64((ulong)Epoch), ContactClipboardCanonical.Text(DeviceId),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(DevicePublicHash)),
            ContactClipboardCanonical.U64((ulong)DeviceKeyRevision),
            ContactClipboardCanonical.U64((ulong)ManualTransferE2eProtocol.CertificateLifetimeSeconds),
            ContactClipboardCanonical.U64((ulong)LegacyCertificateSeconds),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(LegacyPairDigest)),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ExtendedPairDigest)));
    }
    /// <summary>
    /// Hashes each certificate's signing bytes together with its decoded 64-byte signature. A
    /// missing pair, device or account is rejected.
    /// </summary>
    public static string PairDigest(ManualTransferE2eRegistration pair)
    {
        if (pair is null || pair.Device is null || pair.Account is null)
            throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid");
        return ManualTransferE2eProtocol.Hex(SHA256.HashData(ManualTransferE2eProtocol.Encode("lifetime-pair",
            ContactClipboardCanonical.Bytes(pair.Device.SigningBytes()),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(pair.Device.Signature, 64)),
            ContactClipboardCanonical.Bytes(pair.Account.SigningBytes()),
            ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.B64(pair.Account.Signature, 64)))));
    }
    public void VerifyExtendedSelection(ManualTransferRoot currentRoot, string relay, string owner, string device,
        byte[] currentDevicePublic, long currentRevision, ManualTransferE2eRegistration actualLegacy,
        ManualTransferE2eRegistration actualExtended, long now)
    {
        // Checks run in order: fields against the caller's current state, the root signature over
        // SigningBytes, pair digests and matching issue times, then each pair's own certificates.
        if (currentRoot is null || currentDevicePublic is null)
            throw new ManualTransferE2eException("manual_e2e_lifetime_profile_invalid");
        var rootSet = currentRoot.PublicKeySet(relay);
        ManualTransferE2eProtocol.Require(Relay == relay && OwnerUserId == owner && DeviceId == device
            && ParticipantId == currentRoot.ParticipantId && KeySetId == currentRoot.KeySetId
            && KeySetHash == currentRoot.KeySetHash && Epoch == currentRoot.Epoch
            && DeviceKeyRevision == currentRevision
            && DevicePublicHash == ManualTransferE2eProtocol.Hex(SHA256.HashData(currentDevicePublic)),
            "manual_e2e_lifetime_profile_invalid");
        ManualTransferE2eProtocol.Verify(rootSet.SigningPublicKey, SigningBytes(), Signature);
        ManualTransferE2eProtocol.Require(LegacyPairDigest == PairDigest(actualLegacy)
            && ExtendedPairDigest == PairDigest(actualExtended)
            && actualLegacy.Device.IssuedAt == actualExtended.Device.IssuedAt
            && actualLegacy.Account.IssuedAt == actualExtended.Account.IssuedAt,
            "manual_e2e_lifetime_profile_invalid");
        // The legacy pair may span at most 7 days, and its certificates are verified at their own
        // IssuedAt values rather than at now. The extended pair may span 30 days and is verified
        // at now.
        VerifyPair(actualLegacy, rootSet, currentRoot.Epoch, device, currentDevicePublic, currentRevision,
            LegacyCertificateSeconds, actualLegacy.Device.IssuedAt, actualLegacy.Account.IssuedAt);
        VerifyPair(actualExtended, rootSet, currentRoot.Epoch, device, currentDevicePublic, currentRevision,
            ManualTransferE2eProtocol.CertificateLifetimeSeconds, now, now);
    }
    private static void VerifyPair(ManualTransferE2eRegistration pair, ContactClipboardPublicKeySet root,
        long epoch, string device, byte[] publicKey, long revision, long maximum, long deviceNow, long accountNow)
    {
        // Each certificate span must not exceed maximum. The device certificate must name the same
        // device, the same base64 public key and the same revision, and both certificates must
        // carry the root's epoch.
        ManualTransferE2eProtocol.Require(pair.Device.ExpiresAt - pair.Device.IssuedAt <= maximum
            && pair.Account.ExpiresAt - pair.Account.IssuedAt <= maximum
            && pair.Device.DeviceId == device
            && pair.Device.PublicKey == Convert.ToBase64String(publicKey)
            && pair.Device.KeyRevision == revision
            && pair.Device.Epoch == epoch
            && pair.Account.Epoch == epoch, "manual_e2e_lifetime_profile_invalid");
        pair.Device.Verify(root, deviceNow);
        pair.Account.Verify(root, accountNow);
    }
    public static ManualTransferLifetimeSupport Create(ContactClipboardKeySet root, string owner, string device,
        byte[] publicKey, long epoch, long revision, ManualTransferE2eRegistration legacy,
        ManualTransferE2eRegistration extended)
    {
        // Signature starts empty and is filled in below. This is possible because SigningBytes
        // does not encode Signature, so signing the unsigned record yields the same bytes a
        // verifier recomputes.
        var support = new ManualTransferLifetimeSupport(1, ExtendedProfile, root.RelayDomain, owner,
            root.ParticipantId.ToString("D"), root.KeySetId.ToString("D"),
            ManualTransferE2eProtocol.Hex(root.ExportPublic().Hash()), epoch, device,
            ManualTransferE2eProtocol.Hex(SHA256.HashData(publicKey)), revision,
            PairDigest(legacy), PairDigest(extended), "");
        return support with { Signature = Convert.ToBase64String(root.Sign(support.SigningBytes())) };
    }
}
