using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The TBE0 framed payload format. Every payload starts with the ten bytes the agent's download
/// contract reads (DownloadTransportContract): magic "TBE0", the version at byte 4, the algorithm
/// at byte 5 (1: AES-256-GCM) and the little-endian frame size at bytes 6-9. A whole-file payload
/// (version 1) is that header alone; a lineage payload (version 2) follows it with the lineage id.
/// Then AES-256-GCM frames, each a 17-byte prefix (12-byte nonce, last-frame flag, 4-byte
/// little-endian plaintext length), the ciphertext and a 16-byte tag; an empty payload still has
/// one (empty, last) frame. Frames authenticate the folder id (and a lineage payload's lineage
/// id), the frame index and the last flag as their AAD.
/// </summary>
public static class PayloadCipher
{
    public const byte WholeFileVersion = 1;
    public const byte LineageVersion = 2;
    public const byte AesGcmAlgorithm = 1;
    public const int HeaderBytes = 10;
    public const int DefaultFrameSize = 1024 * 1024;
    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    public const int FramePrefixBytes = NonceBytes + 1 + 4;

    private const byte Separator = 0x1F;
    private const int AadFrameBytes = 8 + 1;
    private const int MaximumFrameSize = 64 * 1024 * 1024;
    private static ReadOnlySpan<byte> NonceLabel => "vellator-tbe-frame-nonce-v1"u8;

    /// <summary>The four bytes every TBE0 payload starts with.</summary>
    public static ReadOnlySpan<byte> Magic => "TBE0"u8;

    /// <summary>A parsed payload header.</summary>
    public readonly record struct PayloadHeader(byte Version, int FrameSize, string? LineageId);

    /// <summary>True when the bytes begin with the TBE0 magic (the payload is encrypted).</summary>
    public static bool LooksEncrypted(ReadOnlySpan<byte> prefix) =>
        prefix.Length >= Magic.Length && prefix[..Magic.Length].SequenceEqual(Magic);

    /// <summary>The header of a whole-file payload: magic, version 1, algorithm 1, the frame size.</summary>
    public static byte[] BuildHeader(int frameSize) => BuildHeader(WholeFileVersion, frameSize, 0);

    /// <summary>
    /// The header of a lineage payload: the ten header bytes with version 2, then the lineage id
    /// as a one-byte length and its ASCII characters.
    /// </summary>
    public static byte[] BuildLineageHeader(int frameSize, string? lineageId)
    {
        ArgumentException.ThrowIfNullOrEmpty(lineageId);
        var id = Encoding.ASCII.GetBytes(lineageId);
        if (id.Length > byte.MaxValue) throw new ArgumentException("The lineage id is too long.", nameof(lineageId));
        var header = BuildHeader(LineageVersion, frameSize, 1 + id.Length);
        header[HeaderBytes] = (byte)id.Length;
        id.CopyTo(header, HeaderBytes + 1);
        return header;
    }

