using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Per-folder E2EE: wraps the folder's single AES-256-GCM key individually for each of
/// the owner's own devices, off any pairing. Each device has its own P-256
/// <em>key-agreement</em> keypair whose public half is published via the service.
///
/// The envelope shape is deliberately the same as <see cref="InviteEnvelope"/> — a random
/// 32-byte KWK HKDF-derived into an AES-GCM wrapping key, key version bound into the HKDF
/// info — but the derivation is device-to-device ECDH (<c>P-256 ECDH → HKDF-SHA256</c>)
/// rather than an invite-secret salt, and every enrolled device is a legitimate recipient,
/// not just the device born with the folder.
/// </summary>
public static class FolderKeyEnvelope
{
    /// <summary>Domain-separation label for this protocol — kept distinct from
    /// <see cref="InviteEnvelope"/>'s label so the two derivations can never alias.</summary>
    private static readonly byte[] Info = "vellator-folder-key-e2e-v1"u8.ToArray();

    /// <summary>
    /// The folder key must also be exactly this size, because Wrap encrypts it into a KwkSize
    /// buffer and Unwrap decrypts into one.
    /// </summary>
    private const int KwkSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>0x1F unit separator placed between the AAD fields.</summary>
    private const byte Sep = 0x1F;

    /// <summary>Seal <paramref name="folderKey"/> so only the holder of the private half of
    /// <paramref name="recipientPublicKeyBase64"/> (the X.509 SubjectPublicKeyInfo base64 a
    /// device publishes on enroll) can recover it. A fresh ephemeral P-256 keypair is
    /// generated per call, so wrapping the same folder key for N devices produces N
    /// independent, individually undecryptable-by-the-others envelopes.</summary>
    /// <remarks>The derived shared secret and KWK are zeroed before returning.</remarks>
    public static Sealed Wrap(FolderKey folderKey, string recipientPublicKeyBase64, string folderId, int keyVersion,
                              string recipientDeviceId)
    {
        ArgumentNullException.ThrowIfNull(folderKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientPublicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientDeviceId);
        if (keyVersion < 0) throw new ArgumentOutOfRangeException(nameof(keyVersion));

        using ECDiffieHellman ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // This is exported before the ECDH because the same base64 string is bound into the AAD
        // and returned in the envelope. The recipient needs it to redo the agreement.
        string ephemeralPublicKeyBase64 = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());

