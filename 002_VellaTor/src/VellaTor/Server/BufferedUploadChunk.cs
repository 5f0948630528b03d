namespace VellaTor.Server;

/// <summary>
/// Owns one buffered PUT chunk: its semaphore reservation (via the release-once guard, so the
/// release runs exactly once on whichever path ends) and its retained buffer.
/// </summary>
internal sealed class BufferedUploadChunk : IDisposable
{
    private readonly SemaphoreReleaseOnce _gate;
    private byte[]? _bytes;

    public BufferedUploadChunk(SemaphoreSlim gate) => _gate = new SemaphoreReleaseOnce(gate);

    public long Length { get; private set; }

    /// <summary>The retained chunk; throws once the chunk has been released.</summary>
    public byte[] Bytes => _bytes
        ?? throw new InvalidOperationException("The buffered upload chunk was already released.");

    /// <summary>
    /// Attaches the read body. Returns false when the body is missing or its length differs from
    /// <paramref name="expectedLength"/>.
    /// </summary>
    public bool TryAttach(byte[]? bytes, long expectedLength)
    {
        // A missing or wrong-length body leaves the chunk without bytes; Dispose still releases
        // the gate.
        if (bytes is null || bytes.Length != expectedLength) return false;
        _bytes = bytes;
        Length = bytes.Length;
        return true;
    }

    public void Dispose()
    {
        // Dropping the buffer makes Bytes throw afterwards.
        _bytes = null;
        _gate.Dispose();
    }
}
