using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// End-to-end encryption of clipboard events under the account key (AES-256-GCM).
/// An envelope is magic (4 bytes) · nonce (12) · ciphertext · tag (16), 32 bytes of overhead.
/// "TBC1" binds the account id and the event id into the authenticated data; "TBC2" also binds
/// the content type, the origin platform and device and the purpose, so an envelope cannot be
/// replayed as another event, type or purpose. The relay sees only the envelope shape.
/// </summary>
public static class ClipboardCipher
{
    private static readonly byte[] MagicV1 = "TBC1"u8.ToArray();
    private static readonly byte[] MagicV2 = "TBC2"u8.ToArray();
    private const int MagicSize = 4;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Overhead = MagicSize + NonceSize + TagSize;
    private const byte Sep = 0x1F;

    /// <summary>Seals <paramref name="plaintext"/> as a TBC1 envelope for one event.</summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> plaintext, AccountKey key, string accountId, string eventId) =>
        Seal(plaintext, key, MagicV1, Aad(MagicV1, accountId, eventId));

    /// <summary>Seals <paramref name="plaintext"/> as a TBC2 envelope that also authenticates its metadata.</summary>
    public static byte[] Encrypt(
        ReadOnlySpan<byte> plaintext, AccountKey key, string accountId, string eventId,
        string contentType, string originPlatform, string originDeviceId, string purpose) =>
        Seal(plaintext, key, MagicV2, Aad(MagicV2, accountId, eventId, contentType, originPlatform, originDeviceId, purpose));

    /// <summary>Opens a TBC1 envelope; a TBC2 envelope needs its metadata and is refused here.</summary>
    public static byte[] Decrypt(byte[] envelope, AccountKey key, string accountId, string eventId)
    {
        RequireMagic(envelope, MagicV1);
        return Open(envelope, key, Aad(MagicV1, accountId, eventId));
    }

    /// <summary>Opens a TBC2 envelope with the metadata it was sealed under; any difference fails authentication.</summary>
    public static byte[] Decrypt(
        byte[] envelope, AccountKey key, string accountId, string eventId,
        string contentType, string originPlatform, string originDeviceId, string purpose)
    {
        RequireMagic(envelope, MagicV2);
        return Open(envelope, key, Aad(MagicV2, accountId, eventId, contentType, originPlatform, originDeviceId, purpose));
    }

    /// <summary>Whether <paramref name="data"/> has the shape of a TBC1 or TBC2 envelope.</summary>
    public static bool LooksEncrypted(ReadOnlySpan<byte> data) =>
        data.Length >= Overhead && (data[..MagicSize].SequenceEqual(MagicV1) || data[..MagicSize].SequenceEqual(MagicV2));

    /// <summary>Whether <paramref name="data"/> is a TBC2 envelope (metadata authenticated).</summary>
    public static bool IsMetadataAuthenticated(ReadOnlySpan<byte> data) =>
        data.Length >= Overhead && data[..MagicSize].SequenceEqual(MagicV2);

    private static byte[] Seal(ReadOnlySpan<byte> plaintext, AccountKey key, byte[] magic, byte[] aad)
    {
        ArgumentNullException.ThrowIfNull(key);
        var envelope = new byte[Overhead + plaintext.Length];
        magic.CopyTo(envelope, 0);
        var nonce = envelope.AsSpan(MagicSize, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key.AsSpan(), TagSize);
        aes.Encrypt(nonce, plaintext,
            envelope.AsSpan(MagicSize + NonceSize, plaintext.Length),
            envelope.AsSpan(MagicSize + NonceSize + plaintext.Length, TagSize),
            aad);
        return envelope;
    }

    private static byte[] Open(byte[] envelope, AccountKey key, byte[] aad)
    {
        ArgumentNullException.ThrowIfNull(key);
        var length = envelope.Length - Overhead;
        var plaintext = new byte[length];
        try
        {
            using var aes = new AesGcm(key.AsSpan(), TagSize);
            aes.Decrypt(
                envelope.AsSpan(MagicSize, NonceSize),
                envelope.AsSpan(MagicSize + NonceSize, length),
                envelope.AsSpan(MagicSize + NonceSize + length, TagSize),
                plaintext,
                aad);
            return plaintext;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
    }

    private static void RequireMagic(byte[] envelope, byte[] magic)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (envelope.Length < Overhead || !envelope.AsSpan(0, MagicSize).SequenceEqual(magic))
            throw new CryptographicException("The clipboard envelope is not a " + Encoding.ASCII.GetString(magic) + " envelope.");
    }

    private static byte[] Aad(byte[] magic, params string[] fields)
    {
        foreach (var field in fields) ArgumentException.ThrowIfNullOrWhiteSpace(field);
        using var buffer = new MemoryStream();
        buffer.Write(magic);
        foreach (var field in fields)
        {
            buffer.WriteByte(Sep);
            buffer.Write(Encoding.UTF8.GetBytes(field));
        }
        return buffer.ToArray();
    }
}