    private static byte[] BuildHeader(byte version, int frameSize, int trailingBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameSize);
        var header = new byte[HeaderBytes + trailingBytes];
        Magic.CopyTo(header);
        header[4] = version;
        header[5] = AesGcmAlgorithm;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(6, 4), frameSize);
        return header;
    }

    /// <summary>
    /// The AAD for the frames of one whole-file payload: the folder id (UTF-8) followed by 0x1F,
    /// then room for the frame index and last flag that <see cref="SetLineageAadFrame"/> fills in.
    /// </summary>
    public static byte[] BuildAad(string folderId)
    {
        ArgumentException.ThrowIfNullOrEmpty(folderId);
        var folder = Encoding.UTF8.GetBytes(folderId);
        var aad = new byte[folder.Length + 1 + AadFrameBytes];
        folder.CopyTo(aad, 0);
        aad[folder.Length] = Separator;
        return aad;
    }

    /// <summary>
    /// The AAD for the frames of one lineage payload: folder id and lineage id (UTF-8, each
    /// followed by 0x1F), then room for the frame index and last flag that
    /// <see cref="SetLineageAadFrame"/> fills in per frame.
    /// </summary>
    public static byte[] BuildLineageAad(string folderId, string lineageId)
    {
        ArgumentException.ThrowIfNullOrEmpty(folderId);
        ArgumentException.ThrowIfNullOrEmpty(lineageId);
        var folder = Encoding.UTF8.GetBytes(folderId);
        var lineage = Encoding.UTF8.GetBytes(lineageId);
        var aad = new byte[folder.Length + 1 + lineage.Length + 1 + AadFrameBytes];
        folder.CopyTo(aad, 0);
        aad[folder.Length] = Separator;
        lineage.CopyTo(aad, folder.Length + 1);
        aad[folder.Length + 1 + lineage.Length] = Separator;
        return aad;
    }

    /// <summary>Writes the big-endian frame index and the last flag into the AAD's tail.</summary>
    public static void SetLineageAadFrame(Span<byte> aad, long index, bool isLast)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        var tail = aad[^AadFrameBytes..];
        BinaryPrimitives.WriteInt64BigEndian(tail[..8], index);
        tail[8] = isLast ? (byte)1 : (byte)0;
    }

    /// <summary>Writes a frame's 17-byte prefix: nonce, last flag, little-endian plaintext length.</summary>
    public static void WriteFramePrefix(Span<byte> prefix, ReadOnlySpan<byte> nonce, bool isLast, int length)
    {
        if (prefix.Length < FramePrefixBytes) throw new ArgumentException("The prefix buffer is too small.", nameof(prefix));
        if (nonce.Length != NonceBytes) throw new ArgumentException("A frame nonce is 12 bytes.", nameof(nonce));
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        nonce.CopyTo(prefix);
        prefix[NonceBytes] = isLast ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(prefix.Slice(NonceBytes + 1, 4), length);
    }

    /// <summary>
    /// Seals <paramref name="plaintext"/> into <paramref name="output"/> as a whole-file payload
    /// under the folder key. A frame's nonce is derived (HMAC under a key drawn from the folder key)
    /// from <paramref name="nonceContext"/> (the file's place in the folder), the frame's index and
    /// last flag and its plaintext, so sealing the same bytes again gives the same payload (an
    /// interrupted upload session still matches) and one nonce never seals two plaintexts.
    /// Returns the plaintext's SHA-256 (uppercase hex).
    /// </summary>
    public static string Seal(
        Stream plaintext,
        Stream output,
        ReadOnlySpan<byte> key,
        string folderId,
        string nonceContext,
        int frameSize = DefaultFrameSize)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(output);
        output.Write(BuildHeader(frameSize));
        var aad = BuildAad(folderId);
        var nonceKey = new byte[32];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, nonceKey, ReadOnlySpan<byte>.Empty, NonceLabel);
        var context = Encoding.UTF8.GetBytes(folderId + "\u001F" + nonceContext + "\u001F");
        using var nonceMac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, nonceKey);
        CryptographicOperations.ZeroMemory(nonceKey);
        using var plainHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var gcm = new AesGcm(key, TagBytes);
        var current = new byte[frameSize];
        var next = new byte[frameSize];
        var cipher = new byte[frameSize];
        Span<byte> prefix = stackalloc byte[FramePrefixBytes];
        Span<byte> tag = stackalloc byte[TagBytes];
        Span<byte> mac = stackalloc byte[HMACSHA256.HashSizeInBytes];
        Span<byte> frameSha = stackalloc byte[SHA256.HashSizeInBytes];
        var currentLength = ReadFullInternal(plaintext, current);
        for (long index = 0; ; index++)
        {
            // Reading one frame ahead tells whether this frame is the last.
            var nextLength = currentLength == frameSize ? ReadFullInternal(plaintext, next) : 0;
            var isLast = nextLength == 0;
            var frame = current.AsSpan(0, currentLength);
            plainHash.AppendData(frame);
            SetLineageAadFrame(aad, index, isLast);
            SHA256.HashData(frame, frameSha);
            nonceMac.AppendData(context);
            nonceMac.AppendData(aad.AsSpan(aad.Length - AadFrameBytes));
            nonceMac.AppendData(frameSha);
            nonceMac.GetHashAndReset(mac);
            var nonce = mac[..NonceBytes];
            gcm.Encrypt(nonce, frame, cipher.AsSpan(0, currentLength), tag, aad);
            WriteFramePrefix(prefix, nonce, isLast, currentLength);
            output.Write(prefix);
            output.Write(cipher, 0, currentLength);
            output.Write(tag);
            if (isLast)
                break;
            (current, next) = (next, current);
            currentLength = nextLength;
        }

        CryptographicOperations.ZeroMemory(current);
        CryptographicOperations.ZeroMemory(next);
        return Convert.ToHexString(plainHash.GetHashAndReset());
    }

    /// <summary>
    /// Opens a whole-file payload into <paramref name="output"/> with the folder key and returns
    /// the plaintext's SHA-256 (uppercase hex). A frame that does not authenticate (another key,
    /// another folder, a changed, reordered or missing frame) throws
    /// <see cref="AuthenticationTagMismatchException"/>; broken framing (another header, a short
    /// frame, bytes after the last frame) throws <see cref="InvalidDataException"/>. Bytes written
    /// before a failure are the caller's to discard.
    /// </summary>
    public static string Open(Stream payload, Stream output, ReadOnlySpan<byte> key, string folderId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(output);
        Span<byte> header = stackalloc byte[HeaderBytes];
        if (ReadFullInternal(payload, header) != HeaderBytes || !LooksEncrypted(header)
            || header[4] != WholeFileVersion || header[5] != AesGcmAlgorithm)
            throw new InvalidDataException("The payload has no whole-file TBE0 header (version 1, algorithm 1).");
        var frameSize = BinaryPrimitives.ReadInt32LittleEndian(header[6..]);
        if (frameSize <= 0 || frameSize > MaximumFrameSize)
            throw new InvalidDataException($"The payload declares an invalid frame size ({frameSize}).");

        var aad = BuildAad(folderId);
        using var plainHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var gcm = new AesGcm(key, TagBytes);
        var cipher = new byte[frameSize];
        var plain = new byte[frameSize];
        Span<byte> prefix = stackalloc byte[FramePrefixBytes];
        Span<byte> tag = stackalloc byte[TagBytes];
        for (long index = 0; ; index++)
        {
            if (ReadFullInternal(payload, prefix) != FramePrefixBytes)
                throw new InvalidDataException("The payload ends before its last frame.");
            var lastFlag = prefix[NonceBytes];
            var length = BinaryPrimitives.ReadInt32LittleEndian(prefix[(NonceBytes + 1)..]);
            if (lastFlag > 1 || length < 0 || length > frameSize)
                throw new InvalidDataException("The payload holds an invalid frame prefix.");
            if (ReadFullInternal(payload, cipher.AsSpan(0, length)) != length || ReadFullInternal(payload, tag) != TagBytes)
                throw new InvalidDataException("The payload ends inside a frame.");
            SetLineageAadFrame(aad, index, lastFlag == 1);
            gcm.Decrypt(prefix[..NonceBytes], cipher.AsSpan(0, length), tag, plain.AsSpan(0, length), aad);
            plainHash.AppendData(plain, 0, length);
            output.Write(plain, 0, length);
            if (lastFlag == 1)
                break;
        }

        if (payload.ReadByte() != -1)
            throw new InvalidDataException("The payload holds bytes after its last frame.");
        CryptographicOperations.ZeroMemory(plain);
        return Convert.ToHexString(plainHash.GetHashAndReset());
    }

    /// <summary>Reads until <paramref name="buffer"/> is full or the stream ends; returns the count read.</summary>
    internal static int ReadFullInternal(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer[total..]);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}