        // These are nullable so the finally block zeros only the buffers that were actually
        // produced if decoding or import throws first.
        byte[]? shared = null;
        byte[]? kwk = null;
        try
        {
            using (ECDiffieHellman recipientAgreement = ECDiffieHellman.Create())
            {
                recipientAgreement.ImportSubjectPublicKeyInfo(
                    Convert.FromBase64String(recipientPublicKeyBase64), out _);
                // The raw ECDH output is never used as a key directly; it only feeds HKDF below.
                shared = ephemeral.DeriveRawSecretAgreement(recipientAgreement.PublicKey);
            }

            kwk = DeriveKwk(shared, folderId, keyVersion);

            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            // Ciphertext and tag share one buffer: 32 + 16 = 48 bytes, which base64-encodes to 64
            // characters.
            var combined = new byte[KwkSize + TagSize];
            Span<byte> ciphertext = combined.AsSpan(0, KwkSize);
            Span<byte> tag = combined.AsSpan(KwkSize, TagSize);
            using var aesGcm = new AesGcm(kwk, TagSize);
            // AesGcm requires ciphertext and plaintext of equal length, so a folder key that is
            // not exactly 32 bytes throws here.
            aesGcm.Encrypt(nonce, folderKey.AsSpan(), ciphertext, tag,
                Aad(folderId, keyVersion, ephemeralPublicKeyBase64, recipientDeviceId));

            return new Sealed(ephemeralPublicKeyBase64, Convert.ToBase64String(combined), Convert.ToBase64String(nonce));
        }
        finally
        {
            if (shared != null) CryptographicOperations.ZeroMemory(shared);
            if (kwk != null) CryptographicOperations.ZeroMemory(kwk);
        }
    }

    /// <summary>Recover the folder key an <see cref="Sealed"/> envelope was wrapped for
    /// <paramref name="recipient"/>. Throws <see cref="CryptographicException"/> on ANY
    /// verification failure — including this device not being the envelope's actual
    /// recipient: <c>AesGcm.Decrypt</c> throws the same failure whether a key is wrong or
    /// the ciphertext is tampered, and surfacing a specific reason to the caller would only
    /// hand an attacker an oracle.</summary>
    public static FolderKey Unwrap(Sealed envelope, DeviceKeyPair recipient, string folderId, int keyVersion,
                                   string recipientDeviceId)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientDeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.EphemeralPublicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.CiphertextBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.NonceBase64);
        if (keyVersion < 0) throw new ArgumentOutOfRangeException(nameof(keyVersion));

        // Malformed base64 throws FormatException here, not CryptographicException.
        byte[] combined = Convert.FromBase64String(envelope.CiphertextBase64);
        byte[] nonce = Convert.FromBase64String(envelope.NonceBase64);
        // Lengths are checked before any ECDH work: 48 bytes of ciphertext plus tag, and a 12-byte
        // nonce.
        if (combined.Length != KwkSize + TagSize)
            throw new CryptographicException("Folder-key envelope has an invalid length.");
        if (nonce.Length != NonceSize) throw new CryptographicException("Folder-key envelope has an invalid nonce.");

        byte[]? shared = null;
        byte[]? kwk = null;
        try
        {
            using (ECDiffieHellman ephemeral = ECDiffieHellman.Create())
            {
                ephemeral.ImportSubjectPublicKeyInfo(
                    Convert.FromBase64String(envelope.EphemeralPublicKeyBase64), out _);
                // ECDH is commutative: this yields the exact same raw shared secret Wrap derived,
                // no matter which side computed it.
                shared = recipient.Agreement.DeriveRawSecretAgreement(ephemeral.PublicKey);
            }

            kwk = DeriveKwk(shared, folderId, keyVersion);

            var plaintext = new byte[KwkSize];
            using var aesGcm = new AesGcm(kwk, TagSize);
            // If folderId, keyVersion, the ephemeral key or recipientDeviceId differs from Wrap,
            // the KWK or the AAD changes and the tag check fails.
            aesGcm.Decrypt(nonce, combined.AsSpan(0, KwkSize), combined.AsSpan(KwkSize, TagSize), plaintext,
                Aad(folderId, keyVersion, envelope.EphemeralPublicKeyBase64, recipientDeviceId));
            return FolderKey.FromBytes(plaintext);
        }
        finally
        {
            if (shared != null) CryptographicOperations.ZeroMemory(shared);
            if (kwk != null) CryptographicOperations.ZeroMemory(kwk);
        }
    }

    /// <summary>
    /// The salt is the UTF-8 folder id and the info is the label followed by the big-endian key
    /// version. With the 26-byte label, version 3 gives a 30-byte info ending 00 00 00 03.
    /// </summary>
    private static byte[] DeriveKwk(byte[] shared, string folderId, int keyVersion)
    {
        Span<byte> info = stackalloc byte[Info.Length + 4];
        Info.CopyTo(info);
        BinaryPrimitives.WriteInt32BigEndian(info[Info.Length..], keyVersion);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, KwkSize, Encoding.UTF8.GetBytes(folderId),
            info.ToArray());
    }

    /// <summary>folder id · key version · ephemeral public key · recipient device id, joined
    /// with <see cref="Sep"/>. Version and BOTH device ids are bound so a stored envelope
    /// can't be moved, re-versioned, or retargeted at a different device/key.</summary>
    private static byte[] Aad(string folderId, int keyVersion, string ephemeralPublicKeyBase64, string recipientDeviceId)
    {
        byte[] v = Encoding.UTF8.GetBytes(folderId);
        byte[] eph = Encoding.UTF8.GetBytes(ephemeralPublicKeyBase64);
        byte[] dev = Encoding.UTF8.GetBytes(recipientDeviceId);
        // Layout is folderId, Sep, 4-byte version, Sep, ephemeral key, Sep, device id. With
        // folderId "abc", a 124-character P-256 SPKI base64 and device id "d1": 3+1+4+1+124+1+2 =
        // 136 bytes.
        var buf = new byte[v.Length + 1 + 4 + 1 + eph.Length + 1 + dev.Length];
        int o = 0;
        v.CopyTo(buf, o); o += v.Length; buf[o++] = Sep;
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(o, 4), keyVersion); o += 4; buf[o++] = Sep;
        eph.CopyTo(buf, o); o += eph.Length; buf[o++] = Sep;
        // The device id comes last, so it takes no trailing separator.
        dev.CopyTo(buf, o);
        return buf;
    }

    /// <summary>A per-device folder-key envelope for the wire. <see cref="EphemeralPublicKeyBase64"/>
    /// is the sender's ephemeral P-256 SubjectPublicKeyInfo (not independently secret —
    /// the recipient needs it back to redo the ECDH).</summary>
    public readonly record struct Sealed(string EphemeralPublicKeyBase64, string CiphertextBase64,
                                         string NonceBase64);
}
