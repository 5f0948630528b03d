using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Reversible keyed encoding of per-file SHA-256 identities.
///
/// <para>
/// Format: k1: + Hex(Tag || E(hash)) where
/// Tag = first 128 bits of HMAC-SHA256(macKey, plaintextHash), and
/// the plaintext is XORed with an AES-CTR keystream keyed by encKey whose counter
/// blocks start from the tag, with the last 32 bits (big-endian) incremented per block.
/// </para>
/// <para>
/// Both keys are derived with HKDF-SHA256 from the folder key, using the info
/// label, a zero byte and the trimmed folder id.
/// </para>
/// <para>
/// Stable per (folderKey, folderId, plaintext hash) so dedup and source lookup still
/// work; only a holder of folderKey can encode or decode.
/// </para>
/// </summary>
public static class KeyedContentHash
{
    /// <summary>
    /// The prefix is matched case-insensitively by IsKeyed.
    /// </summary>
    public const string Prefix = "k1:";

    /// <summary>True when <paramref name="value"/> is a keyed-content-hash placeholder.</summary>
    public static bool IsKeyed(string? value)
        => value is not null && value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Encodes a 64-character hex SHA-256 using a current folder key.
    /// </summary>
    public static string Encode(string plaintextSha256Hex, ReadOnlySpan<byte> folderKey, string folderId)
    {
        if (!TryParsePlainHash(plaintextSha256Hex, out var plain))
            throw new ArgumentException("A 64-character hex SHA-256 is required.", nameof(plaintextSha256Hex));

        var (macKey, encKey) = DeriveKeys(folderKey, folderId);
        try
        {
            var tag = ComputeTag(macKey, plain);
            var enc = Xor(plain, Keystream(encKey, tag));
            var output = new byte[TagLength + PlainLength];
            tag.CopyTo(output, 0);
            enc.CopyTo(output, TagLength);
            return Prefix + Convert.ToHexString(output);
        }
        finally
        {
            // Derived keys are wiped even when hashing throws, so they do not stay in memory.
            CryptographicOperations.ZeroMemory(macKey);
            CryptographicOperations.ZeroMemory(encKey);
        }
    }

    /// <summary>
    /// Derives the keys once so batches of hashes can be encoded without
    /// repeating the key derivation per file.
    /// </summary>
    public static Encoder CreateEncoder(ReadOnlySpan<byte> folderKey, string folderId)
    {
        var (macKey, encKey) = DeriveKeys(folderKey, folderId);
        return new Encoder(macKey, encKey);
    }

    /// <summary>
    /// The key arrays passed in are owned here and zeroed on Dispose, so TryEncode must not be
    /// called after disposal.
    /// </summary>
    public sealed class Encoder : IDisposable
    {
        private readonly byte[] _macKey;
        private readonly byte[] _encKey;

        internal Encoder(byte[] macKey, byte[] encKey)
        {
            _macKey = macKey;
            _encKey = encKey;
        }

