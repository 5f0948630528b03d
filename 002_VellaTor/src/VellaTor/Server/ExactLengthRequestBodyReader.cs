using System.Buffers;

namespace VellaTor.Server;

/// <summary>
/// Reads one body of exactly <c>expectedBytes</c> bytes and only accepts clean EOF immediately
/// afterwards. A short body or a trailing byte yields null.
/// </summary>
public static class ExactLengthRequestBodyReader
{
    public static async Task<byte[]?> ReadAsync(Stream source, int expectedBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedBytes);

        // The array starts uninitialized, but it is returned only after every byte has been
        // filled.
        byte[] payload = GC.AllocateUninitializedArray<byte>(expectedBytes);
        int offset = 0;
        while (offset < payload.Length)
        {
            int read = await source.ReadAsync(payload.AsMemory(offset), cancellationToken);
            // A read of zero bytes means EOF before the expected length, so a short body is
            // rejected.
            if (read == 0)
            {
                return null;
            }

            offset += read;
        }

        // Reading one more byte tells a clean EOF from trailing data; with expectedBytes 0, any
        // body at all is rejected.
        byte[] sentinel = new byte[1];
        int extra = await source.ReadAsync(sentinel, cancellationToken);
        return extra == 0 ? payload : null;
    }
}
