namespace VellaTor.Core.Sync;

/// <summary>
/// A write-only pass-through stream that reports every chunk written to the inner stream, so a
/// download copied into a file can drive transfer progress. The inner stream is not disposed.
/// </summary>
public sealed class ProgressWriteStream : Stream
{
    private readonly Stream _inner;
    private readonly Action<long> _onBytes;

    public ProgressWriteStream(Stream inner, Action<long> onBytes)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _onBytes = onBytes ?? throw new ArgumentNullException(nameof(onBytes));
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;

    public override long Position
    {
        get => _inner.Position;
        set => throw new NotSupportedException("Progress is reported for sequential writes only.");
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        _inner.Write(buffer, offset, count);
        _onBytes(count);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        _inner.Write(buffer);
        _onBytes(buffer.Length);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        _onBytes(buffer.Length);
    }

    public override void Flush() => _inner.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException("This stream only writes.");

    public override long Seek(long offset, SeekOrigin origin) =>
        throw new NotSupportedException("Progress is reported for sequential writes only.");

    public override void SetLength(long value) => _inner.SetLength(value);
}
