using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Wraps a folder's 32-byte AES-256 key so only holders of the invite URL secret — and the
/// correct folder id — can unwrap it. The service stores this envelope opaquely (it can never
/// unwrap it) and publishes it to anyone who GETs the invite, so the envelope alone isn't a
/// secret; HKDF-SHA256(link_secret, salt = folder_id) → AES-256-GCM(fk), AAD = folder_id.
/// </summary>
public static class InviteEnvelope
{
    /// <summary>Domain-separation label for this protocol.</summary>
    private static readonly byte[] Info = "vellator-folder-e2e-v1"u8.ToArray();

    /// <summary>
    /// The folder key must also be exactly this size, because the ciphertext and plaintext buffers
    /// are both KwkSize.
    /// </summary>
    private const int KwkSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Returns a base64 envelope ready to PUT to the service. Caller owns the
    /// lifecycle of the plaintext key; this method does not retain it.</summary>
    public static Sealed Wrap(FolderKey folderKey, string inviteSecret, string folderId)
    {
        ArgumentNullException.ThrowIfNull(folderKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(inviteSecret);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);

        // This is derived outside the try, so if derivation throws there is no key to zero.
        byte[] kwk = DeriveKwk(inviteSecret, folderId);
        try
        {
            // The same secret and folder id always derive the same KWK, so a fresh random nonce
            // per Wrap is what keeps the GCM nonce from repeating under one key.
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            // ciphertext || tag, contiguous so the wire format is one base64 chunk.
            byte[] combined = new byte[KwkSize + TagSize];
            Span<byte> ciphertext = combined.AsSpan(0, KwkSize);
            Span<byte> tag = combined.AsSpan(KwkSize, TagSize);

            using var aesGcm = new AesGcm(kwk, TagSize);
            aesGcm.Encrypt(nonce, folderKey.AsSpan(), ciphertext, tag, Aad(folderId));

            // There are only two fields: unlike FolderKeyEnvelope, there is no ephemeral key to
            // carry.
            return new Sealed(Convert.ToBase64String(combined), Convert.ToBase64String(nonce));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kwk);
        }
    }

    /// <summary>Recover the folder key from a sealed envelope. Throws
    /// <see cref="CryptographicException"/> on ANY verification failure — wrong secret,
    /// tampered ciphertext, swapped folder id (AAD mismatch) — so callers can't distinguish
    /// them and accidentally leak which check failed.</summary>
    public static FolderKey Unwrap(Sealed envelope, string inviteSecret, string folderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inviteSecret);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.CiphertextBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(envelope.NonceBase64);

        // Malformed base64 throws FormatException, not CryptographicException.
        byte[] combined = Convert.FromBase64String(envelope.CiphertextBase64);
        byte[] nonce = Convert.FromBase64String(envelope.NonceBase64);
        // Expected sizes are 48 bytes of ciphertext plus tag, and a 12-byte nonce.
        if (combined.Length != KwkSize + TagSize)
            throw new CryptographicException("Invite envelope has an invalid length.");
        if (nonce.Length != NonceSize) throw new CryptographicException("Invite envelope has an invalid nonce.");

        byte[] kwk = DeriveKwk(inviteSecret, folderId);
        try
        {
            var plaintext = new byte[KwkSize];
            using var aesGcm = new AesGcm(kwk, TagSize);
            aesGcm.Decrypt(nonce, combined.AsSpan(0, KwkSize), combined.AsSpan(KwkSize, TagSize), plaintext,
                Aad(folderId));
            return FolderKey.FromBytes(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kwk);
        }
    }

    /// <summary>
    /// The invite secret is the HKDF input key, the folder id is the salt, and the fixed label is
    /// the info. No key version is bound here.
    /// </summary>
    private static byte[] DeriveKwk(string inviteSecret, string folderId)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(inviteSecret), KwkSize,
            Encoding.UTF8.GetBytes(folderId), Info);

    private static byte[] Aad(string folderId) => Encoding.UTF8.GetBytes(folderId);

    /// <summary>The pair the service stores verbatim — opaque to it either way.</summary>
    public readonly record struct Sealed(string CiphertextBase64, string NonceBase64);
}
