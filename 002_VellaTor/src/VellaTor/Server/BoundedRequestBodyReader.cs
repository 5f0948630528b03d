namespace VellaTor.Server;

/// <summary>
/// Reads a whole body of unknown length up to <c>maxBytes</c> bytes. A body longer than the cap
/// yields null as soon as the first byte past it arrives, so an oversized body is never buffered
/// beyond the cap plus one read.
/// </summary>
public static class BoundedRequestBodyReader
{
    public static async Task<byte[]?> ReadAsync(Stream source, int maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);

        using var buffer = new MemoryStream();
        var chunk = new byte[Math.Clamp(maxBytes + 1, 1, 81920)];
        while (true)
        {
            int read = await source.ReadAsync(chunk, cancellationToken);
            if (read == 0)
            {
                return buffer.ToArray();
            }

            // One byte past the cap is enough to reject; the rest of the body is left unread.
            if (buffer.Length + read > maxBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }
    }
}
