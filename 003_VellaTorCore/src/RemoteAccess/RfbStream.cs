using System.Buffers.Binary;
using System.Text;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Exact-length reads and writes of RFB wire values on a backend stream. A stream that ends early
/// raises <see cref="EndOfStreamException"/>; nothing is ever returned short.
/// </summary>
internal static class RfbStream
{
    internal static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer;
    }

    internal static async Task<byte> ReadByteAsync(Stream stream, CancellationToken cancellationToken) =>
        (await ReadExactlyAsync(stream, 1, cancellationToken).ConfigureAwait(false))[0];

    /// <summary>A big-endian 32-bit word, as RFB sends every length and status.</summary>
    internal static async Task<uint> ReadUInt32Async(Stream stream, CancellationToken cancellationToken) =>
        BinaryPrimitives.ReadUInt32BigEndian(await ReadExactlyAsync(stream, 4, cancellationToken).ConfigureAwait(false));

    /// <summary>A u32 length followed by that many bytes of text (a failure reason).</summary>
    internal static async Task<string> ReadLengthPrefixedStringAsync(Stream stream, CancellationToken cancellationToken)
    {
        var length = await ReadUInt32Async(stream, cancellationToken).ConfigureAwait(false);
        if (!RfbProtocol.IsAcceptableLengthPrefix(length))
            throw new InvalidDataException("The backend sent an oversized reason string.");
        var bytes = await ReadExactlyAsync(stream, (int)length, cancellationToken).ConfigureAwait(false);
        return Encoding.UTF8.GetString(bytes);
    }

    internal static async Task WriteAsync(Stream stream, byte[] bytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(bytes);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
