using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Wraps the account key for each of the account's own devices, the same way
/// <see cref="FolderKeyEnvelope"/> wraps a folder key: a fresh ephemeral P-256 key per envelope,
/// P-256 ECDH with the device's published key, HKDF-SHA256 into an AES-256-GCM wrapping key, and
/// the account id, key version, ephemeral key and recipient device id bound into the AAD. The
/// label differs from the folder-key one, so the two derivations never alias.
/// </summary>
public static class AccountKeyEnvelope
{
    private static readonly byte[] Info = "vellator-account-key-e2e-v1"u8.ToArray();

    private const int KeySize = AccountKey.SizeBytes;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const byte Sep = 0x1F;

    /// <summary>Seals <paramref name="accountKey"/> so only the holder of the private half of <paramref name="recipientPublicKeyBase64"/> can open it.</summary>
    public static Sealed Wrap(AccountKey accountKey, string recipientPublicKeyBase64, string accountId, int keyVersion,
                              string recipientDeviceId)
    {
        ArgumentNullException.ThrowIfNull(accountKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientPublicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientDeviceId);
        if (keyVersion < 0) throw new ArgumentOutOfRangeException(nameof(keyVersion));

        using ECDiffieHellman ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        string ephemeralPublicKeyBase64 = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());
        byte[]? shared = null;
        byte[]? kwk = null;
        try
        {
            using (ECDiffieHellman recipientAgreement = ECDiffieHellman.Create())
            {
                recipientAgreement.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientPublicKeyBase64), out _);
                shared = ephemeral.DeriveRawSecretAgreement(recipientAgreement.PublicKey);
            }
            kwk = DeriveKwk(shared, accountId, keyVersion);

            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var combined = new byte[KeySize + TagSize];
            using var aesGcm = new AesGcm(kwk, TagSize);
            aesGcm.Encrypt(nonce, accountKey.AsSpan(), combined.AsSpan(0, KeySize), combined.AsSpan(KeySize, TagSize),
                Aad(accountId, keyVersion, ephemeralPublicKeyBase64, recipientDeviceId));
            return new Sealed(ephemeralPublicKeyBase64, Convert.ToBase64String(combined), Convert.ToBase64String(nonce));
        }
        finally
        {
            if (shared != null) CryptographicOperations.ZeroMemory(shared);
            if (kwk != null) CryptographicOperations.ZeroMemory(kwk);
        }
    }

    /// <summary>
    /// Opens an envelope wrapped for <paramref name="recipient"/>. Any mismatch (another device,
    /// account, version or a tampered envelope) throws <see cref="CryptographicException"/>.
    /// </summary>
    public static AccountKey Unwrap(Sealed envelope, DeviceKeyPair recipient, string accountId, int keyVersion,
                                    string recipientDeviceId)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientDeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.EphemeralPublicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.CiphertextBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.NonceBase64);
        if (keyVersion < 0) throw new ArgumentOutOfRangeException(nameof(keyVersion));

        byte[] combined = Convert.FromBase64String(envelope.CiphertextBase64);
        byte[] nonce = Convert.FromBase64String(envelope.NonceBase64);
        if (combined.Length != KeySize + TagSize)
            throw new CryptographicException("Account-key envelope has an invalid length.");
        if (nonce.Length != NonceSize) throw new CryptographicException("Account-key envelope has an invalid nonce.");

        byte[]? shared = null;
        byte[]? kwk = null;
        var plaintext = new byte[KeySize];
        try
        {
            using (ECDiffieHellman ephemeral = ECDiffieHellman.Create())
            {
                ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(envelope.EphemeralPublicKeyBase64), out _);
                shared = recipient.Agreement.DeriveRawSecretAgreement(ephemeral.PublicKey);
            }
            kwk = DeriveKwk(shared, accountId, keyVersion);
            using var aesGcm = new AesGcm(kwk, TagSize);
            aesGcm.Decrypt(nonce, combined.AsSpan(0, KeySize), combined.AsSpan(KeySize, TagSize), plaintext,
                Aad(accountId, keyVersion, envelope.EphemeralPublicKeyBase64, recipientDeviceId));
            return AccountKey.FromBytes(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            if (shared != null) CryptographicOperations.ZeroMemory(shared);
            if (kwk != null) CryptographicOperations.ZeroMemory(kwk);
        }
    }

    /// <summary>Salt: the UTF-8 account id; info: the label and the big-endian key version.</summary>
    private static byte[] DeriveKwk(byte[] shared, string accountId, int keyVersion)
    {
        var info = new byte[Info.Length + 4];
        Info.CopyTo(info, 0);
        BinaryPrimitives.WriteInt32BigEndian(info.AsSpan(Info.Length), keyVersion);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, KeySize, Encoding.UTF8.GetBytes(accountId), info);
    }

    /// <summary>account id · key version · ephemeral public key · recipient device id, joined with 0x1F.</summary>
    private static byte[] Aad(string accountId, int keyVersion, string ephemeralPublicKeyBase64, string recipientDeviceId)
    {
        byte[] account = Encoding.UTF8.GetBytes(accountId);
        byte[] eph = Encoding.UTF8.GetBytes(ephemeralPublicKeyBase64);
        byte[] dev = Encoding.UTF8.GetBytes(recipientDeviceId);
        var buf = new byte[account.Length + 1 + 4 + 1 + eph.Length + 1 + dev.Length];
        int o = 0;
        account.CopyTo(buf, o); o += account.Length; buf[o++] = Sep;
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(o, 4), keyVersion); o += 4; buf[o++] = Sep;
        eph.CopyTo(buf, o); o += eph.Length; buf[o++] = Sep;
        dev.CopyTo(buf, o);
        return buf;
    }

    /// <summary>A per-device account-key envelope as it travels over the wire.</summary>
    public readonly record struct Sealed(string EphemeralPublicKeyBase64, string CiphertextBase64, string NonceBase64);
}
