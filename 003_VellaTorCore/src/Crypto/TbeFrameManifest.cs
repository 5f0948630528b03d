/*
 * Describes one encrypted payload as a manifest: folder, lineage and key fingerprint, frame size,
 * plaintext and wire lengths with SHA-256 hashes, and one record per frame. The nested Builder is
 * fed while a payload is written, in this order: Start with the header, AddFrame for each sealed
 * frame, Finish with the whole-plaintext hash, then Build. Serialize turns the manifest into a
 * little-endian binary form that ends with a SHA-256 checksum of its body.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

public sealed class TbeFrameManifest
{
    private const byte FileVersion = 1;
    private const int KeyFingerprintLength = 16;
    /// <summary>
    /// Per-frame record size: 12 nonce + 16 tag + 1 last flag + 4 length + 32 plaintext SHA-256 =
    /// 65 bytes, which are the fields Serialize writes for each frame, in that order.
    /// </summary>
    private const int FrameRecordLength = 12 + 16 + 1 + 4 + 32;

    private static ReadOnlySpan<byte> FileMagic => "TBFM"u8;

    public required string FolderId { get; init; }
    public required string LineageId { get; init; }
    public required string KeyFingerprintHex { get; init; }
    public required int FrameSize { get; init; }
    public required long PlaintextLength { get; init; }
    public required string PlaintextSha256 { get; init; }
    public required long WireLength { get; init; }
    public required string WireSha256 { get; init; }
    public required IReadOnlyList<TbeFrameRecord> Frames { get; init; }

    public static string KeyFingerprint(ReadOnlySpan<byte> key)
    {
        Span<byte> digest = stackalloc byte[HMACSHA256.HashSizeInBytes];
        // HMAC-SHA256 over a fixed label, with the key as the HMAC key; only the first 16 of the
        // 32 digest bytes are kept, which gives 32 lowercase hex characters.
        HMACSHA256.HashData(key, "vellator-tbe-lineage-key-v1"u8, digest);
        return Convert.ToHexString(digest[..KeyFingerprintLength]).ToLowerInvariant();
    }

    /// <summary>
    /// All four fields must match exactly, and the comparison is ordinal, so hex letter case
    /// matters.
    /// </summary>
    public bool Matches(string folderId, string lineageId, int frameSize, string keyFingerprint) =>
        string.Equals(FolderId, folderId, StringComparison.Ordinal) &&
        string.Equals(LineageId, lineageId, StringComparison.Ordinal) &&
        FrameSize == frameSize &&
        string.Equals(KeyFingerprintHex, keyFingerprint, StringComparison.Ordinal);

    public byte[] Serialize()
    {
        using var output = new MemoryStream();
        Span<byte> buffer = stackalloc byte[sizeof(long)];
        output.Write(FileMagic);
        output.WriteByte(FileVersion);
        var folderBytes = Encoding.UTF8.GetBytes(FolderId);
        // The folder id is preceded by a little-endian ushort giving its UTF-8 byte count; checked
        // makes a name over 65535 bytes throw instead of wrapping.
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, checked((ushort)folderBytes.Length));
        output.Write(buffer[..2]);
        output.Write(folderBytes);
        output.WriteByte((byte)LineageId.Length);
        output.Write(Encoding.ASCII.GetBytes(LineageId));
        // Hex fields are written as raw bytes: the fingerprint as 16 bytes and each SHA-256 as 32
        // bytes when they hold values from KeyFingerprint and the Builder.
        output.Write(Convert.FromHexString(KeyFingerprintHex));
        BinaryPrimitives.WriteInt32LittleEndian(buffer, FrameSize);
        output.Write(buffer[..4]);
        BinaryPrimitives.WriteInt64LittleEndian(buffer, PlaintextLength);
        output.Write(buffer);
        output.Write(Convert.FromHexString(PlaintextSha256));
        BinaryPrimitives.WriteInt64LittleEndian(buffer, WireLength);
        output.Write(buffer);
        output.Write(Convert.FromHexString(WireSha256));
        BinaryPrimitives.WriteInt32LittleEndian(buffer, Frames.Count);
        output.Write(buffer[..4]);
        foreach (var frame in Frames)
        {
            output.Write(frame.Nonce);
            output.Write(frame.Tag);
            output.WriteByte(frame.IsLast ? (byte)1 : (byte)0);
            BinaryPrimitives.WriteInt32LittleEndian(buffer, frame.Length);
            output.Write(buffer[..4]);
            output.Write(frame.PlaintextSha256);
        }
        // The checksum covers every byte before it, so a reader can check the file by hashing all
        // but its last 32 bytes.
        var body = output.ToArray();
        var result = new byte[body.Length + SHA256.HashSizeInBytes];
        body.CopyTo(result, 0);
        SHA256.HashData(body, result.AsSpan(body.Length));
        return result;
    }

    internal sealed class Builder(string keyFingerprint) : IDisposable
    {
        private readonly IncrementalHash _wire = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private readonly List<TbeFrameRecord> _frames = [];
        private string _folderId = null!;
        private PayloadCipher.PayloadHeader _header;
        private long _wireLength;
        private long _plaintextLength;
        private byte[] _plaintextSha = null!;

        /// <summary>
        /// True only for a version 2 header after Finish has supplied the plaintext hash.
        /// </summary>
        internal bool IsLineage => _header.Version == 2 && _plaintextSha is not null;

        internal void Start(string folderId, PayloadCipher.PayloadHeader header, ReadOnlySpan<byte> headerBytes)
        {
            _folderId = folderId;
            _header = header;
            _wire.AppendData(headerBytes);
            _wireLength += headerBytes.Length;
        }

        internal void AddFrame(ReadOnlySpan<byte> prefix, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> plaintext)
        {
            _wire.AppendData(prefix);
            _wire.AppendData(cipher);
            _wire.AppendData(tag);
            _wireLength += prefix.Length + cipher.Length + tag.Length;
            _plaintextLength += plaintext.Length;
            // Payloads that are not version 2 still add to the wire hash and the lengths, but get
            // no frame records.
            if (_header.Version != 2)
            {
                return;
            }

            // Prefix bytes 0 to 11 are the nonce and byte 12 is the last-frame flag; the plaintext
            // itself is kept only as its SHA-256.
            _frames.Add(new TbeFrameRecord(
                prefix[..12].ToArray(),
                tag.ToArray(),
                prefix[12] == 1,
                plaintext.Length,
                SHA256.HashData(plaintext)));
        }

        internal void Finish(byte[] plaintextSha256) => _plaintextSha = plaintextSha256;

        /// <summary>
        /// GetHashAndReset clears the running wire hash, so a second Build would report the hash of
        /// no data.
        /// </summary>
        internal TbeFrameManifest Build() => new()
        {
            FolderId = _folderId,
            LineageId = _header.LineageId!,
            KeyFingerprintHex = keyFingerprint,
            FrameSize = _header.FrameSize,
            PlaintextLength = _plaintextLength,
            PlaintextSha256 = Convert.ToHexString(_plaintextSha),
            WireLength = _wireLength,
            WireSha256 = Convert.ToHexString(_wire.GetHashAndReset()),
            Frames = _frames.ToArray()
        };

        public void Dispose() => _wire.Dispose();
    }
}

public sealed record TbeLineageEncryptResult(TbeFrameManifest Manifest, int ReusedFrames, int FreshFrames);