        public bool TryEncode(string plaintextSha256Hex, out string keyedValue)
        {
            keyedValue = string.Empty;
            // Unlike Encode, this returns false instead of throwing on bad input, so a batch can
            // skip entries.
            if (!KeyedContentHash.TryParsePlainHash(plaintextSha256Hex, out var plain)) return false;
            var tag = ComputeTag(_macKey, plain);
            var enc = Xor(plain, Keystream(_encKey, tag));
            var output = new byte[TagLength + PlainLength];
            tag.CopyTo(output, 0);
            enc.CopyTo(output, TagLength);
            keyedValue = Prefix + Convert.ToHexString(output);
            return true;
        }

        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(_macKey);
            CryptographicOperations.ZeroMemory(_encKey);
        }
    }

    /// <summary>
    /// Recovers the 64-character plaintext SHA-256 from a keyed placeholder if its
    /// tag verifies under the given folder key.
    /// </summary>
    public static bool TryDecode(string keyedValue, ReadOnlySpan<byte> folderKey, string folderId,
        out string plaintextSha256Hex)
    {
        plaintextSha256Hex = string.Empty;
        // The length is checked before hex parsing, so only 96 hex characters, which is 48 bytes,
        // reach the blob split below.
        if (!IsKeyed(keyedValue) || keyedValue.Length != Prefix.Length + EncodedHexLength) return false;

        byte[] blob;
        try { blob = Convert.FromHexString(keyedValue.AsSpan(Prefix.Length)); }
        catch (FormatException) { return false; }

        var tag = blob.AsSpan(0, TagLength).ToArray();
        var cipher = blob.AsSpan(TagLength, PlainLength).ToArray();
        var (macKey, encKey) = DeriveKeys(folderKey, folderId);
        try
        {
            // The tag cannot be checked until the plaintext is recovered, so decryption comes
            // first and the result is discarded on a tag mismatch.
            var plain = Xor(cipher, Keystream(encKey, tag));
            var expected = ComputeTag(macKey, plain);
            // The constant-time comparison keeps the check's timing from depending on how many tag
            // bytes matched.
            if (!CryptographicOperations.FixedTimeEquals(expected, tag)) return false;
            plaintextSha256Hex = Convert.ToHexString(plain);
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(macKey);
            CryptographicOperations.ZeroMemory(encKey);
        }
    }

    private static readonly byte[] InfoLabel =
        Encoding.ASCII.GetBytes("VellaTor keyed content identity v1");

    private static bool TryParsePlainHash(string? value, out byte[] plain)
    {
        plain = Array.Empty<byte>();
        // Hex of either case is accepted, but the output is always uppercase, so a lowercase input
        // does not round-trip to the same string.
        if (value is null || value.Length != 64) return false;
        try { plain = Convert.FromHexString(value); return true; }
        catch (FormatException) { return false; }
    }

    private static (byte[] Mac, byte[] Enc) DeriveKeys(ReadOnlySpan<byte> folderKey, string folderId)
    {
        // Only 32-byte folder keys are accepted; any other length throws before derivation.
        if (folderKey.Length != PlainLength)
            throw new ArgumentException($"Folder key must be {PlainLength} bytes.", nameof(folderKey));
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);

        // The id is trimmed, so " abc" and "abc" derive the same keys and give the same tokens.
        var folderIdUtf8 = Encoding.UTF8.GetBytes(folderId.Trim());
        var info = new byte[InfoLabel.Length + 1 + folderIdUtf8.Length];
        InfoLabel.CopyTo(info, 0);
        // The zero byte at index InfoLabel.Length comes from the array's default, so nothing
        // writes it explicitly.
        folderIdUtf8.CopyTo(info, InfoLabel.Length + 1);

        // A single 64-byte HKDF output supplies both keys: the first 32 bytes become the MAC key
        // and the last 32 the AES-256 key.
        var output = new byte[PlainLength * 2];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, folderKey, output, ReadOnlySpan<byte>.Empty, info);
        var mac = output.AsSpan(0, PlainLength).ToArray();
        var enc = output.AsSpan(PlainLength, PlainLength).ToArray();
        CryptographicOperations.ZeroMemory(output);
        return (mac, enc);
    }

    private static byte[] ComputeTag(byte[] macKey, byte[] plain)
        => HMACSHA256.HashData(macKey, plain).AsSpan(0, TagLength).ToArray();

    private static byte[] Keystream(byte[] encKey, byte[] tag)
    {
        using var aes = Aes.Create();
        aes.Key = encKey;
        var blocks = new byte[PlainLength]; // exactly two AES-CTR blocks
        for (var blockIndex = 0; blockIndex < 2; blockIndex++)
        {
            var block = blocks.AsSpan(blockIndex * TagLength, TagLength);
            tag.CopyTo(block);
            // The tag fills the whole 16-byte counter block, so the keystream depends on the
            // plaintext through its MAC; equal hashes therefore give equal tokens, which is what
            // keeps duplicate detection working.
            var counter = BinaryPrimitives.ReadUInt32BigEndian(block[12..]);
            // Only the low 32 bits advance, and unsigned addition wraps, so a tag ending in
            // FFFFFFFF gives a second block ending in 00000000 rather than carrying into byte 11.
            BinaryPrimitives.WriteUInt32BigEndian(block[12..], counter + (uint)blockIndex);
        }
        // ECB over the two prepared counter blocks is the CTR keystream; PaddingMode.None works
        // because 32 is an exact multiple of the 16-byte block size.
        return aes.EncryptEcb(blocks, PaddingMode.None);
    }

    private static byte[] Xor(byte[] left, byte[] right)
    {
        var output = new byte[left.Length];
        for (var index = 0; index < left.Length; index++) output[index] = (byte)(left[index] ^ right[index]);
        return output;
    }

    private const int PlainLength = 32;
    private const int TagLength = 16;
    private const int EncodedHexLength = 96;
}
