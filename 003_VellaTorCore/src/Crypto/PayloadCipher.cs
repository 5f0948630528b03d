using System.Buffers.Binary;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The TBE0 framed payload format: a header (magic "TBE0", version, frame size and, for
/// lineage payloads, the lineage id), then AES-256-GCM frames, each a 17-byte prefix (12-byte
/// nonce, last-frame flag, 4-byte little-endian plaintext length), the ciphertext and a 16-byte tag.
/// Lineage frames authenticate the folder, lineage, frame index and last flag as their AAD.
/// </summary>
public static class PayloadCipher
{
    public const byte LineageVersion = 2;
    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    public const int FramePrefixBytes = NonceBytes + 1 + 4;

    private const byte Separator = 0x1F;
    private const int AadFrameBytes = 8 + 1;

    /// <summary>The four bytes every TBE0 payload starts with.</summary>
    public static ReadOnlySpan<byte> Magic => "TBE0"u8;

    /// <summary>A parsed payload header.</summary>
    public readonly record struct PayloadHeader(byte Version, int FrameSize, string? LineageId);

    /// <summary>True when the bytes begin with the TBE0 magic (the payload is encrypted).</summary>
    public static bool LooksEncrypted(ReadOnlySpan<byte> prefix) =>
        prefix.Length >= Magic.Length && prefix[..Magic.Length].SequenceEqual(Magic);

    /// <summary>
    /// The header of a lineage payload: magic, version 2, the little-endian frame size, then the
    /// lineage id as a one-byte length and its ASCII characters.
    /// </summary>
    public static byte[] BuildLineageHeader(int frameSize, string? lineageId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameSize);
        ArgumentException.ThrowIfNullOrEmpty(lineageId);
        var id = Encoding.ASCII.GetBytes(lineageId);
        if (id.Length > byte.MaxValue) throw new ArgumentException("The lineage id is too long.", nameof(lineageId));
        var header = new byte[Magic.Length + 1 + 4 + 1 + id.Length];
        Magic.CopyTo(header);
        header[4] = LineageVersion;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(5, 4), frameSize);
        header[9] = (byte)id.Length;
        id.CopyTo(header, 10);
        return header;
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
